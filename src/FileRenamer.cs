/*
 * Renames, moves and gathers data files by matching the dot-separated parts of their names, or
 * their folders, against alias entries read from a text config file. The constructor loads that
 * file into an in-memory map keyed by alias code, and the lookup and matching methods all read
 * that shared map, so LoadApelidos must run again after the file changes. ProcessFile and
 * RenameFiles handle incoming files: they find an alias in the name and then rename the file, move
 * it to a subfolder, do both, or send it to the alias's own return folder. The remittance methods
 * build names from a placeholder pattern, and the HUB pair copies files out of each alias's
 * remittance folder and later backs up or deletes the originals. The rename, process and HUB
 * methods catch I/O errors, report them through the optional log callback and hand back the
 * original path or a partial result, while the private helpers let errors rise to ProcessFile's
 * catch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace EDIAgente
{
    public class FileRenamer
    {
        /// <summary>
        /// Maps an alias code to its config, using the default case-sensitive comparer, so "abc" in
        /// a file name won't match an "ABC" entry. Dictionary enumeration order is not part of its
        /// contract, which matters for the first-match methods below.
        /// </summary>
        private Dictionary<string, ApelidoConfig> apelidos;
        /// <summary>
        /// Set once in the constructor and read again each time LoadApelidos runs.
        /// </summary>
        private string configFilePath;

        /// <summary>
        /// Loading here makes a new instance ready to match names. A missing config file leaves the
        /// map empty rather than failing.
        /// </summary>
        public FileRenamer(string configPath)
        {
            configFilePath = configPath;
            apelidos = new Dictionary<string, ApelidoConfig>();
            LoadApelidos();
        }

        /// <summary>
        /// Rebuilds the map from scratch, clearing it first so entries removed from the file
        /// disappear. Each line goes through ApelidoConfig.FromConfigLine, and lines it rejects
        /// with null are skipped. When two lines give the same alias, the later one overwrites the
        /// earlier.
        /// </summary>
        public void LoadApelidos()
        {
            apelidos.Clear();

            // A missing file is not an error: the map stays empty, and ProcessFile then returns
            // every path unchanged.
            if (!File.Exists(configFilePath))
                return;

            try
            {
                string[] lines = File.ReadAllLines(configFilePath, System.Text.Encoding.UTF8);

                foreach (string line in lines)
                {
                    ApelidoConfig config = ApelidoConfig.FromConfigLine(line);
                    if (config != null)
                    {
                        apelidos[config.Apelido] = config;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go only to debug output, so callers see a partly filled or empty map
                // instead of an exception; entries added before the failing line stay.
                System.Diagnostics.Debug.WriteLine($"Erro ao carregar apelidos de {configFilePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the alias code found in a dot-separated name, or null. The second part is tried
        /// first, and only if it isn't a key does the loop scan every part from the first. Example:
        /// "R.ABC.TXT" with ABC configured returns "ABC" at once, while "ABC.R.TXT" misses parts[1]
        /// and the scan finds "ABC" at index 0. fileName must be non-null, since Split is called on
        /// it.
        /// </summary>
        public string ExtrairApelidoDoArquivo(string fileName)
        {
            string[] parts = fileName.Split('.');

            // A name with no dot has a single part and cannot carry an alias.
            if (parts.Length < 2)
                return null;

            string apelidoCandidato = parts[1];

            if (apelidos.ContainsKey(apelidoCandidato))
            {
                return apelidoCandidato;
            }

            // Leftmost match wins: with "X.Y.ABC" and only ABC configured, the part at index 2 is
            // returned.
            for (int i = 0; i < parts.Length; i++)
            {
                if (apelidos.ContainsKey(parts[i]))
                {
                    return parts[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Null or empty codes return null without a lookup, because a Dictionary throws on a null
        /// key.
        /// </summary>
        public ApelidoConfig GetApelido(string codigo)
        {
            if (string.IsNullOrEmpty(codigo) || !apelidos.ContainsKey(codigo))
                return null;

            return apelidos[codigo];
        }

        // ===== RENOMEAÇÃO DE REMESSA =====

        public string GerarNomeRemessaPadronizado(string arquivoOriginal, string formato, string codigoSistema, string codigoApelido, string codigoCxa)
        {
            // Builds the name by plain text replacement of the placeholders in formato, in the
            // order below; any other placeholder stays literal. Example: formato
            // "{{SIS}}.{{APL}}.{{ORIGINAL}}.{{EXT}}" with system "cb", alias "loja" and file
            // "C:\in\arq.rem" gives "CB.LOJA.arq.REM". System, alias and extension are upper-cased
            // but CXA and the original name are not. codigoSistema and codigoApelido must be
            // non-null, because ToUpper is called on them.
            string nomeOriginal = Path.GetFileNameWithoutExtension(arquivoOriginal);
            // GetExtension keeps the leading dot, so it is trimmed and the pattern decides where a
            // dot goes. A file with no extension yields "".
            string extensao = Path.GetExtension(arquivoOriginal).TrimStart('.');
            // Local clock time: TIMESTAMP holds date and time together, DATA only "yyyyMMdd" and
            // HORA only "HHmmss".
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            string data = DateTime.Now.ToString("yyyyMMdd");
            string hora = DateTime.Now.ToString("HHmmss");

            return formato
                .Replace("{{SIS}}", codigoSistema.ToUpper())
                .Replace("{{APL}}", codigoApelido.ToUpper())
                .Replace("{{CXA}}", codigoCxa)
                .Replace("{{TIMESTAMP}}", timestamp)
                .Replace("{{DATA}}", data)
                .Replace("{{HORA}}", hora)
                .Replace("{{ORIGINAL}}", nomeOriginal)
                .Replace("{{EXT}}", extensao.ToUpper());
        }

        /// <summary>
        /// Renames a remittance file inside its own folder using the generated name and returns the
        /// new path. It returns the original path when the file doesn't exist or any step fails, so
        /// callers can always keep using the returned value.
        /// </summary>
        public string RenomearArquivoRemessa(string arquivoOriginal, string formato, string codigoSistema, string codigoApelido, string codigoCxa, Action<string, Color> logAction = null)
        {
            if (!File.Exists(arquivoOriginal))
                return arquivoOriginal;

            try
            {
                string directory = Path.GetDirectoryName(arquivoOriginal);
                string fileName = Path.GetFileName(arquivoOriginal);
                // Built inside the try, so a bad pattern or a null code becomes a logged failure
                // instead of an exception.
                string novoNome = GerarNomeRemessaPadronizado(arquivoOriginal, formato, codigoSistema, codigoApelido, codigoCxa);
                string caminhoNovo = Path.Combine(directory, novoNome);

                // Evita sobrescrever se já existir
                if (File.Exists(caminhoNovo))
                {
                    // The counter goes before the generated name's extension: if "CB.LOJA.arq.REM"
                    // exists, it tries "CB.LOJA.arq_1.REM", then "_2", until a name is free.
                    string nomeBase = Path.GetFileNameWithoutExtension(novoNome);
                    string extensao = Path.GetExtension(novoNome);
                    int contador = 1;

                    while (File.Exists(caminhoNovo))
                    {
                        caminhoNovo = Path.Combine(directory, $"{nomeBase}_{contador}{extensao}");
                        contador++;
                    }
                    // Refreshed so the log line shows the suffixed name that was actually used.
                    novoNome = Path.GetFileName(caminhoNovo);
                }

                // If the source vanished or is locked, File.Move throws and the catch returns the
                // original path.
                File.Move(arquivoOriginal, caminhoNovo);

                if (logAction != null)
                {
                    logAction($"   📝 Renomeado: {fileName} → {novoNome}\r\n", Color.DarkCyan);
                }

                return caminhoNovo;
            }
            catch (Exception ex)
            {
                if (logAction != null)
                {
                    logAction($"   ✗ Erro ao renomear {Path.GetFileName(arquivoOriginal)}: {ex.Message}\r\n", Color.Red);
                }
                return arquivoOriginal;
            }
        }

        /// <summary>
        /// Renomeia uma lista de arquivos de remessa
        /// Retorna a lista de caminhos atualizados
        /// </summary>
        public List<string> RenomearArquivosRemessa(List<string> arquivos, string formato, string codigoSistema, string codigoApelido, string codigoCxa, Action<string, Color> logAction = null)
        {
            // Output keeps input order and length, one entry per input. An entry equals its input
            // path when that file was missing or its rename failed.
            List<string> caminhosAtualizados = new List<string>();

            foreach (string arquivo in arquivos)
            {
                string novoCaminho = RenomearArquivoRemessa(arquivo, formato, codigoSistema, codigoApelido, codigoCxa, logAction);
                caminhosAtualizados.Add(novoCaminho);
            }

            return caminhosAtualizados;
        }

        // Identifica o apelido de um arquivo pelo diretorio de origem
        // Util para identificar qual configuracao usar na renomeacao de remessa
        public ApelidoConfig IdentificarApelidoPorDiretorioRemessa(string caminhoArquivo)
        {
            // Compared as text: trailing separators are trimmed and case is ignored, so "C:\rem\"
            // matches "c:\REM", but relative segments are not resolved. Only aliases with
            // TemRemessaPersonalizada are checked, and the first match in enumeration order wins
            // when two share a folder.
            string directory = Path.GetDirectoryName(caminhoArquivo);
            
            foreach (var apelido in apelidos)
            {
                if (apelido.Value.TemRemessaPersonalizada())
                {
                    // Normaliza os diretórios para comparação
                    string dirRemessaNormalizado = apelido.Value.RemessaDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string dirArquivoNormalizado = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    
                    if (dirRemessaNormalizado.Equals(dirArquivoNormalizado, StringComparison.OrdinalIgnoreCase))
                    {
                        return apelido.Value;
                    }
                }
            }
            
            return null;
        }

        // Retorna o primeiro apelido disponivel
        // Util como fallback quando nao encontrou especifico
        public ApelidoConfig GetPrimeiroApelido()
        {
            // Returns whichever entry the dictionary enumerates first, or null when the map is
            // empty. Dictionary does not promise this is the first line of the config file.
            foreach (var apelido in apelidos)
            {
                return apelido.Value;
            }
            return null;
        }

        /// <summary>
        /// Handles one incoming file and returns where it ends up. Missing files and an empty map
        /// are skipped, the name needs at least three dot parts, and the leftmost part that is an
        /// alias is used. The alias's custom return folder then takes priority over its configured
        /// action. Any exception, including one from the helper methods, is logged and the original
        /// path is returned.
        /// </summary>
        public string ProcessFile(string filePath, Action<string, Color> logAction = null)
        {
            if (!File.Exists(filePath))
                return filePath;

            if (apelidos.Count == 0)
                return filePath;

            try
            {
                string directory = Path.GetDirectoryName(filePath);
                string fileName = Path.GetFileName(filePath);
                string extension = Path.GetExtension(filePath);

                string[] parts = fileName.Split('.');

                // Three parts allow a prefix, an alias and an extension, as in "R.ABC.TXT".
                // "ABC.TXT" is left untouched even if ABC is an alias.
                if (parts.Length < 3)
                    return filePath;

                ApelidoConfig apelidoEncontrado = null;
                int parteIndex = -1;

                // Unlike ExtrairApelidoDoArquivo, there is no preference for parts[1]: with
                // "ABC.DEF.TXT" and both configured, ABC at index 0 wins. parteIndex records the
                // position so the rename helpers replace only that part.
                for (int i = 0; i < parts.Length; i++)
                {
                    if (apelidos.ContainsKey(parts[i]))
                    {
                        apelidoEncontrado = apelidos[parts[i]];
                        parteIndex = i;
                        break;
                    }
                }

                if (apelidoEncontrado == null)
                    return filePath;

                // HUB routing comes first: when the alias uses custom folders and has a return
                // folder, Acao is ignored.
                if (apelidoEncontrado.UsarDiretoriosPersonalizados && apelidoEncontrado.TemRetornoPersonalizado())
                {
                    return MoverParaDiretorioPersonalizado(filePath, fileName, apelidoEncontrado, logAction);
                }

                // The rename helpers change parts in place; it is not used here afterwards.
                switch (apelidoEncontrado.Acao)
                {
                    case AcaoApelido.Renomear:
                        return RenomearArquivo(filePath, fileName, parts, parteIndex, apelidoEncontrado, directory, extension, logAction);

                    case AcaoApelido.Mover:
                        return MoverParaPasta(filePath, fileName, apelidoEncontrado, directory, logAction);

                    case AcaoApelido.RenomearEMover:
                        return RenomearEMover(filePath, fileName, parts, parteIndex, apelidoEncontrado, directory, extension, logAction);

                    case AcaoApelido.Nenhum:
                        if (logAction != null)
                        {
                            logAction($"   ⚪ {fileName} → Nenhuma ação (configurado)\r\n", Color.Gray);
                        }
                        return filePath;

                    // Any other enum value leaves the file unchanged and writes no log line.
                    default:
                        return filePath;
                }
            }
            catch (Exception ex)
            {
                if (logAction != null)
                {
                    logAction($"   ✗ Erro ao processar {Path.GetFileName(filePath)}: {ex.Message}\r\n", Color.Red);
                }
                return filePath;
            }
        }

        /// <summary>
        /// Moves the file, name unchanged, into the alias's RetornoDir and creates that folder when
        /// absent. A failed folder creation is logged and returns the original path, but a failed
        /// move throws to ProcessFile.
        /// </summary>
        private string MoverParaDiretorioPersonalizado(string filePath, string fileName, ApelidoConfig apelido, Action<string, Color> logAction)
        {
            string diretorioDestino = apelido.RetornoDir;

            if (!Directory.Exists(diretorioDestino))
            {
                try
                {
                    Directory.CreateDirectory(diretorioDestino);

                    if (logAction != null)
                    {
                        logAction($"   📁 Pasta criada: {diretorioDestino}\r\n", Color.Green);
                    }
                }
                catch (Exception ex)
                {
                    if (logAction != null)
                    {
                        logAction($"   ✗ Erro ao criar pasta {diretorioDestino}: {ex.Message}\r\n", Color.Red);
                    }
                    return filePath;
                }
            }

            string caminhoDestino = Path.Combine(diretorioDestino, fileName);

            if (File.Exists(caminhoDestino))
            {
                // The suffix goes before the name's own extension, so "R.ABC.TXT" becomes
                // "R.ABC_1.TXT".
                caminhoDestino = GetUniqueFilePath(diretorioDestino, fileName, Path.GetExtension(fileName));
            }

            File.Move(filePath, caminhoDestino);

            if (logAction != null)
            {
                logAction($"   🔄 HUB: {apelido.Apelido} → {apelido.NomeAmigavel}\r\n", Color.FromArgb(138, 43, 226));
                logAction($"      📄 {fileName}\r\n", Color.Gray);
                logAction($"      📂 → {diretorioDestino}\r\n", Color.Gray);
            }

            return caminhoDestino;
        }

        /// <summary>
        /// Renames the file inside its current folder and returns the new path; move errors
        /// propagate to ProcessFile.
        /// </summary>
        private string RenomearArquivo(string filePath, string fileName, string[] parts, int partIndex, ApelidoConfig apelido, string directory, string extension, Action<string, Color> logAction)
        {
            // This writes into the caller's parts array; partIndex must be the index where the
            // alias was found, so only that segment changes. Example: "R.ABC.TXT" with
            // NomeAmigavel "Loja" becomes "R.Loja.TXT".
            parts[partIndex] = apelido.NomeAmigavel;
            string newFileName = string.Join(".", parts);
            string newPath = Path.Combine(directory, newFileName);

            if (File.Exists(newPath))
            {
                // The extension is taken from the new name, which keeps the friendly name even
                // when the alias was the last part.
                newPath = GetUniqueFilePath(directory, newFileName, Path.GetExtension(newFileName));
                newFileName = Path.GetFileName(newPath);
            }

            // The log below reports newFileName, which was refreshed when a suffix was needed.
            File.Move(filePath, newPath);

            if (logAction != null)
            {
                logAction($"   🔄 Renomeado: {apelido.Apelido} → {apelido.NomeAmigavel}\r\n", Color.DarkCyan);
                logAction($"      📄 {fileName} → {newFileName}\r\n", Color.Gray);
            }

            return newPath;
        }

        /// <summary>
        /// Keeps the name but moves the file into a subfolder named NomeAmigavel beside it:
        /// "C:\ret\R.ABC.TXT" with "Loja" becomes "C:\ret\Loja\R.ABC.TXT". Folder creation errors
        /// are not caught here; ProcessFile's catch handles them.
        /// </summary>
        private string MoverParaPasta(string filePath, string fileName, ApelidoConfig apelido, string directory, Action<string, Color> logAction)
        {
            string pastaCaminho = Path.Combine(directory, apelido.NomeAmigavel);

            if (!Directory.Exists(pastaCaminho))
            {
                Directory.CreateDirectory(pastaCaminho);

                if (logAction != null)
                {
                    logAction($"   📁 Pasta criada: {apelido.NomeAmigavel}\r\n", Color.Green);
                }
            }

            string newPath = Path.Combine(pastaCaminho, fileName);

            if (File.Exists(newPath))
            {
                newPath = GetUniqueFilePath(pastaCaminho, fileName, Path.GetExtension(fileName));
            }

            File.Move(filePath, newPath);

            if (logAction != null)
            {
                logAction($"   📂 Movido para pasta: {apelido.NomeAmigavel}\r\n", Color.DarkCyan);
                logAction($"      📄 {fileName}\r\n", Color.Gray);
            }

            return newPath;
        }

        /// <summary>
        /// Combines both actions: "C:\ret\R.ABC.TXT" with NomeAmigavel "Loja" ends as
        /// "C:\ret\Loja\R.Loja.TXT". The collision check runs inside the new subfolder, not in the
        /// original folder.
        /// </summary>
        private string RenomearEMover(string filePath, string fileName, string[] parts, int partIndex, ApelidoConfig apelido, string directory, string extension, Action<string, Color> logAction)
        {
            // Same in-place change of the caller's parts array as in RenomearArquivo.
            parts[partIndex] = apelido.NomeAmigavel;
            string newFileName = string.Join(".", parts);

            string pastaCaminho = Path.Combine(directory, apelido.NomeAmigavel);

            if (!Directory.Exists(pastaCaminho))
            {
                Directory.CreateDirectory(pastaCaminho);

                if (logAction != null)
                {
                    logAction($"   📁 Pasta criada: {apelido.NomeAmigavel}\r\n", Color.Green);
                }
            }

            string newPath = Path.Combine(pastaCaminho, newFileName);

            if (File.Exists(newPath))
            {
                newPath = GetUniqueFilePath(pastaCaminho, newFileName, Path.GetExtension(newFileName));
                newFileName = Path.GetFileName(newPath);
            }

            File.Move(filePath, newPath);

            if (logAction != null)
            {
                logAction($"   🔄📂 Renomeado e Movido: {apelido.Apelido} → {apelido.NomeAmigavel}\r\n", Color.DarkCyan);
                logAction($"      📄 {fileName} → {apelido.NomeAmigavel}/{newFileName}\r\n", Color.Gray);
            }

            return newPath;
        }

        /// <summary>
        /// Appends _1, _2, ... before the extension until the name is free. Example: with "a.txt"
        /// and "a_1.txt" taken, it returns "a_2.txt". The base name comes from
        /// Path.GetFileNameWithoutExtension, but the extension argument is what is appended, so
        /// callers must pass the file's own extension.
        /// </summary>
        private string GetUniqueFilePath(string directory, string fileName, string extension)
        {
            string baseFileName = Path.GetFileNameWithoutExtension(fileName);
            string fullPath = Path.Combine(directory, fileName);
            int counter = 1;

            // If the first name is free, the loop never runs and that path is returned as is. The
            // counter restarts at 1 on every call.
            while (File.Exists(fullPath))
            {
                string newFileName = $"{baseFileName}_{counter}{extension}";
                fullPath = Path.Combine(directory, newFileName);
                counter++;
            }

            return fullPath;
        }

        /// <summary>
        /// Runs ProcessFile on each path in order. Output keeps input order and length, with
        /// unchanged paths for files that were skipped or failed.
        /// </summary>
        public List<string> RenameFiles(List<string> filePaths, Action<string, Color> logAction = null)
        {
            List<string> newListPath = new List<string>();

            foreach (string oldPath in filePaths)
            {
                string newFilePath = ProcessFile(oldPath, logAction);
                newListPath.Add(newFilePath);
            }

            return newListPath;
        }

        public bool HasApelidos()
        {
            return apelidos.Count > 0;
        }

        public int GetApelidosCount()
        {
            return apelidos.Count;
        }

        public Dictionary<string, ApelidoConfig> GetApelidos()
        {
            // A new dictionary, so callers adding or removing keys don't change this instance's
            // map.
            return new Dictionary<string, ApelidoConfig>(apelidos);
        }

        public List<ApelidoConfig> GetApelidosComDiretoriosPersonalizados()
        {
            List<ApelidoConfig> result = new List<ApelidoConfig>();

            foreach (var apelido in apelidos)
            {
                // The flag alone decides; the folder settings are not checked, so a listed alias
                // may have no return or remittance folder.
                if (apelido.Value.UsarDiretoriosPersonalizados)
                {
                    result.Add(apelido.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// True when at least one alias has the custom-folder flag. As in the list above, folder
        /// settings are not checked.
        /// </summary>
        public bool HasModoHUB()
        {
            foreach (var apelido in apelidos)
            {
                if (apelido.Value.UsarDiretoriosPersonalizados)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Copies files from each HUB alias's remittance folder into hubRemessaDir and returns one
        /// entry per copied file, holding the source path, alias code and backup folder. Sources
        /// are copied, not moved, so they stay in place until MoverParaBackupHUB runs with this
        /// returned list.
        /// </summary>
        public List<ArquivoColetadoHUB> ColetarArquivosRemessaHUB(string hubRemessaDir, string[] extensoesPermitidas, Action<string, Color> logAction = null)
        {
            List<ArquivoColetadoHUB> arquivos = new List<ArquivoColetadoHUB>();

            foreach (var item in apelidos)
            {
                ApelidoConfig apelido = item.Value;

                if (!apelido.UsarDiretoriosPersonalizados || !apelido.TemRemessaPersonalizada())
                    continue;

                string dirOrigem = apelido.RemessaDir;

                // A missing source folder only triggers a warning, and the remaining aliases are
                // still collected.
                if (!Directory.Exists(dirOrigem))
                {
                    if (logAction != null)
                    {
                        logAction($"   ⚠ Pasta não encontrada: {dirOrigem}\r\n", Color.Orange);
                    }
                    continue;
                }

                try
                {
                    // With no search pattern, GetFiles lists only the folder's top level, not its
                    // subfolders.
                    string[] files = Directory.GetFiles(dirOrigem);

                    foreach (string filePath in files)
                    {
                        // Filtra por extensão
                        string extensao = Path.GetExtension(filePath).ToUpper();
                        bool extensaoPermitida = false;

                        // Entries are normalised before comparison: "rem", " .REM " and ".rem" all
                        // match a file ending in ".Rem". An empty extensoesPermitidas array
                        // collects nothing.
                        foreach (string ext in extensoesPermitidas)
                        {
                            string extClean = ext.Trim();
                            if (!extClean.StartsWith(".")) extClean = "." + extClean;
                            if (extensao.Equals(extClean, StringComparison.OrdinalIgnoreCase))
                            {
                                extensaoPermitida = true;
                                break;
                            }
                        }

                        if (!extensaoPermitida)
                            continue;

                        // Copia para pasta HUB de remessa
                        string fileName = Path.GetFileName(filePath);
                        string destPath = Path.Combine(hubRemessaDir, fileName);

                        // hubRemessaDir must already exist; otherwise File.Copy throws and the
                        // catch below reports it for this alias. A name clash gets the counter
                        // suffix, so "A.REM" becomes "A_1.REM".
                        if (File.Exists(destPath))
                        {
                            destPath = GetUniqueFilePath(hubRemessaDir, fileName, Path.GetExtension(filePath));
                        }

                        File.Copy(filePath, destPath);

                        // Diretório de backup do parceiro
                        string backupDir = apelido.TemBackupPersonalizado() ? apelido.BackupDir : "";

                        // The entry keeps the original source path, not destPath. An empty backup
                        // folder tells MoverParaBackupHUB to delete the source instead of moving
                        // it.
                        arquivos.Add(new ArquivoColetadoHUB(filePath, apelido.Apelido, backupDir));

                        if (logAction != null)
                        {
                            logAction($"   📤 HUB: {apelido.NomeAmigavel} → {fileName}\r\n", Color.FromArgb(138, 43, 226));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the rest of this alias's folder, but files already copied
                    // stay in the returned list and the next alias is still processed.
                    if (logAction != null)
                    {
                        logAction($"   ✗ Erro ao coletar de {apelido.NomeAmigavel}: {ex.Message}\r\n", Color.Red);
                    }
                }
            }

            return arquivos;
        }

        /// <summary>
        /// Finishes a HUB collection. Each entry whose source still exists is moved into its backup
        /// folder, which is created if needed and uses a counter suffix on clashes. When no backup
        /// folder was recorded, the source is deleted instead. Each file's error is logged and the
        /// loop goes on.
        /// </summary>
        public void MoverParaBackupHUB(List<ArquivoColetadoHUB> arquivos, Action<string, Color> logAction = null)
        {
            foreach (var arquivo in arquivos)
            {
                // Sources already gone, for example after an earlier call with the same list, are
                // skipped without a log line.
                if (!File.Exists(arquivo.CaminhoOrigem))
                    continue;

                try
                {
                    if (!string.IsNullOrEmpty(arquivo.DiretorioBackup))
                    {
                        // Cria pasta backup se não existir
                        if (!Directory.Exists(arquivo.DiretorioBackup))
                        {
                            Directory.CreateDirectory(arquivo.DiretorioBackup);
                        }

                        string fileName = Path.GetFileName(arquivo.CaminhoOrigem);
                        string destPath = Path.Combine(arquivo.DiretorioBackup, fileName);

                        // Se já existir, adiciona contador
                        if (File.Exists(destPath))
                        {
                            destPath = GetUniqueFilePath(arquivo.DiretorioBackup, fileName, Path.GetExtension(arquivo.CaminhoOrigem));
                        }

                        // Moving rather than copying takes the handled file out of the remittance
                        // folder, so the next collection won't copy it again.
                        File.Move(arquivo.CaminhoOrigem, destPath);

                        if (logAction != null)
                        {
                            logAction($"   📦 Backup HUB: {fileName} → {arquivo.DiretorioBackup}\r\n", Color.Gray);
                        }
                    }
                    else
                    {
                        // Sem backup configurado, remove o arquivo
                        File.Delete(arquivo.CaminhoOrigem);
                    }
                }
                catch (Exception ex)
                {
                    if (logAction != null)
                    {
                        logAction($"   ⚠ Erro ao fazer backup: {ex.Message}\r\n", Color.Orange);
                    }
                }
            }
        }
    }
}
