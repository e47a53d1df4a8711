namespace EDIAgente
{
    /// <summary>
    /// Classe para armazenar informações de arquivo coletado no modo HUB
    /// Permite rastreamento do código do apelido e diretório de backup personalizado
    /// </summary>
    public class ArquivoColetadoHUB
    {
        /// <summary>
        /// Plain holder with no checks; any of the three values may be null.
        /// </summary>
        public string CaminhoOrigem { get; set; }
        public string CodigoApelido { get; set; }
        public string DiretorioBackup { get; set; }

        public ArquivoColetadoHUB(string origem, string apelido, string backup)
        {
            CaminhoOrigem = origem;
            CodigoApelido = apelido;
            DiretorioBackup = backup;
        }
    }
}
