using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EDIAgente
{
    /// <summary>
    /// Configuração de um sistema da CAIXA (SIGCB, SIACC, SICAP, SIGTA, SITEX)
    /// </summary>
    public class SistemaConfig
    {
        // Identificação do sistema
        public string Nome { get; set; }
        public string Prefixo { get; set; }
        public bool Ativo { get; set; }

        // Diretórios PADRÃO do sistema
        public string RemessaDir { get; set; }
        public string BackupDir { get; set; }
        public string RetornoDir { get; set; }

        // Configurações de HUB
        public bool HubHabilitado { get; set; }
        public List<ApelidoConfig> Apelidos { get; set; }

        public SistemaConfig()
        {
            Ativo = false;
            HubHabilitado = false;
            Apelidos = new List<ApelidoConfig>();
        }

        /// <summary>
        /// Construtor com nome e prefixo
        /// </summary>
        public SistemaConfig(string nome, string prefixo)
        {
            Nome = nome;
            Prefixo = prefixo;
            Ativo = false;
            HubHabilitado = false;
            Apelidos = new List<ApelidoConfig>();

            // Preencher diretórios padrão baseados no nome do sistema
            PreencherDiretoriosPadrao();
        }

        /// <summary>
        /// Preenche os diretórios padrão baseado no nome do sistema
        /// </summary>
        public void PreencherDiretoriosPadrao()
        {
            // Every default folder lives under this fixed root; a name with no matching case
            // leaves all three folders untouched, so they keep whatever they held, possibly null.
            string baseDir = @"C:\Caixa";

            // The match is exact and case-sensitive: "sigcb" falls to the default case.
            switch (Nome)
            {
                case "SIGCB":
                    RemessaDir = Path.Combine(baseDir, "Cobranca", "Remessa");
                    BackupDir = Path.Combine(baseDir, "Cobranca", "Backup");
                    RetornoDir = Path.Combine(baseDir, "Cobranca", "Retorno");
                    break;

                case "SIACC":
                    RemessaDir = Path.Combine(baseDir, "CAIXA Programado", "Remessa");
                    BackupDir = Path.Combine(baseDir, "CAIXA Programado", "Backup");
                    RetornoDir = Path.Combine(baseDir, "CAIXA Programado", "Retorno");
                    break;

                case "SICAP":
                    RemessaDir = Path.Combine(baseDir, "SICAP", "Remessa");
                    BackupDir = Path.Combine(baseDir, "SICAP", "Backup");
                    RetornoDir = Path.Combine(baseDir, "SICAP", "Retorno");
                    break;

                case "SIGTA":
                    RemessaDir = Path.Combine(baseDir, "SIGTA", "Remessa");
                    BackupDir = Path.Combine(baseDir, "SIGTA", "Backup");
                    RetornoDir = Path.Combine(baseDir, "SIGTA", "Retorno");
                    break;

                case "SITEX":
                    RemessaDir = Path.Combine(baseDir, "SITEX", "Remessa");
                    BackupDir = Path.Combine(baseDir, "SITEX", "Backup");
                    RetornoDir = Path.Combine(baseDir, "SITEX", "Retorno");
                    break;

                default:
                    // Para sistemas personalizados, não preenche automaticamente
                    break;
            }
        }

        /// <summary>
        /// Verifica se os diretórios estão configurados
        /// </summary>
        public bool DiretoriosValidos()
        {
            return !string.IsNullOrEmpty(RemessaDir) &&
                   !string.IsNullOrEmpty(BackupDir) &&
                   !string.IsNullOrEmpty(RetornoDir);
        }

        /// <summary>
        /// Cria os diretórios PADRÃO se não existirem e os diretórios dos apelidos
        /// </summary>
        public void CriarDiretorios()
        {
            // Any failure is rethrown as a plain Exception carrying only the message, so the
            // original type and stack trace are lost. Folders created before the failure stay
            // created.
            try
            {
                // Criar diretórios padrão
                if (!string.IsNullOrEmpty(RemessaDir) && !Directory.Exists(RemessaDir))
                    Directory.CreateDirectory(RemessaDir);

                if (!string.IsNullOrEmpty(BackupDir) && !Directory.Exists(BackupDir))
                    Directory.CreateDirectory(BackupDir);

                if (!string.IsNullOrEmpty(RetornoDir) && !Directory.Exists(RetornoDir))
                    Directory.CreateDirectory(RetornoDir);

                // Criar diretórios dos apelidos (se HUB habilitado)
                if (HubHabilitado)
                {
                    foreach (var apelido in Apelidos)
                    {
                        apelido.CriarDiretorios();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro ao criar diretórios do sistema {Nome}: {ex.Message}");
            }
        }

        /// <summary>
        /// Verifica se os diretórios PADRÃO existem
        /// </summary>
        public bool DiretoriosExistem()
        {
            // Directory.Exists returns false for a null or empty path, so unset folders make this
            // false without throwing.
            return Directory.Exists(RemessaDir) &&
                   Directory.Exists(BackupDir) &&
                   Directory.Exists(RetornoDir);
        }

        /// <summary>
        /// Retorna o diretório de remessa efetivo (apelido ou padrão)
        /// </summary>
        public string GetRemessaDirEfetivo(string codigoApelido)
        {
            if (!string.IsNullOrEmpty(codigoApelido))
            {
                // Find returns the first alias with an exact, case-sensitive code match. When the
                // alias is unknown or has no custom folder, the default is returned, which may
                // itself be null.
                var apelido = Apelidos.Find(a => a.Apelido == codigoApelido);
                if (apelido != null && apelido.TemRemessaPersonalizada())
                {
                    return apelido.RemessaDir;
                }
            }
            return RemessaDir;
        }

        /// <summary>
        /// Retorna o diretório de retorno efetivo (apelido ou padrão)
        /// </summary>
        public string GetRetornoDirEfetivo(string codigoApelido)
        {
            if (!string.IsNullOrEmpty(codigoApelido))
            {
                var apelido = Apelidos.Find(a => a.Apelido == codigoApelido);
                if (apelido != null && apelido.TemRetornoPersonalizado())
                {
                    return apelido.RetornoDir;
                }
            }
            return RetornoDir;
        }

        /// <summary>
        /// Retorna o diretório de backup efetivo (apelido ou padrão)
        /// </summary>
        public string GetBackupDirEfetivo(string codigoApelido)
        {
            if (!string.IsNullOrEmpty(codigoApelido))
            {
                var apelido = Apelidos.Find(a => a.Apelido == codigoApelido);
                if (apelido != null && apelido.TemBackupPersonalizado())
                {
                    return apelido.BackupDir;
                }
            }
            return BackupDir;
        }

        /// <summary>
        /// Retorna todos os diretórios de remessa a serem monitorados
        /// </summary>
        public List<DiretorioMonitorado> GetDiretoriosRemessaMonitorados()
        {
            var diretorios = new List<DiretorioMonitorado>();
            // Keys compare with OrdinalIgnoreCase, so "C:\Caixa\X" and "c:\caixa\x" count as the
            // same folder; this matches Windows paths, which ignore case.
            var diretoriosAdicionados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Se houver apelidos, usar APENAS os diretórios dos apelidos
            if (Apelidos.Count > 0)
            {
                foreach (var apelido in Apelidos)
                {
                    // Determinar diretórios efetivos
                    string remessaDir = apelido.TemRemessaPersonalizada() ? apelido.RemessaDir : RemessaDir;
                    string backupDir = apelido.TemBackupPersonalizado() ? apelido.BackupDir : BackupDir;

                    // Chave para evitar duplicatas: combinação única de diretório + apelido
                    // Isso permite que o mesmo diretório seja monitorado por sistemas/apelidos diferentes
                    string chaveUnica = remessaDir + "|" + apelido.Apelido;

                    // Verificar se já foi adicionado
                    if (!diretoriosAdicionados.Contains(chaveUnica))
                    {
                        diretoriosAdicionados.Add(chaveUnica);

                        diretorios.Add(new DiretorioMonitorado
                        {
                            Caminho = remessaDir,
                            CodigoApelido = apelido.Apelido,
                            NomeAmigavel = apelido.NomeAmigavel,
                            Sistema = Nome,
                            BackupDir = backupDir,
                            UsandoHUB = apelido.TemRemessaPersonalizada()
                        });
                    }
                }
            }
            else
            {
                // Sem apelidos: usar o diretório padrão do sistema
                diretorios.Add(new DiretorioMonitorado
                {
                    Caminho = RemessaDir,
                    CodigoApelido = "",
                    NomeAmigavel = "",
                    Sistema = Nome,
                    BackupDir = BackupDir,
                    UsandoHUB = false
                });
            }

            return diretorios;
        }

        /// <summary>
        /// Retorna todos os diretórios de retorno a serem monitorados
        /// </summary>
        public List<DiretorioMonitorado> GetDiretoriosRetornoMonitorados()
        {
            var diretorios = new List<DiretorioMonitorado>();
            var diretoriosAdicionados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Adiciona o padrão, se configurado
            if (!string.IsNullOrEmpty(RetornoDir))
            {
                // Returned-file folders are deduplicated by path alone, unlike outgoing folders:
                // an alias whose custom folder equals the default, or another alias's folder, is
                // skipped, and that folder keeps the first owner's alias code and backup folder.
                diretoriosAdicionados.Add(RetornoDir);
                diretorios.Add(new DiretorioMonitorado
                {
                    Caminho = RetornoDir,
                    CodigoApelido = "",
                    NomeAmigavel = "(Padrão)",
                    Sistema = Nome,
                    BackupDir = BackupDir,
                    UsandoHUB = false
                });
            }

            // Adiciona os dos apelidos
            foreach (var apelido in Apelidos)
            {
                // Aliases without a custom returned-file folder add nothing, because the default
                // entry above already covers them.
                if (apelido.TemRetornoPersonalizado() && !diretoriosAdicionados.Contains(apelido.RetornoDir))
                {
                    diretoriosAdicionados.Add(apelido.RetornoDir);
                    diretorios.Add(new DiretorioMonitorado
                    {
                        Caminho = apelido.RetornoDir,
                        CodigoApelido = apelido.Apelido,
                        NomeAmigavel = apelido.NomeAmigavel,
                        Sistema = Nome,
                        BackupDir = apelido.TemBackupPersonalizado() ? apelido.BackupDir : BackupDir,
                        UsandoHUB = true
                    });
                }
            }

            return diretorios;
        }

        /// <summary>
        /// Adiciona um apelido a este sistema
        /// </summary>
        public void AdicionarApelido(ApelidoConfig apelido)
        {
            // A null alias is ignored rather than rejected.
            if (apelido == null) return;

            // The list can be null here when a caller or loader has set it to null, so it is
            // recreated before use.
            if (Apelidos == null)
                Apelidos = new List<ApelidoConfig>();

            // Definir o sistema do apelido
            apelido.Sistema = Nome;

            // Remover apelido existente com mesmo código
            Apelidos.RemoveAll(a => a.Apelido == apelido.Apelido);

            // Adicionar o novo apelido
            Apelidos.Add(apelido);
        }

        /// <summary>
        /// Remove um apelido
        /// </summary>
        public void RemoverApelido(string codigoApelido)
        {
            Apelidos.RemoveAll(a => a.Apelido == codigoApelido);
        }

        /// <summary>
        /// Busca um apelido pelo código
        /// </summary>
        public ApelidoConfig GetApelido(string codigoApelido)
        {
            return Apelidos.Find(a => a.Apelido == codigoApelido);
        }

        /// <summary>
        /// Cria uma cópia deste sistema
        /// </summary>
        public SistemaConfig Clone()
        {
            // Apelidos is rebuilt and each alias is cloned, so editing the copy's aliases leaves
            // the original alone. This throws if the source list is null.
            var clone = new SistemaConfig
            {
                Nome = this.Nome,
                Prefixo = this.Prefixo,
                Ativo = this.Ativo,
                RemessaDir = this.RemessaDir,
                BackupDir = this.BackupDir,
                RetornoDir = this.RetornoDir,
                HubHabilitado = this.HubHabilitado,
                Apelidos = new List<ApelidoConfig>()
            };

            foreach (var apelido in this.Apelidos)
            {
                clone.Apelidos.Add(apelido.Clone());
            }

            return clone;
        }

        public override string ToString()
        {
            string status = Ativo ? "Ativo" : "Inativo";
            string hub = HubHabilitado ? " [HUB]" : "";
            string apelidos = Apelidos.Count > 0 ? $" ({Apelidos.Count} apelidos)" : "";
            return $"{Nome} ({Prefixo}) - {status}{hub}{apelidos}";
        }
    }

    /// <summary>
    /// Classe auxiliar que representa um diretório a ser monitorado
    /// </summary>
    public class DiretorioMonitorado
    {
        /// <summary>
        /// Caminho do diretório a monitorar
        /// </summary>
        public string Caminho { get; set; }

        /// <summary>
        /// Código do apelido (vazio se diretório padrão)
        /// </summary>
        public string CodigoApelido { get; set; }

        /// <summary>
        /// Nome amigável do apelido (vazio se diretório padrão)
        /// </summary>
        public string NomeAmigavel { get; set; }

        /// <summary>
        /// Sistema ao qual pertence
        /// </summary>
        public string Sistema { get; set; }

        /// <summary>
        /// Diretório de backup associado
        /// </summary>
        public string BackupDir { get; set; }

        /// <summary>
        /// Indica se está usando caminho personalizado do HUB
        /// </summary>
        public bool UsandoHUB { get; set; }

        /// <summary>
        /// Retorna uma descrição legível do diretório
        /// </summary>
        public string GetDescricao()
        {
            // A hub entry without a friendly name falls through to the code form, such as
            // "SIGCB/A1"; default entries give just the system name.
            if (UsandoHUB && !string.IsNullOrEmpty(NomeAmigavel))
            {
                return $"{Sistema}/HUB/{NomeAmigavel}";
            }
            else if (!string.IsNullOrEmpty(CodigoApelido))
            {
                return $"{Sistema}/{CodigoApelido}";
            }
            return Sistema;
        }

        /// <summary>
        /// Conta arquivos no diretório com as extensões especificadas
        /// </summary>
        public int ContarArquivos(string extensoes)
        {
            if (string.IsNullOrEmpty(Caminho) || !Directory.Exists(Caminho))
                return 0;

            try
            {
                // Extensions may be split by commas, semicolons or spaces, and the dot is
                // optional: "rem; .RET" gives ".rem" and ".ret". Matching is case-insensitive
                // because both sides are lower-cased. A null list throws inside the try and so
                // yields 0.
                var exts = extensoes.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(e => e.Trim().ToLower())
                                   .Select(e => e.StartsWith(".") ? e : "." + e)
                                   .ToList();

                // Only the folder's top level is searched. Any I/O or permission error is
                // swallowed and reported as zero files, so callers cannot tell an empty folder
                // from an unreadable one.
                return Directory.GetFiles(Caminho)
                               .Count(f => exts.Contains(Path.GetExtension(f).ToLower()));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Lista arquivos no diretório com as extensões especificadas
        /// </summary>
        public List<string> ListarArquivos(string extensoes)
        {
            if (string.IsNullOrEmpty(Caminho) || !Directory.Exists(Caminho))
                return new List<string>();

            try
            {
                var exts = extensoes.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(e => e.Trim().ToLower())
                                   .Select(e => e.StartsWith(".") ? e : "." + e)
                                   .ToList();

                // As in the count, the top level only, with errors turned into an empty list. The
                // full paths come back in the order Directory.GetFiles gives them.
                return Directory.GetFiles(Caminho)
                               .Where(f => exts.Contains(Path.GetExtension(f).ToLower()))
                               .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
