/*
 * Tests the agent's transfer flow end to end, along with the renaming and distribution rules
 * behind it. Most Job tests build a configured client through helpers, write files into local
 * folders and into the fake server's inbox and outbox, and start the main window through Ui. They
 * then click a button handler and check the resulting folders and the transfer log text. The
 * Regras tests call the manager and FileRenamer directly, with no UI. Hub and ApelidoHub give each
 * test a hub alias whose remessa, retorno and backup folders sit under the test root.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using EDIAgente;
using Xunit;

namespace EDIAgente.Tests
{
    public class TransferenciaTests : AppDirTest
    {
        /// <summary>
        /// Hub folders live under Raiz, so each test gets its own copies and can list them directly
        /// in assertions.
        /// </summary>
        private string Hub(string pasta) => Path.Combine(Raiz, "hub", pasta);

        /// <summary>
        /// The hub alias carries Codigo "100", which appears padded to five digits as "00100" in
        /// remessa names. The three paths are its remessa, retorno and backup folders.
        /// </summary>
        private ApelidoConfig ApelidoHub() =>
            new ApelidoConfig("A7R1X6", "PARCEIRO", AcaoApelido.Renomear, Hub("rem"), Hub("ret"), Hub("bkp")) { Sistema = "SIGCB", Codigo = "100" };

        /// <summary>
        /// Returns only file names, sorted, so array equality and indexing do not depend on the
        /// order Directory.GetFiles returns.
        /// </summary>
        private static string[] Nomes(string pasta) => Directory.GetFiles(pasta).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        [Fact]
        public void Job5_EnviarRenomeiaEnviaEMoveOriginalHubParaBackup()
        {
            // Two aliases under SIGCB: the hub one with its own folders, and LOJA1 with none,
            // which sends from the system's RemessaDir.
            var manager = ComCliente(ApelidoHub(), new ApelidoConfig("LOJA1", "LOJA", AcaoApelido.Renomear) { Sistema = "SIGCB" });
            File.WriteAllText(Path.Combine(manager.GetSistema("SIGCB").RemessaDir, "a.rem"), "A");
            Directory.CreateDirectory(Hub("rem"));
            File.WriteAllText(Path.Combine(Hub("rem"), "b.rem"), "B");

            string log = null;
            // The "12345" passed to Iniciar reappears as the code in LOJA1's sent name, because
            // that alias has no Codigo of its own.
            Ui.Run(async u => log = await Ui.Transferir(await Ui.Iniciar("12345"), "BtnUpload_Click"));

            var enviados = Nomes(Path.Combine(Servidor, "inbox"));
            Assert.Equal(2, enviados.Length);
            // Sorting puts A7R1X6 before LOJA1, so index 0 is the hub file and index 1 is the
            // plain one.
            Assert.Matches(@"^GCB\.A7R1X6\.00100\.\d{18}\.REM$", enviados[0]);
            Assert.Matches(@"^GCB\.LOJA1\.12345\.\d{18}\.REM$", enviados[1]);
            // After sending, the hub original leaves the hub remessa folder and reappears with the
            // same content in its backup folder.
            Assert.Empty(Directory.GetFiles(Hub("rem")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(Hub("bkp"), "b.rem")));
            Assert.Contains("RESULTADO DA TRANSFERÊNCIA", log);
            Assert.Contains("✓ 2 arquivo(s) enviado(s)", log);
            Assert.Contains("b.rem → Backup", log);
        }

        [Fact]
        public void Job6_ReceberDistribuiPorApelidoEPrefixoERenomeiaPorRegra()
        {
            var manager = ComCliente(ApelidoHub());
            foreach (var nome in new[] { "GCB.A7R1X6.001.RET", "ACC.X1.002.RET", "GCB.Z9Z9Z9.003.RET" })
                File.WriteAllText(Path.Combine(Servidor, "outbox", nome), nome);
            // Z9Z9Z9 is not one of the manager's aliases but is in the rules file. Its file lands
            // in SIGCB/Retorno and the RENOMEAR rule renames it to GCB.LOJA.003.RET, while the ACC
            // file goes to SIACC by its prefix.
            File.WriteAllText(NoApp("clientes_apelidos.config"), "Z9Z9Z9=LOJA|RENOMEAR\n");

            string log = null;
            Ui.Run(async u => log = await Ui.Transferir(await Ui.Iniciar(), "BtnDownload_Click"));

            Assert.Equal(new[] { "GCB.A7R1X6.001.RET" }, Nomes(Hub("ret")));
            Assert.Equal(new[] { "ACC.X1.002.RET" }, Nomes(manager.GetSistema("SIACC").RetornoDir));
            Assert.Equal(new[] { "GCB.LOJA.003.RET" }, Nomes(manager.GetSistema("SIGCB").RetornoDir));
            Assert.Contains("✓ 3 arquivo(s) recebido(s)", log);
            Assert.Contains("ACC.X1.002.RET → SIACC/Retorno (redistribuído)", log);
        }

        [Fact]
        public void Job7_EnviarEReceberSemArquivosRecebeApenas()
        {
            var manager = ComCliente();
            File.WriteAllText(Path.Combine(Servidor, "outbox", "GCB.X.1.RET"), "R");

            string log = null;
            Ui.Run(async u => log = await Ui.Transferir(await Ui.Iniciar(), "BtnAll_Click"));

            Assert.Contains("Nenhum arquivo para enviar, executando apenas recebimento", log);
            Assert.Equal(new[] { "GCB.X.1.RET" }, Nomes(manager.GetSistema("SIGCB").RetornoDir));
            // With nothing to send, the upload step is skipped entirely and the server inbox is
            // never created.
            Assert.False(Directory.Exists(Path.Combine(Servidor, "inbox")));
        }

        [Fact]
        public void Job5_ArquivoDuplicadoNoServidorApareceComoErro()
        {
            var manager = ComCliente();
            // A format that keeps only the original name makes the renamed file collide with the
            // a.REM already in the inbox.
            manager.FormatoRenomeacaoRemessa = "{{ORIGINAL}}.REM";
            manager.SaveConfig();
            Directory.CreateDirectory(Path.Combine(Servidor, "inbox"));
            File.WriteAllText(Path.Combine(Servidor, "inbox", "a.REM"), "antigo");
            File.WriteAllText(Path.Combine(manager.GetSistema("SIGCB").RemessaDir, "a.rem"), "novo");

            string log = null;
            Ui.Run(async u => log = await Ui.Transferir(await Ui.Iniciar(), "BtnUpload_Click"));

            Assert.Contains("✗ Arquivo duplicado: 1", log);
            Assert.Contains("COM ERROS (código: 1)", log);
            Assert.Contains("Nenhum arquivo foi confirmado como enviado", log);
            // The renamed file stays in RemessaDir as a.REM with the new content, while the log
            // reports that nothing was confirmed as sent.
            Assert.Equal("novo", File.ReadAllText(Path.Combine(manager.GetSistema("SIGCB").RemessaDir, "a.REM")));
        }

        [Fact]
        public void Job5_PastaDeRemessaAusenteERecusada()
        {
            var manager = ComCliente();
            // Deleting the folder makes the click end with exactly one message naming the missing
            // path.
            Directory.Delete(manager.GetSistema("SIGCB").RemessaDir);
            var ui = Ui.Run(async u => Ui.Clicar(await Ui.Iniciar(), "BtnUpload_Click"));
            Assert.Equal(new[] { $"Diretório de remessa do SIGCB não encontrado: {manager.GetSistema("SIGCB").RemessaDir}" }, ui.Mensagens);
        }

        [Fact]
        public void Job17_MenusMostramPastaEdiSuporteESobre()
        {
            var manager = Configurar();
            string log = null;
            var ui = Ui.Run(async u =>
            {
                var main = await Ui.Iniciar();
                // Finds a top-level menu by its text and clicks one of its items by text, so
                // changing a menu caption breaks these tests.
                Action<string, string> clicar = (menu, item) => Ui.Campo<MenuStrip>(main, "menuStrip").Items.Cast<ToolStripMenuItem>()
                    .First(i => i.Text == menu).DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
                clicar("Configurações", "Diretórios");
                clicar("Sobre", "Suporte");
                clicar("Sobre", "Sobre o EDI");
                log = Ui.Log(main);
            });
            Assert.Contains("EDI: " + manager.EdiDir, log);
            Assert.Contains("Contato: suporte@ediweb.example", log);
            // Only the start of the About message is checked, so the rest of its text can vary.
            Assert.StartsWith("@EDIE Agente v2.14.0\nCliente: cxa_12345", ui.Mensagens.Single());
        }

        [Fact]
        public void Regras_RenomeacaoDeRemessaPreencheOsMarcadores()
        {
            var manager = Configurar("ambos", ApelidoHub(), new ApelidoConfig("B1", "", AcaoApelido.Renomear) { Sistema = "SIGCB", Codigo = "X9" });
            manager.CodigoCxa = "42";
            // Every placeholder is separated by "|" so the parts can be checked one by one after
            // Split.
            manager.FormatoRenomeacaoRemessa = "{{SIS}}|{{APL}}|{{COD}}|{{CXA}}|{{ORIGINAL}}|{{EXT}}|{{DATA}}|{{TIMESTAMP}}";
            string arquivo = Path.Combine(Raiz, "lote 1.txt");
            File.WriteAllText(arquivo, "");
            var dirs = manager.GetSistema("SIGCB").GetDiretoriosRemessaMonitorados();

            var hub = manager.PrepararArquivoRemessa(arquivo, dirs.First(d => d.CodigoApelido == "A7R1X6"));
            string[] partes = hub.NomeRenomeado.Split('|');
            // For the hub alias, COD and CXA both give "00100", so the alias code wins over
            // CodigoCxa "42". ORIGINAL and EXT split "lote 1.txt" into "lote 1" and "txt".
            Assert.Equal(new[] { "GCB", "A7R1X6", "00100", "00100", "lote 1", "txt", DateTime.Now.ToString("yyyyMMdd") }, partes.Take(7));
            // TIMESTAMP is 18 digits; for the hub directory the last digit is 0, while for B1
            // below it is 1.
            Assert.Matches(@"^\d{17}0$", partes[7]);
            // Only the hub directory requires staging, and its staging path is the system
            // RemessaDir plus the renamed name.
            Assert.True(hub.RequerCopiaParaStaging);
            Assert.Equal(Path.Combine(manager.GetSistema("SIGCB").RemessaDir, hub.NomeRenomeado), hub.CaminhoStaging);

            var texto = manager.PrepararArquivoRemessa(arquivo, dirs.First(d => d.CodigoApelido == "B1"));
            Assert.StartsWith("GCB|B1|X9|X9|", texto.NomeRenomeado);
            Assert.EndsWith("1", texto.NomeRenomeado);
            Assert.False(texto.RequerCopiaParaStaging);

            var semApelido = manager.PrepararArquivoRemessa(arquivo, manager.GetSistema("SIACC").GetDiretoriosRemessaMonitorados()[0]);
            // SIACC has no alias, so APL is empty and COD falls back to CodigoCxa, padded from
            // "42" to "00042".
            Assert.StartsWith("ACC||00042|", semApelido.NomeRenomeado);

            // Turning renaming off, or leaving the format empty, both keep the original file name.
            manager.RenomearRemessaHabilitado = false;
            Assert.Equal("lote 1.txt", manager.PrepararArquivoRemessa(arquivo, dirs[0]).NomeRenomeado);
            manager.RenomearRemessaHabilitado = true;
            manager.FormatoRenomeacaoRemessa = "";
            Assert.Equal("lote 1.txt", manager.PrepararArquivoRemessa(arquivo, dirs[0]).NomeRenomeado);
        }

        [Fact]
        public void Regras_DistribuicaoDeRetornoPorPrefixoEApelido()
        {
            var manager = Configurar("ambos", ApelidoHub(), new ApelidoConfig("B1", "", AcaoApelido.Renomear) { Sistema = "SIGCB" });

            // Lowercase "gcb" still resolves, so prefix matching ignores case. The hub alias
            // routes the file to the hub folders, described as SIGCB/HUB/PARCEIRO.
            var hub = manager.GetDistribuicaoRetorno("gcb.A7R1X6.1.RET");
            Assert.Equal(("SIGCB", Hub("ret"), Hub("bkp"), true, "SIGCB/HUB/PARCEIRO"),
                (hub.Sistema.Nome, hub.RetornoDir, hub.BackupDir, hub.UsandoHUB, hub.GetDescricaoDestino()));

            var semHub = manager.GetDistribuicaoRetorno("GCB.B1.1.RET");
            Assert.Equal((manager.GetSistema("SIGCB").RetornoDir, false, "SIGCB/Retorno"), (semHub.RetornoDir, semHub.UsandoHUB, semHub.GetDescricaoDestino()));

            // A bare prefix with no alias segment still picks its system, giving an empty alias
            // code and a null alias.
            var outro = manager.GetDistribuicaoRetorno("TEX");
            Assert.Equal(("SITEX", "", null), (outro.Sistema.Nome, outro.CodigoApelido, outro.Apelido));

            // An unknown prefix or an empty name gives null rather than a default system.
            Assert.Null(manager.GetDistribuicaoRetorno("XYZ.A7R1X6.RET"));
            Assert.Null(manager.GetDistribuicaoRetorno(""));
        }

        [Fact]
        public void Regras_FileRenamerAplicaAAcaoDoApelido()
        {
            string regras = Path.Combine(Raiz, "regras.config");
            // Each rule line has the form code=name|action, and the hub line adds retorno and
            // backup folders after the action.
            File.WriteAllLines(regras, new[]
            {
                "R1=LOJA|RENOMEAR", "M1=PASTA|MOVER", "RM1=AMBOS|RENOMEAR+MOVER", "N1=NADA|NENHUM",
                $"H1=HUB|MOVER|{Hub("ret")}|{Hub("ret")}|"
            });
            var renamer = new FileRenamer(regras);
            string pasta = Path.Combine(Raiz, "ret");
            Directory.CreateDirectory(pasta);
            Func<string, string> processar = nome =>
            {
                string caminho = Path.Combine(pasta, nome);
                File.WriteAllText(caminho, nome);
                return renamer.ProcessFile(caminho);
            };

            Assert.Equal(Path.Combine(pasta, "GCB.LOJA.1.RET"), processar("GCB.R1.1.RET"));
            // On the same file again, GCB.LOJA.1.RET already exists, so "_1" is inserted before
            // the extension.
            Assert.Equal(Path.Combine(pasta, "GCB.LOJA.1_1.RET"), processar("GCB.R1.1.RET"));
            Assert.Equal(Path.Combine(pasta, "PASTA", "GCB.M1.1.RET"), processar("GCB.M1.1.RET"));
            // RENOMEAR+MOVER both renames the file and moves it into a subfolder named after the
            // rule's name.
            Assert.Equal(Path.Combine(pasta, "AMBOS", "GCB.AMBOS.1.RET"), processar("GCB.RM1.1.RET"));
            Assert.Equal(Path.Combine(pasta, "GCB.N1.1.RET"), processar("GCB.N1.1.RET"));
            Assert.Equal(Path.Combine(Hub("ret"), "GCB.H1.1.RET"), processar("GCB.H1.1.RET"));
            // Names without the prefix.alias shape, and names whose alias has no rule, are
            // returned unchanged.
            Assert.Equal(Path.Combine(pasta, "R1.RET"), processar("R1.RET"));
            Assert.Equal(Path.Combine(pasta, "GCB.X.1.RET"), processar("GCB.X.1.RET"));
        }
    }
}
