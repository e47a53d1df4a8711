/*
 * Tests for the configuration screens and the alias-line rules. The form tests fill the alias grid
 * and the global fields of MultiSistemaConfigForm, ConfigForm or ApelidoHubConfigForm through Ui's
 * reflection helpers and press save. They then reread ediclient_multisistema.config and
 * apelidos.cfg, both as raw text and through a fresh SistemaManager. Other tests check how
 * MainForm enables its buttons from the operating mode and from the footer-reminder option, and
 * how ApelidoConfig.FromConfigLine and AcaoApelidoHelper parse config lines. Because every class
 * derives from AppDirTest, the program's files beside the executable are deleted before and after
 * each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EDIAgente;
using Xunit;

namespace EDIAgente.Tests
{
    public class ConfiguracaoTests : AppDirTest
    {
        /// <summary>
        /// Adds a row through the form's own add handler and then fills the last row by column
        /// name. EndEdit closes any cell edit the handler may have opened, so the values set here
        /// are not overwritten. No action column is filled, and the saved lines show the action as
        /// RENOMEAR.
        /// </summary>
        private static void Linha(Form f, string apelido, string sistema, string codigo, string formato)
        {
            var grid = Ui.Campo<DataGridView>(f, "dgvApelidos");
            Ui.Chamar(f, "BtnAdicionar_Click", f, EventArgs.Empty);
            grid.EndEdit();
            var row = grid.Rows[grid.Rows.Count - 1];
            row.Cells["Apelido"].Value = apelido;
            row.Cells["Sistema"].Value = sistema;
            row.Cells["Codigo"].Value = codigo;
            row.Cells["FormatoRetorno"].Value = formato;
        }

        /// <summary>
        /// Fills the non-grid settings with fixed values: an EDI folder under Raiz, a Java path,
        /// two extensions, a remittance naming pattern and send-only mode. The tests later expect
        /// send-only mode to be stored as ModoOperacao=enviar.
        /// </summary>
        private void Globais(Form f)
        {
            Ui.Campo<TextBox>(f, "txtEdiDir").Text = Path.Combine(Raiz, "edi");
            Ui.Campo<TextBox>(f, "txtJavaPath").Text = "/usr/bin/java";
            Ui.Campo<TextBox>(f, "txtExtensoes").Text = "rem, txt";
            Ui.Campo<TextBox>(f, "txtFormatoRemessa").Text = "{{SIS}}.{{APL}}.{{COD}}.{{DATA}}.REM";
            Ui.Campo<RadioButton>(f, "rbSomenteEnviar").Checked = true;
        }

        [Fact]
        public void Job3_SalvarGravaConfiguracaoEApelidosEAJanelaRecarrega()
        {
            // Saves an active two-system setup first, so that Iniciar gets a MainForm that is
            // already configured before the dialog under test is opened.
            Configurar();
            MainForm main = null;
            var ui = Ui.Run(async u =>
            {
                main = await Ui.Iniciar();
                // Runs inside the modal dialog that OpenConfigForm shows. The grid is cleared
                // first, so only the two aliases below are saved.
                u.AoAbrir = f =>
                {
                    Ui.Campo<DataGridView>(f, "dgvApelidos").Rows.Clear();
                    Linha(f, "A7R1X6", "SIGCB", "100", "CLIENTE_A");
                    Linha(f, "C2N7Q6", "SIACC", "", "CLIENTE_C");
                    Globais(f);
                    Ui.Chamar(f, "BtnSalvar_Click", f, EventArgs.Empty);
                };
                // The call blocks in the modal dialog until the save inside AoAbrir closes it.
                // Afterwards MainForm logs the reload, and because send-only mode was chosen,
                // btnReceber is disabled.
                Ui.Chamar(main, "OpenConfigForm");
                Assert.Contains("Configurações atualizadas.", Ui.Log(main));
                Assert.False(Ui.Campo<Button>(main, "btnReceber").Enabled);
            });
            // The success box is captured by Ui.Responder and answered OK, so the wait never
            // blocks.
            Assert.Contains(ui.Mensagens, m => m.StartsWith("Configurações salvas com sucesso!"));

            var config = File.ReadAllText(NoApp("ediclient_multisistema.config"));
            Assert.Contains("EdiDir=" + Path.Combine(Raiz, "edi"), config);
            Assert.Contains("ModoOperacao=enviar", config);
            var apelidos = File.ReadAllLines(NoApp("apelidos.cfg"));
            // The stored line has the form alias=format|action|system|code.
            Assert.Contains("A7R1X6=CLIENTE_A|RENOMEAR|SIGCB|100", apelidos);
            Assert.Contains("C2N7Q6=CLIENTE_C|RENOMEAR|SIACC|", apelidos);

            // A new SistemaManager reads the saved file back, proving the settings round-trip and
            // not only that text was written. Active system names come back joined with ", " in
            // the order SIGCB, SIACC.
            var lido = new SistemaManager(NoApp("ediclient_multisistema.config"));
            Assert.Equal("SIGCB, SIACC", lido.GetNomesSistemasAtivos());
            Assert.Equal("100", lido.GetApelido("A7R1X6").Codigo);
            Assert.Equal("SIACC", lido.GetSistemaPorApelido("C2N7Q6").Nome);
            Assert.Equal("rem, txt", lido.ExtensoesPermitidas);
            Assert.Equal("{{SIS}}.{{APL}}.{{COD}}.{{DATA}}.REM", lido.FormatoRenomeacaoRemessa);
            Assert.Equal("enviar", lido.ModoOperacao);
        }

        [Fact]
        public void Job3_ApelidoDuplicadoERecusadoSemGravar()
        {
            var ui = Ui.Run(async u =>
            {
                // The form is built directly with no MainForm, and no config file exists
                // beforehand.
                var form = new MultiSistemaConfigForm(new SistemaManager(NoApp("ediclient_multisistema.config")));
                Linha(form, "A7R1X6", "SIGCB", "", "");
                // The same alias is entered under two different systems.
                Linha(form, "A7R1X6", "SIACC", "", "");
                Globais(form);
                Ui.Chamar(form, "BtnSalvar_Click", form, EventArgs.Empty);
                Assert.NotEqual(DialogResult.OK, form.DialogResult);
                await System.Threading.Tasks.Task.Delay(1);
            });
            Assert.Equal(new[] { "Apelido 'A7R1X6' está duplicado." }, ui.Mensagens);
            Assert.False(File.Exists(NoApp("ediclient_multisistema.config")));
            Assert.False(File.Exists(NoApp("apelidos.cfg")));
        }

        [Fact]
        public void Job3_ConfigFormMantemAsPastasRecebidas()
        {
            string rem = Path.Combine(Raiz, "rem"), ret = Path.Combine(Raiz, "ret");
            Ui.Run(async u =>
            {
                // The first two constructor arguments are the remittance and return folders, and
                // given values are shown unchanged.
                var form = new ConfigForm(rem, ret, Raiz, "/usr/bin/java", "SIGCB", "rem");
                Assert.Equal((rem, ret), (Ui.Campo<TextBox>(form, "txtRemessaDir").Text, Ui.Campo<TextBox>(form, "txtRetornoDir").Text));
                // With null folders the remittance box falls back to a default path. The
                // expectation is built with Path.Combine so that it uses the separator of the
                // platform running the test.
                form = new ConfigForm(null, null, Raiz, "/usr/bin/java", "SIGCB", "rem");
                Assert.Equal(Path.Combine("C:\\Caixa", "Cobranca", "Remessa"), Ui.Campo<TextBox>(form, "txtRemessaDir").Text);
                await System.Threading.Tasks.Task.Delay(1);
            });
        }

        [Fact]
        public void Job4_PastasHubDoApelidoChegamAoApelidosCfg()
        {
            string rem = Path.Combine(Raiz, "hub", "rem"), ret = Path.Combine(Raiz, "hub", "ret"), bkp = Path.Combine(Raiz, "hub", "bkp");
            Ui.Run(async u =>
            {
                // Reacts only to the hub dialog opened by the HUB cell click. It turns on custom
                // folders, fills all three folders and saves from inside the dialog.
                u.AoAbrir = f =>
                {
                    if (f is ApelidoHubConfigForm hub)
                    {
                        Ui.Campo<CheckBox>(hub, "chkUsarHUB").Checked = true;
                        Ui.Campo<TextBox>(hub, "txtRemessaHUB").Text = rem;
                        Ui.Campo<TextBox>(hub, "txtRetornoHUB").Text = ret;
                        Ui.Campo<TextBox>(hub, "txtBackupHUB").Text = bkp;
                        Ui.Chamar(hub, "BtnSalvar_Click", hub, EventArgs.Empty);
                    }
                };
                var form = new MultiSistemaConfigForm(new SistemaManager(NoApp("ediclient_multisistema.config")));
                Linha(form, "A7R1X6", "SIGCB", "7", "PARCEIRO");
                Globais(form);
                var grid = Ui.Campo<DataGridView>(form, "dgvApelidos");
                // A simulated click on the HUB column of row 0 opens ApelidoHubConfigForm modally.
                // Once that dialog saves, the row's HubStatus cell reads "✓ HUB".
                Ui.Chamar(form, "DgvApelidos_CellClick", grid, new DataGridViewCellEventArgs(grid.Columns["HUB"].Index, 0));
                Assert.Equal("✓ HUB", grid.Rows[0].Cells["HubStatus"].Value);
                Ui.Chamar(form, "BtnSalvar_Click", form, EventArgs.Empty);
                await System.Threading.Tasks.Task.Delay(1);
            });
            // When hub folders are set, the alias line gains three fields after the code:
            // remittance, return and backup. Saving also creates the return folder on disk.
            Assert.Contains($"A7R1X6=PARCEIRO|RENOMEAR|SIGCB|7|{rem}|{ret}|{bkp}", File.ReadAllLines(NoApp("apelidos.cfg")));
            Assert.True(Directory.Exists(ret));
            var apelido = new SistemaManager(NoApp("ediclient_multisistema.config")).GetApelido("A7R1X6");
            Assert.True(apelido.UsarDiretoriosPersonalizados);
            Assert.Equal(bkp, apelido.BackupDir);
        }

        [Fact]
        public void Job8_ModoReceberDesabilitaEnviarERecusaEnvio()
        {
            // Saves receive-only mode. Both send buttons start disabled, and calling the upload
            // handler directly still shows a refusal box, so the handler checks the mode itself as
            // well as relying on the disabled buttons.
            Configurar("receber");
            var ui = Ui.Run(async u =>
            {
                var main = await Ui.Iniciar();
                Assert.False(Ui.Campo<Button>(main, "btnEnviar").Enabled);
                Assert.False(Ui.Campo<Button>(main, "btnEnviarReceber").Enabled);
                Assert.True(Ui.Campo<Button>(main, "btnReceber").Enabled);
                Ui.Clicar(main, "BtnUpload_Click");
            });
            Assert.Equal(new[] { "Envio de arquivos não está habilitado nesta instalação." }, ui.Mensagens);
        }

        [Fact]
        public void Job18_MostrarLembreteFalseNaoMostraRodape()
        {
            Configurar();
            // The options file is read when MainForm starts, so each setting is checked in its own
            // run with a new form.
            File.WriteAllText(NoApp("ediclient_options.config"), "MostrarLembrete=false");
            Ui.Run(async u =>
            {
                var main = await Ui.Iniciar();
                // Find searches only the direct children of main, because the second argument
                // turns off recursion.
                Assert.DoesNotContain(main.Controls.Find("alertaRodapePanel", false).SelectMany(p => p.Controls.Cast<Control>()),
                    c => c.Text.StartsWith("Clique nos botões"));
            });
            File.WriteAllText(NoApp("ediclient_options.config"), "MostrarLembrete=true");
            Ui.Run(async u =>
            {
                var main = await Ui.Iniciar();
                Assert.Contains(main.Controls.Find("alertaRodapePanel", false).SelectMany(p => p.Controls.Cast<Control>()),
                    c => c.Text.StartsWith("Clique nos botões"));
            });
        }

        [Fact]
        public void Regras_FromConfigLineLeOsFormatosDeLinha()
        {
            // With three fields (name, action, system), the code defaults to "" and custom folders
            // stay off.
            var simples = ApelidoConfig.FromConfigLine("C2N7Q6=SEC_EDUCACAO|MOVER|SIGCB");
            Assert.Equal(("SEC_EDUCACAO", AcaoApelido.Mover, "SIGCB", "", false),
                (simples.NomeAmigavel, simples.Acao, simples.Sistema, simples.Codigo, simples.UsarDiretoriosPersonalizados));

            // With seven fields, the code comes before the three folders, and the presence of
            // folders turns UsarDiretoriosPersonalizados on.
            var completo = ApelidoConfig.FromConfigLine("A7R1X6=CLIENTE|RENOMEAR+MOVER|SIACC|100|/r|/t|/b");
            Assert.Equal(("SIACC", "100", "/r", "/t", "/b", true),
                (completo.Sistema, completo.Codigo, completo.RemessaDir, completo.RetornoDir, completo.BackupDir, completo.UsarDiretoriosPersonalizados));

            // With five fields, the fourth field "/r" is read as the remittance folder and not as
            // a code, so the code and the backup folder are both "".
            var semCodigo = ApelidoConfig.FromConfigLine("B1=X|NENHUM|SIGTA|/r|/t");
            Assert.Equal(("SIGTA", "", "/r", "/t", ""), (semCodigo.Sistema, semCodigo.Codigo, semCodigo.RemessaDir, semCodigo.RetornoDir, semCodigo.BackupDir));

            // With four fields where the third is a drive path, the system is left empty and the
            // third and fourth fields become the two folders.
            var semSistema = ApelidoConfig.FromConfigLine(@"B2=Y|RENOMEAR|C:\Rem|\\Srv\Ret");
            Assert.Equal(("", @"C:\Rem", @"\\Srv\Ret", true), (semSistema.Sistema, semSistema.RemessaDir, semSistema.RetornoDir, semSistema.UsarDiretoriosPersonalizados));

            // A comment line, a line joined by an arrow and a line with no '=' each return null
            // instead of throwing.
            Assert.Null(ApelidoConfig.FromConfigLine("# comentário"));
            Assert.Null(ApelidoConfig.FromConfigLine("A7R1X6 → CLIENTE"));
            Assert.Null(ApelidoConfig.FromConfigLine("sem igual"));
            // Output of ToConfigString parses back to the same string.
            Assert.Equal(completo.ToConfigString(), ApelidoConfig.FromConfigLine(completo.ToConfigString()).ToConfigString());
        }

        [Fact]
        public void Regras_AcaoApelidoParseEToConfigStringSaoInversos()
        {
            // Every enum value survives ToConfigString followed by Parse. Parse also trims spaces
            // and ignores case, so " mover " gives Mover, and it falls back to Renomear for
            // unknown text and for null.
            foreach (AcaoApelido acao in Enum.GetValues(typeof(AcaoApelido)))
                Assert.Equal(acao, AcaoApelidoHelper.Parse(AcaoApelidoHelper.ToConfigString(acao)));
            Assert.Equal(AcaoApelido.Mover, AcaoApelidoHelper.Parse(" mover "));
            Assert.Equal(AcaoApelido.Renomear, AcaoApelidoHelper.Parse("desconhecido"));
            Assert.Equal(AcaoApelido.Renomear, AcaoApelidoHelper.Parse(null));
        }
    }
}
