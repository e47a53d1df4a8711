/*
 * Tests of the program's dealings with the EDIWeb and update servers. Server state is set up as
 * files under the data folder the server reads (NoServidor, Cliente). MainForm is started through
 * Ui.Iniciar with this instance's client code, and the tests check its controls, log and footer.
 * They also check the cache, sync-log and update files written beside the executable, and the
 * files the server received under uploads or install-logs. The data folder outlives each test, so
 * per-client paths keyed by the random cxa keep runs apart, and shared files are removed in
 * finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using EDIAgente;
using Xunit;

namespace EDIAgente.Tests
{
    /// <summary>
    /// Runs against the EDIWeb/update stand-in (stubs/ediweb) that .ci/run starts; its data
    /// folder is EDIWEB_STANDIN_DATA or /tmp/ediweb-standin.
    /// </summary>
    public class EdiWebTests : AppDirTest
    {
        /// <summary>
        /// Read once for the class. It must name the same folder the server reads, or the files
        /// written here have no effect.
        /// </summary>
        private static readonly string Dados = Environment.GetEnvironmentVariable("EDIWEB_STANDIN_DATA") ?? "/tmp/ediweb-standin";
        /// <summary>
        /// A new six-digit code for each test instance, from 100000 to 999998 because Next excludes
        /// its upper bound. This keeps clients/{cxa}.json and uploads/{cxa} left by earlier runs
        /// from matching.
        /// </summary>
        private readonly string cxa = new Random().Next(100000, 999999).ToString();

        /// <summary>
        /// Writes a file at a path relative to the server data folder, creating any missing parent
        /// folders first.
        /// </summary>
        private static void NoServidor(string relativo, string conteudo)
        {
            string caminho = Path.Combine(Dados, relativo);
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            File.WriteAllText(caminho, conteudo);
        }

        /// <summary>
        /// Writes the client's four permission flags as JSON. For example, Cliente(true, inbound:
        /// true) gives ediweb_enabled and sync_inbound true and the other two false. A later call
        /// overwrites the file, which lets a test change permissions mid-run.
        /// </summary>
        private void Cliente(bool ediweb, bool inbound = false, bool outbound = false, bool aprovacao = false) =>
            NoServidor($"clients/{cxa}.json",
                $"{{\"ediweb_enabled\": {J(ediweb)}, \"sync_inbound\": {J(inbound)}, \"sync_outbound\": {J(outbound)}, \"require_approval\": {J(aprovacao)}}}");

        /// <summary>
        /// JSON needs lowercase literals, while bool.ToString returns "True" or "False".
        /// </summary>
        private static string J(bool b) => b ? "true" : "false";

        /// <summary>
        /// Joins the texts of the controls placed directly in the footer panel, so a test can
        /// search it as one string.
        /// </summary>
        private static string Rodape(MainForm main) =>
            string.Join(" ", main.Controls.Find("alertaRodapePanel", false).SelectMany(p => p.Controls.Cast<Control>()).Select(c => c.Text));

        [Fact]
        public void Job1_TentativaInvalidaGravaSecurityLogEEnviaRelatorio()
        {
            // Takes a snapshot of the reports already present, so only the report added by this
            // run is examined.
            var antes = Directory.Exists(Path.Combine(Dados, "install-logs")) ? Directory.GetFiles(Path.Combine(Dados, "install-logs")) : new string[0];
            bool? enviadoAoSair = null;
            var ui = Ui.Run(async u =>
            {
                // Uses a plain MainForm without Iniciar, so codigoCxa is not preset and the form's
                // own licence check runs. Here that check fails and the program exits.
                var main = new MainForm();
                main.FormClosing += (s, e) =>
                {
                    // Runs when the program quits through Application.Exit. It records whether a
                    // new report had reached the server by then, which proves the report is sent
                    // before exit.
                    if (e.CloseReason == CloseReason.ApplicationExitCall)
                        enviadoAoSair = Directory.Exists(Path.Combine(Dados, "install-logs")) &&
                            Directory.GetFiles(Path.Combine(Dados, "install-logs")).Except(antes).Any();
                };
                main.Show();
                // The body ends only after the close handler has recorded its result.
                await Ui.Ate(() => enviadoAoSair != null);
            });
            Assert.True(enviadoAoSair, "o relatório não chegou ao servidor antes de o programa sair");
            // Single requires exactly one message box during the whole run.
            Assert.StartsWith("Instalação inválida detectada.", ui.Mensagens.Single());
            Assert.Contains("AUTH_INVALID", ui.Mensagens.Single());
            Assert.Contains("TENTATIVA DE EXECUÇÃO BLOQUEADA", File.ReadAllText(NoApp(".security_log")));
            var relatorio = Directory.GetFiles(Path.Combine(Dados, "install-logs")).Except(antes).Single();
            Assert.StartsWith("TENTATIVA_INVALIDA_", Path.GetFileName(relatorio));
            Assert.Contains("Status: BLOQUEADO", File.ReadAllText(relatorio));
        }

        [Fact]
        public void Job9_PermissoesDoServidorHabilitamEdiWebEVaoParaOCache()
        {
            Configurar();
            Cliente(true, inbound: true);
            Ui.Run(async u =>
            {
                var main = await Ui.Iniciar(cxa);
                Assert.True(Ui.Campo<Button>(main, "btnEdiWeb").Enabled);
                Assert.Contains("EDIWeb: habilitado", Ui.Log(main));
            });
            // The permissions are cached as key=value lines in a fixed order, with every flag
            // written out, including the false ones.
            Assert.Equal(new[] { "ediweb_enabled=true", "sync_inbound=true", "sync_outbound=false", "require_approval=false" },
                File.ReadAllLines(NoApp("ediclient_permissions.cache")));
        }

        [Fact]
        public void Job9_ClienteDesconhecidoUsaOCache()
        {
            Configurar();
            // The cache is written before start, and the server has no file for this random cxa.
            // The program then logs that the client was not found and enables controls from the
            // cache, including the remittances menu through sync_outbound.
            File.WriteAllLines(NoApp("ediclient_permissions.cache"), new[] { "ediweb_enabled=true", "sync_outbound=true" });
            Ui.Run(async u =>
            {
                var main = await Ui.Iniciar(cxa);
                Assert.Contains("Cliente não encontrado", Ui.Log(main));
                Assert.Contains("Usando configuração salva...", Ui.Log(main));
                Assert.True(Ui.Campo<Button>(main, "btnEdiWeb").Enabled);
                Assert.True(Ui.Campo<ToolStripMenuItem>(main, "menuEdiWebRemessas").Enabled);
            });
        }

        [Fact]
        public void Regras_FlagsHabilitamCadaControleESemCacheTudoDesabilitado()
        {
            Configurar();
            Cliente(true, inbound: true);
            Ui.Run(async u =>
            {
                var main = await Ui.Iniciar(cxa);
                Func<string, bool> ativo = nome => Ui.Campo<ToolStripMenuItem>(main, nome).Enabled;
                // With EDIWeb and inbound sync on, the portal, returns and sync menus are enabled,
                // while the remittances menu stays off because it follows sync_outbound.
                Assert.Equal(new[] { true, false, true, true },
                    new[] { "menuEdiWebPortal", "menuEdiWebRemessas", "menuEdiWebRetornos", "menuEdiWebSincronizar" }.Select(ativo));

                // A reload picks up the change in permissions. With ediweb_enabled false, the
                // button is disabled and the footer says so.
                Cliente(false);
                await Ui.ChamarAsync(main, "CarregarPermissoesEdiWeb");
                Assert.False(Ui.Campo<Button>(main, "btnEdiWeb").Enabled);
                Assert.Contains("EDIWeb não habilitado", Rodape(main));

                // After the cache is deleted and the code is set to "0", the loader logs that it
                // is awaiting verification and leaves everything disabled, even though the server
                // file for cxa grants all four flags.
                File.Delete(NoApp("ediclient_permissions.cache"));
                Ui.Definir(main, "codigoCxa", "0");
                Cliente(true, true, true, true);
                await Ui.ChamarAsync(main, "CarregarPermissoesEdiWeb");
                Assert.Contains("EDIWeb: aguardando verificação", Ui.Log(main));
                Assert.False(Ui.Campo<Button>(main, "btnEdiWeb").Enabled);
                Assert.False(ativo("menuEdiWebSincronizar"));
            });
        }

        [Fact]
        public void Job10_AutoLoginDevolveAUrlDaSessaoDoCliente()
        {
            Configurar();
            Cliente(true);
            string url = null;
            // GerarUrlAutoLogin is private and returns Task<string>, so it is called through
            // reflection and cast, and the argument selects the area.
            Ui.Run(async u => url = await (Task<string>)Ui.Chamar(await Ui.Iniciar(cxa), "GerarUrlAutoLogin", "inbound"));
            Assert.StartsWith("https://ediweb.example/session/", url);
            // Fetching the session URL returns a page that names the client as cxa_{cxa} and the
            // requested area.
            Assert.Contains($"cliente cxa_{cxa} - inbound", new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(url));
        }

        [Fact]
        public void Job11_SincronizacaoManualEnviaPendentesUmaVez()
        {
            var manager = Configurar();
            Cliente(true, inbound: true);
            string retorno = manager.GetSistema("SIGCB").RetornoDir;
            File.WriteAllText(Path.Combine(retorno, "GCB.A.1.RET"), "um");
            File.WriteAllText(Path.Combine(retorno, "GCB.A.2.RET"), "dois");
            // The sync log already holds a line naming GCB.A.2.RET under SIGCB, so only
            // GCB.A.1.RET counts as pending.
            File.WriteAllText(NoApp("ediclient_sync.log"), "cdfb25b863a7124fa5b95da977267044|cxa_1|GCB.A.2.RET|2026-01-01 00:00:00|SIGCB\n");

            var ui = Ui.Run(async u =>
            {
                var main = await Ui.Iniciar(cxa);
                // Runs sync twice. The first run reports one pending file and uploads it, with its
                // boxes answered by Ui. The second run finds nothing left, which shows that the
                // first run added the file to the sync log.
                await Ui.ChamarAsync(main, "SincronizarArquivosOffline");
                await Ui.ChamarAsync(main, "SincronizarArquivosOffline");
            });
            Assert.StartsWith("Encontrado(s) 1 arquivo(s) pendente(s):", ui.Mensagens[0]);
            Assert.StartsWith("Sincronização concluída!\n\nEnviados: 1", ui.Mensagens[1]);
            Assert.Equal("Todos os arquivos já foram sincronizados com o servidor.", ui.Mensagens[2]);
            Assert.Equal("um", File.ReadAllText(Path.Combine(Dados, "uploads", cxa, "inbound", "SIGCB", "GCB.A.1.RET")));
            Assert.False(File.Exists(Path.Combine(Dados, "uploads", cxa, "inbound", "SIGCB", "GCB.A.2.RET")));
            Assert.Contains("|GCB.A.1.RET|", File.ReadAllText(NoApp("ediclient_sync.log")));
        }

        [Fact]
        public void Job12_EnviarDoSiaccSincronizaARemessa()
        {
            // ComCliente installs the EDI client jar and its properties, so the upload button runs
            // a real transfer into the server folder.
            var manager = ComCliente();
            Cliente(true, outbound: true);
            File.WriteAllText(Path.Combine(manager.GetSistema("SIACC").RemessaDir, "c.rem"), "remessa");

            Ui.Run(async u =>
            {
                // Transferir returns the log once the client's exit code is shown. The log also
                // reports the EDIWeb sync count.
                Assert.Contains("1 arquivo(s) sincronizado(s) com EDIWeb", await Ui.Transferir(await Ui.Iniciar(cxa), "BtnUpload_Click"));
            });
            string enviado = Directory.GetFiles(Path.Combine(Servidor, "inbox")).Single();
            // The file that reached the inbox is uploaded to EDIWeb's outbound SIACC area under
            // the same name, which may differ from c.rem.
            Assert.Equal("remessa", File.ReadAllText(Path.Combine(Dados, "uploads", cxa, "outbound", "SIACC", Path.GetFileName(enviado))));
        }

        [Fact]
        public void Job13_RemessaRejeitadaELogadaPeloPolling()
        {
            Configurar();
            Cliente(true, outbound: true, aprovacao: true);
            // An uploaded remittance and a rejected approval record with a reason are both placed
            // on the server.
            NoServidor($"uploads/{cxa}/outbound/SIACC/ACC..1.REM", "x");
            NoServidor($"approvals/{cxa}/ACC..1.REM.json", "{\"status\": \"rejected\", \"reason\": \"Valor divergente\"}");
            Ui.Run(async u =>
            {
                var main = await Ui.Iniciar(cxa);
                var polling = Ui.Campo<System.Windows.Forms.Timer>(main, "pollingTimer");
                Assert.True(polling.Enabled);
                // OnTick is protected, so it is invoked through reflection to fire the poll at
                // once instead of waiting for the interval. The poll finishes asynchronously, so
                // the test waits on the log line.
                Ui.Chamar(polling, "OnTick", EventArgs.Empty);
                await Ui.Ate(() => Ui.Log(main).Contains("✗ Remessa rejeitada: ACC..1.REM - Valor divergente"));
            });
        }

        [Fact]
        public void Job14_MensagemDoServidorApareceNoRodape()
        {
            Configurar();
            Cliente(true);
            // Deleted in finally because the data folder is shared, and a leftover file would
            // appear in other tests' footers.
            NoServidor("broadcast.json", "{\"mensagem\": \"Manutenção hoje às 22h\", \"tipo\": \"info\"}");
            try
            {
                Ui.Run(async u =>
                {
                    var main = await Ui.Iniciar(cxa);
                    // Firing this timer triggers the first display of the server message, without
                    // waiting for its interval.
                    Ui.Chamar(Ui.Campo<System.Windows.Forms.Timer>(main, "primeiroExibicaoTimer"), "OnTick", EventArgs.Empty);
                    await Ui.Ate(() => Rodape(main).Contains("Manutenção hoje às 22h"));
                });
            }
            finally { File.Delete(Path.Combine(Dados, "broadcast.json")); }
        }

        [Fact]
        public void Job15_VersaoNovaMostraAtualizarEBaixaOExecutavel()
        {
            Configurar();
            NoServidor("updates/EDIAgente-9.0.0.exe", "nova versão");
            // The first offer is version 2.14.0. Two seconds later the update button's Tag is
            // still null, so that version was not offered.
            NoServidor("updates/version.json", "{\"version\": \"2.14.0\", \"url\": \"https://updates.example/edi-updates/EDIAgente-9.0.0.exe\", \"changelog\": \"-\"}");
            var ui = Ui.Run(async u =>
            {
                var main = await Ui.Iniciar(cxa);
                await Task.Delay(2000);
                Assert.Null(Ui.Campo<Button>(main, "btnUpdate").Tag);

                // Rewrites version.json to offer 9.0.0 from the given host, starts a fresh
                // MainForm, waits for the update button's Tag to be set, and clicks it.
                Func<string, Task> oferecerEAceitar = async host =>
                {
                    NoServidor("updates/version.json", $"{{\"version\": \"9.0.0\", \"url\": \"https://{host}/edi-updates/EDIAgente-9.0.0.exe\", \"changelog\": \"Correções\"}}");
                    var atual = await Ui.Iniciar(cxa);
                    await Ui.Ate(() => Ui.Campo<Button>(atual, "btnUpdate").Tag != null);
                    Assert.Contains("Nova versão 9.0.0 disponível!", Ui.Log(atual));
                    Ui.Clicar(atual, "BtnUpdate_Click");
                };

                // The download URL on the other host is refused with an error, and no new
                // executable is written.
                await oferecerEAceitar("ediweb.example");
                await Ui.Ate(() => u.Mensagens.Any(m => m.StartsWith("Erro: Endereço de download fora do servidor de atualização")));
                Assert.False(File.Exists(NoApp("EDIAgente_new.exe")));

                await oferecerEAceitar("updates.example");
                // Waits for the second message starting with "Erro:". The assertions after the run
                // show that the download from the accepted host wrote EDIAgente_new.exe and an
                // update.bat that refers to it.
                await Ui.Ate(() => u.Mensagens.Count(m => m.StartsWith("Erro:")) == 2);
            });
            // The first box shown is the one for the offered version, with the changelog after a
            // blank line.
            Assert.StartsWith("Versão: 9.0.0\n\nCorreções", ui.Mensagens[0]);
            Assert.Equal("nova versão", File.ReadAllText(NoApp("EDIAgente_new.exe")));
            Assert.Contains("EDIAgente_new.exe", File.ReadAllText(NoApp("update.bat")));
        }

        [Fact]
        public void Job16_DevModeComAssinaturaTrocaOAmbiente()
        {
            Configurar();
            Cliente(true);
            // A dev.mode file with this marker line switches the program to the development
            // environment. The title ends with [DEV], and the auto-login URL points to the
            // development host over http.
            File.WriteAllText(NoApp("dev.mode"), "EDIAGENTE_DEV_MODE_ACTIVE|2026-12-14 00:00:00|maquina");
            try
            {
                Ui.Run(async u =>
                {
                    var main = await Ui.Iniciar(cxa);
                    Assert.EndsWith("[DEV]", main.Text);
                    Assert.Contains("MODO DESENVOLVIMENTO ATIVO", Ui.Log(main));
                    Assert.Contains("EDIWeb: habilitado", Ui.Log(main));
                    Assert.StartsWith("http://ediweb-dev.example/session/", await (Task<string>)Ui.Chamar(main, "GerarUrlAutoLogin", (string)null));
                });
                // Any other content is not accepted: the title has no [DEV], and the program
                // deletes the file.
                File.WriteAllText(NoApp("dev.mode"), "qualquer coisa");
                Ui.Run(async u =>
                {
                    var main = await Ui.Iniciar(cxa);
                    Assert.DoesNotContain("[DEV]", main.Text);
                });
                Assert.False(File.Exists(NoApp("dev.mode")));
            }
            finally { Ui.Run(async u => { new MainForm().Dispose(); await Task.Delay(1); }); }
        }
    }
}
