using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace EDIAgente
{
    /// <summary>
    /// Gerencia múltiplos sistemas e seus apelidos associados
    /// </summary>
    public class SistemaManager
    {
        /// <summary>
        /// This class never adds or removes entries after InicializarSistemas, so a config section
        /// or alias naming any other system matches nothing.
        /// </summary>
        private List<SistemaConfig> sistemas = null!;
        private string configFilePath = null!;
        /// <summary>
        /// Always apelidos.cfg in the config directory. This is the only alias file SaveApelidos
        /// writes, so once it holds aliases the legacy file is no longer read.
        /// </summary>
        private string apelidosFilePath = null!;
        /// <summary>
        /// Read only when apelidos.cfg is missing, unreadable or gives no aliases. Nothing in this
        /// class writes it.
        /// </summary>
        private string apelidosLegadoFilePath = null!; // apelidos.txt (fallback)

        // Configuração global
        public string EdiDir { get; set; } = null!;
        public string JavaPath { get; set; } = null!;
        public string ExtensoesPermitidas { get; set; } = null!;

        // Configuração de remessa
        public string ModoOperacao { get; set; } = "ambos";
        /// <summary>
        /// The placeholders are replaced in RenomearArquivoRemessa. With this default and prefix
        /// GCB, alias ABC123 and code 100, the result looks like GCB.ABC123.00100.&lt;18
        /// digits&gt;.REM.
        /// </summary>
        public string FormatoRenomeacaoRemessa { get; set; } = "{{SIS}}.{{APL}}.{{COD}}.{{TIMESTAMP}}.REM";
        public bool RenomearRemessaHabilitado { get; set; } = true;
        /// <summary>
        /// LoadConfig does not read this key and SaveConfig does not write it, so it holds whatever
        /// a caller assigns. It is used only when the alias has no Codigo of its own.
        /// </summary>
        public string CodigoCxa { get; set; } = ""; // Código para placeholder {{COD}} / {{CXA}}
        /// <summary>
        /// Shared by every system handled by this instance. Only its last decimal digit reaches the
        /// file name.
        /// </summary>
        private int contadorSequencial = 0; // Para gerar sufixo único

        // Método para resetar contador em nova sessão
        public void ResetarContadorSequencial()
        {
            // After a reset, the next renamed file ends its TIMESTAMP in 0.
            contadorSequencial = 0;
        }

        /// <summary>
        /// Passing null makes the legacy alias path default to apelidos.txt next to the config
        /// file.
        /// </summary>
        public SistemaManager(string configPath) : this(configPath, null)
        {
        }

        public SistemaManager(string configPath, string? apelidosPath)
        {
            this.configFilePath = configPath;

            // Determinar diretório de configuração
            string configDir = System.IO.Path.GetDirectoryName(configPath)!;
            // GetDirectoryName gives an empty string for a bare name such as "sistemas.cfg" and
            // null for a root path. Both cases fall back to the application's base directory,
            // where the alias files are then looked for.
            if (string.IsNullOrEmpty(configDir))
            {
                configDir = AppDomain.CurrentDomain.BaseDirectory;
            }

            // Arquivo principal de apelidos: apelidos.cfg
            this.apelidosFilePath = System.IO.Path.Combine(configDir, "apelidos.cfg");

            // Arquivo legado: apelidos.txt (fallback e migração)
            this.apelidosLegadoFilePath = apelidosPath ?? System.IO.Path.Combine(configDir, "apelidos.txt");

            // Valores padrão
            EdiDir = "C:\\ClienteExemplo\\esales\\@EDIE Agente\\edi";
            // These defaults, with the EdiDir above, stay in force unless LoadConfig finds the
            // same key in a [Global] section or before the first section header.
            JavaPath = "C:\\Program Files\\Java\\jdk-11\\bin\\java.exe";
            ExtensoesPermitidas = "rem, txt";
            ModoOperacao = "ambos";
            FormatoRenomeacaoRemessa = "{{SIS}}.{{APL}}.{{COD}}.{{TIMESTAMP}}.REM";
            RenomearRemessaHabilitado = true;

            // The order is required: the list must exist before either loader looks systems up.
            // Aliases load last, so they can override the Ativo and HubHabilitado values read from
            // the config.
            InicializarSistemas();
            LoadConfig();
            LoadApelidos();
        }

        // Método para expor caminho do apelidos.cfg
        public string GetApelidosFilePath()
        {
            return apelidosFilePath;
        }

        private void InicializarSistemas()
        {
            // List order matters. Legacy aliases with no system go to the first active entry, or
            // to SIGCB when none is active, and SaveConfig writes sections in this order.
            sistemas = new List<SistemaConfig>
            {
                new SistemaConfig("SIGCB", "GCB"),
                new SistemaConfig("SIACC", "ACC"),
                new SistemaConfig("SICAP", "CAP"),
                new SistemaConfig("SIGTA", "GTA"),
                new SistemaConfig("SITEX", "TEX")
            };
        }

        public List<SistemaConfig> GetSistemas()
        {
            return sistemas;
        }

        public List<SistemaConfig> GetSistemasAtivos()
        {
            // Builds a new list on each call, so changing its contents does not change which
            // systems are active.
            return sistemas.Where(s => s.Ativo).ToList();
        }

        public SistemaConfig? GetSistema(string nome)
        {
            // The name must match exactly, case included, and the first match wins. A null result
            // is how unknown config sections and alias systems get ignored.
            return sistemas.FirstOrDefault(s => s.Nome == nome);
        }

        public SistemaConfig? GetSistemaPorPrefixo(string prefixo)
        {
            // Unlike the name lookup, this ignores case, so "gcb" finds the system whose prefix is
            // "GCB". If edited prefixes collide, the earlier system in the list wins.
            return sistemas.FirstOrDefault(s => s.Prefixo.Equals(prefixo, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Obtém o código do banco a partir do nome do sistema
        /// Ex: SIGCB → GCB, SIACC → ACC, SIGTA → GTA
        /// </summary>
        public string ObterCodigoBanco(string nomeSistema)
        {
            // Returns an empty string for null or empty input, without a lookup.
            if (string.IsNullOrEmpty(nomeSistema))
                return "";

            // Buscar sistema e retornar seu prefixo (já configurado, ex: "GCB", "TEX")
            var sistema = GetSistema(nomeSistema);
            if (sistema != null && !string.IsNullOrEmpty(sistema.Prefixo))
            {
                // A known system returns its configured prefix in upper case, so SITEX gives TEX
                // unless the config changed Prefixo.
                return sistema.Prefixo.ToUpper();
            }

            // Fallback: remover "SI" do início
            if (nomeSistema.StartsWith("SI", StringComparison.OrdinalIgnoreCase))
            {
                // Reached only for names not in the list, or for systems with an empty prefix. For
                // example "sixyz" becomes "XYZ".
                return nomeSistema.Substring(2).ToUpper();
            }

            // A name without a leading "SI" comes back whole, in upper case.
            return nomeSistema.ToUpper();
        }

        public void AtualizarSistema(SistemaConfig sistema)
        {
            // Matching is by Nome. If no system has that name, nothing changes, because this
            // method never adds to the list.
            var existente = sistemas.FirstOrDefault(s => s.Nome == sistema.Nome);
            if (existente != null)
            {
                // Values are copied onto the existing instance rather than replacing it, so any
                // reference already held to it sees the new values. A null Apelidos list becomes
                // an empty one.
                existente.Ativo = sistema.Ativo;
                existente.RemessaDir = sistema.RemessaDir;
                existente.BackupDir = sistema.BackupDir;
                existente.RetornoDir = sistema.RetornoDir;
                existente.Prefixo = sistema.Prefixo;
                existente.HubHabilitado = sistema.HubHabilitado;
                // Preserva apelidos
                existente.Apelidos = sistema.Apelidos ?? new List<ApelidoConfig>();
            }
        }

        // ========================================
        // MÉTODOS DE APELIDOS INTEGRADOS
        // ========================================

        /// <summary>
        /// Busca um apelido em TODOS os sistemas
        /// </summary>
        public ApelidoConfig? GetApelido(string codigoApelido)
        {
            // Systems are searched in list order. If two systems hold the same alias code, the one
            // earlier in the list shadows the later one.
            foreach (var sistema in sistemas)
            {
                var apelido = sistema.GetApelido(codigoApelido);
                if (apelido != null)
                    return apelido;
            }
            return null;
        }

        /// <summary>
        /// Busca o sistema que contém um determinado apelido
        /// </summary>
        public SistemaConfig? GetSistemaPorApelido(string codigoApelido)
        {
            // Uses the same search order as GetApelido, so both methods resolve a duplicated code
            // to the same system.
            foreach (var sistema in sistemas)
            {
                if (sistema.GetApelido(codigoApelido) != null)
                    return sistema;
            }
            return null;
        }

        /// <summary>
        /// Retorna todos os apelidos de todos os sistemas
        /// </summary>
        public List<ApelidoConfig> GetTodosApelidos()
        {
            // Includes inactive systems, unlike the directory and counting methods below.
            var todos = new List<ApelidoConfig>();
            foreach (var sistema in sistemas)
            {
                // The list holds the same alias objects the systems hold, so changes made through
                // it show up in the systems.
                todos.AddRange(sistema.Apelidos);
            }
            return todos;
        }

        /// <summary>
        /// Retorna todos os diretórios monitorados de remessa (todos os sistemas)
        /// </summary>
        public List<DiretorioMonitorado> GetTodosDiretoriosRemessa()
        {
            var todos = new List<DiretorioMonitorado>();
            // Only active systems contribute directories.
            foreach (var sistema in GetSistemasAtivos())
            {
                todos.AddRange(sistema.GetDiretoriosRemessaMonitorados());
            }
            return todos;
        }

        /// <summary>
        /// Retorna todos os diretórios monitorados de retorno (todos os sistemas)
        /// </summary>
        public List<DiretorioMonitorado> GetTodosDiretoriosRetorno()
        {
            var todos = new List<DiretorioMonitorado>();
            foreach (var sistema in GetSistemasAtivos())
            {
                todos.AddRange(sistema.GetDiretoriosRetornoMonitorados());
            }
            return todos;
        }

        /// <summary>
        /// Conta arquivos em todos os diretórios de remessa
        /// </summary>
        public Dictionary<string, int> ContarArquivosRemessa()
        {
            // Keyed by each directory's description. Directories with no matching files are left
            // out, so an empty dictionary means nothing is pending.
            var resultados = new Dictionary<string, int>();
            foreach (var dir in GetTodosDiretoriosRemessa())
            {
                // The comma-separated extension string from the config is passed through
                // unchanged. DiretorioMonitorado decides how to read it.
                int qtd = dir.ContarArquivos(ExtensoesPermitidas);
                if (qtd > 0)
                {
                    string chave = dir.GetDescricao();
                    // Directories whose descriptions are equal share one entry. Counts of 3 and 2
                    // give a single value of 5.
                    if (resultados.ContainsKey(chave))
                        resultados[chave] += qtd;
                    else
                        resultados[chave] = qtd;
                }
            }
            return resultados;
        }

        /// <summary>
        /// Conta arquivos em todos os diretórios de retorno
        /// </summary>
        public Dictionary<string, int> ContarArquivosRetorno()
        {
            var resultados = new Dictionary<string, int>();
            foreach (var dir in GetTodosDiretoriosRetorno())
            {
                // Return files use this fixed extension list, not ExtensoesPermitidas.
                int qtd = dir.ContarArquivos("ret, RET"); // Extensões fixas para retorno
                if (qtd > 0)
                {
                    string chave = dir.GetDescricao();
                    if (resultados.ContainsKey(chave))
                        resultados[chave] += qtd;
                    else
                        resultados[chave] = qtd;
                }
            }
            return resultados;
        }

        /// <summary>
        /// Retorna resumo de arquivos de remessa de todos os sistemas
        /// </summary>
        public string GetResumoArquivosRemessa()
        {
            var contagem = ContarArquivosRemessa();
            // ContarArquivosRemessa leaves out empty directories, so an empty dictionary means
            // every directory had zero matching files.
            if (contagem.Count == 0)
                return "Nenhum arquivo de remessa encontrado";

            // One line per entry, indented three spaces and joined with \n, such as "   X: 5
            // arquivo(s)".
            var linhas = contagem.Select(kv => $"   {kv.Key}: {kv.Value} arquivo(s)");
            return string.Join("\n", linhas);
        }

        /// <summary>
        /// Retorna resumo de arquivos de retorno de todos os sistemas
        /// </summary>
        public string GetResumoArquivosRetorno()
        {
            // Same layout as the remittance summary, built from the return counts.
            var contagem = ContarArquivosRetorno();
            if (contagem.Count == 0)
                return "Nenhum arquivo de retorno encontrado";

            var linhas = contagem.Select(kv => $"   {kv.Key}: {kv.Value} arquivo(s)");
            return string.Join("\n", linhas);
        }

        // ========================================
        // CARREGAMENTO E SALVAMENTO
        // ========================================

        public void LoadConfig()
        {
            // A missing file is not an error: the constructor defaults stay.
            if (!System.IO.File.Exists(configFilePath))
                return;

            try
            {
                string[] lines = System.IO.File.ReadAllLines(configFilePath, Encoding.UTF8);
                // Null means global scope. Key lines before any header, and those under [Global],
                // set the global properties.
                SistemaConfig? sistemaAtual = null;

                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();

                    // A line counts as a comment only if it starts with # after trimming.
                    if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.StartsWith("#"))
                    {
                        continue;
                    }

                    // Seção ou configuração global
                    if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                    {
                        // "[SIGCB]" becomes "SIGCB". A name that matches no system also gives
                        // null, so the keys under such a section are read as global settings.
                        string nomeSistema = trimmedLine.Substring(1, trimmedLine.Length - 2);
                        if (nomeSistema == "Global")
                        {
                            sistemaAtual = null;
                        }
                        else
                        {
                            sistemaAtual = GetSistema(nomeSistema);
                        }
                        continue;
                    }

                    // Chave=Valor
                    string[] parts = trimmedLine.Split(new[] { '=' }, 2);
                    // A line without '=' is skipped without notice.
                    if (parts.Length != 2)
                        continue;

                    string key = parts[0].Trim();
                    string value = parts[1].Trim();

                    // A key not listed in the switch below is ignored in either scope.
                    if (sistemaAtual == null)
                    {
                        // Configurações globais
                        switch (key)
                        {
                            case "EdiDir":
                                EdiDir = value;
                                break;
                            case "JavaPath":
                                JavaPath = value;
                                break;
                            case "ExtensoesPermitidas":
                                ExtensoesPermitidas = value;
                                break;
                            case "ModoOperacao":
                                ModoOperacao = value;
                                break;
                            case "FormatoRenomeacaoRemessa":
                                FormatoRenomeacaoRemessa = value;
                                break;
                            case "RenomearRemessaHabilitado":
                                // bool.Parse accepts "True" or "false" in any case, which matches
                                // what SaveConfig writes. Any other text throws, which stops the
                                // rest of the file, though settings already applied remain.
                                RenomearRemessaHabilitado = bool.Parse(value);
                                break;
                        }
                    }
                    else
                    {
                        // Configurações do sistema
                        switch (key)
                        {
                            case "Ativo":
                                // Same parsing rule as RenomearRemessaHabilitado. LoadApelidos may
                                // later set this to true regardless of the value here.
                                sistemaAtual.Ativo = bool.Parse(value);
                                break;
                            case "Remessa":
                                sistemaAtual.RemessaDir = value;
                                break;
                            case "Backup":
                                sistemaAtual.BackupDir = value;
                                break;
                            case "Retorno":
                                sistemaAtual.RetornoDir = value;
                                break;
                            case "Prefixo":
                                sistemaAtual.Prefixo = value;
                                break;
                            case "HubHabilitado":
                                sistemaAtual.HubHabilitado = bool.Parse(value);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is carried over. The original exception is not attached as the
                // inner exception.
                throw new Exception($"Erro ao carregar configurações: {ex.Message}");
            }
        }

        /// <summary>
        /// Carrega apelidos de todos os sistemas
        /// SEMPRE carrega de apelidos.cfg (principal). Fallback: apelidos.txt (legado)
        /// </summary>
        public void LoadApelidos()
        {
            // Limpa apelidos existentes
            foreach (var sistema in sistemas)
            {
                // Clearing first means a reload replaces the aliases instead of adding duplicates.
                sistema.Apelidos.Clear();
            }

            // SEMPRE tenta carregar o arquivo principal: apelidos.cfg
            if (!CarregarApelidosDeArquivo(apelidosFilePath))
            {
                // Fallback: tenta carregar apelidos.txt (legado)
                if (System.IO.File.Exists(apelidosLegadoFilePath))
                {
                    // Reached when apelidos.cfg is missing, fails to read, or attaches no alias. A
                    // cfg holding only comments therefore still falls back to this file.
                    CarregarApelidosDeArquivo(apelidosLegadoFilePath);
                }
            }
        }

        private bool CarregarApelidosDeArquivo(string filePath)
        {
            // Debug.WriteLine output appears only in builds where DEBUG is defined. It has no
            // effect on the result.
            Debug.WriteLine($"[SistemaManager] Tentando carregar apelidos de: {filePath}");

            // Returning false here is what sends LoadApelidos on to the legacy file.
            if (!System.IO.File.Exists(filePath))
            {
                Debug.WriteLine($"[SistemaManager] Arquivo não encontrado: {filePath}");
                return false;
            }

            try
            {
                string[] lines = System.IO.File.ReadAllLines(filePath, Encoding.UTF8);
                int totalCarregados = 0;

                Debug.WriteLine($"[SistemaManager] Lidas {lines.Length} linhas do arquivo");

                foreach (string line in lines)
                {
                    // A null result is skipped. Only lines that are not blank and do not start
                    // with # are logged as failures below.
                    var apelido = ApelidoConfig.FromConfigLine(line);
                    if (apelido != null)
                    {
                        Debug.WriteLine($"[SistemaManager] Parsing OK: {apelido.Apelido} | Sistema={apelido.Sistema} | HUB={apelido.UsarDiretoriosPersonalizados}");

                        // Se tem sistema definido, usa ele
                        if (!string.IsNullOrEmpty(apelido.Sistema))
                        {
                            // An alias naming an unknown system is dropped and not counted.
                            var sistemaConfig = GetSistema(apelido.Sistema);
                            if (sistemaConfig != null)
                            {
                                sistemaConfig.AdicionarApelido(apelido);

                                // Ativa o sistema e preenche diretórios padrão se necessário
                                if (!sistemaConfig.Ativo)
                                {
                                    // Having an alias forces its system active, even if the config
                                    // said Ativo=False. Default directories are filled in only
                                    // when the current ones fail DiretoriosValidos.
                                    sistemaConfig.Ativo = true;
                                    if (!sistemaConfig.DiretoriosValidos())
                                    {
                                        sistemaConfig.PreencherDiretoriosPadrao();
                                    }
                                }

                                // HUB só é habilitado quando o apelido usa diretórios personalizados
                                if (apelido.UsarDiretoriosPersonalizados)
                                {
                                    // This line only ever sets true. A system whose aliases use no
                                    // custom directories keeps the HubHabilitado value from the
                                    // config.
                                    sistemaConfig.HubHabilitado = true;
                                }

                                // Only aliases actually attached to a system count toward the
                                // return value.
                                totalCarregados++;
                                Debug.WriteLine($"[SistemaManager] Adicionado ao sistema {sistemaConfig.Nome}. HubHabilitado={sistemaConfig.HubHabilitado}");
                            }
                            else
                            {
                                Debug.WriteLine($"[SistemaManager] Sistema não encontrado: {apelido.Sistema}");
                            }
                        }
                        else
                        {
                            // Compatibilidade com formato antigo (sem sistema)
                            var sistemaAtivo = GetSistemasAtivos().FirstOrDefault() ?? sistemas.FirstOrDefault();
                            // A line with no system goes to the first active system in list order.
                            // With only SIACC active it lands there. With none active it goes to
                            // SIGCB, which this branch then activates, so later legacy lines also
                            // go to SIGCB.
                            if (sistemaAtivo != null)
                            {
                                // The alias now records its system, so the next SaveApelidos
                                // writes it in the newer format.
                                apelido.Sistema = sistemaAtivo.Nome;
                                sistemaAtivo.AdicionarApelido(apelido);

                                if (!sistemaAtivo.Ativo)
                                {
                                    sistemaAtivo.Ativo = true;
                                    if (!sistemaAtivo.DiretoriosValidos())
                                    {
                                        sistemaAtivo.PreencherDiretoriosPadrao();
                                    }
                                }

                                totalCarregados++;
                                Debug.WriteLine($"[SistemaManager] Apelido legado adicionado ao sistema {sistemaAtivo.Nome}");
                            }
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                    {
                        // Logged only. The line adds nothing.
                        Debug.WriteLine($"[SistemaManager] Parsing FALHOU para linha: {line}");
                    }
                }

                Debug.WriteLine($"[SistemaManager] Total carregados: {totalCarregados}");
                // A file that parses but names only unknown systems returns false, so the legacy
                // file is then tried.
                return totalCarregados > 0;
            }
            catch (Exception ex)
            {
                // Read errors are swallowed. Aliases attached before the failure stay, and false
                // lets LoadApelidos try the legacy file.
                Debug.WriteLine($"Erro ao carregar apelidos de {filePath}: {ex.Message}");
                return false;
            }
        }

        public void SaveConfig()
        {
            try
            {
                StringBuilder content = new StringBuilder();
                content.AppendLine("# Configuração Multi-Sistema EDI");
                // The header uses local time. Lines starting with # are skipped on load, so the
                // header has no effect when read back.
                content.AppendLine($"# Gerado automaticamente em: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                content.AppendLine();

                foreach (var sistema in sistemas)
                {
                    content.AppendLine($"[{sistema.Nome}]");
                    content.AppendLine($"Ativo={sistema.Ativo}");
                    // These two flags are written for every system. bool interpolates as "True" or
                    // "False", which bool.Parse reads back.
                    content.AppendLine($"HubHabilitado={sistema.HubHabilitado}");

                    // An inactive system with an empty RemessaDir writes no directory or Prefixo
                    // lines, so on the next load it keeps its built-in prefix and empty
                    // directories.
                    if (sistema.Ativo || !string.IsNullOrEmpty(sistema.RemessaDir))
                    {
                        content.AppendLine($"Remessa={sistema.RemessaDir}");
                        content.AppendLine($"Backup={sistema.BackupDir}");
                        content.AppendLine($"Retorno={sistema.RetornoDir}");
                        content.AppendLine($"Prefixo={sistema.Prefixo}");
                    }
                    content.AppendLine();
                }

                // Written last. On load, the [Global] header returns key lines to global scope.
                // CodigoCxa is not among the keys written.
                content.AppendLine("[Global]");
                content.AppendLine($"EdiDir={EdiDir}");
                content.AppendLine($"JavaPath={JavaPath}");
                content.AppendLine($"ExtensoesPermitidas={ExtensoesPermitidas}");
                content.AppendLine($"ModoOperacao={ModoOperacao}");
                content.AppendLine($"FormatoRenomeacaoRemessa={FormatoRenomeacaoRemessa}");
                content.AppendLine($"RenomearRemessaHabilitado={RenomearRemessaHabilitado}");

                // Creates the config directory if needed. For a bare file name, dir is empty and
                // the file goes in the current directory.
                string dir = System.IO.Path.GetDirectoryName(configFilePath)!;
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }

                // Encoding.UTF8 writes a byte order mark, which ReadAllLines with UTF8 removes on
                // reading. If SaveApelidos then fails, the config file has already been replaced
                // when the exception below is thrown.
                System.IO.File.WriteAllText(configFilePath, content.ToString(), Encoding.UTF8);

                // Salva apelidos em arquivo separado
                SaveApelidos();
            }
            catch (Exception ex)
            {
                // As in LoadConfig, only the message of the original exception is kept.
                throw new Exception($"Erro ao salvar configurações: {ex.Message}");
            }
        }

        public void SaveApelidos()
        {
            try
            {
                StringBuilder content = new StringBuilder();
                content.AppendLine("# Configuração de Apelidos para Processamento Automático");
                content.AppendLine("# Formato: APELIDO=NOME_AMIGAVEL|ACAO|SISTEMA|REMESSA|RETORNO|BACKUP");
                content.AppendLine("# Ações: RENOMEAR, MOVER, RENOMEAR+MOVER, NENHUM");
                content.AppendLine("#");
                content.AppendLine("# Se REMESSA, RETORNO e BACKUP estiverem vazios, usa diretório padrão do sistema");
                content.AppendLine("#");
                content.AppendLine("# Exemplos:");
                content.AppendLine("# C2N7Q6=SEC_EDUCACAO|RENOMEAR|SIGCB                         → Modo 1:1 (usa padrão)");
                content.AppendLine("# A7R1X6=CLIENTE_EXEMPLO|MOVER|SIGCB|\\\\Srv\\Rem|\\\\Srv\\Ret|\\\\Srv\\Bkp  → Modo HUB");
                content.AppendLine("#");
                content.AppendLine();

                // Agrupa por sistema
                var apelidosPorSistema = GetTodosApelidos()
                    .OrderBy(a => a.Sistema)
                    .ThenBy(a => a.Apelido);

                // Aliases are sorted by system name and then by code with the default string
                // comparer, so the output order does not depend on the order in the list.
                foreach (var apelido in apelidosPorSistema)
                {
                    content.AppendLine(apelido.ToConfigString());
                }

                // Garante que diretório existe
                string? dir = System.IO.Path.GetDirectoryName(apelidosFilePath);
                // Without this, WriteAllText would throw when the config directory has not been
                // created yet.
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }

                // This always writes apelidos.cfg and never the legacy file, which completes the
                // move away from apelidos.txt.
                System.IO.File.WriteAllText(apelidosFilePath, content.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Only the message of the original exception is kept here too.
                throw new Exception($"Erro ao salvar apelidos: {ex.Message}");
            }
        }

        public bool TemSistemaAtivo()
        {
            return sistemas.Any(s => s.Ativo);
        }

        public bool ConfiguracoesGlobaisValidas()
        {
            // Only checks that the values are not empty. It does not check that the paths exist.
            return !string.IsNullOrEmpty(EdiDir) &&
                   !string.IsNullOrEmpty(JavaPath) &&
                   !string.IsNullOrEmpty(ExtensoesPermitidas);
        }

        public int GetQuantidadeSistemasAtivos()
        {
            return sistemas.Count(s => s.Ativo);
        }

        public string GetNomesSistemasAtivos()
        {
            var ativos = GetSistemasAtivos();
            // Gives "SIGCB, SITEX" when those two are active, and an empty string when none is.
            return string.Join(", ", ativos.Select(s => s.Nome));
        }

        public void CriarDiretoriosSistemasAtivos()
        {
            foreach (var sistema in GetSistemasAtivos())
            {
                // Only active systems have their directories created.
                sistema.CriarDiretorios();
            }
        }

        /// <summary>
        /// Identifica o sistema pelo nome do arquivo (baseado no prefixo)
        /// </summary>
        public SistemaConfig? IdentificarSistemaPorArquivo(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;

            // The part before the first dot, in upper case, is treated as the prefix:
            // "gcb.ABC123.x.REM" gives "GCB", which finds SIGCB. A name without a dot is used
            // whole.
            string nomeBase = fileName.Split('.')[0].ToUpper();

            return GetSistemaPorPrefixo(nomeBase);
        }

        /// <summary>
        /// Verifica se o modo de operação permite envio
        /// </summary>
        public bool PodeEnviar()
        {
            // The comparison is exact and case-sensitive, so a value such as "Enviar" allows
            // neither sending nor receiving.
            return ModoOperacao == "ambos" || ModoOperacao == "enviar";
        }

        /// <summary>
        /// Verifica se o modo de operação permite recebimento
        /// </summary>
        public bool PodeReceber()
        {
            // Same exact-match rule as PodeEnviar.
            return ModoOperacao == "ambos" || ModoOperacao == "receber";
        }

        /// <summary>
        /// Retorna texto descritivo do modo de operação
        /// </summary>
        public string GetDescricaoModo()
        {
            // Any value other than the two exact strings gets the default "Enviar e Receber" text.
            return ModoOperacao switch
            {
                "enviar" => "Somente Enviar",
                "receber" => "Somente Receber",
                _ => "Enviar e Receber"
            };
        }

        /// <summary>
        /// Retorna estatísticas do SistemaManager
        /// </summary>
        public string GetEstatisticas()
        {
            int totalSistemas = GetQuantidadeSistemasAtivos();
            int totalApelidos = GetTodosApelidos().Count;
            // Alias counts cover all systems, including inactive ones, while sistemasComHUB counts
            // only active systems.
            int apelidosComHUB = GetTodosApelidos().Count(a => a.UsarDiretoriosPersonalizados);
            int sistemasComHUB = GetSistemasAtivos().Count(s => s.HubHabilitado);

            return $"Sistemas: {totalSistemas} ativos ({sistemasComHUB} com HUB)\n" +
                   $"Apelidos: {totalApelidos} ({apelidosComHUB} com diretórios personalizados)";
        }

        /// <summary>
        /// Obtém o diretório de retorno efetivo para um arquivo
        /// </summary>
        public string? GetRetornoDirEfetivo(string nomeArquivo)
        {
            // Null here, or for a prefix that matches no system, tells the caller that no return
            // folder could be resolved.
            if (string.IsNullOrEmpty(nomeArquivo))
                return null;

            var sistema = IdentificarSistemaPorArquivo(nomeArquivo);
            if (sistema == null)
                return null;

            // "GCB.ABC123.REM" gives alias code "ABC123", and the system resolves the folder for
            // that code. "GCB." gives an empty code, not the fallback below.
            string[] partes = nomeArquivo.Split('.');
            if (partes.Length >= 2)
            {
                string codigoApelido = partes[1];
                return sistema.GetRetornoDirEfetivo(codigoApelido);
            }

            // Reached only for a name without a dot, which gives the system's own RetornoDir.
            return sistema.RetornoDir;
        }

        /// <summary>
        /// Obtém o diretório de backup efetivo para um arquivo
        /// </summary>
        public string? GetBackupDirEfetivo(string nomeArquivo)
        {
            if (string.IsNullOrEmpty(nomeArquivo))
                return null;

            var sistema = IdentificarSistemaPorArquivo(nomeArquivo);
            if (sistema == null)
                return null;

            // Splits the name the same way as GetRetornoDirEfetivo, but resolves the backup folder
            // instead.
            string[] partes = nomeArquivo.Split('.');
            if (partes.Length >= 2)
            {
                string codigoApelido = partes[1];
                return sistema.GetBackupDirEfetivo(codigoApelido);
            }

            return sistema.BackupDir;
        }

        /// <summary>
        /// Obtém informações de distribuição de retorno para um arquivo
        /// </summary>
        public DistribuicaoRetorno? GetDistribuicaoRetorno(string nomeArquivo)
        {
            if (string.IsNullOrEmpty(nomeArquivo))
                return null;

            var sistema = IdentificarSistemaPorArquivo(nomeArquivo);
            if (sistema == null)
                return null;

            // Stays empty when the name has no second part. The lookups below are then asked for
            // the empty code.
            string codigoApelido = "";
            string[] partes = nomeArquivo.Split('.');
            if (partes.Length >= 2)
            {
                codigoApelido = partes[1];
            }

            var apelido = sistema.GetApelido(codigoApelido);

            // The folders are resolved by the system for the code. UsandoHUB needs all three: a
            // known alias, its custom-directory flag, and a custom return folder.
            return new DistribuicaoRetorno
            {
                Sistema = sistema,
                Apelido = apelido,
                CodigoApelido = codigoApelido,
                RetornoDir = sistema.GetRetornoDirEfetivo(codigoApelido),
                BackupDir = sistema.GetBackupDirEfetivo(codigoApelido),
                UsandoHUB = apelido != null && apelido.UsarDiretoriosPersonalizados && apelido.TemRetornoPersonalizado()
            };
        }

        /// <summary>
        /// Prepara um arquivo de remessa para envio, aplicando renomeação automática
        /// Retorna informações sobre o preparo do arquivo
        /// </summary>
        public ArquivoRemessaInfo? PrepararArquivoRemessa(string caminhoOrigem, DiretorioMonitorado dirMonitorado)
        {
            // Null when the source file is missing or the directory names an unknown system. In
            // either case the counter is not advanced.
            if (string.IsNullOrEmpty(caminhoOrigem) || !System.IO.File.Exists(caminhoOrigem))
                return null;

            var sistema = GetSistema(dirMonitorado.Sistema);
            if (sistema == null)
                return null;

            string nomeOriginal = System.IO.Path.GetFileName(caminhoOrigem);
            // Each call advances the shared counter, even if the caller discards the result.
            string nomeRenomeado = RenomearArquivoRemessa(nomeOriginal, dirMonitorado.CodigoApelido, sistema);

            var info = new ArquivoRemessaInfo
            {
                CaminhoOrigem = caminhoOrigem,
                NomeOriginal = nomeOriginal,
                NomeRenomeado = nomeRenomeado,
                Sistema = sistema,
                Apelido = dirMonitorado.CodigoApelido,
                DiretorioBackup = dirMonitorado.BackupDir,
                UsandoHUB = dirMonitorado.UsandoHUB
            };

            // Se usa HUB, prepara cópia para staging
            if (dirMonitorado.UsandoHUB)
            {
                // HUB mode puts the renamed file in the system's RemessaDir and flags that a copy
                // is needed. This method only builds paths; it does not copy or rename any file.
                info.CaminhoStaging = System.IO.Path.Combine(sistema.RemessaDir, nomeRenomeado);
                info.RequerCopiaParaStaging = true;
            }
            else
            {
                // Modo 1:1 - arquivo permanece em RemessaDir
                info.CaminhoStaging = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(caminhoOrigem)!,
                    nomeRenomeado);
                // In 1:1 mode the staging path sits next to the source under the new name, and no
                // copy is flagged.
                info.RequerCopiaParaStaging = false;
            }

            return info;
        }

        /// <summary>
        /// Renomeia arquivo de remessa baseado no formato configurado
        /// Placeholders disponíveis:
        /// - {{SIS}} = prefixo do sistema (GCB, TEX, ACC, etc)
        /// - {{APL}} = código do apelido (ACE2R4, etc)
        /// - {{COD}} = código da caixa/unidade (configurado manualmente)
        /// - {{TIMESTAMP}} = yyyyMMddHHmmssMMM+sufixo (único)
        /// - {{DATA}} = yyyyMMdd
        /// - {{HORA}} = HHmmss
        /// - {{ORIGINAL}} = nome original sem extensão
        /// - {{EXT}} = extensão do arquivo original
        /// </summary>
        private string RenomearArquivoRemessa(string nomeOriginal, string codigoApelido, SistemaConfig sistema)
        {
            // Renaming switched off, or an empty or null format, leaves the file its original name.
            if (!RenomearRemessaHabilitado || string.IsNullOrEmpty(FormatoRenomeacaoRemessa))
                return nomeOriginal;

            // Placeholders missing from the template are simply not used. Any other {{...}} text
            // stays in the name as written.
            string resultado = FormatoRenomeacaoRemessa;

            // ===== Gera timestamp ÚNICO por arquivo =====
            DateTime agora = DateTime.Now;
            // At 14:03:07.045 with the counter at 12, TIMESTAMP is the eight date digits, then
            // 140307, then 045, then 2: 18 characters in all.
            string timestampBase = agora.ToString("yyyyMMddHHmmss");      // 14 chars
            string milliseconds = agora.Millisecond.ToString("D3");       // 3 chars
            // Only the last digit is used, so names differ within one millisecond for at most ten
            // calls in a row.
            string sequencial = (contadorSequencial % 10).ToString();     // 1 char (0-9)
            string timestampUnico = timestampBase + milliseconds + sequencial;
            // Incremented after use, and shared by every system on this instance.
            contadorSequencial++; // Incrementa para próximo arquivo

            // Data e hora separados
            string dataAtual = agora.ToString("yyyyMMdd");                // 8 chars
            // DATA and HORA come from the same DateTime as TIMESTAMP, so all three agree.
            string horaAtual = agora.ToString("HHmmss");                  // 6 chars

            // Extensão
            string extensao = System.IO.Path.GetExtension(nomeOriginal);
            // "ARQ.rem" gives ".rem" and "ARQ". "a.b.rem" gives ".rem" and "a.b".
            string nomeSemExtensao = System.IO.Path.GetFileNameWithoutExtension(nomeOriginal);

            // === LOOKUP: Busca código do apelido ===
            var apelidoConfig = sistema.GetApelido(codigoApelido);
            // The alias's own Codigo is preferred. If the alias is unknown or its code is empty,
            // CodigoCxa is used instead.
            string codigoFormatado = "";

            if (apelidoConfig != null && !string.IsNullOrEmpty(apelidoConfig.Codigo))
            {
                // Apelido tem código definido (ex: "100")
                codigoFormatado = apelidoConfig.Codigo;
            }
            else
            {
                // Fallback: usa código de unidade global
                codigoFormatado = CodigoCxa ?? "";
            }

            // Formata código com padding de 5 dígitos se for numérico
            if (int.TryParse(codigoFormatado, out int numValue))
            {
                // "100" becomes "00100", while "123456" stays as it is because D5 is a minimum
                // width. "-7" becomes "-00007", "AB1" is left unchanged, and an empty code makes
                // {{COD}} vanish, leaving ".." in the default format.
                codigoFormatado = numValue.ToString("D5");  // 100 → 00100
            }

            // Substituições (apenas formatos entre {{...}})
            resultado = resultado.Replace("{{SIS}}", sistema.Prefixo);
            // With prefix GCB, alias ABC123 and code 00100, the default template becomes
            // GCB.ABC123.00100.<timestamp>.REM.
            resultado = resultado.Replace("{{APL}}", codigoApelido);
            resultado = resultado.Replace("{{COD}}", codigoFormatado);         // Código do apelido
            // {{CXA}} gets the same padded code as {{COD}}.
            resultado = resultado.Replace("{{CXA}}", codigoFormatado);         // Alias para compatibilidade
            resultado = resultado.Replace("{{TIMESTAMP}}", timestampUnico);    // Com sufixo único
            resultado = resultado.Replace("{{DATA}}", dataAtual);
            resultado = resultado.Replace("{{HORA}}", horaAtual);
            resultado = resultado.Replace("{{ORIGINAL}}", nomeSemExtensao);
            // The dot is removed, so "{{ORIGINAL}}.{{EXT}}" rebuilds "ARQ.rem". A file with no
            // extension ends in a bare dot.
            resultado = resultado.Replace("{{EXT}}", extensao.TrimStart('.'));

            return resultado;
        }

        /// <summary>
        /// Move arquivo para backup após envio, mantendo o nome original
        /// </summary>
        public bool MoverParaBackupAposEnvio(ArquivoRemessaInfo info)
        {
            // Returns false for a null info or a missing source path, without touching the disk.
            if (info == null || string.IsNullOrEmpty(info.CaminhoOrigem))
                return false;

            try
            {
                // If the source has already gone, the method returns false before creating the
                // backup directory.
                if (!System.IO.File.Exists(info.CaminhoOrigem))
                    return false;

                // Garante que diretório de backup existe
                if (!System.IO.Directory.Exists(info.DiretorioBackup))
                    System.IO.Directory.CreateDirectory(info.DiretorioBackup);

                // The backup keeps the original name, not the renamed one. An empty
                // DiretorioBackup makes CreateDirectory above throw, which ends up as false.
                string caminhoDestino = System.IO.Path.Combine(info.DiretorioBackup, info.NomeOriginal);

                // Se já existe, adiciona sufixo único
                if (System.IO.File.Exists(caminhoDestino))
                {
                    // An existing "ARQ.rem" leads to "ARQ_<yyyyMMddHHmmss>.rem". A second
                    // collision within the same second makes File.Move throw, which also ends up
                    // as false.
                    string nomeSem = System.IO.Path.GetFileNameWithoutExtension(info.NomeOriginal);
                    string ext = System.IO.Path.GetExtension(info.NomeOriginal);
                    string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    caminhoDestino = System.IO.Path.Combine(info.DiretorioBackup, $"{nomeSem}_{timestamp}{ext}");
                }

                // Move o arquivo
                System.IO.File.Move(info.CaminhoOrigem, caminhoDestino);
                // True only after the move succeeds.
                return true;
            }
            catch (Exception ex)
            {
                // Every failure is logged and reported only as false.
                Debug.WriteLine($"[SistemaManager] Erro ao mover para backup: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Informações sobre preparo de arquivo de remessa
    /// </summary>
    public class ArquivoRemessaInfo
    {
        public string CaminhoOrigem { get; set; } = null!;           // Caminho original na pasta monitorada
        public string NomeOriginal { get; set; } = null!;            // Nome original do arquivo
        public string NomeRenomeado { get; set; } = null!;           // Nome após renomeação automática
        /// <summary>
        /// PrepararArquivoRemessa sets this in both modes. Without HUB it points next to the source
        /// under the new name.
        /// </summary>
        public string? CaminhoStaging { get; set; }      // Caminho no staging (RemessaDir) se usar HUB
        public SistemaConfig Sistema { get; set; } = null!;          // Sistema associado
        public string Apelido { get; set; } = null!;                 // Apelido do diretório
        /// <summary>
        /// Copied from the monitored directory. MoverParaBackupAposEnvio uses it as the destination
        /// folder.
        /// </summary>
        public string DiretorioBackup { get; set; } = null!;         // Diretório de backup configurado
        /// <summary>
        /// PrepararArquivoRemessa sets this to the same value as UsandoHUB.
        /// </summary>
        public bool RequerCopiaParaStaging { get; set; }             // Se precisa copiar para staging
        public bool UsandoHUB { get; set; }                          // Se está usando diretórios personalizados
    }

    /// <summary>
    /// Informações de distribuição de retorno
    /// </summary>
    public class DistribuicaoRetorno
    {
        public SistemaConfig Sistema { get; set; } = null!;
        /// <summary>
        /// Null when the code from the file name matches no alias in the system.
        /// </summary>
        public ApelidoConfig? Apelido { get; set; }
        public string CodigoApelido { get; set; } = null!;
        public string? RetornoDir { get; set; }
        public string? BackupDir { get; set; }
        /// <summary>
        /// True only with a known alias that uses custom directories and has a custom return
        /// folder.
        /// </summary>
        public bool UsandoHUB { get; set; }

        public string GetDescricaoDestino()
        {
            // The friendly name is preferred, with the code as fallback, giving "SIGCB/HUB/ABC123"
            // when no friendly name is set.
            if (UsandoHUB && Apelido != null)
            {
                string identificador = !string.IsNullOrEmpty(Apelido.NomeAmigavel)
                    ? Apelido.NomeAmigavel
                    : Apelido.Apelido;
                return $"{Sistema.Nome}/HUB/{identificador}";
            }
            // Without HUB the text is "<system>/Retorno", whichever folder RetornoDir actually
            // resolved to.
            return $"{Sistema.Nome}/Retorno";
        }
    }
}
