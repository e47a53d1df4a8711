/*
 * Translates AcaoApelido values into screen text and into config-file tokens, and parses those
 * tokens back. Parse and ToConfigString are inverses for the four named values, so a token written
 * by ToConfigString reads back as the same value. Empty input, unknown tokens and unlisted enum
 * values all fall back to Renomear.
 */
using System;

namespace EDIAgente
{
    /// <summary>
    /// Helper para converter enum AcaoApelido em texto e vice-versa
    /// </summary>
    public static class AcaoApelidoHelper
    {
        /// <summary>
        /// Retorna descrição amigável da ação para exibição na UI
        /// </summary>
        public static string GetDescricao(AcaoApelido acao)
        {
            switch (acao)
            {
                case AcaoApelido.Renomear:
                    return "Renomear arquivo";
                case AcaoApelido.Mover:
                    return "Mover para Pasta";
                case AcaoApelido.RenomearEMover:
                    return "Renomear e Mover";
                case AcaoApelido.Nenhum:
                    return "Nenhuma ação";
                default:
                    // Any value not named above, such as an integer cast to the enum, is described
                    // as renaming, which matches the fallbacks in Parse and ToConfigString.
                    return "Renomear arquivo";
            }
        }

        /// <summary>
        /// Converte string para enum (case insensitive)
        /// </summary>
        public static AcaoApelido Parse(string valor)
        {
            // Null or empty text gives Renomear. Whitespace-only text passes this check, trims to
            // "" below and also ends at the default.
            if (string.IsNullOrEmpty(valor))
                return AcaoApelido.Renomear;

            // Trimming and upper-casing let " renomear+mover " match the "RENOMEAR+MOVER" case.
            valor = valor.Trim().ToUpper();

            switch (valor)
            {
                case "RENOMEAR":
                    return AcaoApelido.Renomear;
                case "MOVER":
                    return AcaoApelido.Mover;
                case "RENOMEAR+MOVER":
                    return AcaoApelido.RenomearEMover;
                case "NENHUM":
                    return AcaoApelido.Nenhum;
                default:
                    return AcaoApelido.Renomear;
            }
        }

        /// <summary>
        /// Converte enum para string do config.conf
        /// </summary>
        public static string ToConfigString(AcaoApelido acao)
        {
            switch (acao)
            {
                case AcaoApelido.Renomear:
                    return "RENOMEAR";
                case AcaoApelido.Mover:
                    return "MOVER";
                case AcaoApelido.RenomearEMover:
                    return "RENOMEAR+MOVER";
                case AcaoApelido.Nenhum:
                    return "NENHUM";
                default:
                    // Unlisted enum values are written as "RENOMEAR", so Parse reads them back as
                    // Renomear.
                    return "RENOMEAR";
            }
        }
    }
}
