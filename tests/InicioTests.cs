/*
 * Start-up checks: validating the licence key file on its own, and MainForm asking for
 * configuration when no system is active, then stopping when that dialog is cancelled.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EDIAgente;
using Xunit;

namespace EDIAgente.Tests
{
    public class InicioTests : AppDirTest
    {
        [Fact]
        public void Job1_LicencaRecusaChaveAusenteOuAdulterada()
        {
            string caminho = Path.Combine(Raiz, "auth.key");
            // A missing file is reported with a fixed error text.
            Assert.False(SecurityHelper.ValidarAuthKey(caminho, out string erro));
            Assert.Equal("Arquivo auth.key não encontrado", erro);

            // A readable base64 file that is not a valid key is also refused, with some non-empty
            // error.
            File.WriteAllText(caminho, Convert.ToBase64String(new byte[64]));
            Assert.False(SecurityHelper.ValidarAuthKey(caminho, out erro));
            Assert.NotEqual("", erro);
        }

        [Fact]
        public void Job2_SemSistemaAtivoPedeConfiguracaoECancelarEncerra()
        {
            Form aberto = null;
            var ui = Ui.Run(async u =>
            {
                // Records the dialog that opens and cancels it. Start-up then stops before it logs
                // "Aplicativo iniciado".
                u.AoAbrir = f => { aberto = f; f.DialogResult = DialogResult.Cancel; };
                var form = await Ui.Iniciar();
                Assert.DoesNotContain("Aplicativo iniciado", Ui.Log(form));
            });
            Assert.IsType<MultiSistemaConfigForm>(aberto);
            Assert.Contains(ui.Mensagens, m => m.StartsWith("É necessário configurar pelo menos um sistema"));
        }
    }
}
