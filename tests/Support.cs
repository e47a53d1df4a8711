/*
 * Shared test infrastructure. Ui runs each test body on a single long-lived STA thread with a
 * message pump, answers modal forms from a timer, and reaches the private members of forms through
 * reflection. AppDirTest gives each test its own temporary folder Raiz, deletes the program's
 * files beside the executable before and after each test, and can save a two-system configuration.
 * Parallel tests are disabled because those files, the static Ui.atual and the UI thread are all
 * shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EDIAgente;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EDIAgente.Tests
{
    /// <summary>
    /// Runs a test on its own UI thread with a message loop, and answers the dialogs that the
    /// program opens: message boxes get Yes or OK and their text is kept; any other dialog is
    /// handed to AoAbrir.
    /// </summary>
    public class Ui
    {
        public static string AppDir => Path.GetDirectoryName(Application.ExecutablePath);

        /// <summary>
        /// Message-box texts, in the order the boxes were answered.
        /// </summary>
        public readonly List<string> Mensagens = new List<string>();
        public Action<Form> AoAbrir = f => f.DialogResult = DialogResult.Cancel;
        /// <summary>
        /// The answer given to Yes/No message boxes, Yes by default.
        /// </summary>
        public DialogResult RespostaSimNao = DialogResult.Yes;
        /// <summary>
        /// Ensures each modal form is answered only once, since the timer keeps ticking while the
        /// form is still open.
        /// </summary>
        private readonly HashSet<Form> vistos = new HashSet<Form>();

        /// <summary>
        /// A control created on the UI thread and used only to post work to that thread with
        /// BeginInvoke and Invoke.
        /// </summary>
        private static Control marshal;
        /// <summary>
        /// The Ui of the running test, whose dialogs the timer answers. It is null between tests.
        /// </summary>
        private static Ui atual;

        /// <summary>
        /// One UI thread serves every test: it pumps messages and answers dialogs throughout.
        /// </summary>
        private static void Garantir()
        {
            if (marshal != null) return;
            // Garantir blocks until marshal has a handle, so Run can use BeginInvoke right after.
            var pronto = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                // Makes awaits in the test body resume on this same thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                marshal = new Control();
                marshal.CreateControl();
                // The timer ticks on this thread even while a modal dialog runs its own message
                // loop, so dialogs opened inside handlers still get answered.
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => atual?.Responder();
                timer.Start();
                pronto.Set();
                // The loop never ends. The thread is a background thread, so it does not keep the
                // process alive.
                while (true)
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            pronto.WaitOne();
        }

        /// <summary>
        /// Posts the body to the UI thread and waits twice, up to segundos each: once for the body
        /// to reach its first await, then for its Task. With the default of 60, a test can run up
        /// to 120 seconds. Leftover forms are then closed and the Ui is returned with its captured
        /// messages.
        /// </summary>
        public static Ui Run(Func<Ui, Task> corpo, int segundos = 60)
        {
            Garantir();
            var ui = atual = new Ui();
            var inicio = new TaskCompletionSource<Task>();
            marshal.BeginInvoke(new Action(() =>
            {
                // An exception thrown before the body's first await lands here. Later exceptions
                // surface through the inner task's Wait.
                try { inicio.SetResult(corpo(ui)); }
                catch (Exception ex) { inicio.SetException(ex); }
            }));
            bool terminou = inicio.Task.Wait(segundos * 1000) && inicio.Task.Result.Wait(segundos * 1000);
            // Modal forms are closed by setting DialogResult, which ends their loops. Other open
            // forms are disposed.
            marshal.Invoke(new Action(() =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Modal) f.DialogResult = DialogResult.Cancel; else f.Dispose();
            }));
            // Cleared before a possible timeout, so the next test starts with no leftover
            // answerer.
            atual = null;
            if (!terminou) throw new TimeoutException("teste não terminou");
            return ui;
        }

        private void Responder()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Only modal forms not seen before are handled.
                if (!form.Modal || !vistos.Add(form)) continue;
                // A form with a private msgbox_text field is treated as a message box. Any other
                // modal form goes to AoAbrir, posted with BeginInvoke so that Responder returns
                // first, even if the handler opens further dialogs.
                var texto = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (texto == null) { form.BeginInvoke(new Action(() => AoAbrir(form))); continue; }
                Mensagens.Add((string)texto.GetValue(form));
                var botoes = (MessageBoxButtons)form.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // Yes/No boxes get RespostaSimNao, and all other boxes get OK.
                form.DialogResult = botoes == MessageBoxButtons.YesNo ? RespostaSimNao : DialogResult.OK;
            }
        }

        /// <summary>
        /// Polls every 50 ms without blocking the UI thread, and throws TimeoutException after
        /// segundos, 30 by default.
        /// </summary>
        public static async Task Ate(Func<bool> condicao, int segundos = 30)
        {
            var limite = DateTime.Now.AddSeconds(segundos);
            while (!condicao())
            {
                if (DateTime.Now > limite) throw new TimeoutException("condição não atingida");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// These helpers find only non-public instance members. Looking up a public or missing name
        /// returns null and ends in a NullReferenceException.
        /// </summary>
        public static T Campo<T>(object alvo, string nome) =>
            (T)alvo.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(alvo);

        public static void Definir(object alvo, string nome, object valor) =>
            alvo.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(alvo, valor);

        public static object Chamar(object alvo, string nome, params object[] args) =>
            alvo.GetType().GetMethod(nome, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(alvo, args);

        /// <summary>
        /// The cast requires that the called method returns a Task.
        /// </summary>
        public static Task ChamarAsync(object alvo, string nome, params object[] args) => (Task)Chamar(alvo, nome, args);

        /// <summary>
        /// A MainForm past the licence check: codigoCxa set as the key would, then the program's
        /// own start-up lines.
        /// </summary>
        public static async Task<MainForm> Iniciar(string cxa = "12345")
        {
            var form = new MainForm();
            Ui.Definir(form, "codigoCxa", cxa);
            await ChamarAsync(form, "InicializarAposValidacao");
            return form;
        }

        public static string Log(MainForm form) => Campo<RichTextBox>(form, "logTextBox").Text;

        public static void Clicar(MainForm form, string metodo) => Chamar(form, metodo, form, EventArgs.Empty);

        /// <summary>
        /// Clicks a transfer button and waits for the EDI client's exit code in the log.
        /// </summary>
        public static async Task<string> Transferir(MainForm form, string botao)
        {
            Clicar(form, botao);
            await Ate(() => Log(form).Contains("(código:"), 60);
            return Log(form);
        }
    }

    /// <summary>
    /// The files the program keeps beside its executable, removed before and after each test.
    /// </summary>
    public abstract class AppDirTest : IDisposable
    {
        /// <summary>
        /// The files the tests may create beside the executable.
        /// </summary>
        protected static readonly string[] Arquivos =
        {
            "ediclient_multisistema.config", "apelidos.cfg", "apelidos.txt", "clientes_apelidos.config",
            "ediclient_options.config", "ediclient_permissions.cache", "ediclient_sync.log", ".security_log",
            "dev.mode", "EDIAgente_new.exe", "update.bat"
        };

        /// <summary>
        /// A unique folder for each test instance, so tests never share folders under Raiz.
        /// </summary>
        protected readonly string Raiz = Path.Combine(Path.GetTempPath(), "edi-teste-" + Guid.NewGuid().ToString("N"));

        protected AppDirTest()
        {
            // Cleans up first as well, in case an earlier run stopped without disposing.
            Limpar();
            Directory.CreateDirectory(Raiz);
        }

        protected static string NoApp(string nome) => Path.Combine(Ui.AppDir, nome);

        protected string Servidor => Path.Combine(Raiz, "servidor");

        /// <summary>
        /// Lays the EDI client stand-in out in the EDI folder, sending from each active system's
        /// Remessa folder and receiving into SIGCB's Retorno folder.
        /// </summary>
        protected SistemaManager ComCliente(params ApelidoConfig[] apelidos)
        {
            // Copies the client jar from the test output folder into the EDI folder. It writes
            // properties with the server folder, the remittance folders of every active system
            // joined by '|', and SIGCB's return folder, then creates the server's outbox.
            var manager = Configurar("ambos", apelidos);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ediclientws.jar"), Path.Combine(manager.EdiDir, "ediclientws.jar"));
            File.WriteAllText(Path.Combine(manager.EdiDir, "ediclient-standin.properties"),
                $"servidor={Servidor}\nenvio={string.Join("|", manager.GetSistemasAtivos().Select(s => s.RemessaDir))}\n" +
                $"recebimento={manager.GetSistema("SIGCB").RetornoDir}\n");
            Directory.CreateDirectory(Path.Combine(Servidor, "outbox"));
            return manager;
        }

        /// <summary>
        /// Saves, through SistemaManager, SIGCB and SIACC active with their folders under Raiz, the
        /// given aliases, the EDI folder beside the executable and this machine's Java.
        /// </summary>
        protected SistemaManager Configurar(string modo = "ambos", params ApelidoConfig[] apelidos)
        {
            var manager = new SistemaManager(NoApp("ediclient_multisistema.config"));
            foreach (var nome in new[] { "SIGCB", "SIACC" })
            {
                var sistema = manager.GetSistema(nome);
                sistema.Ativo = true;
                sistema.RemessaDir = Path.Combine(Raiz, nome, "Remessa");
                sistema.RetornoDir = Path.Combine(Raiz, nome, "Retorno");
                sistema.BackupDir = Path.Combine(Raiz, nome, "Backup");
            }
            // Each given alias is added to the system named in its Sistema field.
            foreach (var apelido in apelidos) manager.GetSistema(apelido.Sistema).AdicionarApelido(apelido);
            // The EDI folder lives under "@EDIE Agente" beside the executable, which is why Limpar
            // deletes that whole folder.
            manager.EdiDir = NoApp(Path.Combine("@EDIE Agente", "edi"));
            manager.JavaPath = "/usr/bin/java";
            manager.ModoOperacao = modo;
            manager.CriarDiretoriosSistemasAtivos();
            Directory.CreateDirectory(manager.EdiDir);
            manager.SaveConfig();
            return manager;
        }

        private void Limpar()
        {
            // File.Delete does not throw when the file is missing, so absent files are simply
            // skipped.
            foreach (var nome in Arquivos) File.Delete(NoApp(nome));
            if (Directory.Exists(NoApp("@EDIE Agente"))) Directory.Delete(NoApp("@EDIE Agente"), true);
        }

        public void Dispose()
        {
            Limpar();
            if (Directory.Exists(Raiz)) Directory.Delete(Raiz, true);
        }
    }
}
