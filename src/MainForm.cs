/*
 * Runs the main window of an EDI transfer agent. On load it checks an auth key, builds a
 * SistemaManager from config files beside the executable, fetches portal permissions (falling back
 * to a cache) and starts approval polling and broadcast timers. A transfer flows through four
 * methods in order. RunCommand stages outbound files per system. ExecuteJavaCommand runs a Java
 * jar and parses its output. Proc_Exited finds and routes newly received files.
 * FinalizarExecucaoAsync awaits uploads, reads the jar's log to choose files for backup and
 * re-enables the toolbar. These steps share per-run fields that RunCommand and ExecuteJavaCommand
 * reset.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Net;

namespace EDIAgente
{
    /// <summary>
    /// Most work runs on the UI thread, but the Java process raises its output and exit events on
    /// thread-pool threads. The methods those events reach (ProcessLine, Proc_Exited,
    /// FinalizarExecucaoAsync and the logging helpers) check InvokeRequired and marshal control
    /// access back to the UI thread with a blocking Invoke.
    /// </summary>
    public class MainForm : Form
    {
        private MenuStrip menuStrip;
        private FlowLayoutPanel toolbarPanel;
        private Button btnUpdate;
        private Button btnEnviarReceber;
        private Button btnEnviar;
        private Button btnReceber;
        private Button btnEdiWeb;
        private ToolStripMenuItem menuEdiWeb;
        private ToolStripMenuItem menuEdiWebPortal;
        private ToolStripMenuItem menuEdiWebRemessas;
        private ToolStripMenuItem menuEdiWebRetornos;
        private ToolStripMenuItem menuEdiWebSincronizar;
        private RichTextBox logTextBox;
        private ProgressBar progress;
        private Label lblVersion;
        private Label lblIntegradora;
        private Panel progressPanel;
        /// <summary>
        /// Created in InicializarAposValidacao only after the auth key passes, so it is null before
        /// that; AplicarModoOperacao returns early in that case.
        /// </summary>
        private SistemaManager sistemaManager;
        /// <summary>
        /// Holds the argument string of the current run, such as "--transfer all". ProcessLine
        /// matches substrings of it to interpret "ok" lines, and Proc_Exited compares it exactly to
        /// pick the summary. It keeps the requested command even when RunCommand hands the jar a
        /// download-only argument.
        /// </summary>
        private string currentCommand;
        /// <summary>
        /// Counts "ok" lines from the jar that ProcessLine treats as sent files; it is reset to
        /// zero at the start of each run and read only by the summaries.
        /// </summary>
        private int sentFilesCount = 0;
        /// <summary>
        /// Counts new return files found and placed by Proc_Exited, including ones with no
        /// identified destination; it is reset per run.
        /// </summary>
        private int receivedFilesCount = 0;
        private FileRenamer fileRenamer;

        /// <summary>
        /// CheckForUpdates fetches the version manifest from here. Its scheme, host and port also
        /// bound where AtualizarAutomaticamente may download an executable from.
        /// </summary>
        private const string UPDATE_URL = "https://updates.example/edi-updates/version.json";
        /// <summary>
        /// Both endpoints are static and set once by CarregarModoAmbiente in the constructor,
        /// before any request is built. Every request URL in this class is formed by appending a
        /// path to one of them.
        /// </summary>
        private static string EDIWEB_URL;
        private static string EDIWEB_API_URL;
        /// <summary>
        /// Static and decided in the constructor, before InitializeComponents and SetupProgressBar
        /// read it for the title, the environment label and the version colour. A change takes
        /// effect only after a restart.
        /// </summary>
        private static bool modoDesenvolvimento = false;
        /// <summary>
        /// A dev.mode file counts only when its trimmed text starts with this value.
        /// CriarArquivoDevMode writes it followed by a timestamp and the machine name.
        /// </summary>
        private const string DEV_MODE_SIGNATURE = "EDIAGENTE_DEV_MODE_ACTIVE";

        private string javaPath = @"C:\Program Files\Java\jdk-11\bin\java.exe";
        private string ediDir = @"C:\Caixa\alderex\@EDIE Agente\edi";
        /// <summary>
        /// Shown in the title, the About box and the version label. It is also compared with the
        /// manifest version through System.Version, so it must stay in a dotted numeric form that
        /// Version can parse.
        /// </summary>
        private string versaoAplicacao = "2.14.0";
            
        /// <summary>
        /// ExtrairDadosAuthKey fills this from the auth key before InicializarAposValidacao runs,
        /// and sets it to "UNKNOWN" if extraction throws. It is sent with every portal request and
        /// prefixed with "cxa_" in logs and sync lines.
        /// </summary>
        private string codigoCxa = "";
        private string hwid = "";
        /// <summary>
        /// Append-only text file beside the executable with one line per synced file,
        /// "hash|cxa_code|name|time|system". Only the first field is read back, as the set of
        /// hashes already synced.
        /// </summary>
        private string syncLogPath;
        /// <summary>
        /// The four permission flags default to false and are set only by
        /// ConsultarPermissoesNoServidor or the cache fallback. They gate the portal controls, the
        /// automatic uploads after each transfer and the approval polling.
        /// </summary>
        private bool ediwebEnabled = false;
        private bool syncInbound = false;
        private bool syncOutbound = false;
        private bool requireApproval = false;
        /// <summary>
        /// Holds keys of the form "code_md5_filename" uploaded during the current run, so the same
        /// file is not posted twice within one run. It is cleared at the start of RunCommand.
        /// </summary>
        private HashSet<string> arquivosEnviados = new HashSet<string>();
        
        /// <summary>
        /// True from just before the Java process starts until FinalizarExecucaoAsync has finished
        /// the backup step. While it is set, the window refuses to close and broadcast fetches are
        /// skipped.
        /// </summary>
        private bool isExecuting = false;
        private Process currentJavaProcess = null;
        /// <summary>
        /// Holds upload tasks started during a run: one per staged outbound file and one per group
        /// of received files. FinalizarExecucaoAsync awaits them all before the backup step and
        /// then clears the list.
        /// </summary>
        private List<Task> pendingUploads = new List<Task>();
        /// <summary>
        /// Message from the most recent failed upload; SincronizarArquivosOffline shows it next to
        /// a file that failed.
        /// </summary>
        private string ultimoErroUpload = "";
        
        private string optionsConfigPath;
        private bool mostrarLembrete = true;
        
        private System.Windows.Forms.Timer pollingTimer;
        /// <summary>
        /// 120000 ms gives one approval check every two minutes.
        /// </summary>
        private const int POLLING_INTERVAL = 120000;
        
        private System.Windows.Forms.Timer broadcastTimer;
        /// <summary>
        /// One-shot timer for the first broadcast, ten seconds after start. It disposes itself and
        /// is set to null on its first tick.
        /// </summary>
        private System.Windows.Forms.Timer primeiroExibicaoTimer;
        
        private Label lblAmbiente;
        /// <summary>
        /// Taken just before the Java process starts. AnalisarLogEdi uses it, less two seconds, to
        /// skip log lines from earlier runs.
        /// </summary>
        private DateTime inicioExecucaoEdi;
        
        /// <summary>
        /// Full paths of return files received in the current run. Entries are updated as files are
        /// moved or renamed, so the summaries and uploads see each file's final location.
        /// </summary>
        private List<string> newReceivedFiles = new List<string>();
        /// <summary>
        /// Outbound files staged by ProcessFilesForUploadHUB in this run. After the run, only those
        /// whose renamed name appears as sent in the jar log are moved to backup.
        /// </summary>
        private List<ArquivoRemessaInfo> arquivosParaBackup = new List<ArquivoRemessaInfo>();
        
        /// <summary>
        /// While DateTime.Now is before this instant, broadcast alerts are dropped so they do not
        /// cover a timed alert from the app itself. It starts at MinValue, so broadcasts can show
        /// from the start.
        /// </summary>
        private DateTime alertaSistemaAte = DateTime.MinValue;
        /// <summary>
        /// Makes the "connected" message appear once per run; ExecuteJavaCommand resets it and
        /// MostrarMensagemConectado sets it.
        /// </summary>
        private bool conectadoMostrado = false;

        /// <summary>
        /// The environment is chosen first because the endpoints, the title and the labels built
        /// below depend on modoDesenvolvimento. The ServicePointManager settings are process-wide,
        /// so they apply to every HttpWebRequest and WebClient call the form makes later.
        /// </summary>
        public MainForm()
        {
            CarregarModoAmbiente();

            // Enables every listed protocol version for outgoing HTTPS; the client and server
            // negotiate one of them per connection.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | 
                                                               System.Net.SecurityProtocolType.Tls | 
                                                               System.Net.SecurityProtocolType.Tls11 | 
                                                               System.Net.SecurityProtocolType.Tls12;
            // The callback accepts a server certificate only when SslPolicyErrors is None.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = 
                new System.Net.Security.RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None);
            
            // Form POSTs send their body at once instead of first waiting for an HTTP 100-Continue
            // reply.
            System.Net.ServicePointManager.Expect100Continue = false;
            // Allows up to ten simultaneous connections per host. This matters because one upload
            // task per staged file can be in flight at the same time.
            System.Net.ServicePointManager.DefaultConnectionLimit = 10;

            InitializeComponents();
            SetupMenuStrip();
            SetupToolbar();
            SetupLogBox();
            SetupProgressBar();

            // The auth check and server calls run in the Load handler rather than here, so the
            // window exists when dialogs and log lines are shown.
            this.Load += MainForm_Load;
            this.FormClosing += MainForm_FormClosing;
        }

        #region Modo Ambiente (Dev/Produção)

        /// <summary>
        /// A dev.mode file beside the executable picks the endpoints. A file starting with the
        /// signature selects the development endpoints. A file with any other content is deleted (a
        /// failed delete is ignored) and production is used. No file at all also means production.
        /// </summary>
        private void CarregarModoAmbiente()
        {
            string devModePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "dev.mode");
            
            if (File.Exists(devModePath))
            {
                if (ValidarArquivoDevMode(devModePath))
                {
                    modoDesenvolvimento = true;
                    EDIWEB_URL = "http://ediweb-dev.example";
                    EDIWEB_API_URL = "http://ediweb-dev.example/api";
                }
                else
                {
                    modoDesenvolvimento = false;
                    EDIWEB_URL = "https://ediweb.example";
                    EDIWEB_API_URL = "https://ediweb.example/api";
                    
                    try { File.Delete(devModePath); } catch { }
                }
            }
            else
            {
                modoDesenvolvimento = false;
                EDIWEB_URL = "https://ediweb.example";
                EDIWEB_API_URL = "https://ediweb.example/api";
            }
        }

        /// <summary>
        /// Returns false both for content without the signature and for any read error, so the
        /// caller treats an unreadable file like a wrong one and deletes it.
        /// </summary>
        private bool ValidarArquivoDevMode(string caminho)
        {
            try
            {
                string conteudo = File.ReadAllText(caminho).Trim();
                return conteudo.StartsWith(DEV_MODE_SIGNATURE);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// On load only the leading signature is checked; the timestamp and machine name after the
        /// pipes are informational.
        /// </summary>
        private void CriarArquivoDevMode(string caminho)
        {
            string conteudo = $"{DEV_MODE_SIGNATURE}|{DateTime.Now:yyyy-MM-dd HH:mm:ss}|{Environment.MachineName}";
            File.WriteAllText(caminho, conteudo);
        }

        private void LblVersion_DoubleClick(object sender, EventArgs e)
        {
            AlternarModoAmbiente();
        }

        /// <summary>
        /// Prompts for a password in a small modal dialog, then flips the mode by creating or
        /// deleting dev.mode and restarts, because the endpoints and labels are fixed at
        /// construction. Closing the dialog, an empty password or a wrong one leaves everything
        /// unchanged. Only a wrong non-empty entry shows an error.
        /// </summary>
        private void AlternarModoAmbiente()
        {
            var devModePath = Path.Combine(
                Path.GetDirectoryName(Application.ExecutablePath), 
                "dev.mode");
            
            using (Form passwordForm = new Form())
            {
                passwordForm.Width = 300;
                passwordForm.Height = 150;
                passwordForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                passwordForm.Text = "Acesso Restrito";
                passwordForm.StartPosition = FormStartPosition.CenterParent;
                passwordForm.MaximizeBox = false;
                passwordForm.MinimizeBox = false;

                Label lblSenha = new Label() { Left = 20, Top = 20, Text = "Senha:", AutoSize = true };
                TextBox txtSenha = new TextBox() { Left = 20, Top = 45, Width = 240, PasswordChar = '*' };
                Button btnOk = new Button() { Text = "OK", Left = 100, Width = 80, Top = 80, DialogResult = DialogResult.OK };

                passwordForm.Controls.Add(lblSenha);
                passwordForm.Controls.Add(txtSenha);
                passwordForm.Controls.Add(btnOk);
                passwordForm.AcceptButton = btnOk;

                // Only the OK button, or Enter through AcceptButton, returns OK; closing the
                // dialog returns Cancel and ends here.
                if (passwordForm.ShowDialog() != DialogResult.OK) return;
                
                string senha = txtSenha.Text;
                if (senha != "<DEV_MODE_PASSWORD>")
                {
                    if (!string.IsNullOrEmpty(senha))
                    {
                        MessageBox.Show("Acesso negado.", "Erro", 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return;
                }
            }
            
            // The branch follows the mode loaded at startup, so each successful entry toggles it.
            // Development mode removes the file; production mode writes a valid one.
            if (modoDesenvolvimento)
            {
                if (File.Exists(devModePath))
                    File.Delete(devModePath);
                    
                MessageBox.Show(
                    "Modo PRODUÇÃO ativado.\n\nO aplicativo será reiniciado.",
                    "Ambiente Alterado",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                CriarArquivoDevMode(devModePath);
                
                MessageBox.Show(
                    "Modo DESENVOLVIMENTO ativado.\n\nO aplicativo será reiniciado.",
                    "Ambiente Alterado",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            
            // Application.Restart launches a new instance, then Environment.Exit ends this process
            // with code 0. CarregarModoAmbiente then runs again in the new instance and reads the
            // file state just written.
            Application.Restart();
            Environment.Exit(0);
        }

        #endregion

        #region Eventos do Formulário

        /// <summary>
        /// Async void event handler; the auth key must validate before anything else runs. On
        /// failure the attempt is recorded and sent before the application exits. On success the
        /// CXA code is extracted first, because InicializarAposValidacao passes it to
        /// SistemaManager and every portal request uses it.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            string authPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "auth.key");
            
            string mensagemErro;
            if (!SecurityHelper.ValidarAuthKey(authPath, out mensagemErro))
            {
                MessageBox.Show(
                    $"Instalação inválida detectada.\n\n" +
                    $"{mensagemErro}\n\n" +
                    $"Entre em contato com o suporte técnico.\n\n" +
                    $"Código de erro: AUTH_INVALID",
                    "Erro de Autenticação", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error);
                
                // Awaited so the local record and the upload attempt complete before
                // Application.Exit closes the message loop.
                await RegistrarTentativaInvalida(authPath);
                
                Application.Exit();
                return;
            }
            
            ExtrairDadosAuthKey(authPath);
            await InicializarAposValidacao();
        }

        /// <summary>
        /// Builds the configuration objects from files next to the executable and forces a
        /// configuration dialog when no system is active, then starts the background work.
        /// Permissions are awaited before IniciarPolling because polling starts only if
        /// syncOutbound and requireApproval are already true at that moment.
        /// </summary>
        private async Task InicializarAposValidacao()
        {
            var configPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ediclient_multisistema.config");
            sistemaManager = new SistemaManager(configPath);
            sistemaManager.CodigoCxa = codigoCxa;
            
            var apelidosConfigPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "clientes_apelidos.config");
            fileRenamer = new FileRenamer(apelidosConfigPath);
            
            optionsConfigPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ediclient_options.config");
            
            syncLogPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ediclient_sync.log");
            
            // Needs optionsConfigPath set above. It also decides whether the reminder appears at
            // the end of this method.
            CarregarOpcoes();
            
            if (!sistemaManager.TemSistemaAtivo())
            {
                MessageBox.Show("É necessário configurar pelo menos um sistema antes de usar o aplicativo.", 
                    "Configuração Necessária", MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                using (var configForm = new MultiSistemaConfigForm(sistemaManager))
                {
                    // Cancelling the dialog, or saving with still no active system, exits the
                    // application and skips everything below.
                    if (configForm.ShowDialog() != DialogResult.OK || !sistemaManager.TemSistemaAtivo())
                    {
                        Application.Exit();
                        return;
                    }
                }
            }
            
            // Passing true makes it log the operation mode as well as enable or disable the three
            // transfer buttons.
            AplicarModoOperacao(true);
            
            Log("   Aplicativo iniciado.");
            Log($"   Cliente: cxa_{codigoCxa}");
            Log($"   Sistemas ativos: {sistemaManager.GetQuantidadeSistemasAtivos()}");
            Log($"   Sistemas: {sistemaManager.GetNomesSistemasAtivos()}");
            
            if (modoDesenvolvimento)
            {
                Log("   ⚠ MODO DESENVOLVIMENTO ATIVO");
            }
            
            var todosApelidos = sistemaManager.GetTodosApelidos();
            if (todosApelidos.Count > 0)
            {
                Log($"   Apelidos configurados: {todosApelidos.Count}");
                
                // Counts nicknames flagged to use their own directories. These are the HUB entries
                // that later get separate remittance and return folders.
                var apelidosHUB = todosApelidos.Count(a => a.UsarDiretoriosPersonalizados);
                if (apelidosHUB > 0)
                {
                    Log($"   Modo HUB ativo: {apelidosHUB} apelido(s) com diretórios personalizados");
                }
            }
            
            // Async void and not awaited, so the update check runs alongside the permission
            // request. It shows the update button later if it finds a newer version.
            CheckForUpdates();
            await CarregarPermissoesEdiWeb();
            IniciarPolling();
            IniciarBroadcastTimer();
            
            if (mostrarLembrete)
            {
                MostrarLembrete();
            }
        }

        /// <summary>
        /// The server is always asked first. The cache file is read only in the fallback path, when
        /// that request fails or reports an error.
        /// </summary>
        private async Task CarregarPermissoesEdiWeb()
        {
            string cachePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ediclient_permissions.cache");
            await ConsultarPermissoesNoServidor(cachePath);
        }

        /// <summary>
        /// Reads "key=value" lines. A value of "true" in any case is true and anything else is
        /// false: "sync_inbound=TRUE" gives true and "sync_inbound=yes" gives false. Lines without
        /// exactly one '=' and unknown keys are skipped, and a read failure leaves the flags as
        /// they were.
        /// </summary>
        private void CarregarPermissoesDoCache(string cachePath)
        {
            try
            {
                var linhas = File.ReadAllLines(cachePath);
                foreach (var linha in linhas)
                {
                    var partes = linha.Split('=');
                    if (partes.Length != 2) continue;
                    
                    string chave = partes[0].Trim();
                    bool valor = partes[1].Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                    
                    switch (chave)
                    {
                        case "ediweb_enabled": ediwebEnabled = valor; break;
                        case "sync_inbound": syncInbound = valor; break;
                        case "sync_outbound": syncOutbound = valor; break;
                        case "require_approval": requireApproval = valor; break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// GETs the permissions for this CXA code, applies the flags found in the JSON, rewrites
        /// the cache and refreshes the controls. Any failure goes to UsarCacheOuPadrao, so the
        /// flags then come from the cache or are all false. Failures include an "error" field, an
        /// HTTP error status, a network error or a parse error.
        /// </summary>
        private async Task ConsultarPermissoesNoServidor(string cachePath)
        {
            Log("   Verificando status do EDIWeb...");
            try
            {
                // The CXA code is appended to the query string as is, without URL encoding.
                string url = EDIWEB_API_URL + "/ediweb/client/permissions?cxa_number=" + codigoCxa;
                System.Diagnostics.Debug.WriteLine("URL: " + url);
                
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = "GET";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Timeout = 10000;
                
                using (var response = (System.Net.HttpWebResponse)await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string responseText = await reader.ReadToEndAsync();
                    System.Diagnostics.Debug.WriteLine("Response: " + responseText);
                    
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var json = serializer.Deserialize<Dictionary<string, object>>(responseText);
                    
                    // Verificar se veio erro na resposta (CXA não encontrado, bloqueado, etc)
                    if (json.ContainsKey("error"))
                    {
                        Log($"   ⚠ {json["error"]}");
                        UsarCacheOuPadrao(cachePath);
                        return;
                    }
                    
                    // Flags missing from the response keep their current values. Convert.ToBoolean
                    // accepts a JSON boolean or the strings "true" and "false". Any other value
                    // throws and lands in the general catch, which falls back to the cache.
                    if (json.ContainsKey("ediweb_enabled")) ediwebEnabled = Convert.ToBoolean(json["ediweb_enabled"]);
                    if (json.ContainsKey("sync_inbound")) syncInbound = Convert.ToBoolean(json["sync_inbound"]);
                    if (json.ContainsKey("sync_outbound")) syncOutbound = Convert.ToBoolean(json["sync_outbound"]);
                    if (json.ContainsKey("require_approval")) requireApproval = Convert.ToBoolean(json["require_approval"]);
                    
                    // Written in the lowercase "key=value" form CarregarPermissoesDoCache reads,
                    // such as "ediweb_enabled=true", so a later failed request restores these
                    // values.
                    File.WriteAllLines(cachePath, new[] {
                        "ediweb_enabled=" + ediwebEnabled.ToString().ToLower(),
                        "sync_inbound=" + syncInbound.ToString().ToLower(),
                        "sync_outbound=" + syncOutbound.ToString().ToLower(),
                        "require_approval=" + requireApproval.ToString().ToLower()
                    });
                    
                    AtualizarEstadoControlesEdiWeb();
                    Log("   EDIWeb: " + (ediwebEnabled ? "habilitado" : "desabilitado"));
                    
                    if (!ediwebEnabled)
                    {
                        MostrarAlertaEdiWebDesabilitado();
                    }
                }
            }
            catch (System.Net.WebException wex)
            {
                // Tenta ler a mensagem de erro do servidor
                string errorMsg = wex.Message;
                // A non-null Response means the server answered with an HTTP error status. Its
                // body may carry the reason in a JSON "error" field, which then replaces the
                // exception text in the log.
                if (wex.Response != null)
                {
                    try
                    {
                        using (var reader = new StreamReader(wex.Response.GetResponseStream()))
                        {
                            string errorResponse = reader.ReadToEnd();
                            System.Diagnostics.Debug.WriteLine("Error Response: " + errorResponse);
                            
                            // Tenta parsear o JSON de erro
                            if (!string.IsNullOrEmpty(errorResponse) && errorResponse.Contains("error"))
                            {
                                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                                var json = serializer.Deserialize<Dictionary<string, object>>(errorResponse);
                                if (json.ContainsKey("error"))
                                {
                                    errorMsg = json["error"].ToString();
                                }
                            }
                        }
                    }
                    catch { }
                }
                
                System.Diagnostics.Debug.WriteLine("WebException: " + wex.Message);
                Log("⚠ " + errorMsg);
                UsarCacheOuPadrao(cachePath);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Exception: " + ex.Message);
                UsarCacheOuPadrao(cachePath);
            }
        }
        
        /// <summary>
        /// With a cache file, the flags come from it and the disabled alert is shown if needed.
        /// Without one, every flag is forced to false, which disables all portal controls,
        /// automatic uploads and polling.
        /// </summary>
        private void UsarCacheOuPadrao(string cachePath)
        {
            if (File.Exists(cachePath))
            {
                Log("Usando configuração salva...");
                CarregarPermissoesDoCache(cachePath);
                AtualizarEstadoControlesEdiWeb();
                
                // Mostrar mensagem mesmo com cache
                if (!ediwebEnabled)
                {
                    MostrarAlertaEdiWebDesabilitado();
                }
            }
            else
            {
                ediwebEnabled = false;
                syncInbound = false;
                syncOutbound = false;
                requireApproval = false;
                AtualizarEstadoControlesEdiWeb();
                Log("EDIWeb: aguardando verificação");
            }
        }

        /// <summary>
        /// The portal entries need ediwebEnabled. Remessas also needs syncOutbound, Retornos needs
        /// syncInbound, and Sincronizar needs either. For example, enabled with inbound only turns
        /// on Portal, Retornos and Sincronizar and leaves Remessas off.
        /// </summary>
        private void AtualizarEstadoControlesEdiWeb()
        {
            if (btnEdiWeb != null) btnEdiWeb.Enabled = ediwebEnabled;
            if (menuEdiWeb != null) menuEdiWeb.Enabled = ediwebEnabled;
            if (menuEdiWebPortal != null) menuEdiWebPortal.Enabled = ediwebEnabled;
            if (menuEdiWebRemessas != null) menuEdiWebRemessas.Enabled = ediwebEnabled && syncOutbound;
            if (menuEdiWebRetornos != null) menuEdiWebRetornos.Enabled = ediwebEnabled && syncInbound;
            if (menuEdiWebSincronizar != null) menuEdiWebSincronizar.Enabled = ediwebEnabled && (syncInbound || syncOutbound);
        }

        #endregion

        #region Alertas e Lembretes

        /// <summary>
        /// Keeps at most one footer alert, found by its control name, and replaces it with a new
        /// one styled by tipo. A timed non-broadcast alert opens a quiet window for broadcasts: an
        /// error shown for 10 s at t=0 sets alertaSistemaAte to t+10 s, so a broadcast arriving at
        /// t+5 s is dropped. When a timed alert expires and is still the one shown, the reminder
        /// takes its place.
        /// </summary>
        private void MostrarAlertaRodape(string mensagem, string tipo = "info", int autoFecharSegundos = 0, bool isBroadcast = false)
        {
            if (isBroadcast && DateTime.Now < alertaSistemaAte)
            {
                return;
            }
            
            if (!isBroadcast && autoFecharSegundos > 0)
            {
                alertaSistemaAte = DateTime.Now.AddSeconds(autoFecharSegundos);
            }
            
            // Searches only the form's direct children, which is where every footer alert is
            // added.
            var existente = this.Controls.Find("alertaRodapePanel", false).FirstOrDefault();
            if (existente != null)
            {
                this.Controls.Remove(existente);
                existente.Dispose();
            }
            
            System.Drawing.Color bgColor, fgColor;
            string icone;
            
            // Unknown types, such as the "aviso" used by the reminder, fall to the default yellow
            // style.
            switch (tipo)
            {
                case "erro":
                case "error":
                    bgColor = System.Drawing.Color.FromArgb(248, 215, 218);
                    fgColor = System.Drawing.Color.FromArgb(114, 28, 36);
                    icone = "⛔";
                    break;
                case "sucesso":
                case "success":
                    bgColor = System.Drawing.Color.FromArgb(212, 237, 218);
                    fgColor = System.Drawing.Color.FromArgb(21, 87, 36);
                    icone = "✓";
                    break;
                case "promo":
                case "propaganda":
                    bgColor = System.Drawing.Color.FromArgb(223, 223, 223);
                    fgColor = System.Drawing.Color.FromArgb(68, 68, 68);
                    icone = "📣";
                    break;
                case "info":
                    bgColor = System.Drawing.Color.FromArgb(232, 218, 239);
                    fgColor = System.Drawing.Color.FromArgb(88, 28, 135);
                    icone = "📢";
                    break;
                case "desconectado":
                    bgColor = System.Drawing.Color.FromArgb(226, 232, 240);
                    fgColor = System.Drawing.Color.FromArgb(71, 85, 105);
                    icone = "○";
                    break;
                default:
                    bgColor = System.Drawing.Color.FromArgb(255, 243, 205);
                    fgColor = System.Drawing.Color.FromArgb(102, 77, 3);
                    icone = "💡";
                    break;
            }
            
            var alertaPanel = new Panel
            {
                Name = "alertaRodapePanel",
                Dock = DockStyle.Bottom,
                Height = 32,
                BackColor = bgColor,
                Padding = new Padding(10, 0, 10, 0)
            };
            
            var iconeLabel = new Label
            {
                Text = icone,
                Font = new System.Drawing.Font("Segoe UI", 10f),
                ForeColor = fgColor,
                AutoSize = true,
                Dock = DockStyle.Left,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Padding = new Padding(5, 6, 0, 0)
            };
            
            var textoLabel = new Label
            {
                Text = mensagem,
                Font = new System.Drawing.Font("Segoe UI", 9f),
                ForeColor = fgColor,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(5, 0, 0, 0)
            };
            
            // The Fill label is added before the Left-docked icon because WinForms docks the
            // last-added control first. The icon takes its width at the left edge and the text
            // fills what remains.
            alertaPanel.Controls.Add(textoLabel);
            alertaPanel.Controls.Add(iconeLabel);
            
            this.Controls.Add(alertaPanel);
            alertaPanel.BringToFront();
            
            if (autoFecharSegundos > 0)
            {
                // Each alert gets its own timer; autoFecharSegundos of 15 gives an Interval of
                // 15000 ms. The timer disposes itself on its single tick.
                var timer = new System.Windows.Forms.Timer
                {
                    Interval = autoFecharSegundos * 1000
                };
                timer.Tick += (s, ev) =>
                {
                    timer.Stop();
                    timer.Dispose();
                    // Only this alert gives way to the reminder; a newer one stays.
                    if (this.Controls.Contains(alertaPanel)) MostrarLembrete();
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Uses no auto-close time, so the reminder stays until another alert replaces it and does
        /// not open the broadcast quiet window.
        /// </summary>
        private void MostrarLembrete()
        {
            MostrarAlertaRodape("Clique nos botões da barra de ferramentas para enviar ou receber seus arquivos.", "aviso");
        }

        private void MostrarAlertaEdiWebDesabilitado()
        {
            MostrarAlertaRodape("EDIWeb não habilitado. Entre em contato: suporte@ediweb.example", "erro");
        }

        #endregion

        #region Broadcast

        /// <summary>
        /// The first broadcast fetch happens after 10 s through a one-shot timer; after that the
        /// repeating timer fetches every 30 s. A message the server keeps returning is shown again
        /// at each fetch.
        /// </summary>
        private void IniciarBroadcastTimer()
        {
            broadcastTimer = new System.Windows.Forms.Timer
            {
                Interval = 30000
            };
            broadcastTimer.Tick += BroadcastTimer_Tick;
            
            primeiroExibicaoTimer = new System.Windows.Forms.Timer
            {
                Interval = 10000
            };
            primeiroExibicaoTimer.Tick += PrimeiroExibicaoTimer_Tick;
            primeiroExibicaoTimer.Start();
            
            broadcastTimer.Start();
        }

        /// <summary>
        /// Stops and disposes itself before fetching, then sets the field to null so
        /// MainForm_FormClosing does not dispose it a second time.
        /// </summary>
        private async void PrimeiroExibicaoTimer_Tick(object sender, EventArgs e)
        {
            primeiroExibicaoTimer.Stop();
            primeiroExibicaoTimer.Dispose();
            primeiroExibicaoTimer = null;
            await BuscarEExibirBroadcast();
        }

        private async void BroadcastTimer_Tick(object sender, EventArgs e)
        {
            await BuscarEExibirBroadcast();
        }

        /// <summary>
        /// Skipped while a transfer runs and during the quiet window of a timed app alert. A
        /// response with a non-null "mensagem" is shown as a broadcast for 15 s, styled by "tipo",
        /// or by "info" when tipo is absent. Any failure is only written to the debug output.
        /// </summary>
        private async Task BuscarEExibirBroadcast()
        {
            if (isExecuting) return;
            if (DateTime.Now < alertaSistemaAte) return;
            
            try
            {
                string url = $"{EDIWEB_API_URL}/ediweb/client/broadcast";
                
                using (var client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    string json = await client.DownloadStringTaskAsync(url);
                    
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var response = serializer.Deserialize<Dictionary<string, object>>(json);
                    
                    if (response != null && response.ContainsKey("mensagem") && response["mensagem"] != null)
                    {
                        string mensagem = response["mensagem"].ToString();
                        string tipoMsg = response.ContainsKey("tipo") ? response["tipo"].ToString() : "info";
                        
                        // After the await the continuation normally resumes on the UI thread, so
                        // the direct call is the usual path; the Invoke path covers a call from
                        // another thread.
                        if (this.InvokeRequired)
                        {
                            this.Invoke(new Action(() => MostrarAlertaRodape(mensagem, tipoMsg, 15, true)));
                        }
                        else
                        {
                            MostrarAlertaRodape(mensagem, tipoMsg, 15, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Broadcast: " + ex.Message);
            }
        }

        #endregion

        #region Log EDI

        /// <summary>
        /// Looks in a fixed logs folder under the executable's folder, independent of the
        /// configured EDI directory. Today's files named edi-agente_&lt;yyyy-MM-dd&gt;_*.log are
        /// preferred, newest by write time. Otherwise the newest of any edi-agente_*.log is used.
        /// Returns null when the folder or files are missing or listing fails.
        /// </summary>
        private string EncontrarLogEdiMaisRecente()
        {
            try
            {
                var appDir = Path.GetDirectoryName(Application.ExecutablePath);
                var logsDir = Path.Combine(appDir, "@EDIE Agente", "edi", "app", "logs");
                
                if (!Directory.Exists(logsDir))
                {
                    System.Diagnostics.Debug.WriteLine($"Pasta de logs não encontrada: {logsDir}");
                    return null;
                }
                
                string hoje = DateTime.Now.ToString("yyyy-MM-dd");
                var logsHoje = Directory.GetFiles(logsDir, $"edi-agente_{hoje}_*.log")
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .ToList();
                
                if (logsHoje.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"Log encontrado: {logsHoje[0]}");
                    return logsHoje[0];
                }
                
                var todosLogs = Directory.GetFiles(logsDir, "edi-agente_*.log")
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .ToList();
                
                return todosLogs.Count > 0 ? todosLogs[0] : null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Erro ao procurar log: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads the newest jar log and collects what happened in the run that started at
        /// inicioExecucao. It gathers the connection, received and sent file names, distinct server
        /// errors, the no-files marker and the final code. Any failure returns whatever was
        /// gathered so far, possibly an empty result.
        /// </summary>
        private EdiLogResult AnalisarLogEdi(DateTime inicioExecucao)
        {
            var resultado = new EdiLogResult();
            
            try
            {
                var logPath = EncontrarLogEdiMaisRecente();
                if (logPath == null || !File.Exists(logPath))
                {
                    return resultado;
                }
                
                var linhas = new List<string>();
                // FileShare.ReadWrite lets the file be read while the jar may still hold it open
                // for writing. ISO-8859-1 maps every byte to a character, so no line fails to
                // decode.
                using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, System.Text.Encoding.GetEncoding("ISO-8859-1")))
                {
                    string linha;
                    while ((linha = reader.ReadLine()) != null)
                    {
                        linhas.Add(linha);
                    }
                }
                
                bool iniciouLeituraLog = false;
                
                foreach (var l in linhas)
                {
                    // Lines before this run are skipped through a gate. It opens on the first INFO
                    // or ERROR line stamped no earlier than two seconds before the process start,
                    // and then stays open. Characters 8 to 30 hold the 23-character "dd/MM/yyyy
                    // HH:mm:ss.fff" stamp, so a line needs more than 30 characters to carry one.
                    // Once the gate is open, later lines are read whatever their stamp.
                    if (l.Length > 30 && (l.StartsWith("INFO") || l.StartsWith("ERROR")))
                    {
                        try
                        {
                            string timestampStr = l.Substring(8, 23);
                            if (DateTime.TryParseExact(timestampStr, "dd/MM/yyyy HH:mm:ss.fff", 
                                System.Globalization.CultureInfo.InvariantCulture, 
                                System.Globalization.DateTimeStyles.None, out DateTime ts))
                            {
                                if (ts >= inicioExecucao.AddSeconds(-2))
                                {
                                    iniciouLeituraLog = true;
                                }
                            }
                        }
                        catch { }
                    }
                    
                    if (!iniciouLeituraLog) continue;
                    
                    if (l.Contains("Registrado o serial no servidor com sucesso"))
                    {
                        resultado.Conectou = true;
                    }
                    
                    if (l.Contains("recebido com sucesso"))
                    {
                        // The name lies between "Arquivo " (8 characters) and " recebido": a line
                        // ending "Arquivo RET01.txt recebido com sucesso" yields "RET01.txt". An
                        // empty name, where " recebido" starts at index 0, is skipped.
                        int idx = l.IndexOf("Arquivo ");
                        if (idx >= 0)
                        {
                            string resto = l.Substring(idx + 8);
                            int idxRecebido = resto.IndexOf(" recebido");
                            if (idxRecebido > 0)
                            {
                                string nomeArquivo = resto.Substring(0, idxRecebido).Trim();
                                resultado.ArquivosRecebidos.Add(nomeArquivo);
                            }
                        }
                    }
                    
                    if (l.Contains("Removendo arquivo") && l.Contains("apos o envio por EDIE com sucesso"))
                    {
                        // The path lies between "Removendo arquivo " (18 characters) and " apos".
                        // Only its file name is kept, so "...\staging\REM01.txt" gives
                        // "REM01.txt", because FinalizarExecucaoAsync matches it against each
                        // staged file's renamed name.
                        int idx = l.IndexOf("Removendo arquivo ");
                        if (idx >= 0)
                        {
                            string resto = l.Substring(idx + 18);
                            int idxApos = resto.IndexOf(" apos");
                            if (idxApos > 0)
                            {
                                string nomeCompleto = resto.Substring(0, idxApos).Trim();
                                string nomeArquivo = Path.GetFileName(nomeCompleto);
                                resultado.ArquivosEnviados.Add(nomeArquivo);
                                System.Diagnostics.Debug.WriteLine($"[LOG EDI] Arquivo enviado detectado: {nomeArquivo}");
                            }
                        }
                    }
                    
                    if (l.StartsWith("ERROR") && l.Contains("Mensagem de erro do servidor foi:"))
                    {
                        int idx = l.IndexOf("Mensagem de erro do servidor foi:");
                        if (idx >= 0)
                        {
                            // The marker is 33 characters long, so adding 34 also skips the space
                            // after its colon before trimming.
                            string msgErro = l.Substring(idx + 34).Trim();
                            if (msgErro.Contains("Arquivo duplicado"))
                            {
                                // A duplicate error is shortened to the reference after the last
                                // '#', minus trailing commas and spaces: "... #4521, " becomes
                                // "Arquivo duplicado: 4521". A message with no '#', or with one
                                // only at index 0, gets a generic text.
                                int idxHash = msgErro.LastIndexOf('#');
                                if (idxHash > 0)
                                {
                                    string hashInfo = msgErro.Substring(idxHash + 1);
                                    string numeroRef = hashInfo.TrimEnd(',', ' ');
                                    msgErro = $"Arquivo duplicado: {numeroRef}";
                                }
                                else
                                {
                                    msgErro = "Arquivo duplicado no servidor";
                                }
                            }
                            // The same server message repeated in the log is listed once.
                            if (!resultado.Erros.Contains(msgErro))
                            {
                                resultado.Erros.Add(msgErro);
                            }
                        }
                    }
                    
                    if (l.Contains("Nenhum arquivo encontrado para baixar"))
                    {
                        resultado.NenhumArquivoParaBaixar = true;
                    }
                    
                    // Both spellings of the finalization marker are accepted. The text after the
                    // last ':' must parse as an integer, and the last such line in the run wins;
                    // otherwise the code stays 0.
                    if (l.Contains("Codigo finalização:") || l.Contains("Codigo finalizacao:"))
                    {
                        int idx = l.LastIndexOf(':');
                        if (idx >= 0)
                        {
                            string finStr = l.Substring(idx + 1).Trim();
                            if (int.TryParse(finStr, out int fin))
                            {
                                resultado.CodigoFinalizacao = fin;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Erro ao analisar log: {ex.Message}");
            }
            
            return resultado;
        }

        /// <summary>
        /// Prints a table of the parsed log result and picks one footer alert. Any error gives a
        /// red ERRO row and a 10 s error alert, showing the message itself if there is one error
        /// and a count otherwise. Otherwise any transferred file gives OK and a 5 s success alert,
        /// and no files give INFO and a 5 s disconnected alert. Each of these timed alerts also
        /// holds off broadcasts for its duration.
        /// </summary>
        private void ExibirResultadoLogEdi(EdiLogResult resultado)
        {
            // Example: 2 received and 1 sent with no errors gives totalArquivos 3, status OK and
            // "Transferência concluída: 3 arquivo(s) processado(s)".
            int totalArquivos = resultado.ArquivosRecebidos.Count + resultado.ArquivosEnviados.Count;
            string status = resultado.Erros.Count > 0 ? "ERRO" : (totalArquivos > 0 ? "OK" : "INFO");
            var statusColor = resultado.Erros.Count > 0 ? Color.Red : 
                              (totalArquivos > 0 ? Color.Green : Color.Gray);
            
            AppendLog("\r\n", Color.Black);
            AppendLog("══════════════════════════════════════════════════════════\r\n", Color.DarkBlue);
            AppendLog("   RESULTADO DA TRANSFERÊNCIA\r\n", Color.DarkBlue);
            AppendLog("══════════════════════════════════════════════════════════\r\n", Color.DarkBlue);
            AppendLog("\r\n", Color.Black);
            
            AppendLog("   ETAPA            STATUS    DETALHE\r\n", Color.DarkGray);
            AppendLog("   ─────────────────────────────────────────────────────\r\n", Color.DarkGray);
            
            if (resultado.Conectou)
            {
                AppendLog("   Conexão          ", Color.Black);
                AppendLog("OK        ", Color.Green);
                AppendLog("Servidor conectado\r\n", Color.Black);
            }
            
            if (resultado.ArquivosRecebidos.Count > 0)
            {
                AppendLog("   Recebimento      ", Color.Black);
                AppendLog("OK        ", Color.Green);
                AppendLog($"{resultado.ArquivosRecebidos.Count} arquivo(s) recebido(s)\r\n", Color.Black);
                foreach (var arq in resultado.ArquivosRecebidos)
                {
                    AppendLog($"                              → {arq}\r\n", Color.DarkGreen);
                }
            }
            else if (resultado.NenhumArquivoParaBaixar)
            {
                AppendLog("   Recebimento      ", Color.Black);
                AppendLog("INFO      ", Color.Gray);
                AppendLog("Nenhum arquivo disponível\r\n", Color.Gray);
            }
            
            if (resultado.ArquivosEnviados.Count > 0)
            {
                AppendLog("   Envio            ", Color.Black);
                AppendLog("OK        ", Color.Green);
                AppendLog($"{resultado.ArquivosEnviados.Count} arquivo(s) enviado(s)\r\n", Color.Black);
                foreach (var arq in resultado.ArquivosEnviados)
                {
                    AppendLog($"                              → {arq}\r\n", Color.DarkBlue);
                }
            }
            
            if (resultado.Erros.Count > 0)
            {
                AppendLog("   Erros            ", Color.Black);
                AppendLog("ERRO      ", Color.Red);
                AppendLog($"{resultado.Erros.Count} erro(s) encontrado(s)\r\n", Color.Red);
                foreach (var erro in resultado.Erros)
                {
                    AppendLog($"                              ✗ {erro}\r\n", Color.Red);
                }
            }
            
            AppendLog("   ─────────────────────────────────────────────────────\r\n", Color.DarkGray);
            string resultadoTexto = resultado.Erros.Count > 0 ? "COM ERROS" : 
                                    (totalArquivos > 0 ? "SUCESSO" : "SEM TRANSFERÊNCIAS");
            AppendLog("   Resultado        ", Color.Black);
            // PadRight(10) keeps the status column as wide as the fixed "OK        " cells above,
            // so the detail column lines up.
            AppendLog(status.PadRight(10), statusColor);
            AppendLog($"{resultadoTexto} (código: {resultado.CodigoFinalizacao})\r\n", statusColor);
            AppendLog("\r\n", Color.Black);
            
            if (resultado.Erros.Count > 0)
            {
                string msgErro = resultado.Erros.Count == 1 
                    ? resultado.Erros[0] 
                    : $"{resultado.Erros.Count} erro(s) durante a transferência";
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => MostrarAlertaRodape(msgErro, "erro", 10, false)));
                }
                else
                {
                    MostrarAlertaRodape(msgErro, "erro", 10, false);
                }
            }
            else if (totalArquivos > 0)
            {
                string msg = $"Transferência concluída: {totalArquivos} arquivo(s) processado(s)";
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => MostrarAlertaRodape(msg, "sucesso", 5, false)));
                }
                else
                {
                    MostrarAlertaRodape(msg, "sucesso", 5, false);
                }
            }
            else
            {
                string msg = resultado.NenhumArquivoParaBaixar 
                    ? "Nenhum arquivo disponível para receber" 
                    : "Conexão encerrada. Nenhum arquivo para transferir.";
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => MostrarAlertaRodape(msg, "desconectado", 5, false)));
                }
                else
                {
                    MostrarAlertaRodape(msg, "desconectado", 5, false);
                }
            }
        }
        
        /// <summary>
        /// Parsed outcome of one jar run. Every list starts empty, and CodigoFinalizacao stays 0
        /// when no finalization line is found.
        /// </summary>
        private class EdiLogResult
        {
            public List<string> ArquivosRecebidos { get; set; } = new List<string>();
            public List<string> ArquivosEnviados { get; set; } = new List<string>();
            public List<string> Erros { get; set; } = new List<string>();
            public int CodigoFinalizacao { get; set; } = 0;
            public bool Conectou { get; set; } = false;
            public bool NenhumArquivoParaBaixar { get; set; } = false;
        }

        #endregion

        #region EDIWeb Integration

        /// <summary>
        /// The timer is always created but started only when syncOutbound and requireApproval are
        /// both true now. Permissions are fetched once, just before this runs, so the decision
        /// holds for the session.
        /// </summary>
        private void IniciarPolling()
        {
            pollingTimer = new System.Windows.Forms.Timer { Interval = POLLING_INTERVAL };
            pollingTimer.Tick += async (s, ev) => await VerificarAprovacoesPendentes();
            
            if (syncOutbound && requireApproval)
            {
                pollingTimer.Start();
                System.Diagnostics.Debug.WriteLine("Polling de aprovações iniciado");
            }
        }

        /// <summary>
        /// Expects {"notifications":[{"filename","status","reason"}]}; JavaScriptSerializer turns
        /// the array into an ArrayList of dictionaries. A notification missing one of the three
        /// keys throws in the indexer, which ends the loop; the error is only written to the debug
        /// output.
        /// </summary>
        private async Task VerificarAprovacoesPendentes()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    
                    string url = $"{EDIWEB_API_URL}/ediweb/client/pending-approvals?cxa_number={codigoCxa}";
                    string response = await client.DownloadStringTaskAsync(url);
                    
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var json = serializer.Deserialize<Dictionary<string, object>>(response);
                    
                    if (json.ContainsKey("notifications"))
                    {
                        var notifications = json["notifications"] as System.Collections.ArrayList;
                        if (notifications != null && notifications.Count > 0)
                        {
                            foreach (Dictionary<string, object> notif in notifications)
                            {
                                string filename = notif["filename"]?.ToString() ?? "";
                                string status = notif["status"]?.ToString() ?? "";
                                string reason = notif["reason"]?.ToString() ?? "";
                                
                                MostrarNotificacaoAprovacao(filename, status, reason);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Erro no polling de aprovações: " + ex.Message);
            }
        }

        /// <summary>
        /// Only "approved" and "rejected" produce a log line; other status values are ignored.
        /// </summary>
        private void MostrarNotificacaoAprovacao(string filename, string status, string reason)
        {
            if (status == "approved")
            {
                Log("✓ Remessa aprovada: " + filename);
            }
            else if (status == "rejected")
            {
                Log("✗ Remessa rejeitada: " + filename + " - " + reason);
            }
        }

        /// <summary>
        /// When SecurityHelper returns false, the fields keep their previous values. In the catch,
        /// the locals declared in the try are out of scope, so those names refer to the fields: the
        /// code becomes "UNKNOWN" and the hardware ID is regenerated.
        /// </summary>
        private void ExtrairDadosAuthKey(string authPath)
        {
            try
            {
                string codigoCxa, hwid;
                if (SecurityHelper.ExtrairDadosAuthKey(authPath, out codigoCxa, out hwid))
                {
                    this.codigoCxa = codigoCxa;
                    this.hwid = hwid;
                }
            }
            catch
            {
                codigoCxa = "UNKNOWN";
                hwid = SecurityHelper.GerarHWID();
            }
        }

        #endregion

        #region Inicialização de Componentes

        /// <summary>
        /// Runs after CarregarModoAmbiente, so the title already carries the [DEV] tag in
        /// development mode; OpenConfigForm rebuilds the same title.
        /// </summary>
        private void InitializeComponents()
        {
            this.Text = modoDesenvolvimento ? $"EDI Agente - {versaoAplicacao} [DEV]" : $"EDI Agente - {versaoAplicacao}";
            this.Size = new Size(900, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimumSize = new Size(700, 500);
            this.BackColor = Color.FromArgb(245, 247, 250);
            
            LoadEmbeddedIcon();
        }

        /// <summary>
        /// The transfer menu items call the same click handlers as the toolbar buttons, so the mode
        /// checks inside those handlers apply here too, although AplicarModoOperacao only disables
        /// buttons. The portal items are kept in fields so AtualizarEstadoControlesEdiWeb can
        /// enable each one by permission.
        /// </summary>
        private void SetupMenuStrip()
        {
            menuStrip = new MenuStrip
            {
                BackColor = Color.White
            };

            ToolStripMenuItem menuTrocar = new ToolStripMenuItem("Trocar Arquivos");
            menuTrocar.DropDownItems.Add("Enviar e Receber", null, (s, ev) => BtnAll_Click(s, ev));
            menuTrocar.DropDownItems.Add("Enviar", null, (s, ev) => BtnUpload_Click(s, ev));
            menuTrocar.DropDownItems.Add("Receber", null, (s, ev) => BtnDownload_Click(s, ev));

            ToolStripMenuItem menuConfig = new ToolStripMenuItem("Configurações");
            menuConfig.DropDownItems.Add("Parâmetros", null, (s, ev) => OpenConfigForm());
            menuConfig.DropDownItems.Add(new ToolStripSeparator());
            menuConfig.DropDownItems.Add("Diretórios", null, (s, ev) => 
            {
                Log("Diretórios configurados:");
                Log($"  EDI: {sistemaManager.EdiDir}");
            });
            
            menuEdiWeb = new ToolStripMenuItem("EDIWeb");
            
            menuEdiWebPortal = new ToolStripMenuItem("Portal EDIWeb", null, async (s, ev) => await AbrirEdiWebPortal());
            menuEdiWebRemessas = new ToolStripMenuItem("Remessas", null, async (s, ev) => await AbrirEdiWebRemessas());
            menuEdiWebRetornos = new ToolStripMenuItem("Retornos", null, async (s, ev) => await AbrirEdiWebRetornos());
            menuEdiWebSincronizar = new ToolStripMenuItem("Sincronizar Arquivos", null, async (s, ev) => await SincronizarArquivosOffline());
            
            menuEdiWeb.DropDownItems.Add(menuEdiWebPortal);
            menuEdiWeb.DropDownItems.Add(new ToolStripSeparator());
            menuEdiWeb.DropDownItems.Add(menuEdiWebRemessas);
            menuEdiWeb.DropDownItems.Add(menuEdiWebRetornos);
            menuEdiWeb.DropDownItems.Add(new ToolStripSeparator());
            menuEdiWeb.DropDownItems.Add(menuEdiWebSincronizar);

            ToolStripMenuItem menuSobre = new ToolStripMenuItem("Sobre");
            menuSobre.DropDownItems.Add("Suporte", null, (s, ev) => Log("Contato: suporte@ediweb.example"));
            menuSobre.DropDownItems.Add("Sobre o EDI", null, (s, ev) => MessageBox.Show(
                $"@EDIE Agente v{versaoAplicacao}\nCliente: cxa_{codigoCxa}\n\nDesenvolvido para e.Sales\n\nIntegradora Exemplo | Integrador Autorizado",
                "Sobre", MessageBoxButtons.OK, MessageBoxIcon.Information));

            menuStrip.Items.AddRange(new ToolStripItem[] {
                menuTrocar, menuConfig, menuEdiWeb, menuSobre
            });

            this.MainMenuStrip = menuStrip;
            this.Controls.Add(menuStrip);
        }

        /// <summary>
        /// Each icon falls back to a drawn coloured circle when its resource is null. The 200-pixel
        /// panel is a blank spacer between the transfer buttons and the rest. The update button
        /// stays hidden until CheckForUpdates finds a newer version.
        /// </summary>
        private void SetupToolbar()
        {
            toolbarPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 80,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(10, 5, 10, 5),
                BackColor = Color.White
            };
            
            btnEnviarReceber = CreateToolbarButton("Enviar/Receber", 
                Properties.Resources.send_receive ?? CreateDefaultIcon(Color.FromArgb(0, 120, 215)),
                (s, ev) => BtnAll_Click(s, ev));
            
            btnEnviar = CreateToolbarButton("Enviar", 
                Properties.Resources.send ?? CreateDefaultIcon(Color.FromArgb(40, 167, 69)),
                (s, ev) => BtnUpload_Click(s, ev));
                
            btnReceber = CreateToolbarButton("Receber", 
                Properties.Resources.receive ?? CreateDefaultIcon(Color.FromArgb(255, 140, 0)),
                (s, ev) => BtnDownload_Click(s, ev));

            Panel separator = new Panel
            {
                Width = 200,
                Height = 60
            };

            Button btnConfig = CreateToolbarButton("Configurar", 
                Properties.Resources.settings ?? CreateDefaultIcon(Color.FromArgb(108, 117, 125)),
                (s, ev) => OpenConfigForm());
            
            btnEdiWeb = CreateToolbarButton("EDIWeb", 
                Properties.Resources.ediweb ?? CreateDefaultIcon(Color.FromArgb(138, 43, 226)),
                async (s, ev) => await AbrirEdiWeb());

            btnUpdate = CreateToolbarButton("Atualizar", 
                Properties.Resources.update ?? CreateDefaultIcon(Color.FromArgb(255, 165, 0)),
                (s, ev) => BtnUpdate_Click(s, ev));
            btnUpdate.Visible = false;
            btnUpdate.BackColor = Color.FromArgb(255, 245, 220);
            
            toolbarPanel.Controls.AddRange(new Control[] { 
                btnEnviarReceber, btnEnviar, btnReceber, separator, btnConfig, btnEdiWeb, btnUpdate });
                
            this.Controls.Add(toolbarPanel);
        }

        private Button CreateToolbarButton(string text, Image icon, EventHandler clickHandler)
        {
            Button btn = new Button
            {
                Width = 100,
                Height = 60,
                FlatStyle = FlatStyle.Standard,
                Font = new System.Drawing.Font("Segoe UI", 8.2f, System.Drawing.FontStyle.Bold),
                TextAlign = ContentAlignment.BottomCenter,
                ImageAlign = ContentAlignment.TopCenter,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = true,
                Text = text,
                Image = icon,
                TextImageRelation = TextImageRelation.ImageAboveText
            };
            btn.Click += clickHandler;
            return btn;
        }

        /// <summary>
        /// Draws a 24-pixel filled circle, inset 4 pixels, in a transparent 32x32 bitmap; the
        /// button keeps the bitmap.
        /// </summary>
        private Image CreateDefaultIcon(Color color)
        {
            Bitmap bmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                using (SolidBrush brush = new SolidBrush(color))
                {
                    g.FillEllipse(brush, 4, 4, 24, 24);
                }
            }
            return bmp;
        }

        private Image LoadEmbeddedImage(string resourceName)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                string fullResourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(resourceName));

                if (fullResourceName != null)
                {
                    using (var stream = assembly.GetManifestResourceStream(fullResourceName))
                    {
                        if (stream != null)
                        {
                            return Image.FromStream(stream);
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The panel's padding of 110 pixels at the top and 50 at the bottom leaves room for the
        /// menu and 80-pixel toolbar above and the 40-pixel footer below, since all of them dock to
        /// the same form. WordWrap off keeps each line of the fixed-width tables on one line.
        /// </summary>
        private void SetupLogBox()
        {
            logTextBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                ScrollBars = RichTextBoxScrollBars.ForcedVertical,
                BackColor = Color.White,
                ForeColor = Color.Black,
                Font = new System.Drawing.Font("Consolas", 9f),
                BorderStyle = BorderStyle.Fixed3D,
                WordWrap = false
            };
            
            Panel logPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 110, 10, 50),
                BackColor = Color.FromArgb(245, 247, 250)
            };
            
            logPanel.Controls.Add(logTextBox);
            logTextBox.Dock = DockStyle.Fill;
            this.Controls.Add(logPanel);
        }

        /// <summary>
        /// The marquee bar shows while a transfer is in progress and is hidden otherwise. Positions
        /// use the sizes at construction time, and anchors keep them in place on resize: the bar
        /// stretches with the width, and the environment and version labels stay at the right.
        /// Double-clicking the version label opens the environment toggle.
        /// </summary>
        private void SetupProgressBar()
        {
            progressPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                BackColor = Color.White
            };
            
            progress = new ProgressBar
            {
                Top = 10,
                Left = 10,
                Width = ClientSize.Width - 20,
                Height = 20,
                Style = ProgressBarStyle.Marquee,
                Visible = false,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            progressPanel.Controls.Add(progress);
            this.Controls.Add(progressPanel);
            
            lblIntegradora = new Label
            {
                Text = "Integradora Exemplo | Integrador Autorizado",
                Font = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 100, 100),
                AutoSize = true,
                Location = new Point(10, 12),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            progressPanel.Controls.Add(lblIntegradora);
            
            lblAmbiente = new Label
            {
                Text = modoDesenvolvimento ? "Dev Mode" : "Produção",
                Font = new System.Drawing.Font("Segoe UI", 7f, System.Drawing.FontStyle.Bold),
                ForeColor = modoDesenvolvimento ? Color.Red : Color.Green,
                BackColor = modoDesenvolvimento ? Color.FromArgb(255, 230, 230) : Color.FromArgb(230, 255, 230),
                AutoSize = false,
                Size = new Size(60, 16),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(progressPanel.Width - 130, 12),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Padding = new Padding(2)
            };
            progressPanel.Controls.Add(lblAmbiente);
            
            lblVersion = new Label
            {
                Text = $"v{versaoAplicacao}",
                Font = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Regular),
                ForeColor = modoDesenvolvimento ? Color.Red : Color.FromArgb(150, 150, 150),
                AutoSize = true,
                Location = new Point(progressPanel.Width - 50, 12),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            lblVersion.DoubleClick += LblVersion_DoubleClick;
            progressPanel.Controls.Add(lblVersion);
        }

        #endregion

        #region Logging

        /// <summary>
        /// Trims any leading spaces from the message, adds an "HH:mm:ss" stamp and a fixed
        /// three-space indent, and always writes in black. For example, "   Aplicativo iniciado."
        /// becomes "   [14:05:09] Aplicativo iniciado." plus a line break.
        /// </summary>
        private void Log(string message)
        {
            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            string cleanMessage = message.TrimStart();
            string logEntry = $"   [{timestamp}] {cleanMessage}\r\n";
            
            if (logTextBox.InvokeRequired)
                logTextBox.Invoke(new Action(() => AppendLog(logEntry, Color.Black)));
            else
                AppendLog(logEntry, Color.Black);
        }

        /// <summary>
        /// Called from the Java process's event threads as well as the UI thread; from another
        /// thread it re-enters itself through a blocking Invoke. The text is coloured by placing an
        /// empty selection at the end, setting its colour and appending. The colour is then reset
        /// so later text is not tinted. Exceptions, such as a disposed control during shutdown, are
        /// swallowed.
        /// </summary>
        private void AppendLog(string text, Color color)
        {
            if (logTextBox.InvokeRequired)
            {
                try
                {
                    logTextBox.Invoke(new Action(() => {
                        AppendLog(text, color);
                    }));
                }
                catch (Exception) { }
            }
            else
            {
                try
                {
                    logTextBox.SelectionStart = logTextBox.TextLength;
                    logTextBox.SelectionLength = 0;
                    logTextBox.SelectionColor = color;
                    logTextBox.AppendText(text);
                    logTextBox.SelectionColor = logTextBox.ForeColor;
                    logTextBox.ScrollToCaret();
                }
                catch (Exception) { }
            }
        }

        #endregion

        #region EDIWeb Client

        /// <summary>
        /// Opens the portal in the browser with a one-time login URL from GerarUrlAutoLogin. It
        /// falls back to the plain login page when no URL comes back or the request throws. The
        /// button is disabled during the request, and in finally it returns to the permission state
        /// rather than simply to enabled.
        /// </summary>
        private async Task AbrirEdiWeb()
        {
            if (!ediwebEnabled)
            {
                MostrarAlertaEdiWebDesabilitado();
                return;
            }
            
            try
            {
                btnEdiWeb.Enabled = false;
                btnEdiWeb.Text = "Abrindo...";
                
                string sessionUrl = await GerarUrlAutoLogin(null);
                
                if (sessionUrl != null)
                {
                    System.Diagnostics.Process.Start(sessionUrl);
                    Log("🌐 Portal EDIWeb aberto no navegador");
                }
                else
                {
                    System.Diagnostics.Process.Start(EDIWEB_URL + "/login");
                    Log("🌐 Portal EDIWeb aberto (login manual)");
                }
            }
            catch (Exception ex)
            {
                try
                {
                    System.Diagnostics.Process.Start(EDIWEB_URL + "/login");
                    Log("🌐 Portal EDIWeb aberto (login manual necessário)");
                }
                catch
                {
                    MessageBox.Show("Não foi possível abrir o navegador.\n\nAcesse: " + EDIWEB_URL, 
                        "Erro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                Log("⚠ Erro ao abrir EDIWeb: " + ex.Message);
            }
            finally
            {
                btnEdiWeb.Enabled = ediwebEnabled;
                btnEdiWeb.Text = "EDIWeb";
            }
        }

        /// <summary>
        /// Returns silently unless both the portal and inbound sync are allowed. When the server
        /// gives no URL nothing is opened; the direct page is tried only if an exception escapes.
        /// </summary>
        private async Task AbrirEdiWebRetornos()
        {
            if (!ediwebEnabled || !syncInbound) return;
            
            try
            {
                string sessionUrl = await GerarUrlAutoLogin("inbound");
                
                if (sessionUrl != null)
                {
                    System.Diagnostics.Process.Start(sessionUrl);
                    Log("🌐 EDIWeb Retornos aberto no navegador");
                }
            }
            catch (Exception ex)
            {
                Log("⚠ Erro ao abrir EDIWeb Retornos: " + ex.Message);
                try { System.Diagnostics.Process.Start(EDIWEB_URL + "/inbound"); } catch { }
            }
        }

        /// <summary>
        /// Same flow as AbrirEdiWebRetornos, but gated on outbound sync and opening the outbound
        /// page.
        /// </summary>
        private async Task AbrirEdiWebRemessas()
        {
            if (!ediwebEnabled || !syncOutbound) return;
            
            try
            {
                string sessionUrl = await GerarUrlAutoLogin("outbound");
                
                if (sessionUrl != null)
                {
                    System.Diagnostics.Process.Start(sessionUrl);
                    Log("🌐 EDIWeb Remessas aberto no navegador");
                }
            }
            catch (Exception ex)
            {
                Log("⚠ Erro ao abrir EDIWeb Remessas: " + ex.Message);
                try { System.Diagnostics.Process.Start(EDIWEB_URL + "/outbound"); } catch { }
            }
        }

        private async Task AbrirEdiWebPortal()
        {
            await AbrirEdiWeb();
        }

        /// <summary>
        /// Manual sync: gathers files not yet in the sync log, asks for confirmation, then uploads
        /// them one at a time. Return files come from every monitored return directory of every
        /// active system. Remittances come only from the BackupDir of the one system whose name
        /// matches the literal checked below. Files are identified by MD5, so a renamed file with
        /// unchanged content counts as already synced.
        /// </summary>
        private async Task SincronizarArquivosOffline()
        {
            try
            {
                Log("═══════════════════════════════════════");
                Log("SINCRONIZAÇÃO MANUAL DE ARQUIVOS");
                Log("═══════════════════════════════════════");
                
                if (!ediwebEnabled)
                {
                    Log("⚠ EDIWeb não habilitado para este cliente");
                    MostrarAlertaEdiWebDesabilitado();
                    return;
                }
                
                if (!syncInbound && !syncOutbound)
                {
                    Log("⚠ Nenhuma sincronização habilitada");
                    MostrarAlertaRodape("Sincronização não habilitada. Entre em contato com o suporte.", "erro");
                    return;
                }
                
                var hashesJaSincronizados = CarregarSyncLog();
                Log($"  Arquivos já sincronizados: {hashesJaSincronizados.Count}");
                
                var arquivosPendentes = new List<(string Caminho, string Sistema, string Tipo, string Hash)>();
                var sistemasAtivos = sistemaManager.GetSistemasAtivos();
                
                Log("  Sincronização retornos: " + (syncInbound ? "Habilitado" : "Desabilitado"));
                if (syncInbound)
                {
                    foreach (var sistema in sistemasAtivos)
                    {
                        var diretoriosRetorno = sistema.GetDiretoriosRetornoMonitorados();
                        foreach (var dir in diretoriosRetorno)
                        {
                            if (!Directory.Exists(dir.Caminho)) continue;
                            
                            try
                            {
                                // A file that cannot be read or hashed is skipped silently, as is
                                // a directory that cannot be listed.
                                var arquivos = Directory.GetFiles(dir.Caminho);
                                foreach (var arquivo in arquivos)
                                {
                                    try
                                    {
                                        string hashArquivo = CalcularHashArquivo(arquivo);
                                        
                                        if (!hashesJaSincronizados.Contains(hashArquivo))
                                        {
                                            arquivosPendentes.Add((arquivo, sistema.Nome, "inbound", hashArquivo));
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }
                }
                
                Log("  Sincronização de remessas: " + (syncOutbound ? "Habilitado" : "Desabilitado"));
                if (syncOutbound)
                {
                    foreach (var sistema in sistemasAtivos)
                    {
                        // Remittance sync covers only this one system name, compared
                        // case-insensitively, and reads its BackupDir rather than its remittance
                        // folder.
                        if (!sistema.Nome.Equals("SIACC", StringComparison.OrdinalIgnoreCase))
                            continue;
                        
                        if (!Directory.Exists(sistema.BackupDir))
                        {
                            Log($"  Pasta backup SIACC não existe: {sistema.BackupDir}");
                            continue;
                        }
                        
                        try
                        {
                            var arquivosBackup = Directory.GetFiles(sistema.BackupDir);
                            Log($"  Arquivos em backup SIACC: {arquivosBackup.Length}");
                            
                            foreach (var arquivo in arquivosBackup)
                            {
                                try
                                {
                                    string hashArquivo = CalcularHashArquivo(arquivo);
                                    
                                    if (!hashesJaSincronizados.Contains(hashArquivo))
                                    {
                                        arquivosPendentes.Add((arquivo, sistema.Nome, "outbound", hashArquivo));
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }
                
                Log($"  Arquivos encontrados para sync: {arquivosPendentes.Count}");
                
                if (arquivosPendentes.Count == 0)
                {
                    Log("✓ Todos os arquivos já estão sincronizados!");
                    MessageBox.Show("Todos os arquivos já foram sincronizados com o servidor.", 
                        "Sincronização", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                int retornos = arquivosPendentes.Count(a => a.Tipo == "inbound");
                int remessas = arquivosPendentes.Count(a => a.Tipo == "outbound");
                
                string mensagem = $"Encontrado(s) {arquivosPendentes.Count} arquivo(s) pendente(s):\n\n";
                if (retornos > 0) mensagem += $"  • Retornos: {retornos}\n";
                if (remessas > 0) mensagem += $"  • Remessas: {remessas}\n";
                mensagem += "\nDeseja enviar para o servidor?";
                
                var confirmacao = MessageBox.Show(mensagem, "Sincronização Manual", 
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    
                if (confirmacao != DialogResult.Yes)
                {
                    Log("  Sincronização cancelada pelo usuário");
                    return;
                }
                
                int sucesso = 0, falha = 0, lote = 0;
                
                Log($"\r\n  Enviando {arquivosPendentes.Count} arquivo(s)...\r\n");
                
                // Uploads run one after another. After every tenth file the loop waits 500 ms, so
                // 23 files pause after the 10th and after the 20th.
                foreach (var (caminho, sistema, tipo, hashArquivo) in arquivosPendentes)
                {
                    try
                    {
                        lote++;
                        string nomeArquivo = Path.GetFileName(caminho);
                        
                        bool uploadOk = await UploadArquivoEdiWeb(caminho, tipo, sistema);
                        
                        if (uploadOk)
                        {
                            sucesso++;
                            // UploadArquivoEdiWeb has already appended a line for this hash, so
                            // the log gets two lines for the same file; CarregarSyncLog collapses
                            // them in its set.
                            MarcarComoSincronizado(hashArquivo, nomeArquivo, sistema);
                            
                            string tipoLabel = tipo == "inbound" ? "RET" : "REM";
                            Log($"  ✓ [{lote}/{arquivosPendentes.Count}] [{tipoLabel}] {nomeArquivo}");
                        }
                        else
                        {
                            falha++;
                            string erroMsg = !string.IsNullOrEmpty(ultimoErroUpload) ? ultimoErroUpload : "erro desconhecido";
                            Log($"  ✗ [{lote}/{arquivosPendentes.Count}] {nomeArquivo}");
                            Log($"      → {erroMsg}");
                        }
                        
                        if (lote % 10 == 0)
                        {
                            await Task.Delay(500);
                        }
                    }
                    catch (Exception ex)
                    {
                        falha++;
                        Log($"  ✗ Erro: {ex.Message}");
                    }
                }
                
                Log("\r\n═══════════════════════════════════════");
                Log("SINCRONIZAÇÃO CONCLUÍDA");
                Log($"  Enviados: {sucesso}");
                if (falha > 0) Log($"  Falhas: {falha}");
                Log("═══════════════════════════════════════\r\n");
                
                MessageBox.Show("Sincronização concluída!\n\n" +
                    $"Enviados: {sucesso}\n" +
                    $"Falhas: {falha}",
                    "Sincronização", 
                    MessageBoxButtons.OK, 
                    falha > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log("⚠ Erro na sincronização: " + ex.Message);
                MessageBox.Show("Erro durante a sincronização:\n\n" + ex.Message, 
                    "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Streams the file through MD5 and returns 32 lowercase hex characters.
        /// UploadArquivoEdiWeb computes the same form, so hashes from both places match in the sync
        /// log.
        /// </summary>
        private string CalcularHashArquivo(string caminho)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = File.OpenRead(caminho))
            {
                byte[] hash = md5.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
        
        /// <summary>
        /// Collects the first pipe-separated field of every non-blank line. String.Split always
        /// returns at least one element, so each such line adds its first field. A missing or
        /// unreadable file yields an empty set, and every file then counts as pending.
        /// </summary>
        private HashSet<string> CarregarSyncLog()
        {
            var hashes = new HashSet<string>();
            
            try
            {
                if (File.Exists(syncLogPath))
                {
                    var linhas = File.ReadAllLines(syncLogPath);
                    foreach (var linha in linhas)
                    {
                        if (string.IsNullOrWhiteSpace(linha)) continue;
                        
                        var partes = linha.Split('|');
                        if (partes.Length >= 1)
                        {
                            hashes.Add(partes[0]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Erro ao carregar sync log: " + ex.Message);
            }
            
            return hashes;
        }
        
        /// <summary>
        /// Appends a line of the form "&lt;md5&gt;|cxa_&lt;code&gt;|&lt;name&gt;|yyyy-MM-dd
        /// HH:mm:ss|&lt;system&gt;". A write failure is only written to the debug output, so that
        /// file will be offered again next time.
        /// </summary>
        private void MarcarComoSincronizado(string hashArquivo, string nomeArquivo, string sistema)
        {
            try
            {
                var linha = $"{hashArquivo}|cxa_{codigoCxa}|{nomeArquivo}|{DateTime.Now:yyyy-MM-dd HH:mm:ss}|{sistema}";
                File.AppendAllText(syncLogPath, linha + Environment.NewLine);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Erro ao marcar como sincronizado: " + ex.Message);
            }
        }

        /// <summary>
        /// POSTs the CXA code, plus "inbound" or "outbound" as redirect when given, and returns the
        /// "url" field of the JSON reply. A reply with an "error" field is logged and gives null,
        /// as do network and parse failures, so callers treat null as no auto-login.
        /// </summary>
        private async Task<string> GerarUrlAutoLogin(string redirect)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine($"AutoLogin: cxa={codigoCxa}");
                
                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    
                    var data = new System.Collections.Specialized.NameValueCollection();
                    data["cxa_number"] = codigoCxa;
                    
                    if (!string.IsNullOrEmpty(redirect))
                    {
                        data["redirect"] = redirect;
                    }
                    
                    System.Diagnostics.Debug.WriteLine($"AutoLogin: Enviando para {EDIWEB_API_URL}/autologin");
                    
                    byte[] response = await client.UploadValuesTaskAsync(EDIWEB_API_URL + "/autologin", "POST", data);
                    string result = System.Text.Encoding.UTF8.GetString(response);
                    
                    System.Diagnostics.Debug.WriteLine("AutoLogin: resposta recebida");
                    
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var json = serializer.Deserialize<Dictionary<string, object>>(result);
                    
                    if (json.ContainsKey("url"))
                    {
                        return json["url"].ToString();
                    }
                    
                    if (json.ContainsKey("error"))
                    {
                        System.Diagnostics.Debug.WriteLine($"AutoLogin: error={json["error"]}");
                        Log($"   ⚠ AutoLogin: {json["error"]}");
                    }
                    
                    return null;
                }
            }
            catch (System.Net.WebException wex)
            {
                string errorDetail = wex.Message;
                if (wex.Response != null)
                {
                    try
                    {
                        using (var reader = new StreamReader(wex.Response.GetResponseStream()))
                        {
                            errorDetail = reader.ReadToEnd();
                            System.Diagnostics.Debug.WriteLine($"AutoLogin: Error response={errorDetail}");
                        }
                    }
                    catch { }
                }
                
                System.Diagnostics.Debug.WriteLine("AutoLogin WebException: " + errorDetail);
                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("AutoLogin Exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the whole file into memory, keys it by CXA code, MD5 and name, and posts it
        /// base64-encoded as a form field. A key already uploaded in this run returns true without
        /// posting, so callers count it as a success. On success the key is remembered and the sync
        /// log gets a line. On failure, the server's "message" or the exception text goes to
        /// ultimoErroUpload and false is returned.
        /// </summary>
        private async Task<bool> UploadArquivoEdiWeb(string filePath, string tipo, string sistema)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine($"UploadArquivoEdiWeb: {filePath}");
                
                // A missing file returns false without touching ultimoErroUpload.
                if (!File.Exists(filePath))
                {
                    System.Diagnostics.Debug.WriteLine("Arquivo não encontrado: " + filePath);
                    return false;
                }
                
                string fileName = Path.GetFileName(filePath);
                byte[] fileBytes = File.ReadAllBytes(filePath);
                
                string checksum;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    checksum = BitConverter.ToString(md5.ComputeHash(fileBytes)).Replace("-", "").ToLower();
                }
                // For example, code "123" and file "REM01.txt" give "123_<md5>_REM01.txt"; a file
                // with the same name but different content gets a different key.
                string chaveArquivo = $"{codigoCxa}_{checksum}_{fileName}";
                
                if (arquivosEnviados.Contains(chaveArquivo))
                {
                    System.Diagnostics.Debug.WriteLine("Arquivo já enviado anteriormente: " + fileName);
                    return true;
                }
                
                // The base64 text is about a third larger than the raw bytes, and both copies are
                // held in memory until the post completes.
                string fileBase64 = Convert.ToBase64String(fileBytes);
                
                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    
                    var data = new System.Collections.Specialized.NameValueCollection();
                    data["cxa_number"] = codigoCxa;
                    data["type"] = tipo;
                    data["system"] = sistema;
                    data["filename"] = fileName;
                    data["file_content"] = fileBase64;
                    
                    System.Diagnostics.Debug.WriteLine($"Enviando para {EDIWEB_API_URL}/files/upload...");
                    
                    // Everything before this first await runs synchronously on the caller's
                    // thread. The file bytes are therefore already in memory, even if the file is
                    // moved or removed while the post is in flight.
                    await client.UploadValuesTaskAsync(EDIWEB_API_URL + "/files/upload", "POST", data);
                    
                    arquivosEnviados.Add(chaveArquivo);
                    MarcarComoSincronizado(checksum, fileName, sistema);
                    
                    System.Diagnostics.Debug.WriteLine("Upload OK: " + fileName);
                    
                    return true;
                }
            }
            catch (System.Net.WebException wex)
            {
                string errorDetail = wex.Message;
                if (wex.Response != null)
                {
                    try
                    {
                        using (var reader = new StreamReader(wex.Response.GetResponseStream()))
                        {
                            errorDetail = reader.ReadToEnd();
                        }
                        // Only a body that mentions "message" is parsed as JSON; if parsing fails,
                        // the raw body stays as the error text.
                        if (errorDetail.Contains("message"))
                        {
                            try
                            {
                                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                                var json = serializer.Deserialize<Dictionary<string, object>>(errorDetail);
                                if (json.ContainsKey("message"))
                                {
                                    errorDetail = json["message"].ToString();
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
                ultimoErroUpload = errorDetail;
                System.Diagnostics.Debug.WriteLine("Upload EDIWeb falhou: " + errorDetail);
                return false;
            }
            catch (Exception ex)
            {
                ultimoErroUpload = ex.Message;
                System.Diagnostics.Debug.WriteLine("Upload EDIWeb falhou: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks the permissions before posting. The portal must be enabled, inbound files need
        /// syncInbound, and outbound files need syncOutbound and the one system name compared
        /// below. Files are posted one at a time. Only a count of successes is logged, and it
        /// includes files skipped as already sent.
        /// </summary>
        private async Task UploadArquivosEdiWebAsync(List<string> arquivos, string tipo, string sistema)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("=== UploadArquivosEdiWebAsync INÍCIO ===");
                System.Diagnostics.Debug.WriteLine($"tipo={tipo}, sistema={sistema}, arquivos={arquivos.Count}");
                
                if (!ediwebEnabled)
                {
                    System.Diagnostics.Debug.WriteLine("Upload cancelado: EDIWeb não habilitado para este cliente");
                    return;
                }
                
                if (tipo == "inbound" && !syncInbound)
                {
                    System.Diagnostics.Debug.WriteLine("Upload cancelado: sync_inbound não habilitado");
                    return;
                }
                
                if (tipo == "outbound")
                {
                    if (!syncOutbound)
                    {
                        System.Diagnostics.Debug.WriteLine("Upload cancelado: sync_outbound não habilitado");
                        return;
                    }
                    
                    if (!sistema.Equals("SIACC", StringComparison.OrdinalIgnoreCase))
                    {
                        System.Diagnostics.Debug.WriteLine($"Upload cancelado: remessa de {sistema} não precisa ir para o servidor");
                        return;
                    }
                }
                
                System.Diagnostics.Debug.WriteLine($"Iniciando upload de {arquivos.Count} arquivo(s)...");
                
                int sucesso = 0;
                int falha = 0;
                
                foreach (var arquivo in arquivos)
                {
                    try
                    {
                        bool ok = await UploadArquivoEdiWeb(arquivo, tipo, sistema);
                        if (ok) sucesso++; else falha++;
                    }
                    catch (Exception exArquivo)
                    {
                        System.Diagnostics.Debug.WriteLine($"Erro no upload de {arquivo}: {exArquivo.Message}");
                        falha++;
                    }
                }
                
                System.Diagnostics.Debug.WriteLine($"Upload concluído: {sucesso} sucesso, {falha} falha");
                
                if (sucesso > 0)
                {
                    if (logTextBox.InvokeRequired)
                    {
                        logTextBox.Invoke(new Action(() => 
                            AppendLog($"   ☁ {sucesso} arquivo(s) sincronizado(s) com EDIWeb\r\n", Color.Purple)));
                    }
                    else
                    {
                        AppendLog($"   ☁ {sucesso} arquivo(s) sincronizado(s) com EDIWeb\r\n", Color.Purple);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ERRO em UploadArquivosEdiWebAsync: " + ex.Message);
                System.Diagnostics.Debug.WriteLine("StackTrace: " + ex.StackTrace);
                
                if (logTextBox.InvokeRequired)
                {
                    logTextBox.Invoke(new Action(() => 
                        AppendLog("   ⚠ Erro ao sincronizar com EDIWeb: " + ex.Message + "\r\n", Color.Red)));
                }
                else
                {
                    AppendLog("   ⚠ Erro ao sincronizar com EDIWeb: " + ex.Message + "\r\n", Color.Red);
                }
            }
        }

        #endregion

        #region Botões de Transferência

        /// <summary>
        /// Requires both sending and receiving to be allowed; the single-direction handlers below
        /// check only their own direction.
        /// </summary>
        private void BtnAll_Click(object sender, EventArgs e)
        {
            if (!sistemaManager.PodeEnviar() || !sistemaManager.PodeReceber())
            {
                MessageBox.Show("Esta operação não está disponível no modo atual.", 
                    "Operação Bloqueada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            if (!ValidateConfig()) return;
            RunCommand("--transfer all");
        }

        private void BtnUpload_Click(object sender, EventArgs e)
        {
            if (!sistemaManager.PodeEnviar())
            {
                MessageBox.Show("Envio de arquivos não está habilitado nesta instalação.", 
                    "Operação Bloqueada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            if (!ValidateConfig()) return;
            RunCommand("--transfer upload");
        }

        private void BtnDownload_Click(object sender, EventArgs e)
        {
            if (!sistemaManager.PodeReceber())
            {
                MessageBox.Show("Recebimento de arquivos não está habilitado nesta instalação.", 
                    "Operação Bloqueada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            if (!ValidateConfig()) return;
            RunCommand("--transfer download");
        }

        /// <summary>
        /// Each failing check opens the configuration dialog and returns false, so the caller
        /// stops; a saved dialog takes effect on the next click.
        /// </summary>
        private bool ValidateConfig()
        {
            if (!sistemaManager.TemSistemaAtivo())
            {
                MessageBox.Show("Configure pelo menos um sistema antes de executar operações.", 
                    "Configuração Necessária", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                OpenConfigForm();
                return false;
            }
            
            if (!sistemaManager.ConfiguracoesGlobaisValidas())
            {
                MessageBox.Show("Configure o diretório EDI e Java antes de executar operações.", 
                    "Configuração Incompleta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                OpenConfigForm();
                return false;
            }
            
            return true;
        }

        #endregion

        #region Execução EDI

        /// <summary>
        /// Prepares and starts one transfer. It resets the per-run state and stops with a message
        /// if any active system's remittance or return folder, or the EDI folder, is missing. Only
        /// then does it clear the log and disable the toolbar. For downloads it snapshots existing
        /// return files first; for uploads it stages each system's files. If "all" finds nothing to
        /// upload, the jar gets "--transfer download" while currentCommand keeps "--transfer all".
        /// </summary>
        private void RunCommand(string args)
        {
            arquivosEnviados.Clear();
            pendingUploads.Clear();
            arquivosParaBackup.Clear();
            
            sistemaManager.ResetarContadorSequencial();
            
            var sistemasAtivos = sistemaManager.GetSistemasAtivos();
            
            foreach (var sistema in sistemasAtivos)
            {
                if (!Directory.Exists(sistema.RemessaDir))
                {
                    MessageBox.Show($"Diretório de remessa do {sistema.Nome} não encontrado: {sistema.RemessaDir}", 
                        "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                if (!Directory.Exists(sistema.RetornoDir))
                {
                    MessageBox.Show($"Diretório de retorno do {sistema.Nome} não encontrado: {sistema.RetornoDir}", 
                        "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            if (!Directory.Exists(sistemaManager.EdiDir))
            {
                MessageBox.Show($"Diretório EDI não encontrado: {sistemaManager.EdiDir}", "Erro", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var existingRetornoFilesBefore = new Dictionary<string, List<string>>();
            
            // The snapshot is keyed by system name, covers every monitored return directory, and
            // is taken before the jar runs, so Proc_Exited can recognise new files by full path. A
            // listing failure leaves that system's list partly filled.
            if (args.Contains("download") || args.Contains("all"))
            {
                foreach (var sistema in sistemasAtivos)
                {
                    existingRetornoFilesBefore[sistema.Nome] = new List<string>();
                    try
                    {
                        var diretoriosRetorno = sistema.GetDiretoriosRetornoMonitorados();
                        foreach (var dir in diretoriosRetorno)
                        {
                            if (Directory.Exists(dir.Caminho))
                            {
                                existingRetornoFilesBefore[sistema.Nome].AddRange(Directory.GetFiles(dir.Caminho));
                            }
                        }
                    }
                    catch { }
                }
            }
            
            // From here the run is committed: the toolbar stays disabled until
            // FinalizarExecucaoAsync calls EnableToolbar.
            DisableToolbar();
            progress.Visible = true;
            logTextBox.Clear();
            sentFilesCount = 0;
            receivedFilesCount = 0;
            currentCommand = args;
            newReceivedFiles.Clear();

            string opText = "Envio e Recebimento";
            // These are exact comparisons; any other argument keeps the combined label.
            if (args == "--transfer upload") opText = "Envio";
            if (args == "--transfer download") opText = "Recebimento";
            
            AppendLog("\r\n", Color.Black);
            AppendLog("══════════════════════════════════════════════════════════\r\n", Color.DarkBlue);
            AppendLog("   PROCESSO DE TRANSFERÊNCIA\r\n", Color.DarkBlue);
            AppendLog("══════════════════════════════════════════════════════════\r\n", Color.DarkBlue);
            AppendLog("\r\n", Color.Black);
            AppendLog($"   Operação.......: {opText}\r\n", Color.Black);
            AppendLog($"   Cliente........: cxa_{codigoCxa}\r\n", Color.Black);
            AppendLog($"   Sistemas.......: {sistemaManager.GetNomesSistemasAtivos()}\r\n", Color.Black);
            AppendLog($"   Data/Hora......: {DateTime.Now:dd/MM/yyyy HH:mm:ss}\r\n", Color.Black);
            
            var apelidosHUB = sistemaManager.GetTodosApelidos().Where(a => a.UsarDiretoriosPersonalizados).ToList();
            if (apelidosHUB.Count > 0)
            {
                AppendLog($"   Modo HUB.......: Ativo ({apelidosHUB.Count} apelido(s))\r\n", Color.FromArgb(138, 43, 226));
            }
            
            AppendLog("\r\n", Color.Black);

            bool temAlgumUpload = false;
            
            if (args.Contains("upload") || args.Contains("all"))
            {
                foreach (var sistema in sistemasAtivos)
                {
                    AppendLog($"═══ {sistema.Nome} ({sistema.Prefixo}) ═══\r\n", Color.DarkCyan);
                    bool temUpload = ProcessFilesForUploadHUB(sistema);
                    if (temUpload)
                    {
                        temAlgumUpload = true;
                    }
                    AppendLog("\r\n", Color.Black);
                }
            }
            
            string comandoEfetivo = args;
            // Example: when no active system has a file to stage, every ProcessFilesForUploadHUB
            // call returns false and only the download runs. Parsing and the summary still follow
            // the "all" rules, because currentCommand was set before this switch.
            if (args == "--transfer all" && !temAlgumUpload)
            {
                comandoEfetivo = "--transfer download";
                AppendLog("   ⚠ Nenhum arquivo para enviar, executando apenas recebimento\r\n", Color.Orange);
                AppendLog("\r\n", Color.Black);
            }
            
            AppendLog("── Conectando ao servidor EDI... ───────────────────────\r\n", Color.DarkBlue);

            ExecuteJavaCommand(comandoEfetivo, existingRetornoFilesBefore);
        }

        /// <summary>
        /// Collects one system's outbound files and prepares each through SistemaManager, renaming
        /// or staging it. It records them for the later backup step and logs them. For the one
        /// system name checked below, it also starts one portal upload per file. The return value
        /// says whether any file was queued; RunCommand uses it to drop the upload half of an "all"
        /// run.
        /// </summary>
        private bool ProcessFilesForUploadHUB(SistemaConfig sistema)
        {
            // Turns the comma list into lowercase dotted extensions: "txt, .REM," becomes ".txt"
            // and ".rem", and empty entries are dropped.
            var extensoes = sistemaManager.ExtensoesPermitidas.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var validExtensions = new List<string>();
            foreach (var ext in extensoes)
            {
                string extTrim = ext.Trim();
                if (!extTrim.StartsWith(".")) extTrim = "." + extTrim;
                validExtensions.Add(extTrim.ToLower());
            }

            var arquivosParaEnviar = new List<string>();
            
            var diretoriosRemessa = sistema.GetDiretoriosRemessaMonitorados();
            var diretoriosUnicos = new Dictionary<string, DiretorioMonitorado>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var dir in diretoriosRemessa)
            {
                // Directories are deduplicated by full path without trailing separators, ignoring
                // case. Two nicknames pointing at the same folder are therefore scanned once, and
                // the first entry's settings win.
                string caminhoCanonico = Path.GetFullPath(dir.Caminho).TrimEnd('\\', '/');
                
                if (diretoriosUnicos.ContainsKey(caminhoCanonico))
                {
                    if (dir.UsandoHUB)
                    {
                        System.Diagnostics.Debug.WriteLine($"[HUB] Pasta duplicada ignorada: {dir.Caminho} (apelido: {dir.NomeAmigavel})");
                    }
                    continue;
                }
                
                diretoriosUnicos[caminhoCanonico] = dir;
            }
            
            foreach (var dir in diretoriosUnicos.Values)
            {
                // A missing HUB folder is created but not scanned this run; a missing standard
                // folder is skipped.
                if (!Directory.Exists(dir.Caminho))
                {
                    if (dir.UsandoHUB)
                    {
                        try
                        {
                            Directory.CreateDirectory(dir.Caminho);
                            AppendLog($"   📁 Diretório HUB criado: {dir.Caminho}\r\n", Color.Gray);
                        }
                        catch (Exception ex)
                        {
                            AppendLog($"   ✗ Erro ao criar diretório HUB: {ex.Message}\r\n", Color.Red);
                        }
                    }
                    continue;
                }
                
                var arquivos = Directory.GetFiles(dir.Caminho);
                
                foreach (var filePath in arquivos)
                {
                    if (arquivosParaEnviar.Contains(filePath)) continue;
                    string extPath = Path.GetExtension(filePath).ToLower();
                    if (validExtensions.Contains(extPath))
                    {
                        // A null result means the file was not prepared, so it is left out of both
                        // the upload and the backup lists.
                        var info = sistemaManager.PrepararArquivoRemessa(filePath, dir);
                        
                        if (info != null)
                        {
                            string nomeOriginal = Path.GetFileName(filePath);
                            string indicadorHUB = dir.UsandoHUB ? $"HUB/{dir.NomeAmigavel}" : "Padrão";
                            
                            // Staging copies the file and leaves the original in place. Otherwise
                            // the file is moved to its renamed path, and CaminhoOrigem is updated
                            // so later steps see where it now is.
                            if (info.RequerCopiaParaStaging)
                            {
                                try
                                {
                                    File.Copy(filePath, info.CaminhoStaging, true);
                                    arquivosParaEnviar.Add(info.CaminhoStaging);
                                    arquivosParaBackup.Add(info);
                                    AppendLog($"   📤 {nomeOriginal} ({indicadorHUB})\r\n", Color.FromArgb(138, 43, 226));
                                    AppendLog($"      → {info.NomeRenomeado}\r\n", Color.DarkGreen);
                                }
                                catch (Exception ex)
                                {
                                    AppendLog($"   ✗ Erro ao preparar {nomeOriginal}: {ex.Message}\r\n", Color.Red);
                                }
                            }
                            else
                            {
                                try
                                {
                                    // When the staging path equals the current path, the file
                                    // already has its final name and no move is needed.
                                    if (filePath != info.CaminhoStaging)
                                    {
                                        File.Move(filePath, info.CaminhoStaging);
                                    }
                                    arquivosParaEnviar.Add(info.CaminhoStaging);
                                    info.CaminhoOrigem = info.CaminhoStaging;
                                    arquivosParaBackup.Add(info);
                                    AppendLog($"   📤 {nomeOriginal}\r\n", Color.DarkBlue);
                                    if (nomeOriginal != info.NomeRenomeado)
                                    {
                                        AppendLog($"      → {info.NomeRenomeado}\r\n", Color.DarkGreen);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AppendLog($"   ✗ Erro ao renomear {nomeOriginal}: {ex.Message}\r\n", Color.Red);
                                    // If the rename fails, the original path still counts for the
                                    // log and the upload, but it is not added to the backup list.
                                    arquivosParaEnviar.Add(filePath);
                                }
                            }
                        }
                    }
                }
            }

            bool temUpload = arquivosParaEnviar.Count > 0;
            
            if (temUpload)
            {
                long totalBytes = 0;
                AppendLog($"\r\n   REMESSA: {arquivosParaEnviar.Count} arquivo(s)\r\n", Color.DarkBlue);
                
                foreach (var arq in arquivosParaEnviar)
                {
                    try
                    {
                        var fi = new FileInfo(arq);
                        totalBytes += fi.Length;
                    }
                    catch { }
                }
                
                AppendLog($"   Total: {FormatFileSize(totalBytes)}\r\n", Color.DarkBlue);
                
                // Uploads start only when outbound sync and the portal are enabled and this is the
                // one system whose remittances go to the portal. The tasks join pendingUploads and
                // are awaited in FinalizarExecucaoAsync.
                if (syncOutbound && ediwebEnabled && sistema.Nome.Equals("SIACC", StringComparison.OrdinalIgnoreCase))
                {
                    AppendLog($"   ☁ Sincronizando {arquivosParaEnviar.Count} arquivo(s) com EDIWeb...\r\n", Color.Gray);
                    // One task a file, so each file is read now, before the EDI client removes it.
                    foreach (var arquivo in arquivosParaEnviar)
                    {
                        pendingUploads.Add(UploadArquivosEdiWebAsync(new List<string> { arquivo }, "outbound", sistema.Nome));
                    }
                }
            }
            else
            {
                AppendLog("   Nenhum arquivo para envio\r\n", Color.Gray);
            }
            
            return temUpload;
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit is TB, then prints up to two
        /// decimals in the current culture. For example, 1536 gives "1.5 KB" ("1,5 KB" under a
        /// comma-decimal culture) and 1048576 gives "1 MB".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size = size / 1024;
            }
            return $"{size:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Starts the client jar from the EDI folder with the transfer arguments, with no window
        /// and both output streams redirected to handlers that run on thread-pool threads.
        /// EnableRaisingEvents is needed for Exited to fire. The run state is set before Start so
        /// the handlers see it, and the asynchronous reads can begin only after Start.
        /// </summary>
        private void ExecuteJavaCommand(string args, Dictionary<string, List<string>> existingRetornoFilesBefore)
        {
            string jarPath = Path.Combine(sistemaManager.EdiDir, "ediclientws.jar");
            
            var processInfo = new ProcessStartInfo
            {
                FileName = sistemaManager.JavaPath,
                Arguments = $"-jar \"{jarPath}\" {args}",
                WorkingDirectory = sistemaManager.EdiDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            currentJavaProcess = new Process
            {
                StartInfo = processInfo,
                EnableRaisingEvents = true
            };
            currentJavaProcess.OutputDataReceived += Proc_OutputDataReceived;
            currentJavaProcess.ErrorDataReceived += Proc_ErrorDataReceived;
            currentJavaProcess.Exited += (s, ev) => Proc_Exited(s, ev, existingRetornoFilesBefore);

            isExecuting = true;
            inicioExecucaoEdi = DateTime.Now;
            conectadoMostrado = false;
            currentJavaProcess.Start();
            currentJavaProcess.BeginOutputReadLine();
            currentJavaProcess.BeginErrorReadLine();
        }

        private void Proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the stream and is ignored.
            if (e.Data != null) ProcessLine(e.Data);
        }

        private void Proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null) AppendLog("[ERRO] " + e.Data + "\r\n", Color.Red);
        }

        /// <summary>
        /// Runs on a thread-pool thread after the jar ends. For download runs it compares each
        /// active system's main return folder with the snapshot and routes every new file by its
        /// name. A file may be kept, moved to a HUB folder of the same system, moved to another
        /// system's folder, or left in place when no destination is identified. It then renames
        /// files, starts inbound uploads, prints the summary and hands over to
        /// FinalizarExecucaoAsync.
        /// </summary>
        private void Proc_Exited(object senderObj, EventArgs eObj, Dictionary<string, List<string>> existingRetornoFilesBefore)
        {
            // Waits for the redirected output to be fully read before the summary is made.
            ((Process)senderObj).WaitForExit();
            if (currentCommand.Contains("download") || currentCommand.Contains("all"))
            {
                try
                {
                    var sistemasAtivos = sistemaManager.GetSistemasAtivos();
                    // This first pass only counts new files, to decide whether to print the
                    // distribution header; the second pass lists the folders again and does the
                    // work.
                    int totalArquivosNovos = 0;
                    
                    foreach (var sistema in sistemasAtivos)
                    {
                        if (!Directory.Exists(sistema.RetornoDir)) continue;
                        
                        var currentRetornoFiles = Directory.GetFiles(sistema.RetornoDir);
                        var oldFiles = existingRetornoFilesBefore.ContainsKey(sistema.Nome) 
                            ? existingRetornoFilesBefore[sistema.Nome] 
                            : new List<string>();
                        
                        foreach (var currentFile in currentRetornoFiles)
                        {
                            if (!oldFiles.Contains(currentFile))
                            {
                                totalArquivosNovos++;
                            }
                        }
                    }
                    
                    if (totalArquivosNovos > 0)
                    {
                        AppendLog("\r\n", Color.Black);
                        AppendLog("── Distribuição de arquivos recebidos ──────────────────\r\n", Color.DarkCyan);
                    }
                    
                    foreach (var sistema in sistemasAtivos)
                    {
                        if (!Directory.Exists(sistema.RetornoDir)) continue;
                        
                        var currentRetornoFiles = Directory.GetFiles(sistema.RetornoDir);
                        var oldFiles = existingRetornoFilesBefore.ContainsKey(sistema.Nome) 
                            ? existingRetornoFilesBefore[sistema.Nome] 
                            : new List<string>();
                        
                        foreach (var currentFile in currentRetornoFiles)
                        {
                            if (!oldFiles.Contains(currentFile))
                            {
                                string nomeArquivo = Path.GetFileName(currentFile);
                                
                                var destino = sistemaManager.GetDistribuicaoRetorno(nomeArquivo);
                                
                                if (nomeArquivo.StartsWith("ACC."))
                                {
                                    System.Diagnostics.Debug.WriteLine($"[SIACC] Arquivo: {nomeArquivo}");
                                    System.Diagnostics.Debug.WriteLine($"[SIACC] Sistema identificado: {destino?.Sistema?.Nome ?? "NULL"}");
                                    System.Diagnostics.Debug.WriteLine($"[SIACC] Apelido: {destino?.CodigoApelido ?? "NULL"}");
                                    System.Diagnostics.Debug.WriteLine($"[SIACC] UsandoHUB: {destino?.UsandoHUB}");
                                    System.Diagnostics.Debug.WriteLine($"[SIACC] RetornoDir: {destino?.RetornoDir ?? "NULL"}");
                                    System.Diagnostics.Debug.WriteLine($"[SIACC] Sistema.RetornoDir padrão: {sistema.RetornoDir}");
                                }
                                
                                if (destino != null && destino.Sistema.Nome == sistema.Nome)
                                {
                                    string caminhoFinal = currentFile;
                                    string descricaoDestino = destino.GetDescricaoDestino();
                                    
                                    // The file is moved only when it uses a HUB folder that
                                    // differs from the system's own return folder; otherwise it
                                    // stays and is only logged.
                                    if (destino.UsandoHUB && destino.RetornoDir != sistema.RetornoDir)
                                    {
                                        try
                                        {
                                            if (!Directory.Exists(destino.RetornoDir))
                                            {
                                                Directory.CreateDirectory(destino.RetornoDir);
                                            }
                                            string novoCaminho = Path.Combine(destino.RetornoDir, nomeArquivo);
                                            // A name clash appends a second-resolution timestamp:
                                            // "RET01.txt" becomes "RET01_<yyyyMMddHHmmss>.txt".
                                            if (File.Exists(novoCaminho))
                                            {
                                                string nomeBase = Path.GetFileNameWithoutExtension(nomeArquivo);
                                                string extensao = Path.GetExtension(nomeArquivo);
                                                string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                                                novoCaminho = Path.Combine(destino.RetornoDir, $"{nomeBase}_{timestamp}{extensao}");
                                            }
                                            File.Move(currentFile, novoCaminho);
                                            caminhoFinal = novoCaminho;
                                            AppendLog($"   ✓ {nomeArquivo} → {descricaoDestino}\r\n", Color.FromArgb(138, 43, 226));
                                        }
                                        catch (Exception ex)
                                        {
                                            AppendLog($"   ⚠ {nomeArquivo} → {sistema.Nome}/Retorno (erro ao mover para HUB: {ex.Message})\r\n", Color.Orange);
                                        }
                                    }
                                    else
                                    {
                                        AppendLog($"   ✓ {nomeArquivo} → {descricaoDestino}\r\n", Color.DarkGreen);
                                    }
                                    
                                    newReceivedFiles.Add(caminhoFinal);
                                    receivedFilesCount++;
                                }
                                else if (destino != null && destino.Sistema.Nome != sistema.Nome)
                                {
                                    // A file that belongs to another system is moved into that
                                    // system's return folder. The target folder is not created
                                    // here, so a missing one makes the move throw and the error is
                                    // logged.
                                    try
                                    {
                                        string novoCaminho = Path.Combine(destino.RetornoDir, nomeArquivo);
                                        if (File.Exists(novoCaminho))
                                        {
                                            string nomeBase = Path.GetFileNameWithoutExtension(nomeArquivo);
                                            string extensao = Path.GetExtension(nomeArquivo);
                                            // The clash suffix in this branch uses
                                            // "yyyyMMdd_HHmmss", with an underscore between date
                                            // and time.
                                            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                                            novoCaminho = Path.Combine(destino.RetornoDir, $"{nomeBase}_{timestamp}{extensao}");
                                        }
                                        File.Move(currentFile, novoCaminho);
                                        // Adding the new path to the other system's snapshot keeps
                                        // it from being counted again as new when the loop reaches
                                        // that system's folder.
                                        if (existingRetornoFilesBefore.TryGetValue(destino.Sistema.Nome, out var jaRecebidos)) jaRecebidos.Add(novoCaminho);
                                        newReceivedFiles.Add(novoCaminho);
                                        receivedFilesCount++;
                                        
                                        string descricaoDestino = destino.GetDescricaoDestino();
                                        AppendLog($"   🔄 {nomeArquivo} → {descricaoDestino} (redistribuído)\r\n", Color.DarkOrange);
                                    }
                                    catch (Exception ex)
                                    {
                                        AppendLog($"   ✗ Erro ao redistribuir {nomeArquivo}: {ex.Message}\r\n", Color.Red);
                                    }
                                }
                                else
                                {
                                    // With no identified destination, the file stays where the jar
                                    // put it but is still counted and passed on to renaming and
                                    // upload.
                                    newReceivedFiles.Add(currentFile);
                                    receivedFilesCount++;
                                    AppendLog($"   ⚠ {nomeArquivo} → Prefixo não identificado\r\n", Color.Orange);
                                }
                            }
                        }
                    }
                    
                    if (newReceivedFiles.Count > 0 && fileRenamer.HasApelidos())
                    {
                        AppendLog("\r\n", Color.Black);
                        AppendLog("── Renomeação automática ───────────────────────────────\r\n", Color.DarkCyan);
                        // RenameFiles returns the paths after renaming; they replace the list so
                        // uploads and summaries use the new names.
                        newReceivedFiles = fileRenamer.RenameFiles(new List<string>(newReceivedFiles), AppendLog);
                    }
                    
                    if (newReceivedFiles.Count > 0 && syncInbound && ediwebEnabled)
                    {
                        System.Diagnostics.Debug.WriteLine($"=== Preparando upload de {newReceivedFiles.Count} arquivo(s) recebido(s) ===");
                        AppendLog($"\r\n   ☁ Sincronizando {newReceivedFiles.Count} arquivo(s) com EDIWeb...\r\n", Color.Gray);
                        
                        // Files are grouped by the system their name identifies, with
                        // "DESCONHECIDO" when none matches, so each group is uploaded under one
                        // system label; the tasks join pendingUploads.
                        var filesBySystem = new Dictionary<string, List<string>>();
                        foreach (var file in newReceivedFiles)
                        {
                            string fileName = Path.GetFileName(file);
                            var destino = sistemaManager.IdentificarSistemaPorArquivo(fileName);
                            string sistemaNome = destino?.Nome ?? "DESCONHECIDO";
                            
                            if (!filesBySystem.ContainsKey(sistemaNome))
                            {
                                filesBySystem[sistemaNome] = new List<string>();
                            }
                            filesBySystem[sistemaNome].Add(file);
                        }
                        
                        foreach (var kvp in filesBySystem)
                        {
                            pendingUploads.Add(UploadArquivosEdiWebAsync(kvp.Value, "inbound", kvp.Key));
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppendLog("Erro ao distribuir arquivos: " + ex.Message + "\r\n", Color.Red);
                }
            }

            AppendLog("\r\n", Color.Black);
            // These are exact matches on the requested command, so an "all" run that only
            // downloaded still gets the combined summary.
            if (currentCommand == "--transfer all")
            {
                ProcessAllSummary();
            }
            else if (currentCommand == "--transfer upload")
            {
                ProcessUploadSummary();
            }
            else if (currentCommand == "--transfer download")
            {
                ProcessDownloadSummary();
            }
            
            // Async void and not awaited: this handler returns, and the rest of the run finishes
            // in FinalizarExecucaoAsync.
            FinalizarExecucaoAsync();
        }

        /// <summary>
        /// Finishes a run. It waits for every upload in pendingUploads, then moves staged outbound
        /// files to backup only when the jar log lists them as sent. It then clears the run state,
        /// hides the progress bar, re-enables the toolbar and shows the parsed log result. Upload
        /// failures are logged but never stop the backup step or the final display.
        /// </summary>
        private async void FinalizarExecucaoAsync()
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("=== FinalizarExecucaoAsync ===");
                System.Diagnostics.Debug.WriteLine($"pendingUploads.Count = {pendingUploads.Count}");
                if (pendingUploads.Count > 0)
                {
                    AppendLogSafe($"\r\n   ⏳ Aguardando sincronização com EDIWeb ({pendingUploads.Count} tarefa(s))...\r\n", Color.Gray);
                    // Waits for every task started in this run, both the outbound uploads from
                    // staging and the inbound uploads from Proc_Exited.
                    await Task.WhenAll(pendingUploads);
                    System.Diagnostics.Debug.WriteLine("Todas as tarefas de upload foram concluídas");
                    AppendLogSafe("   ✓ Sincronização concluída\r\n", Color.Green);
                }
            }
            catch (AggregateException aex)
            {
                System.Diagnostics.Debug.WriteLine("AggregateException ao aguardar uploads:");
                foreach (var ex in aex.InnerExceptions)
                {
                    System.Diagnostics.Debug.WriteLine($"  - {ex.Message}");
                }
                AppendLogSafe("   ⚠ Erro na sincronização: " + aex.InnerExceptions.First().Message + "\r\n", Color.Orange);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Erro ao aguardar uploads: " + ex.Message);
                AppendLogSafe("   ⚠ Erro na sincronização: " + ex.Message + "\r\n", Color.Orange);
            }
            finally
            {
                pendingUploads.Clear();
                try
                {
                    var resultadoLog = AnalisarLogEdi(inicioExecucaoEdi);
                    System.Diagnostics.Debug.WriteLine($"[BACKUP] Total de arquivos preparados: {arquivosParaBackup.Count}");
                    System.Diagnostics.Debug.WriteLine($"[BACKUP] Total de arquivos enviados (log): {resultadoLog.ArquivosEnviados.Count}");
                    
                    if (arquivosParaBackup.Count > 0)
                    {
                        AppendLogSafe($"\r\n   📋 Verificando backup de {arquivosParaBackup.Count} arquivo(s)...\r\n", Color.Gray);
                    }
                    
                    // A staged file counts as sent when its renamed name matches a sent name from
                    // the log, ignoring case. For example, 3 staged and 2 matched move 2 files to
                    // backup and report 1 left in its origin folder.
                    if (resultadoLog.ArquivosEnviados.Count > 0 && arquivosParaBackup.Count > 0)
                    {
                        AppendLogSafe("\r\n   📦 Movendo arquivos enviados para backup...\r\n", Color.Gray);
                        int movidosParaBackup = 0;
                        foreach (var info in arquivosParaBackup)
                        {
                            bool foiEnviado = resultadoLog.ArquivosEnviados.Any(a => 
                                a.Equals(info.NomeRenomeado, StringComparison.OrdinalIgnoreCase));
                            System.Diagnostics.Debug.WriteLine($"[BACKUP] Arquivo: {info.NomeRenomeado} - Enviado: {foiEnviado}");
                            if (foiEnviado)
                            {
                                bool ok = sistemaManager.MoverParaBackupAposEnvio(info);
                                if (ok) 
                                {
                                    movidosParaBackup++;
                                    AppendLogSafe($"   ✓ {info.NomeOriginal} → Backup\r\n", Color.Gray);
                                }
                                else
                                {
                                    AppendLogSafe($"   ✗ Falha ao mover {info.NomeOriginal}\r\n", Color.Red);
                                }
                            }
                            else
                            {
                                AppendLogSafe($"   ⚠ {info.NomeOriginal} não foi enviado (permanece na origem)\r\n", Color.Orange);
                            }
                        }
                        System.Diagnostics.Debug.WriteLine($"[BACKUP] Total movidos para backup: {movidosParaBackup}");
                        
                        if (movidosParaBackup < arquivosParaBackup.Count)
                        {
                            int naoEnviados = arquivosParaBackup.Count - movidosParaBackup;
                            AppendLogSafe($"\r\n   ⚠ {naoEnviados} arquivo(s) não foram enviados e permaneceram na origem\r\n", Color.Orange);
                        }
                    }
                    else if (arquivosParaBackup.Count > 0 && resultadoLog.ArquivosEnviados.Count == 0)
                    {
                        // When the log confirms no sends at all, every staged file stays where it
                        // is and only warnings are written.
                        AppendLogSafe("   ⚠ Nenhum arquivo foi confirmado como enviado no log do servidor\r\n", Color.Orange);
                        AppendLogSafe($"   ⚠ {arquivosParaBackup.Count} arquivo(s) permaneceram na origem\r\n", Color.Orange);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("Erro ao mover para backup: " + ex.Message);
                }
                arquivosParaBackup.Clear();
            }
            
            AppendLogSafe($"\r\n   Processo finalizado às {DateTime.Now:HH:mm:ss}\r\n", Color.DarkGray);
            if (progress.InvokeRequired)
            {
                progress.Invoke(new Action(() => progress.Visible = false));
            }
            else
            {
                progress.Visible = false;
            }
            // Cleared only after the backup step, so the window cannot close while files are being
            // moved.
            isExecuting = false;
            currentJavaProcess?.Dispose();
            currentJavaProcess = null;
            EnableToolbar();
            
            try
            {
                // The log is parsed a second time here to show the result table and footer alert;
                // if that throws, a plain disconnected alert is shown instead.
                var resultadoLog = AnalisarLogEdi(inicioExecucaoEdi);
                ExibirResultadoLogEdi(resultadoLog);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Erro ao analisar log EDI: {ex.Message}");
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() => MostrarAlertaRodape("Conexão com o servidor encerrada.", "desconectado", 5, false)));
                }
                else
                {
                    MostrarAlertaRodape("Conexão com o servidor encerrada.", "desconectado", 5, false);
                }
            }
        }

        /// <summary>
        /// Same marshalling as AppendLog, but without its exception guard.
        /// </summary>
        private void AppendLogSafe(string text, Color color)
        {
            if (logTextBox.InvokeRequired)
            {
                logTextBox.Invoke(new Action(() => AppendLog(text, color)));
            }
            else
            {
                AppendLog(text, color);
            }
        }

        /// <summary>
        /// Prints counts for a combined run. After sends, it counts files still in each active
        /// system's main remittance folder (HUB folders are not counted) to report whether
        /// everything left. The "connected" line appears only when something was sent or received.
        /// </summary>
        private void ProcessAllSummary()
        {
            bool houveAlguma = false;
            
            if (sentFilesCount > 0)
            {
                AppendLog($"   ✓ {sentFilesCount} arquivo(s) enviado(s)\r\n", Color.Green);
                houveAlguma = true;
                
                try
                {
                    int arquivosRestantes = 0;
                    foreach (var sistema in sistemaManager.GetSistemasAtivos())
                    {
                        if (Directory.Exists(sistema.RemessaDir))
                        {
                            arquivosRestantes += Directory.GetFiles(sistema.RemessaDir).Length;
                        }
                    }
                    if (arquivosRestantes == 0)
                    {
                        AppendLog("   ✓ Todos os arquivos foram enviados\r\n", Color.Green);
                    }
                    else
                    {
                        AppendLog($"   ⚠ {arquivosRestantes} arquivo(s) ainda na pasta de remessa\r\n", Color.Orange);
                    }
                }
                catch { }
            }
            
            if (receivedFilesCount > 0)
            {
                AppendLog($"   ✓ {receivedFilesCount} arquivo(s) recebido(s)\r\n", Color.Green);
                houveAlguma = true;
                if (newReceivedFiles.Count > 0)
                {
                    foreach (var file in newReceivedFiles)
                    {
                        try
                        {
                            var fi = new FileInfo(file);
                            AppendLog($"     • {fi.Name} ({FormatFileSize(fi.Length)})\r\n", Color.DarkGreen);
                        }
                        catch { }
                    }
                }
            }
            else
            {
                AppendLog("   ⚠ Nenhum arquivo recebido\r\n", Color.Gray);
            }
            
            if (houveAlguma)
            {
                AppendLog("   ✓ Conexão realizada com sucesso\r\n", Color.Green);
            }
        }

        private void ProcessUploadSummary()
        {
            if (sentFilesCount > 0)
            {
                AppendLog($"   ✓ {sentFilesCount} arquivo(s) enviado(s)\r\n", Color.Green);
                try
                {
                    int arquivosRestantes = 0;
                    foreach (var sistema in sistemaManager.GetSistemasAtivos())
                    {
                        if (Directory.Exists(sistema.RemessaDir))
                        {
                            arquivosRestantes += Directory.GetFiles(sistema.RemessaDir).Length;
                        }
                    }
                    if (arquivosRestantes == 0)
                    {
                        AppendLog("   ✓ Todos os arquivos foram enviados\r\n", Color.Green);
                    }
                    else
                    {
                        AppendLog($"   ⚠ {arquivosRestantes} arquivo(s) ainda na pasta de remessa\r\n", Color.Orange);
                    }
                }
                catch { }
            }
            else
            {
                AppendLog("   ⚠ Nenhum arquivo enviado\r\n", Color.Gray);
            }
        }

        private void ProcessDownloadSummary()
        {
            if (receivedFilesCount > 0)
            {
                AppendLog($"   ✓ {receivedFilesCount} arquivo(s) recebido(s)\r\n", Color.Green);
                if (newReceivedFiles.Count > 0)
                {
                    foreach (var file in newReceivedFiles)
                    {
                        try
                        {
                            var fi = new FileInfo(file);
                            AppendLog($"     • {fi.Name} ({FormatFileSize(fi.Length)})\r\n", Color.DarkGreen);
                        }
                        catch { }
                    }
                }
            }
            else
            {
                AppendLog("   ⚠ Nenhum arquivo recebido\r\n", Color.Gray);
            }
        }

        /// <summary>
        /// Handles one line of the jar's standard output on a thread-pool thread. Lines that are
        /// just "ok", ignoring case and spaces, are status markers. In an "all" run the first one
        /// means connected and each later one counts a sent file, so ok, ok, ok gives connected,
        /// file #1, file #2. In an upload run every one counts a file and the first also shows the
        /// connected message. In a download run they only mark the connection. Other lines are
        /// coloured by keyword.
        /// </summary>
        private void ProcessLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;

            string lowerLine = line.ToLower();

            if (currentCommand.Contains("all"))
            {
                if (lowerLine.Trim() == "ok")
                {
                    if (sentFilesCount == 0 && !conectadoMostrado)
                    {
                        MostrarMensagemConectado();
                    }
                    else
                    {
                        sentFilesCount++;
                        AppendLog($"   ✓ OK - Arquivo #{sentFilesCount} processado para envio\r\n", Color.Green);
                    }
                    return;
                }
            }
            if (currentCommand.Contains("upload"))
            {
                if (lowerLine.Trim() == "ok")
                {
                    if (!conectadoMostrado)
                    {
                        MostrarMensagemConectado();
                    }
                    sentFilesCount++;
                    AppendLog($"   ✓ OK - Arquivo #{sentFilesCount} processado para envio\r\n", Color.Green);
                    return;
                }
            }
            if (currentCommand.Contains("download"))
            {
                if (lowerLine.Trim() == "ok")
                {
                    if (!conectadoMostrado)
                    {
                        MostrarMensagemConectado();
                    }
                    return;
                }
            }

            Color lineColor = Color.Black;
            // The first matching group wins, so a line containing both "upload" and "error" is
            // red.
            if (lowerLine.Contains("erro") || lowerLine.Contains("error") || lowerLine.Contains("falha") || lowerLine.Contains("exception"))
                lineColor = Color.Red;
            else if (lowerLine.Contains("sucesso") || lowerLine.Contains("success") || lowerLine.Contains("concluído") || lowerLine.Contains("concluido"))
                lineColor = Color.Green;
            else if (lowerLine.Contains("enviando") || lowerLine.Contains("sending") || lowerLine.Contains("upload"))
                lineColor = Color.Blue;
            else if (lowerLine.Contains("recebendo") || lowerLine.Contains("receiving") || lowerLine.Contains("download"))
                lineColor = Color.DarkOrange;

            AppendLog(line + "\r\n", lineColor);
        }
        
        /// <summary>
        /// Shown once per run. Its footer alert has no auto-close, and broadcasts are skipped
        /// anyway while the run is in progress.
        /// </summary>
        private void MostrarMensagemConectado()
        {
            if (conectadoMostrado) return;
            conectadoMostrado = true;
            
            AppendLog("   ✓ Conectado ao servidor!\r\n", Color.Green);
            
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => MostrarAlertaRodape("Conectado ao servidor EDI com sucesso!", "sucesso")));
            }
            else
            {
                MostrarAlertaRodape("Conectado ao servidor EDI com sucesso!", "sucesso");
            }
        }

        #endregion

        #region Controle de Interface

        /// <summary>
        /// Disables every toolbar button, including configuration, the portal and update;
        /// RunCommand calls it on the UI thread.
        /// </summary>
        private void DisableToolbar()
        {
            foreach (Control c in toolbarPanel.Controls)
                if (c is Button btn) btn.Enabled = false;
        }

        /// <summary>
        /// Enables every button except the portal one, then reapplies the operation mode and the
        /// portal permissions, which may disable some buttons again. The order matters: doing the
        /// blanket enable last would undo those restrictions.
        /// </summary>
        private void EnableToolbar()
        {
            if (toolbarPanel.InvokeRequired)
            {
                toolbarPanel.Invoke(new Action(() => EnableToolbar()));
                return;
            }
            
            foreach (Control c in toolbarPanel.Controls)
                if (c is Button btn && btn != btnEdiWeb) btn.Enabled = true;
            
            AplicarModoOperacao();
            
            AtualizarEstadoControlesEdiWeb();
        }

        /// <summary>
        /// On OK, the manager reloads its configuration and nicknames, the options are reread, and
        /// the title and mode are reapplied. On cancel, the window closes if there is still no
        /// active system.
        /// </summary>
        private void OpenConfigForm()
        {
            using (var configForm = new MultiSistemaConfigForm(sistemaManager))
            {
                var result = configForm.ShowDialog();
                if (result == DialogResult.OK)
                {
                    sistemaManager.LoadConfig();
                    sistemaManager.LoadApelidos();
                    CarregarOpcoes();
                    this.Text = modoDesenvolvimento ? $"EDI Agente - {versaoAplicacao} [DEV]" : $"EDI Agente - {versaoAplicacao}";
                    AplicarModoOperacao(true);
                    Log("   Configurações atualizadas.");
                    Log($"   Sistemas ativos: {sistemaManager.GetQuantidadeSistemasAtivos()} ({sistemaManager.GetNomesSistemasAtivos()})");
                    
                    var apelidos = sistemaManager.GetTodosApelidos();
                    if (apelidos.Count > 0)
                    {
                        Log($"   Apelidos configurados: {apelidos.Count}");
                    }
                }
                else
                {
                    if (!sistemaManager.TemSistemaAtivo())
                    {
                        MessageBox.Show("A aplicação não pode ser executada sem configuração.", 
                            "Configuração Necessária", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        this.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Tries the icon embedded in the executable, then an .ico file beside it, then the system
        /// default; if the file is missing, the form's icon stays unchanged.
        /// </summary>
        private void LoadEmbeddedIcon()
        {
            try
            {
                this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                try
                {
                    string iconPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "alderex.ico");
                    if (File.Exists(iconPath))
                    {
                        this.Icon = new Icon(iconPath);
                    }
                }
                catch
                {
                    this.Icon = SystemIcons.Application;
                }
            }
        }

        #endregion

        #region Fechamento

        /// <summary>
        /// Closing is cancelled while a transfer runs. Otherwise the timers are stopped and
        /// disposed. The first-broadcast timer is null after its own tick, so it is handled here
        /// only if the window closes before that tick.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (isExecuting)
            {
                MessageBox.Show("Aguarde a transferência ser concluída antes de fechar o aplicativo.", 
                    "Operação em Andamento", MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Cancel = true;
            }
            else
            {
                if (pollingTimer != null)
                {
                    pollingTimer.Stop();
                    pollingTimer.Dispose();
                }
                if (broadcastTimer != null)
                {
                    broadcastTimer.Stop();
                    broadcastTimer.Dispose();
                }
                if (primeiroExibicaoTimer != null)
                {
                    primeiroExibicaoTimer.Stop();
                    primeiroExibicaoTimer.Dispose();
                }
            }
        }

        #endregion

        #region Atualização

        /// <summary>
        /// Async void and not awaited by its caller. It downloads the manifest into UpdateInfo and
        /// compares versions with System.Version, component by component. So "2.14.0" counts as
        /// newer than "2.9.1", unlike in a string comparison. The manifest is stored in the
        /// button's Tag for the click handler. Any failure, including a version string Version
        /// cannot parse, is swallowed.
        /// </summary>
        private async void CheckForUpdates()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    string json = await client.DownloadStringTaskAsync(UPDATE_URL);
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var update = serializer.Deserialize<UpdateInfo>(json);
                    
                    if (new Version(update.version) > new Version(versaoAplicacao))
                    {
                        if (btnUpdate.InvokeRequired)
                        {
                            btnUpdate.Invoke(new Action(() => {
                                btnUpdate.Visible = true;
                                btnUpdate.Tag = update;
                            }));
                        }
                        else
                        {
                            btnUpdate.Visible = true;
                            btnUpdate.Tag = update;
                        }
                        Log("⬇ Nova versão " + update.version + " disponível! Clique em 'Atualizar' na toolbar.");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing until CheckForUpdates has stored a manifest in Tag; the confirmation shows
        /// the manifest's changelog.
        /// </summary>
        private async void BtnUpdate_Click(object sender, EventArgs e)
        {
            if (btnUpdate.Tag == null) return;
            
            var update = (UpdateInfo)btnUpdate.Tag;
            var result = MessageBox.Show(
                "Versão: " + update.version + "\n\n" +
                update.changelog + "\n\n" +
                "Atualizar agora?\n\n" +
                "O aplicativo será fechado e reiniciado.\n\n" +
                "Nota: Seu antivírus pode alertar sobre a atualização. É seguro permitir.",
                "Confirmar Atualização",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            
            if (result == DialogResult.Yes)
            {
                await AtualizarAutomaticamente(update.url, update.version);
            }
        }
        
        /// <summary>
        /// Downloads the new executable beside the current one after the authority check. It then
        /// writes a batch file that waits two seconds, replaces the executable, starts it and
        /// deletes itself. The batch runs hidden and this application exits. The two-second wait
        /// gives this process time to exit, so its executable is no longer locked when it is
        /// deleted. Any failure restores the button and reports the error.
        /// </summary>
        private async Task AtualizarAutomaticamente(string downloadUrl, string newVersion)
        {
            try
            {
                btnUpdate.Enabled = false;
                btnUpdate.Text = "Baixando...";
                
                string appPath = Application.ExecutablePath;
                string appDir = Path.GetDirectoryName(appPath);
                string newExePath = Path.Combine(appDir, "EDIAgente_new.exe");
                string batPath = Path.Combine(appDir, "update.bat");
                
                AppendLog($"⬇ Baixando versão {newVersion}...\r\n", Color.Blue);
                
                // The executable is taken only from the update server that gave the manifest.
                if (new Uri(downloadUrl).GetLeftPart(UriPartial.Authority) != new Uri(UPDATE_URL).GetLeftPart(UriPartial.Authority))
                    throw new Exception("Endereço de download fora do servidor de atualização: " + downloadUrl);
                
                using (WebClient client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(downloadUrl, newExePath);
                }
                
                AppendLog("✓ Download concluído! Aplicando atualização...\r\n", Color.Green);
                
                // In the verbatim string each doubled quote becomes one quote, so every path
                // reaches cmd quoted and folders with spaces work.
                string batContent = $@"@echo off
                                    echo Aguardando fechamento...
                                    timeout /t 2 /nobreak > nul
                                    echo Atualizando...
                                    del /f /q ""{appPath}""
                                    move /y ""{newExePath}"" ""{appPath}""
                                    echo Iniciando nova versao...
                                    start """" ""{appPath}""
                                    del /f /q ""{batPath}""
                                    exit";
                
                File.WriteAllText(batPath, batContent);
                
                // With UseShellExecute off and CreateNoWindow on, the batch runs without a console
                // window.
                Process.Start(new ProcessStartInfo
                {
                    FileName = batPath,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                
                Application.Exit();
            }
            catch (Exception ex)
            {
                btnUpdate.Enabled = true;
                btnUpdate.Text = "Atualizar";
                
                MessageBox.Show(
                    "Erro: " + ex.Message + "\n\nTente novamente ou contate o suporte.",
                    "Erro na Atualização",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        #endregion
        
        #region Segurança
        
        /// <summary>
        /// The CXA code is written as "DESCONHECIDO" because the key did not validate. The record
        /// is appended to a local .security_log beside the executable and then sent. Every failure
        /// is swallowed so the exit still happens.
        /// </summary>
        private async Task RegistrarTentativaInvalida(string authPath)
        {
            try
            {
                string hwidAtual = SecurityHelper.GerarHWID();
                string codigoCxaTentativa = "DESCONHECIDO";
                
                string logContent = SecurityHelper.GerarLogTentativaInvalida(codigoCxaTentativa, hwidAtual);
                
                string logPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), ".security_log");
                File.AppendAllText(logPath, logContent);
                
                await EnviarLogTentativaAsync(logContent);
            }
            catch { }
        }
        
        /// <summary>
        /// Posts the record as form fields with a file name built from the current time,
        /// "TENTATIVA_INVALIDA_yyyyMMdd_HHmmss.txt"; failures are ignored.
        /// </summary>
        private async Task EnviarLogTentativaAsync(string content)
        {
            try
            {
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string fileName = $"TENTATIVA_INVALIDA_{timestamp}.txt";
                
                using (var client = new System.Net.WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    
                    var data = new System.Collections.Specialized.NameValueCollection();
                    data["filename"] = fileName;
                    data["content"] = content;
                    
                    await client.UploadValuesTaskAsync("https://updates.example/edi-updates/log-install-cxa/log-receiver.php", "POST", data);
                }
            }
            catch { }
        }
        
        #endregion

        #region Modo de Operação

        /// <summary>
        /// Maps the configured mode to the three transfer buttons: "enviar" leaves only Enviar,
        /// "receber" only Receber, and any other value enables all three. It does not touch the
        /// menu entries, whose handlers make their own checks.
        /// </summary>
        private void AplicarModoOperacao(bool logMensagem = false)
        {
            if (sistemaManager == null) return;
            
            switch (sistemaManager.ModoOperacao)
            {
                case "enviar":
                    btnEnviarReceber.Enabled = false;
                    btnEnviar.Enabled = true;
                    btnReceber.Enabled = false;
                    if (logMensagem) Log("   Modo de operação: Somente Enviar");
                    break;
                    
                case "receber":
                    btnEnviarReceber.Enabled = false;
                    btnEnviar.Enabled = false;
                    btnReceber.Enabled = true;
                    if (logMensagem) Log("   Modo de operação: Somente Receber");
                    break;
                    
                default:
                    btnEnviarReceber.Enabled = true;
                    btnEnviar.Enabled = true;
                    btnReceber.Enabled = true;
                    if (logMensagem) Log("   Modo de operação: Enviar e Receber");
                    break;
            }
        }
        
        #endregion
        
        #region Opções
        
        /// <summary>
        /// Reads only the MostrarLembrete line, which is true when it ends with "true" in any case.
        /// A missing file is created with the current value, and a read error turns the reminder
        /// on.
        /// </summary>
        private void CarregarOpcoes()
        {
            try
            {
                if (File.Exists(optionsConfigPath))
                {
                    var lines = File.ReadAllLines(optionsConfigPath);
                    foreach (var line in lines)
                    {
                        if (line.StartsWith("MostrarLembrete="))
                        {
                            mostrarLembrete = line.EndsWith("true", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
                else
                {
                    SalvarOpcoes();
                }
            }
            catch
            {
                mostrarLembrete = true;
            }
        }
        
        /// <summary>
        /// Writes the single option line in the form CarregarOpcoes reads, for example
        /// "MostrarLembrete=true"; a write failure only reaches the debug output.
        /// </summary>
        private void SalvarOpcoes()
        {
            try
            {
                var lines = new List<string>();
                lines.Add($"MostrarLembrete={mostrarLembrete.ToString().ToLower()}");
                File.WriteAllLines(optionsConfigPath, lines);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Erro ao salvar opções: " + ex.Message);
            }
        }
        #endregion
    
        /// <summary>
        /// Target type for the update manifest. Its properties are filled from the manifest's JSON
        /// keys of the same names, and BtnUpdate_Click reads version, url and changelog.
        /// </summary>
        private class UpdateInfo
        {
            public string version { get; set; }
            public string url { get; set; }
            public string changelog { get; set; }
            public bool required { get; set; }
        }
    }
}
