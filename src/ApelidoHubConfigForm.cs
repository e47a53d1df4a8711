/*
 * Modal dialog that shows a system's default Remessa, Retorno and Backup folders read-only and
 * lets the user switch on and edit per-apelido HUB folders. The constructor stores both config
 * objects, builds the controls, then fills them from those objects, and the checkbox decides which
 * HUB fields can be edited. Salvar only sets DialogResult.OK after a check on Remessa. The caller
 * must then call GetApelidoConfig, which writes the edited values into the same ApelidoConfig
 * instance it passed in and returns it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EDIAgente
{
    public class ApelidoHubConfigForm : Form
    {
        private ApelidoConfig apelido;
        private SistemaConfig sistema;
        private CheckBox chkUsarHUB;
        private TextBox txtRemessaPadrao, txtRetornoPadrao, txtBackupPadrao;
        private TextBox txtRemessaHUB, txtRetornoHUB, txtBackupHUB;
        private Button btnBrowseRemessa, btnBrowseRetorno, btnBrowseBackup;
        private Button btnSalvar, btnCancelar;
        private FolderBrowserDialog folderDialog;

        public ApelidoHubConfigForm(ApelidoConfig apelidoConfig, SistemaConfig sistemaConfig)
        {
            this.apelido = apelidoConfig;
            this.sistema = sistemaConfig;
            this.folderDialog = new FolderBrowserDialog();

            InitializeComponent();
            // Must run after InitializeComponent because it writes into the controls built there;
            // setting Checked to true here fires ChkUsarHUB_CheckedChanged, which enables the HUB
            // fields, while false leaves them in their initial disabled state.
            LoadData();
        }

        private void InitializeComponent()
        {
            this.Text = $"Configurar HUB - {apelido.Apelido}";
            this.Size = new Size(550, 380);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;

            int y = 15;
            int labelWidth = 80;
            int textBoxWidth = 350;
            int btnWidth = 50;

            // Título
            var lblTitulo = new Label()
            {
                Text = $"Apelido: {apelido.Apelido} ({apelido.Sistema})",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 85, 155),
                Location = new Point(15, y),
                AutoSize = true
            };
            this.Controls.Add(lblTitulo);
            y += 35;

            // Sistema VAN (padrão)
            var lblSistemaVAN = new Label()
            {
                Text = "📁 Pastas Padrão do Sistema (VAN) - Somente leitura",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.Gray,
                Location = new Point(15, y),
                AutoSize = true
            };
            this.Controls.Add(lblSistemaVAN);
            y += 25;

            var lblRemessaPadrao = new Label() { Text = "Remessa:", Location = new Point(15, y + 3), Size = new Size(labelWidth, 20) };
            this.Controls.Add(lblRemessaPadrao);
            txtRemessaPadrao = new TextBox() { Location = new Point(15 + labelWidth, y), Size = new Size(420, 23), ReadOnly = true, BackColor = Color.FromArgb(245, 245, 245) };
            this.Controls.Add(txtRemessaPadrao);
            y += 28;

            var lblRetornoPadrao = new Label() { Text = "Retorno:", Location = new Point(15, y + 3), Size = new Size(labelWidth, 20) };
            this.Controls.Add(lblRetornoPadrao);
            txtRetornoPadrao = new TextBox() { Location = new Point(15 + labelWidth, y), Size = new Size(420, 23), ReadOnly = true, BackColor = Color.FromArgb(245, 245, 245) };
            this.Controls.Add(txtRetornoPadrao);
            y += 28;

            var lblBackupPadrao = new Label() { Text = "Backup:", Location = new Point(15, y + 3), Size = new Size(labelWidth, 20) };
            this.Controls.Add(lblBackupPadrao);
            txtBackupPadrao = new TextBox() { Location = new Point(15 + labelWidth, y), Size = new Size(420, 23), ReadOnly = true, BackColor = Color.FromArgb(245, 245, 245) };
            this.Controls.Add(txtBackupPadrao);
            y += 40;

            chkUsarHUB = new CheckBox()
            {
                Text = "✓ Usar diretórios personalizados (HUB)",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 85, 155),
                Location = new Point(15, y),
                Size = new Size(300, 22)
            };
            chkUsarHUB.CheckedChanged += ChkUsarHUB_CheckedChanged;
            this.Controls.Add(chkUsarHUB);
            y += 30;

            // HUB Remessa
            var lblRemessaHUB = new Label() { Text = "Remessa:", Location = new Point(15, y + 3), Size = new Size(labelWidth, 20) };
            this.Controls.Add(lblRemessaHUB);
            txtRemessaHUB = new TextBox() { Location = new Point(15 + labelWidth, y), Size = new Size(textBoxWidth, 23), Enabled = false };
            this.Controls.Add(txtRemessaHUB);
            btnBrowseRemessa = new Button() { Text = "...", Location = new Point(15 + labelWidth + textBoxWidth + 5, y), Size = new Size(btnWidth, 23), Enabled = false };
            btnBrowseRemessa.Click += (s, e) => BrowseFolder(txtRemessaHUB, "Remessa HUB");
            this.Controls.Add(btnBrowseRemessa);
            y += 28;

            // HUB Retorno
            var lblRetornoHUB = new Label() { Text = "Retorno:", Location = new Point(15, y + 3), Size = new Size(labelWidth, 20) };
            this.Controls.Add(lblRetornoHUB);
            txtRetornoHUB = new TextBox() { Location = new Point(15 + labelWidth, y), Size = new Size(textBoxWidth, 23), Enabled = false };
            this.Controls.Add(txtRetornoHUB);
            btnBrowseRetorno = new Button() { Text = "...", Location = new Point(15 + labelWidth + textBoxWidth + 5, y), Size = new Size(btnWidth, 23), Enabled = false };
            btnBrowseRetorno.Click += (s, e) => BrowseFolder(txtRetornoHUB, "Retorno HUB");
            this.Controls.Add(btnBrowseRetorno);
            y += 28;

            // HUB Backup
            var lblBackupHUB = new Label() { Text = "Backup:", Location = new Point(15, y + 3), Size = new Size(labelWidth, 20) };
            this.Controls.Add(lblBackupHUB);
            txtBackupHUB = new TextBox() { Location = new Point(15 + labelWidth, y), Size = new Size(textBoxWidth, 23), Enabled = false };
            this.Controls.Add(txtBackupHUB);
            btnBrowseBackup = new Button() { Text = "...", Location = new Point(15 + labelWidth + textBoxWidth + 5, y), Size = new Size(btnWidth, 23), Enabled = false };
            btnBrowseBackup.Click += (s, e) => BrowseFolder(txtBackupHUB, "Backup HUB");
            this.Controls.Add(btnBrowseBackup);
            y += 40;

            // Botões
            btnSalvar = new Button()
            {
                Text = "💾 Salvar",
                Location = new Point(320, y),
                Size = new Size(100, 32),
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            btnSalvar.Click += BtnSalvar_Click;
            this.Controls.Add(btnSalvar);

            btnCancelar = new Button()
            {
                Text = "✗ Cancelar",
                Location = new Point(430, y),
                Size = new Size(100, 32),
                BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Regular)
            };
            btnCancelar.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            this.Controls.Add(btnCancelar);
        }

        private void LoadData()
        {
            // Sistema VAN (padrão)
            if (sistema != null)
            {
                txtRemessaPadrao.Text = sistema.RemessaDir ?? "";
                txtRetornoPadrao.Text = sistema.RetornoDir ?? "";
                txtBackupPadrao.Text = sistema.BackupDir ?? "";
            }

            // HUB (personalizado)
            chkUsarHUB.Checked = apelido.UsarDiretoriosPersonalizados;
            // HUB paths are loaded even when the flag is off, so they show greyed out and become
            // editable again if the box is ticked.
            txtRemessaHUB.Text = apelido.RemessaDir ?? "";
            txtRetornoHUB.Text = apelido.RetornoDir ?? "";
            txtBackupHUB.Text = apelido.BackupDir ?? "";
        }

        private void ChkUsarHUB_CheckedChanged(object sender, EventArgs e)
        {
            bool habilitado = chkUsarHUB.Checked;
            txtRemessaHUB.Enabled = habilitado;
            txtRetornoHUB.Enabled = habilitado;
            txtBackupHUB.Enabled = habilitado;
            btnBrowseRemessa.Enabled = habilitado;
            btnBrowseRetorno.Enabled = habilitado;
            btnBrowseBackup.Enabled = habilitado;
        }

        private void BrowseFolder(TextBox textBox, string title)
        {
            folderDialog.Description = $"Selecione a pasta de {title}";
            // Seeding SelectedPath with the current text opens the dialog at the path already
            // typed; Cancel leaves the text box unchanged.
            folderDialog.SelectedPath = textBox.Text;
            
            if (folderDialog.ShowDialog() == DialogResult.OK)
            {
                textBox.Text = folderDialog.SelectedPath;
            }
        }

        private void BtnSalvar_Click(object sender, EventArgs e)
        {
            // Validar apenas se HUB estiver ativado
            if (chkUsarHUB.Checked)
            {
                // Only Remessa is required, so empty Retorno or Backup pass; the early return
                // keeps the dialog open without setting DialogResult.
                if (string.IsNullOrWhiteSpace(txtRemessaHUB.Text))
                {
                    MessageBox.Show("Informe pelo menos o diretório de Remessa HUB.", 
                        "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        public ApelidoConfig GetApelidoConfig()
        {
            apelido.UsarDiretoriosPersonalizados = chkUsarHUB.Checked;
            // With HUB off, all three paths are blanked rather than kept, so unticking and saving
            // discards previously stored HUB folders.
            apelido.RemessaDir = chkUsarHUB.Checked ? txtRemessaHUB.Text.Trim() : "";
            apelido.RetornoDir = chkUsarHUB.Checked ? txtRetornoHUB.Text.Trim() : "";
            apelido.BackupDir = chkUsarHUB.Checked ? txtBackupHUB.Text.Trim() : "";
            return apelido;
        }
    }
}
