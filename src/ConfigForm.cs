/*
 * Shows a fixed-size dialog for editing the agent's remessa, backup, retorno and EDI folders, its
 * Java path, the chosen system and the allowed file extensions, and hands the results back through
 * read-only properties. The constructor stores the incoming values first, then InitializeComponent
 * builds the controls and fills them from those values. Picking a system overwrites the remessa,
 * backup and retorno boxes with fixed folders under C:\Caixa. Save validates the input, creates
 * missing folders, copies the boxes into the properties and closes with OK; Cancel closes without
 * copying the folder and Java boxes.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;

namespace EDIAgente
{
    public class ConfigForm : Form
    {
        private TextBox txtRemessaDir;
        private TextBox txtBackupDir;
        private TextBox txtRetornoDir;
        private TextBox txtEdiDir;
        private TextBox txtJavaPath;
        private TextBox txtExtensoesPermitidas;
        private ComboBox cmbSistema;
        private Button btnBrowseRemessa;
        private Button btnBrowseBackup;
        private Button btnBrowseRetorno;
        private Button btnBrowseEdi;
        private Button btnBrowseJava;
        private Button btnSave;
        private Button btnCancel;
        /// <summary>
        /// One folder dialog serves all four folder browse buttons, so each handler resets its
        /// description and start path before showing it.
        /// </summary>
        private FolderBrowserDialog folderBrowserDialog;
        private OpenFileDialog openFileDialog;
        private ToolTip toolTip;

        /// <summary>
        /// Set by the constructor and replaced only when Save passes every check, so callers should
        /// read these after ShowDialog returns OK.
        /// </summary>
        public string RemessaDir { get; private set; }
        /// <summary>
        /// No backup folder is passed in, so this stays null until a successful Save, and the
        /// backup box starts empty unless the system defaults fill it.
        /// </summary>
        public string BackupDir { get; private set; }
        public string RetornoDir { get; private set; }
        public string EdiDir { get; private set; }
        public string JavaPath { get; private set; }
        public string SistemaSelecionado { get; private set; }
        public string ExtensoesPermitidas { get; private set; }

        /// <summary>
        /// The values are stored before InitializeComponent because it reads these properties to
        /// fill the boxes; in the other order every box would start empty.
        /// </summary>
        public ConfigForm(string remessaDir, string retornoDir, string ediDir, string javaPath, string sistemaSelecionado, string extensoesPermitidas)
        {
            RemessaDir = remessaDir;
            RetornoDir = retornoDir;
            EdiDir = ediDir;
            JavaPath = javaPath;
            SistemaSelecionado = sistemaSelecionado;
            ExtensoesPermitidas = extensoesPermitidas;
            InitializeComponent();
        }

        /// <summary>
        /// Rows are laid out by hand with y starting at 20 and growing 35 per row, so the six rows
        /// end at y = 230, the extensions row adds 50 for its hint label, and the Save and Cancel
        /// buttons sit at y = 280. Text boxes start at x = 20 + 150 + 10 = 180 and browse buttons
        /// at 180 + 330 + 10 = 520. An empty or null extensions value is shown as "rem".
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Configuração do @EDIE Agente";
            this.Size = new System.Drawing.Size(650, 450);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = System.Drawing.Color.White;

            int y = 20;
            int labelWidth = 150;
            int textBoxWidth = 330;
            int browseWidth = 330;
            int buttonWidth = 80;
            int spacing = 10;

            Label lblSistema = new Label();
            lblSistema.Text = "Sistema:";
            lblSistema.Location = new System.Drawing.Point(20, y);
            lblSistema.Size = new System.Drawing.Size(labelWidth, 25);
            lblSistema.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Controls.Add(lblSistema);

            cmbSistema = new ComboBox();
            cmbSistema.Items.AddRange(new object[] { "SIGCB", "SIACC", "SICAP", "SIGTA", "SITEX" });
            cmbSistema.Location = new System.Drawing.Point(20 + labelWidth + spacing, y);
            cmbSistema.Size = new System.Drawing.Size(browseWidth, 25);
            this.Controls.Add(cmbSistema);
            y += 35;

            Label lblRemessa = new Label();
            lblRemessa.Text = "Diretório Remessa:";
            lblRemessa.Location = new System.Drawing.Point(20, y);
            lblRemessa.Size = new System.Drawing.Size(labelWidth, 25);
            lblRemessa.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Controls.Add(lblRemessa);

            txtRemessaDir = new TextBox();
            txtRemessaDir.Text = RemessaDir;
            txtRemessaDir.Location = new System.Drawing.Point(20 + labelWidth + spacing, y);
            txtRemessaDir.Size = new System.Drawing.Size(textBoxWidth, 25);
            this.Controls.Add(txtRemessaDir);

            btnBrowseRemessa = new Button();
            btnBrowseRemessa.Text = "Procurar";
            btnBrowseRemessa.Location = new System.Drawing.Point(20 + labelWidth + spacing + textBoxWidth + spacing, y);
            btnBrowseRemessa.Size = new System.Drawing.Size(buttonWidth, 25);
            btnBrowseRemessa.Click += new EventHandler(BtnBrowseRemessa_Click);
            this.Controls.Add(btnBrowseRemessa);
            y += 35;

            Label lblBackup = new Label();
            lblBackup.Text = "Diretório Backup:";
            lblBackup.Location = new System.Drawing.Point(20, y);
            lblBackup.Size = new System.Drawing.Size(labelWidth, 25);
            lblBackup.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Controls.Add(lblBackup);

            txtBackupDir = new TextBox();
            txtBackupDir.Text = BackupDir;
            txtBackupDir.Location = new System.Drawing.Point(20 + labelWidth + spacing, y);
            txtBackupDir.Size = new System.Drawing.Size(textBoxWidth, 25);
            this.Controls.Add(txtBackupDir);

            btnBrowseBackup = new Button();
            btnBrowseBackup.Text = "Procurar";
            btnBrowseBackup.Location = new System.Drawing.Point(20 + labelWidth + spacing + textBoxWidth + spacing, y);
            btnBrowseBackup.Size = new System.Drawing.Size(buttonWidth, 25);
            btnBrowseBackup.Click += new EventHandler(BtnBrowseBackup_Click);
            this.Controls.Add(btnBrowseBackup);
            y += 35;

            Label lblRetorno = new Label();
            lblRetorno.Text = "Diretório Retorno:";
            lblRetorno.Location = new System.Drawing.Point(20, y);
            lblRetorno.Size = new System.Drawing.Size(labelWidth, 25);
            lblRetorno.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Controls.Add(lblRetorno);

            txtRetornoDir = new TextBox();
            txtRetornoDir.Text = RetornoDir;
            txtRetornoDir.Location = new System.Drawing.Point(20 + labelWidth + spacing, y);
            txtRetornoDir.Size = new System.Drawing.Size(textBoxWidth, 25);
            this.Controls.Add(txtRetornoDir);

            btnBrowseRetorno = new Button();
            btnBrowseRetorno.Text = "Procurar";
            btnBrowseRetorno.Location = new System.Drawing.Point(20 + labelWidth + spacing + textBoxWidth + spacing, y);
            btnBrowseRetorno.Size = new System.Drawing.Size(buttonWidth, 25);
            btnBrowseRetorno.Click += new EventHandler(BtnBrowseRetorno_Click);
            this.Controls.Add(btnBrowseRetorno);
            y += 35;

            Label lblEdi = new Label();
            lblEdi.Text = "Diretório EDI:";
            lblEdi.Location = new System.Drawing.Point(20, y);
            lblEdi.Size = new System.Drawing.Size(labelWidth, 25);
            lblEdi.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Controls.Add(lblEdi);

            txtEdiDir = new TextBox();
            txtEdiDir.Text = EdiDir;
            txtEdiDir.Location = new System.Drawing.Point(20 + labelWidth + spacing, y);
            txtEdiDir.Size = new System.Drawing.Size(textBoxWidth, 25);
            this.Controls.Add(txtEdiDir);

            btnBrowseEdi = new Button();
            btnBrowseEdi.Text = "Procurar";
            btnBrowseEdi.Location = new System.Drawing.Point(20 + labelWidth + spacing + textBoxWidth + spacing, y);
            btnBrowseEdi.Size = new System.Drawing.Size(buttonWidth, 25);
            btnBrowseEdi.Click += new EventHandler(BtnBrowseEdi_Click);
            this.Controls.Add(btnBrowseEdi);
            y += 35;

            Label lblJava = new Label();
            lblJava.Text = "Caminho do Java:";
            lblJava.Location = new System.Drawing.Point(20, y);
            lblJava.Size = new System.Drawing.Size(labelWidth, 25);
            lblJava.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Controls.Add(lblJava);

            txtJavaPath = new TextBox();
            txtJavaPath.Text = JavaPath;
            txtJavaPath.Location = new System.Drawing.Point(20 + labelWidth + spacing, y);
            txtJavaPath.Size = new System.Drawing.Size(textBoxWidth, 25);
            this.Controls.Add(txtJavaPath);

            btnBrowseJava = new Button();
            btnBrowseJava.Text = "Procurar";
            btnBrowseJava.Location = new System.Drawing.Point(20 + labelWidth + spacing + textBoxWidth + spacing, y);
            btnBrowseJava.Size = new System.Drawing.Size(buttonWidth, 25);
            btnBrowseJava.Click += new EventHandler(BtnBrowseJava_Click);
            this.Controls.Add(btnBrowseJava);
            y += 35;

            // Campo de Extensões Permitidas
            Label lblExtensoes = new Label();
            lblExtensoes.Text = "Extensões Permitidas:";
            lblExtensoes.Location = new System.Drawing.Point(20, y);
            lblExtensoes.Size = new System.Drawing.Size(labelWidth, 25);
            lblExtensoes.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.Controls.Add(lblExtensoes);

            txtExtensoesPermitidas = new TextBox();
            txtExtensoesPermitidas.Text = string.IsNullOrEmpty(ExtensoesPermitidas) ? "rem" : ExtensoesPermitidas;
            txtExtensoesPermitidas.Location = new System.Drawing.Point(20 + labelWidth + spacing, y);
            txtExtensoesPermitidas.Size = new System.Drawing.Size(textBoxWidth, 25);
            this.Controls.Add(txtExtensoesPermitidas);

            toolTip = new ToolTip();
            toolTip.SetToolTip(txtExtensoesPermitidas, "Extensões separadas por vírgula, com ou sem ponto (ex: rem)");

            Label lblExtensoesInfo = new Label();
            lblExtensoesInfo.Text = "Ex: rem,txt (aceita com ou sem ponto, maiúsculas ou minúsculas)";
            lblExtensoesInfo.Font = new System.Drawing.Font("Segoe UI", 8, System.Drawing.FontStyle.Italic);
            lblExtensoesInfo.ForeColor = System.Drawing.Color.Gray;
            lblExtensoesInfo.Location = new System.Drawing.Point(20 + labelWidth + spacing, y + 25);
            lblExtensoesInfo.AutoSize = true;
            this.Controls.Add(lblExtensoesInfo);
            y += 50;

            btnSave = new Button();
            btnSave.Text = "Salvar";
            btnSave.Location = new System.Drawing.Point(200, y);
            btnSave.Size = new System.Drawing.Size(100, 30);
            btnSave.BackColor = System.Drawing.Color.FromArgb(40, 167, 69);
            btnSave.ForeColor = System.Drawing.Color.White;
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.Click += new EventHandler(BtnSave_Click);
            this.Controls.Add(btnSave);

            btnCancel = new Button();
            btnCancel.Text = "Cancelar";
            btnCancel.Location = new System.Drawing.Point(320, y);
            btnCancel.Size = new System.Drawing.Size(100, 30);
            btnCancel.BackColor = System.Drawing.Color.FromArgb(108, 117, 125);
            btnCancel.ForeColor = System.Drawing.Color.White;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.Click += new EventHandler(BtnCancel_Click);
            this.Controls.Add(btnCancel);

            folderBrowserDialog = new FolderBrowserDialog();
            openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Java Executable|java.exe|All Files|*.*";

            // The saved system is selected before the handler is attached, and its default folders
            // fill the boxes only when no remessa or retorno folder was passed in.
            if (!string.IsNullOrEmpty(SistemaSelecionado))
            {
                cmbSistema.Text = SistemaSelecionado;
                if (string.IsNullOrEmpty(RemessaDir) && string.IsNullOrEmpty(RetornoDir))
                    PreencherCaminhosPorSistema(SistemaSelecionado);
            }
            
            cmbSistema.SelectedIndexChanged += new EventHandler(CmbSistema_SelectedIndexChanged);
        }

        /// <summary>
        /// Fires when the user picks a system. Each pick overwrites the remessa, backup and retorno
        /// boxes, discarding edits made by hand.
        /// </summary>
        private void CmbSistema_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem can be null when the typed text matches no item, and then the boxes are
            // left alone.
            if (cmbSistema.SelectedItem != null)
            {
                PreencherCaminhosPorSistema(cmbSistema.SelectedItem.ToString());
            }
        }

        /// <summary>
        /// Only the remessa, backup and retorno boxes are written; the EDI and Java boxes never
        /// are. A name outside the five cases matches no branch and changes nothing.
        /// </summary>
        private void PreencherCaminhosPorSistema(string sistema)
        {
            if (txtRemessaDir == null || txtBackupDir == null || txtRetornoDir == null) return;

            // Each path is baseDir, then the system folder, then Remessa, Backup or Retorno, so
            // "SIACC" gives C:\Caixa\CAIXA Programado\Remessa.
            string baseDir = "C:\\Caixa";

            // Caminhos específicos por sistema
            switch (sistema)
            {
                case "SIGCB":
                    // Cobrança: C:\Caixa\Cobranca\Remessa
                    txtRemessaDir.Text = Path.Combine(baseDir, "Cobranca", "Remessa");
                    txtBackupDir.Text = Path.Combine(baseDir, "Cobranca", "Backup");
                    txtRetornoDir.Text = Path.Combine(baseDir, "Cobranca", "Retorno");
                    break;
                    
                case "SIACC":
                    // CAIXA Programado: C:\Caixa\CAIXA Programado\Remessa
                    txtRemessaDir.Text = Path.Combine(baseDir, "CAIXA Programado", "Remessa");
                    txtBackupDir.Text = Path.Combine(baseDir, "CAIXA Programado", "Backup");
                    txtRetornoDir.Text = Path.Combine(baseDir, "CAIXA Programado", "Retorno");
                    break;
                    
                case "SICAP":
                    // SICAP: C:\Caixa\SICAP\Remessa
                    txtRemessaDir.Text = Path.Combine(baseDir, "SICAP", "Remessa");
                    txtBackupDir.Text = Path.Combine(baseDir, "SICAP", "Backup");
                    txtRetornoDir.Text = Path.Combine(baseDir, "SICAP", "Retorno");
                    break;
                    
                case "SIGTA":
                    // SIGTA: C:\Caixa\SIGTA\Remessa
                    txtRemessaDir.Text = Path.Combine(baseDir, "SIGTA", "Remessa");
                    txtBackupDir.Text = Path.Combine(baseDir, "SIGTA", "Backup");
                    txtRetornoDir.Text = Path.Combine(baseDir, "SIGTA", "Retorno");
                    break;
                    
                case "SITEX":
                    // SITEX: C:\Caixa\SITEX\Remessa
                    txtRemessaDir.Text = Path.Combine(baseDir, "SITEX", "Remessa");
                    txtBackupDir.Text = Path.Combine(baseDir, "SITEX", "Backup");
                    txtRetornoDir.Text = Path.Combine(baseDir, "SITEX", "Retorno");
                    break;
            }
        }

        private void BtnBrowseRemessa_Click(object sender, EventArgs e)
        {
            folderBrowserDialog.Description = "Selecione o diretório de remessa";
            // Starting from the box's current text opens the dialog at the folder already set;
            // cancelling leaves the box unchanged.
            folderBrowserDialog.SelectedPath = txtRemessaDir.Text;
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                txtRemessaDir.Text = folderBrowserDialog.SelectedPath;
            }
        }

        private void BtnBrowseBackup_Click(object sender, EventArgs e)
        {
            folderBrowserDialog.Description = "Selecione o diretório de backup";
            folderBrowserDialog.SelectedPath = txtBackupDir.Text;
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                txtBackupDir.Text = folderBrowserDialog.SelectedPath;
            }
        }

        private void BtnBrowseRetorno_Click(object sender, EventArgs e)
        {
            folderBrowserDialog.Description = "Selecione o diretório de retorno";
            folderBrowserDialog.SelectedPath = txtRetornoDir.Text;
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                txtRetornoDir.Text = folderBrowserDialog.SelectedPath;
            }
        }

        private void BtnBrowseEdi_Click(object sender, EventArgs e)
        {
            folderBrowserDialog.Description = "Selecione o diretório EDI";
            folderBrowserDialog.SelectedPath = txtEdiDir.Text;
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                txtEdiDir.Text = folderBrowserDialog.SelectedPath;
            }
        }

        private void BtnBrowseJava_Click(object sender, EventArgs e)
        {
            // Seeds the file dialog with the current path so it opens on the java.exe already
            // chosen.
            openFileDialog.FileName = txtJavaPath.Text;
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                txtJavaPath.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// The checks run in order and each failure shows a message and returns with the dialog
        /// still open: system, Java path, folder creation, then the existence of the remessa,
        /// retorno and EDI folders.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            if (cmbSistema.SelectedItem == null)
            {
                MessageBox.Show("Selecione um sistema!", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // These two are assigned before the remaining checks, so a Save that fails later still
            // leaves the new system and extensions in the properties, and a later Cancel keeps
            // them.
            SistemaSelecionado = cmbSistema.SelectedItem.ToString();
            ExtensoesPermitidas = txtExtensoesPermitidas.Text.Trim();

            if (string.IsNullOrEmpty(ExtensoesPermitidas))
            {
                ExtensoesPermitidas = "rem";
            }

            // Java is checked before any folder is created, so a wrong Java path creates nothing
            // on disk.
            if (!File.Exists(txtJavaPath.Text))
            {
                MessageBox.Show("Java não encontrado no caminho especificado!\n\nCertifique-se de que o JDK 11 está instalado em:\nC:\\Program Files\\Java\\jdk-11\n\nOu especifique o caminho correto para o java.exe", 
                    "Java não encontrado", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // Empty boxes are skipped, and CreateDirectory also builds missing parent folders.
                // If one call throws, folders made by earlier calls stay on disk.
                if (!string.IsNullOrEmpty(txtRemessaDir.Text) && !Directory.Exists(txtRemessaDir.Text))
                    Directory.CreateDirectory(txtRemessaDir.Text);
                if (!string.IsNullOrEmpty(txtBackupDir.Text) && !Directory.Exists(txtBackupDir.Text))
                    Directory.CreateDirectory(txtBackupDir.Text);
                if (!string.IsNullOrEmpty(txtRetornoDir.Text) && !Directory.Exists(txtRetornoDir.Text))
                    Directory.CreateDirectory(txtRetornoDir.Text);
                if (!string.IsNullOrEmpty(txtEdiDir.Text) && !Directory.Exists(txtEdiDir.Text))
                    Directory.CreateDirectory(txtEdiDir.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao criar diretórios: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // An empty box fails here because Directory.Exists is false for it, so remessa,
            // retorno and EDI are required; the backup folder is not checked and may be empty.
            if (!Directory.Exists(txtRemessaDir.Text))
            {
                MessageBox.Show("Diretório de remessa não existe!", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!Directory.Exists(txtRetornoDir.Text))
            {
                MessageBox.Show("Diretório de retorno não existe!", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!Directory.Exists(txtEdiDir.Text))
            {
                MessageBox.Show("Diretório EDI não existe!", "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The folder and Java properties change only here, after every check has passed.
            RemessaDir = txtRemessaDir.Text;
            BackupDir = txtBackupDir.Text;
            RetornoDir = txtRetornoDir.Text;
            EdiDir = txtEdiDir.Text;
            JavaPath = txtJavaPath.Text;

            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Closes without copying the folder and Java boxes, so those properties keep their
            // constructor values.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }
}
