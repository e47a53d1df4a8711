using System;

namespace EDIAgente
{
    /// <summary>
    /// Configuração de um apelido no multi-sistema
    /// </summary>
    public class ApelidoConfig
    {
        public string Apelido { get; set; }                // Ex: "PO00003"
        public string NomeAmigavel { get; set; }           // Ex: "Confirmação de Pedido"
        public AcaoApelido Acao { get; set; }              // RENOMEAR, MOVER, ou RENOMEAR+MOVER
        public string Sistema { get; set; }                // Nome do sistema (preenchido ao carregar)
        public string Codigo { get; set; }                 // Código específico do sistema

        // Diretórios personalizados (modo HUB)
        public bool UsarDiretoriosPersonalizados { get; set; }  // TRUE = Modo HUB, FALSE = Modo Padrão
        public string RemessaDir { get; set; }             // Diretório para envio de arquivos
        public string RetornoDir { get; set; }             // Diretório para recebimento de arquivos
        public string BackupDir { get; set; }              // Diretório de backup dos arquivos processados

        public ApelidoConfig()
        {
            Apelido = "";
            NomeAmigavel = "";
            Acao = AcaoApelido.Renomear;
            Sistema = "";
            Codigo = "";
            UsarDiretoriosPersonalizados = false;
            RemessaDir = "";
            RetornoDir = "";
            BackupDir = "";
        }

        public ApelidoConfig(string apelido, string nomeAmigavel, AcaoApelido acao)
        {
            Apelido = apelido;
            NomeAmigavel = nomeAmigavel;
            Acao = acao;
            Sistema = "";
            Codigo = "";
            UsarDiretoriosPersonalizados = false;
            RemessaDir = "";
            RetornoDir = "";
            BackupDir = "";
        }

        public ApelidoConfig(string apelido, string nomeAmigavel, AcaoApelido acao, string sistema)
        {
            Apelido = apelido;
            NomeAmigavel = nomeAmigavel;
            Acao = acao;
            Sistema = sistema ?? "";
            Codigo = "";
            UsarDiretoriosPersonalizados = false;
            RemessaDir = "";
            RetornoDir = "";
            BackupDir = "";
        }

        public ApelidoConfig(string apelido, string nomeAmigavel, AcaoApelido acao, string remessaDir, string retornoDir, string backupDir)
        {
            Apelido = apelido;
            NomeAmigavel = nomeAmigavel;
            Acao = acao;
            Sistema = "";
            Codigo = "";
            RemessaDir = remessaDir ?? "";
            RetornoDir = retornoDir ?? "";
            BackupDir = backupDir ?? "";
            // The HUB flag is derived rather than passed: any non-blank folder turns it on, and
            // all three blank leave it off.
            UsarDiretoriosPersonalizados = !string.IsNullOrWhiteSpace(RemessaDir) ||
                                           !string.IsNullOrWhiteSpace(RetornoDir) ||
                                           !string.IsNullOrWhiteSpace(BackupDir);
        }

        /// <summary>
        /// Verifica se tem diretório de remessa personalizado
        /// </summary>
        public bool TemRemessaPersonalizada()
        {
            // Both the flag and a non-blank path are required, so a flag set with an empty folder
            // still counts as no custom folder.
            return UsarDiretoriosPersonalizados && !string.IsNullOrWhiteSpace(RemessaDir);
        }

        /// <summary>
        /// Verifica se tem diretório de retorno personalizado
        /// </summary>
        public bool TemRetornoPersonalizado()
        {
            return UsarDiretoriosPersonalizados && !string.IsNullOrWhiteSpace(RetornoDir);
        }

        /// <summary>
        /// Verifica se tem diretório de backup personalizado
        /// </summary>
        public bool TemBackupPersonalizado()
        {
            return UsarDiretoriosPersonalizados && !string.IsNullOrWhiteSpace(BackupDir);
        }

        /// <summary>
        /// Cria os diretórios personalizados se não existirem
        /// </summary>
        public void CriarDiretorios()
        {
            // Only folders that are flagged, non-blank and absent are created; any IO failure is
            // rethrown with the alias code, keeping only the inner message.
            try
            {
                if (TemRemessaPersonalizada() && !System.IO.Directory.Exists(RemessaDir))
                    System.IO.Directory.CreateDirectory(RemessaDir);

                if (TemRetornoPersonalizado() && !System.IO.Directory.Exists(RetornoDir))
                    System.IO.Directory.CreateDirectory(RetornoDir);

                if (TemBackupPersonalizado() && !System.IO.Directory.Exists(BackupDir))
                    System.IO.Directory.CreateDirectory(BackupDir);
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro ao criar diretórios do apelido {Apelido}: {ex.Message}");
            }
        }

        /// <summary>
        /// Serializa para formato do config.conf
        /// Formato: APELIDO=Nome Amigável|AÇÃO|SISTEMA|CODIGO
        /// Com diretórios: APELIDO=Nome|AÇÃO|SISTEMA|CODIGO|REMESSA|RETORNO|BACKUP
        /// </summary>
        public string ToConfigString()
        {
            string acaoStr = AcaoApelidoHelper.ToConfigString(Acao);

            // The flag alone picks the seven-field form; with the flag on and all folders blank it
            // still writes three empty trailing fields.
            if (UsarDiretoriosPersonalizados)
            {
                // Formato HUB: inclui sistema, código e diretórios
                return $"{Apelido}={NomeAmigavel}|{acaoStr}|{Sistema}|{Codigo}|{RemessaDir}|{RetornoDir}|{BackupDir}";
            }
            else
            {
                // Formato padrão: inclui sistema e código
                return $"{Apelido}={NomeAmigavel}|{acaoStr}|{Sistema}|{Codigo}";
            }
        }

