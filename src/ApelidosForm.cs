/*
 * A placeholder form that only redirects. On Load it hides itself, shows MultiSistemaConfigForm
 * modally with the given SistemaManager, and then closes with OK, whatever the inner dialog
 * returned.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EDIAgente
{
    /// <summary>
    /// Formulário para configurar apelidos de remessa e retorno
    /// </summary>
    public class ApelidosForm : Form
    {
        private SistemaManager sistemaManager;

        public ApelidosForm(string configPath, SistemaManager manager)
        {
            sistemaManager = manager;

            // Redirecionar para o novo formulário integrado
            this.Load += (s, e) =>
            {
                this.Hide();

                using (var multiSistemaForm = new MultiSistemaConfigForm(sistemaManager))
                {
                    multiSistemaForm.ShowDialog();
                }

                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            this.Text = "Redirecionando...";
            // The 1x1 borderless size, kept off the taskbar, hides the brief flash before Load
            // runs.
            this.Size = new Size(1, 1);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
        }
    }
}
