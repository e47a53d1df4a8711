/*
 * Entry point that enables visual styles, runs MainForm as the message loop, and shows any
 * exception escaping startup or the loop in an error box.
 */
using System;
using System.Windows.Forms;

namespace EDIAgente
{
    static class Program
    {
        /// <summary>
        /// Windows Forms and its common dialogs, such as FolderBrowserDialog, need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // Configurar aplicação
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Executar aplicação
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Erro ao iniciar aplicação: {ex.Message}",
                    "Erro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