        /// <summary>
        /// Desserializa de formato do config.conf
        /// Suporta: APELIDO=Nome|AÇÃO|SISTEMA|CODIGO
        /// Com diretórios: APELIDO=Nome|AÇÃO|SISTEMA|CODIGO|REMESSA|RETORNO|BACKUP
        /// E também: APELIDO=Nome|AÇÃO|REMESSA|RETORNO|BACKUP (sem sistema/código)
        /// </summary>
        public static ApelidoConfig FromConfigLine(string line)
        {
            // Returns null rather than throwing for blank lines, comments and lines without '=',
            // so callers must skip nulls.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                return null;

            // Ignorar linhas que não são apelidos (ex: comentários com →)
            if (line.Contains("→") || line.Contains("->"))
                return null;

            // Limiting the split to 2 keeps any later '=' inside the friendly name or paths.
            string[] partes = line.Split(new[] { '=' }, 2);
            if (partes.Length != 2)
                return null;

            string apelido = partes[0].Trim();
            if (string.IsNullOrEmpty(apelido))
                return null;

            string[] configs = partes[1].Split('|');
            if (configs.Length < 1)
                return null;

            string nomeAmigavel = configs[0].Trim();
            // With only a name the action is default(AcaoApelido), which is not necessarily
            // Renomear as Parse would give.
            AcaoApelido acao = configs.Length > 1 ? AcaoApelidoHelper.Parse(configs[1]) : default(AcaoApelido);

            string sistema = "";
            string codigo = "";
            string remessaDir = "";
            string retornoDir = "";
            string backupDir = "";

            if (configs.Length > 2)
            {
                string terceiro = configs[2].Trim();

                // Determinar se terceiro campo é sistema ou diretório (caminho)
                bool eDiretorio = terceiro.Contains("\\") || terceiro.Contains("/") || (terceiro.Length > 1 && terceiro[1] == ':');

                if (eDiretorio)
                {
                    // Formato HUB: Apelido|Ação|Remessa|Retorno|Backup (SEM sistema/código)
                    remessaDir = terceiro;
                    retornoDir = configs.Length > 3 ? configs[3].Trim() : "";
                    backupDir = configs.Length > 4 ? configs[4].Trim() : "";
                }
                else
                {
                    // Formato padrão: Apelido|Ação|Sistema|Código|REMESSA|RETORNO|BACKUP
                    sistema = terceiro;

                    if (configs.Length > 3)
                    {
                        string quarto = configs[3].Trim();

                        // Quarto campo pode ser código ou já o diretório de remessa
                        bool quartoEDiretorio = quarto.Contains("\\") || quarto.Contains("/") || (quarto.Length > 1 && quarto[1] == ':');

                        // A fourth field that looks like a path means the code was omitted, so the
                        // folders shift one position left.
                        if (quartoEDiretorio)
                        {
                            remessaDir = quarto;
                            retornoDir = configs.Length > 4 ? configs[4].Trim() : "";
                            backupDir = configs.Length > 5 ? configs[5].Trim() : "";
                        }
                        else
                        {
                            codigo = quarto;
                            remessaDir = configs.Length > 4 ? configs[4].Trim() : "";
                            retornoDir = configs.Length > 5 ? configs[5].Trim() : "";
                            backupDir = configs.Length > 6 ? configs[6].Trim() : "";
                        }
                    }
                }
            }

            // The HUB flag is recomputed from the parsed folders, matching the constructor that
            // takes directories.
            return new ApelidoConfig
            {
                Apelido = apelido,
                NomeAmigavel = nomeAmigavel,
                Acao = acao,
                Sistema = sistema,
                Codigo = codigo,
                RemessaDir = remessaDir,
                RetornoDir = retornoDir,
                BackupDir = backupDir,
                UsarDiretoriosPersonalizados = !string.IsNullOrWhiteSpace(remessaDir) ||
                                               !string.IsNullOrWhiteSpace(retornoDir) ||
                                               !string.IsNullOrWhiteSpace(backupDir)
            };
        }

        /// <summary>
        /// Clone objeto
        /// </summary>
        public ApelidoConfig Clone()
        {
            return new ApelidoConfig
            {
                Apelido = this.Apelido,
                NomeAmigavel = this.NomeAmigavel,
                Acao = this.Acao,
                Sistema = this.Sistema,
                Codigo = this.Codigo,
                UsarDiretoriosPersonalizados = this.UsarDiretoriosPersonalizados,
                RemessaDir = this.RemessaDir,
                RetornoDir = this.RetornoDir,
                BackupDir = this.BackupDir
            };
        }

        /// <summary>
        /// Descrição para exibição em ComboBox
        /// Indica se é modo HUB (com diretórios personalizados)
        /// </summary>
        public override string ToString()
        {
            string modoHub = UsarDiretoriosPersonalizados ? " [HUB]" : "";
            string sistemaStr = !string.IsNullOrEmpty(Sistema) ? $" ({Sistema})" : "";
            // The arrow here is the same character FromConfigLine skips, so this display text is
            // never read back as an alias.
            return $"{Apelido} → {NomeAmigavel}{sistemaStr}{modoHub}";
        }
    }
}
