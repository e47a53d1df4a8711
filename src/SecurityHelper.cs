/*
 * Builds a machine fingerprint (HWID) and seals an installation code to it in an auth.key file.
 * GerarHWID hashes WMI hardware serials into 32 hex digits, or uses a set of environment values
 * when no serial is found. CriarAuthKey joins the code, HWID and local time with '|', appends an
 * HMAC-SHA256 signature, AES-encrypts the text and writes it as Base64. ValidarAuthKey reverses
 * those steps, then checks the signature and then the HWID against the current machine.
 * ExtrairDadosAuthKey only decrypts, and the two log builders return plain-text reports.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Management;

namespace EDIAgente
{
    /// <summary>
    /// Both the HMAC key and the AES key and IV derive from SECRET_KEY, so files written under one
    /// value fail to decrypt or verify under another.
    /// </summary>
    public static class SecurityHelper
    {
        // Chave secreta para assinar auth.key (USAR VALOR FORTE EM PRODUÇÃO)
        private const string SECRET_KEY = "<SECRET_KEY_PLACEHOLDER>";

        // ═══════════════════════════════════════════════════════════
        // GERAR HWID - VERSÃO 2.5 (Compatível .NET Framework 4.8)
        // ═══════════════════════════════════════════════════════════
        public static string GerarHWID()
        {
            StringBuilder sb = new StringBuilder();
            // temHardware records whether any WMI query produced a non-empty value; the hardware
            // path is taken only then.
            bool temHardware = false;

            // An exception from any query, even after earlier values were appended, discards the
            // hardware data and sends control to the fallback.
            try
            {
                // ==========================================
                // CPU ID (Processador)
                // ==========================================
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    // Every processor's ProcessorId is appended in enumeration order, so a
                    // multi-socket machine concatenates several IDs.
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string cpuId = mo["ProcessorId"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(cpuId))
                        {
                            sb.Append(cpuId);
                            temHardware = true;
                        }
                        mo.Dispose();
                    }
                }

                // ==========================================
                // Motherboard Serial (Placa-mãe)
                // ==========================================
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string mbSerial = mo["SerialNumber"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(mbSerial))
                        {
                            sb.Append(mbSerial);
                            temHardware = true;
                        }
                        mo.Dispose();
                    }
                }

                // ==========================================
                // HDD Serial (Disco Rígido Principal)
                // ==========================================
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string diskSerial = mo["SerialNumber"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(diskSerial))
                        {
                            sb.Append(diskSerial);
                            temHardware = true;
                        }
                        mo.Dispose();
                        // The break sits outside the if, so only the first disk returned is
                        // consulted even when its serial is empty.
                        break; // Apenas primeiro disco
                    }
                }
            }
            catch
            {
                // Se ManagementObjectSearcher falhar completamente
                temHardware = false;
            }

            // Se conseguiu hardware, usar (método original)
            if (temHardware && sb.Length > 0)
            {
                // Values are concatenated without separators, e.g. CPU id followed by board serial
                // and disk serial; a change to any one of them, such as replacing the first disk,
                // gives a different HWID.
                return GerarHashHWID(sb.ToString());
            }

            // ==========================================
            // FALLBACK: Hardware não identificável
            // Usar identificadores alternativos
            // ==========================================
            sb.Clear();

            // Machine Name
            try { sb.Append(Environment.MachineName ?? ""); } catch { }

            // Usuário Windows
            try { sb.Append(Environment.UserName ?? ""); } catch { }

            // Domínio
            try { sb.Append(Environment.UserDomainName ?? ""); } catch { }

            // Processor Count (número de cores)
            try { sb.Append(Environment.ProcessorCount.ToString()); } catch { }

            // Pasta do Windows
            try { sb.Append(Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? ""); } catch { }

            // MAC Address (método alternativo - compatível .NET Framework)
            try
            {
                // The fallback string includes the user name, so on this path different Windows
                // users on one machine get different HWIDs. Only the first adapter that is up, is
                // not loopback and has at least 12 hex characters is used; a 6-byte MAC prints as
                // exactly 12.
                var networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (var nic in networkInterfaces)
                {
                    if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    {
                        string macStr = nic.GetPhysicalAddress().ToString();
                        if (!string.IsNullOrEmpty(macStr) && macStr.Length >= 12)
                        {
                            sb.Append(macStr);
                            break; // Primeira interface válida
                        }
                    }
                }
            }
            catch
            {
                // Ignorar erro
            }

            // Rótulo e tamanho total do volume C
            try
            {
                // Relabelling or resizing the C volume changes these two values and so changes the
                // fallback HWID; a drive that is not ready adds nothing.
                var volumeInfo = new System.IO.DriveInfo("C");
                if (volumeInfo.IsReady)
                {
                    sb.Append(volumeInfo.VolumeLabel ?? "");
                    sb.Append(volumeInfo.TotalSize.ToString());
                }
            }
            catch { }

            // Data de criação da pasta do Windows
            try
            {
                string sysPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                var dirInfo = new System.IO.DirectoryInfo(sysPath);
                // The UTC creation ticks of the Windows folder add a value that normally differs
                // between installations.
                sb.Append(dirInfo.CreationTimeUtc.Ticks.ToString());
            }
            catch { }

            // Se ainda assim não tiver muita informação, adicionar GUID persistente
            if (sb.Length < 20)
            {
                // The GUID file is only used when everything above produced fewer than 20
                // characters; it lives under LocalApplicationData so later calls read back the
                // same value.
                try
                {
                    string machineIdPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        ".edi_machine_id"
                    );

                    if (File.Exists(machineIdPath))
                    {
                        sb.Append(File.ReadAllText(machineIdPath));
                    }
                    else
                    {
                        // Format "N" gives 32 hex digits without dashes.
                        string newGuid = Guid.NewGuid().ToString("N");
                        File.WriteAllText(machineIdPath, newGuid);
                        sb.Append(newGuid);
                    }
                }
                catch
                {
                    // Último fallback: nome do computador é suficiente
                    sb.Append(Environment.MachineName ?? "MACHINE");
                    // If the file can't be read or written, machine and user names are appended
                    // instead, so the result still repeats for that user and machine.
                    sb.Append(Environment.UserName ?? "USER");
                }
            }

            // Gerar hash do fallback
            return GerarHashHWID(sb.ToString());
        }

        // ==========================================
        // Método auxiliar: Gerar hash final
        // ==========================================
        private static string GerarHashHWID(string dados)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(dados));
                StringBuilder hashHex = new StringBuilder();
                
                // Only the first 16 of the 32 digest bytes are used: i takes 0, 4, 8 and 12. Each
                // 4-byte block, e.g. "AB-CD-EF-01" from BitConverter, loses its dashes to become
                // "ABCDEF01", and the blocks are joined with '-', giving 35 characters.
                for (int i = 0; i < 16; i += 4)
                {
                    if (i > 0) hashHex.Append("-");
                    hashHex.Append(BitConverter.ToString(bytes, i, 4).Replace("-", ""));
                }

                return hashHex.ToString(); // Formato: XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX
            }
        }

        // ==========================================
        // Criar auth.key
        // ==========================================
        public static void CriarAuthKey(string codigoCxa, string hwid, string destino)
        {
            try
            {
                // Formato: CODIGO_CXA | HWID | DATA_HORA
                string dataHora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The timestamp is local time and is signed, but ValidarAuthKey never checks its
                // age, so it does not expire the key. A '|' inside codigoCxa would add a field and
                // make ValidarAuthKey reject the file.
                string rawData = $"{codigoCxa}|{hwid}|{dataHora}";

                // Assinar com HMAC
                string signature = GerarHMAC(rawData);

                // Data + Signature
                string authData = $"{rawData}|{signature}";

                // Criptografar
                string encrypted = Criptografar(authData);

                // Salvar em destino
                string authPath = Path.Combine(destino, "auth.key");
                // Overwrites any existing auth.key; destino must already exist or WriteAllText
                // throws.
                File.WriteAllText(authPath, encrypted, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Only the message is carried over, so the original exception type and stack trace
                // are lost to callers.
                throw new Exception($"Erro ao criar auth.key: {ex.Message}");
            }
        }

        // ==========================================
        // Validar auth.key
        // ==========================================
        public static bool ValidarAuthKey(string authPath, out string mensagemErro)
        {
            mensagemErro = "";

            try
            {
                // Verificar se existe
                if (!File.Exists(authPath))
                {
                    mensagemErro = "Arquivo auth.key não encontrado";
                    return false;
                }

                // Ler e descriptografar
                string encrypted = File.ReadAllText(authPath, System.Text.Encoding.UTF8);
                // Bad Base64 or a file encrypted under another key throws here and surfaces
                // through the catch as "Erro ao validar" rather than as corruption.
                string decrypted = Descriptografar(encrypted);

                // Separar dados | signature
                string[] parts = decrypted.Split('|');
                // Exactly four fields are expected: code, HWID, timestamp and signature. A Base64
                // signature never contains '|', so only extra '|' in the data fields can change
                // the count.
                if (parts.Length != 4)
                {
                    mensagemErro = "Arquivo auth.key corrompido";
                    return false;
                }

                string cxa = parts[0];
                string hwid = parts[1];
                string timestamp = parts[2];
                string signature = parts[3];

                // Validar assinatura
                string rawData = $"{cxa}|{hwid}|{timestamp}";
                // The signature is recomputed over the three fields joined again, so any change to
                // code, HWID or timestamp no longer matches under plain string comparison.
                string expectedSignature = GerarHMAC(rawData);

                if (signature != expectedSignature)
                {
                    mensagemErro = "Assinatura inválida - arquivo adulterado";
                    return false;
                }

                // Validar HWID
                string hwidAtual = GerarHWID();
                if (hwidAtual != hwid)
                {
                    mensagemErro = $"Esta instalação não está autorizada para este computador\n\nHWID Esperado: {hwid}\nHWID Detectado: {hwidAtual}";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                mensagemErro = $"Erro ao validar: {ex.Message}";
                return false;
            }
        }

        // ==========================================
        // Extrair CXA do auth.key (sem validar HWID)
        // ==========================================
        public static bool ExtrairDadosAuthKey(string authPath, out string codigoCxa, out string hwid)
        {
            codigoCxa = "";
            hwid = "";

            try
            {
                if (!File.Exists(authPath)) return false;

                string encrypted = File.ReadAllText(authPath, System.Text.Encoding.UTF8);
                string decrypted = Descriptografar(encrypted);

                string[] parts = decrypted.Split('|');
                // Unlike ValidarAuthKey, this checks neither the signature nor the HWID and
                // accepts any decrypted text with at least two fields; on false both outputs stay
                // empty.
                if (parts.Length >= 2)
                {
                    codigoCxa = parts[0];
                    hwid = parts[1];
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        // ==========================================
        // Criptografia/Descriptografia + HMAC
        // ==========================================
        private static string GerarHMAC(string data)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SECRET_KEY)))
            {
                // The key is the UTF-8 bytes of SECRET_KEY, and the 32-byte digest becomes a
                // 44-character Base64 string.
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                return Convert.ToBase64String(hash);
            }
        }

        private static string Criptografar(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                // This constructor uses the default iteration count with a fixed salt, so the same
                // key and IV result on every call; Descriptografar must derive them with the same
                // salt and in the same order, first 32 bytes for the key and the next 16 for the
                // IV.
                using (var pdb = new Rfc2898DeriveBytes(SECRET_KEY, 
                    new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d })) // SALT_PLACEHOLDER
                {
                    aes.Key = pdb.GetBytes(32); // 256-bit key
                    aes.IV = pdb.GetBytes(16);  // 128-bit IV
                }

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        using (var sw = new StreamWriter(cs))
                        {
                            sw.Write(plainText);
                        }
                        // The StreamWriter is closed first so the CryptoStream writes its final
                        // padded block; reading ms before that would return truncated ciphertext.
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
        }

        private static string Descriptografar(string cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                using (var pdb = new Rfc2898DeriveBytes(SECRET_KEY, 
                    new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d })) // SALT_PLACEHOLDER
                {
                    aes.Key = pdb.GetBytes(32);
                    aes.IV = pdb.GetBytes(16);
                }

                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                // A wrong key usually makes the CryptoStream throw on padding when the final block
                // is read; both callers catch that.
                using (var ms = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (var sr = new StreamReader(cs))
                        {
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
        }

        // ==========================================
        // Log de instalação
        // ==========================================
        public static string GerarLogInstalacao(string codigoCxa, string hwid)
        {
            // Only builds the text; storing or showing it is up to the caller. The CXA line prints
            // the code as a cxa_<code>.zip file name.
            StringBuilder log = new StringBuilder();

            log.AppendLine("═══════════════════════════════════════");
            log.AppendLine("INSTALAÇÃO EDI AGENTE");
            log.AppendLine("═══════════════════════════════════════");
            log.AppendLine($"CXA: cxa_{codigoCxa}.zip");
            log.AppendLine($"Data/Hora: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            log.AppendLine($"HWID: {hwid}");
            log.AppendLine($"Máquina: {Environment.MachineName}");
            log.AppendLine($"Usuário: {Environment.UserName}");
            log.AppendLine($"Sistema: {Environment.OSVersion}");
            log.AppendLine($"Versão Instalador: 2.5.0");
            log.AppendLine("═══════════════════════════════════════");

            return log.ToString();
        }

        // ==========================================
        // Log de tentativa bloqueada
        // ==========================================
        public static string GerarLogTentativaInvalida(string hwidEsperado, string hwidAtual)
        {
            // Same framed layout as the installation log, but it takes the expected and detected
            // HWIDs so they appear side by side with a BLOQUEADO status.
            StringBuilder log = new StringBuilder();

            log.AppendLine("═══════════════════════════════════════");
            log.AppendLine("⚠️ TENTATIVA DE EXECUÇÃO BLOQUEADA");
            log.AppendLine("═══════════════════════════════════════");
            log.AppendLine($"Data/Hora: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            log.AppendLine($"HWID Esperado: {hwidEsperado}");
            log.AppendLine($"HWID Detectado: {hwidAtual}");
            log.AppendLine($"Máquina: {Environment.MachineName}");
            log.AppendLine($"Usuário: {Environment.UserName}");
            log.AppendLine($"Sistema: {Environment.OSVersion}");
            log.AppendLine($"Status: BLOQUEADO");
            log.AppendLine("═══════════════════════════════════════");

            return log.ToString();
        }
    }
}
