/*
 * Modal dialog that edits the custom remessa, retorno and backup directories of one alias. The
 * constructor copies the caller's config into a private instance and builds the controls, and
 * LoadData fills them. The checkbox switches the path fields on or off, and the "..." buttons put
 * the chosen folders into the text boxes. The OK handler checks the paths, offers to create any
 * that are missing, and writes the values into the copy. After an OK result the caller reads the
 * copy through Apelido.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace EDIAgente
{
    public class ApelidoDiretoriosForm : Form
    {
        private CheckBox chkUsarDiretoriosPersonalizados;
        private TextBox txtRemessa;
        private TextBox txtRetorno;
        private TextBox txtBackup;
        private Button btnRemessa;
        private Button btnRetorno;
        private Button btnBackup;
        private Button btnOk;
        private Button btnCancelar;
        private Label lblInfo;
        private GroupBox grpDiretorios;

        /// <summary>
        /// The working copy belongs to this form, and only BtnOk_Click writes the edited values
        /// into it.
        /// </summary>
        private ApelidoConfig apelido;

        public ApelidoConfig Apelido => apelido;

        public ApelidoDiretoriosForm(ApelidoConfig apelidoConfig)
        {
            // Sistema and Codigo are not copied here, so the returned object keeps them as "" from
            // the parameterless constructor.
            apelido = new ApelidoConfig
            {
                Apelido = apelidoConfig.Apelido,
                NomeAmigavel = apelidoConfig.NomeAmigavel,
                Acao = apelidoConfig.Acao,
                UsarDiretoriosPersonalizados = apelidoConfig.UsarDiretoriosPersonalizados,
                RemessaDir = apelidoConfig.RemessaDir,
                RetornoDir = apelidoConfig.RetornoDir,
                BackupDir = apelidoConfig.BackupDir
            };

            // The controls must exist before LoadData assigns their values.
            InitializeComponent();
            LoadData();
        }

        /// <summary>
        /// Rows in the group box start at y=30 and step 40 px, giving y=30, 70 and 110. Each "..."
        /// button sits at x=15+70+330+10=425.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = $"Diretórios - {apelido.NomeAmigavel} ({apelido.Apelido})";
            this.Size = new Size(550, 360);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;

            // Checkbox para usar diretórios personalizados
            chkUsarDiretoriosPersonalizados = new CheckBox
            {
                Text = "Usar diretórios personalizados (Modo HUB)",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Location = new Point(20, 20),
                AutoSize = true,
                ForeColor = Color.FromArgb(45, 85, 155)
            };
            chkUsarDiretoriosPersonalizados.CheckedChanged += ChkUsarDiretoriosPersonalizados_CheckedChanged;
            this.Controls.Add(chkUsarDiretoriosPersonalizados);

            // GroupBox para diretórios
            grpDiretorios = new GroupBox
            {
                Text = "Diretórios do Cliente",
                Location = new Point(20, 55),
                Size = new Size(495, 175),
                Font = new Font("Segoe UI", 9, FontStyle.Regular)
            };

            int labelWidth = 70;
            int textBoxWidth = 330;
            int buttonWidth = 35;
            int leftMargin = 15;
            int rowHeight = 30;
            int spacing = 40;

            // ===== LABEL + TEXTBOX + BUTTON REMESSA =====
            Label lblRemessa = new Label
            {
                Text = "Remessa:",
                Location = new Point(leftMargin, rowHeight + 3),
                Size = new Size(labelWidth, 23),
                TextAlign = ContentAlignment.MiddleLeft
            };
            grpDiretorios.Controls.Add(lblRemessa);

            txtRemessa = new TextBox
            {
                Location = new Point(leftMargin + labelWidth + 5, rowHeight),
                Size = new Size(textBoxWidth, 23)
            };
            grpDiretorios.Controls.Add(txtRemessa);

            btnRemessa = new Button
            {
                Text = "...",
                Location = new Point(leftMargin + labelWidth + textBoxWidth + 10, rowHeight - 1),
                Size = new Size(buttonWidth, 25),
                Cursor = Cursors.Hand
            };
            btnRemessa.Click += (s, e) => SelecionarPasta(txtRemessa, "remessa");
            grpDiretorios.Controls.Add(btnRemessa);

            // ===== LABEL + TEXTBOX + BUTTON RETORNO =====
            Label lblRetorno = new Label
            {
                Text = "Retorno:",
                Location = new Point(leftMargin, rowHeight + spacing + 3),
                Size = new Size(labelWidth, 23),
                TextAlign = ContentAlignment.MiddleLeft
            };
            grpDiretorios.Controls.Add(lblRetorno);

            txtRetorno = new TextBox
            {
                Location = new Point(leftMargin + labelWidth + 5, rowHeight + spacing),
                Size = new Size(textBoxWidth, 23)
            };
            grpDiretorios.Controls.Add(txtRetorno);

            btnRetorno = new Button
            {
                Text = "...",
                Location = new Point(leftMargin + labelWidth + textBoxWidth + 10, rowHeight + spacing - 1),
                Size = new Size(buttonWidth, 25),
                Cursor = Cursors.Hand
            };
            btnRetorno.Click += (s, e) => SelecionarPasta(txtRetorno, "retorno");
            grpDiretorios.Controls.Add(btnRetorno);

            // ===== LABEL + TEXTBOX + BUTTON BACKUP =====
            Label lblBackup = new Label
            {
                Text = "Backup:",
                Location = new Point(leftMargin, rowHeight + spacing * 2 + 3),
                Size = new Size(labelWidth, 23),
                TextAlign = ContentAlignment.MiddleLeft
            };
            grpDiretorios.Controls.Add(lblBackup);

            txtBackup = new TextBox
            {
                Location = new Point(leftMargin + labelWidth + 5, rowHeight + spacing * 2),
                Size = new Size(textBoxWidth, 23)
            };
            grpDiretorios.Controls.Add(txtBackup);

            btnBackup = new Button
            {
                Text = "...",
                Location = new Point(leftMargin + labelWidth + textBoxWidth + 10, rowHeight + spacing * 2 - 1),
                Size = new Size(buttonWidth, 25),
                Cursor = Cursors.Hand
            };
            btnBackup.Click += (s, e) => SelecionarPasta(txtBackup, "backup");
            grpDiretorios.Controls.Add(btnBackup);

            this.Controls.Add(grpDiretorios);

            // Label informativa
            lblInfo = new Label
            {
                Text = "ⓘ Se desmarcado, usa os diretórios padrão do sistema.\n   Caminhos de rede são suportados (ex: \\\\Servidor\\Pasta)",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 100, 100),
                Location = new Point(20, 245),
                Size = new Size(400, 35)
            };
            this.Controls.Add(lblInfo);

            // Botões OK/Cancelar
            btnOk = new Button
            {
                Text = "OK",
                Location = new Point(330, 280),
                Size = new Size(85, 30),
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnOk.Click += BtnOk_Click;
            this.Controls.Add(btnOk);

            btnCancelar = new Button
            {
                Text = "Cancelar",
                Location = new Point(425, 280),
                Size = new Size(85, 30),
                BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnCancelar.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            this.Controls.Add(btnCancelar);

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancelar;
        }

        private void LoadData()
        {
            // Setting Checked to its current value raises no CheckedChanged event, so the explicit
            // call below is what sets the enabled state in that case.
            chkUsarDiretoriosPersonalizados.Checked = apelido.UsarDiretoriosPersonalizados;
            txtRemessa.Text = apelido.RemessaDir;
            txtRetorno.Text = apelido.RetornoDir;
            txtBackup.Text = apelido.BackupDir;

            AtualizarEstadoCampos();
        }

        private void ChkUsarDiretoriosPersonalizados_CheckedChanged(object sender, EventArgs e)
        {
            AtualizarEstadoCampos();
        }

        /// <summary>
        /// Enables the three text boxes and browse buttons only while the checkbox is ticked, and
        /// greys the group caption otherwise.
        /// </summary>
        private void AtualizarEstadoCampos()
        {
            bool habilitado = chkUsarDiretoriosPersonalizados.Checked;

            txtRemessa.Enabled = habilitado;
            txtRetorno.Enabled = habilitado;
            txtBackup.Enabled = habilitado;
            btnRemessa.Enabled = habilitado;
            btnRetorno.Enabled = habilitado;
            btnBackup.Enabled = habilitado;

            // Visual feedback
            grpDiretorios.ForeColor = habilitado ? Color.Black : Color.Gray;
        }

        private void SelecionarPasta(TextBox textBox, string tipo)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = $"Selecione o diretório de {tipo} para {apelido.NomeAmigavel}";
                fbd.ShowNewFolderButton = true;

                // The dialog starts at the current path only when that folder exists. Otherwise it
                // opens at its own default location.
                if (!string.IsNullOrEmpty(textBox.Text) && Directory.Exists(textBox.Text))
                {
                    fbd.SelectedPath = textBox.Text;
                }

                // If the user cancels the folder dialog, the text box keeps its previous value.
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    textBox.Text = fbd.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Checks run only while the checkbox is ticked. Unticked, any text left in the boxes is
        /// still saved as it is.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            // Validar se diretórios estão informados quando usa modo personalizado
            if (chkUsarDiretoriosPersonalizados.Checked)
            {
                // Blank boxes are allowed as long as at least one of the three holds a path.
                bool temPeloMenos = !string.IsNullOrWhiteSpace(txtRemessa.Text) ||
                                   !string.IsNullOrWhiteSpace(txtRetorno.Text) ||
                                   !string.IsNullOrWhiteSpace(txtBackup.Text);

                if (!temPeloMenos)
                {
                    MessageBox.Show("Se deseja usar diretórios personalizados, configure pelo menos um diretório.\n\nOu desmarque a opção para usar os diretórios padrão.",
                        "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Validar se diretórios existem
                string diretoriosInexistentes = "";

                // The loop builds a bullet list of every filled path that does not yet exist, to
                // show in a single prompt.
                if (!string.IsNullOrWhiteSpace(txtRemessa.Text) && !Directory.Exists(txtRemessa.Text))
                {
                    diretoriosInexistentes += $"• Remessa: {txtRemessa.Text}\n";
                }
                if (!string.IsNullOrWhiteSpace(txtRetorno.Text) && !Directory.Exists(txtRetorno.Text))
                {
                    diretoriosInexistentes += $"• Retorno: {txtRetorno.Text}\n";
                }
                if (!string.IsNullOrWhiteSpace(txtBackup.Text) && !Directory.Exists(txtBackup.Text))
                {
                    diretoriosInexistentes += $"• Backup: {txtBackup.Text}\n";
                }

                if (!string.IsNullOrEmpty(diretoriosInexistentes))
                {
                    var result = MessageBox.Show(
                        $"Os seguintes diretórios não existem:\n\n{diretoriosInexistentes}\nDeseja criar automaticamente?",
                        "Diretórios não encontrados",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);

                    // Yes creates the missing folders. No saves without creating them. Cancel
                    // returns to the form.
                    if (result == DialogResult.Yes)
                    {
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(txtRemessa.Text) && !Directory.Exists(txtRemessa.Text))
                                Directory.CreateDirectory(txtRemessa.Text);
                            if (!string.IsNullOrWhiteSpace(txtRetorno.Text) && !Directory.Exists(txtRetorno.Text))
                                Directory.CreateDirectory(txtRetorno.Text);
                            if (!string.IsNullOrWhiteSpace(txtBackup.Text) && !Directory.Exists(txtBackup.Text))
                                Directory.CreateDirectory(txtBackup.Text);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Erro ao criar diretórios:\n{ex.Message}\n\nVerifique as permissões de acesso.",
                                "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            // Returning here leaves the dialog open, so the user can correct the
                            // paths.
                            return;
                        }
                    }
                    else if (result == DialogResult.Cancel)
                    {
                        return;
                    }
                }
            }

            // Salvar valores
            apelido.UsarDiretoriosPersonalizados = chkUsarDiretoriosPersonalizados.Checked;
            // The trimmed text is saved, although the existence checks above used the untrimmed
            // text.
            apelido.RemessaDir = txtRemessa.Text.Trim();
            apelido.RetornoDir = txtRetorno.Text.Trim();
            apelido.BackupDir = txtBackup.Text.Trim();

            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
