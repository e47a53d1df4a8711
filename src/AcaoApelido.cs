namespace EDIAgente
{
    /// <summary>
    /// Ação aplicada a um arquivo de retorno cujo nome contém o apelido
    /// </summary>
    public enum AcaoApelido
    {
        Renomear,
        Mover,
        RenomearEMover,
        Nenhum
    }
}
