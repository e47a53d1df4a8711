/*
 * Runs a modal dialog that edits aliases, each tied to a system, together with the global EDI
 * settings held by the SistemaManager passed in. The constructor asks the manager to load aliases,
 * builds every panel, and then fills the grid and text boxes from the manager. Each grid row keeps
 * its edited values in cells and an ApelidoConfig in its Tag, and the HUB editor replaces that Tag
 * object when confirmed. Saving checks the inputs and rebuilds every system's alias list, active
 * flag and HUB flag from the grid. It then writes the globals, calls CriarDiretoriosSistemasAtivos
 * and SaveConfig, and closes with OK. Cancel closes with Cancel and skips all of those steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EDIAgente
{
    /// <summary>
    /// Grid columns are looked up by their Name strings ("Apelido", "Sistema", "Codigo",
    /// "FormatoRetorno", "HUB", "HubStatus", "Remover") throughout, so renaming a column means
    /// updating every lookup.
    /// </summary>
    public class MultiSistemaConfigForm : Form
    {
        private Panel contentPanel;
        private Panel apelidosPanel;
        private Panel sistemasAtivosPanel;
        private Panel globalPanel;
        private Panel modoPanel;
        private Panel buttonsPanel;

        private DataGridView dgvApelidos;
        private Button btnAdicionar;

        private Label lblSistemasAtivos;

        private TextBox txtEdiDir;
        private TextBox txtJavaPath;
        private TextBox txtExtensoes;
        private TextBox txtFormatoRemessa;

        private Button btnSalvar;
        private Button btnCancelar;
        private Button btnBrowseEdi;
        private Button btnBrowseJava;

        private RadioButton rbEnviarReceber;
        private RadioButton rbSomenteEnviar;
        private RadioButton rbSomenteReceber;

        private FolderBrowserDialog folderDialog;
        private OpenFileDialog fileDialog;

        /// <summary>
        /// Supplies the system list, the saved aliases and the global settings when the form loads,
        /// and receives all edits when Save succeeds.
        /// </summary>
        private SistemaManager sistemaManager;
        private Font fonteHub;

        /// <summary>
        /// LoadData must run after InitializeComponent because it writes into the grid, text boxes
        /// and radio buttons created there. Run before them, it would meet null fields.
        /// </summary>
        public MultiSistemaConfigForm(SistemaManager manager)
        {
            sistemaManager = manager;
            sistemaManager.LoadApelidos();
            InitializeComponent();
            LoadData();
        }

        /// <summary>
        /// Only builds controls and wires events; no values from the manager are shown until
        /// LoadData runs.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Configuração Multi-Sistema EDI";
            Size = new Size(920, 680);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(245, 247, 250);

            CreateButtonsPanel();

            contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.White,
                Padding = new Padding(15)
            };
            Controls.Add(contentPanel);

            Label lblTitulo = new Label
            {
                Text = "Configuração de Apelidos",
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 85, 155),
                Location = new Point(15, 15),
                AutoSize = true
            };
            contentPanel.Controls.Add(lblTitulo);

            Label lblDesc = new Label
            {
                Text = "Configure os apelidos e seus sistemas. Clique em 📁 para configurar diretórios HUB.",
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 100, 100),
                Location = new Point(15, 45),
                Size = new Size(850, 20)
            };
            contentPanel.Controls.Add(lblDesc);

            CreateApelidosPanel();
            CreateSistemasAtivosPanel();
            CreateGlobalPanel();
            CreateModoOperacaoPanel();

            folderDialog = new FolderBrowserDialog();
            fileDialog = new OpenFileDialog { Filter = "Java Executable|java.exe|All Files|*.*" };
        }

        /// <summary>
        /// Builds the alias grid with a fixed column set and turns off the grid's own add and
        /// delete rows. Rows are added only by BtnAdicionar_Click or LoadData and removed only
        /// through the ✗ column.
        /// </summary>
        private void CreateApelidosPanel()
        {
            apelidosPanel = new Panel
            {
                Location = new Point(15, 70),
                Size = new Size(870, 220),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            contentPanel.Controls.Add(apelidosPanel);

            dgvApelidos = new DataGridView
            {
                Location = new Point(10, 10),
                Size = new Size(845, 160),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                RowHeadersVisible = false,
                AllowUserToResizeRows = false
            };

            dgvApelidos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Apelido",
                HeaderText = "Apelido",
                Width = 100
            });

            // The drop-down list is taken from the manager once, at build time. Every value later
            // put in a Sistema cell, including those LoadData copies from saved aliases, must be
            // one of these names, because a combo cell holding a value outside its list raises the
            // grid's DataError event.
            DataGridViewComboBoxColumn colSistema = new DataGridViewComboBoxColumn
            {
                Name = "Sistema",
                HeaderText = "Sistema",
                Width = 100,
                DataSource = GetListaSistemas(),
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
            };
            dgvApelidos.Columns.Add(colSistema);

            dgvApelidos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Codigo",
                HeaderText = "Código",
                Width = 80
            });

            dgvApelidos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "FormatoRetorno",
                HeaderText = "Formato Retorno",
                Width = 200
            });

            // UseColumnTextForButtonValue makes every cell show the column's 📁 text, so the cell
            // value is never used. A click here is handled in DgvApelidos_CellClick, not by a
            // button event.
            dgvApelidos.Columns.Add(new DataGridViewButtonColumn
            {
                Name = "HUB",
                HeaderText = "HUB",
                Text = "📁",
                UseColumnTextForButtonValue = true,
                Width = 50,
                ToolTipText = "Configurar diretórios personalizados"
            });

            // Holds either "✓ HUB" or an empty string, written by LoadData, BtnAdicionar_Click and
            // ConfigurarHUB. DgvApelidos_CellFormatting colours it by looking for "HUB" in the
            // text.
            dgvApelidos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "HubStatus",
                HeaderText = "",
                Width = 60,
                ReadOnly = true
            });

            dgvApelidos.Columns.Add(new DataGridViewButtonColumn
            {
                Name = "Remover",
                HeaderText = "",
                Text = "✗",
                UseColumnTextForButtonValue = true,
                Width = 40
            });

            // CurrentCellDirtyStateChanged commits each edit at once, which makes CellValueChanged
            // fire as soon as a new system is picked. That handler then refreshes the Sistemas
            // Ativos label.
            dgvApelidos.CellClick += DgvApelidos_CellClick;
            dgvApelidos.CellFormatting += DgvApelidos_CellFormatting;
            dgvApelidos.CellValueChanged += DgvApelidos_CellValueChanged;
            dgvApelidos.CurrentCellDirtyStateChanged += DgvApelidos_CurrentCellDirtyStateChanged;

            apelidosPanel.Controls.Add(dgvApelidos);

            btnAdicionar = new Button
            {
                Text = "➕ Adicionar",
                Location = new Point(10, 180),
                Size = new Size(110, 28),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            btnAdicionar.Click += BtnAdicionar_Click;
            apelidosPanel.Controls.Add(btnAdicionar);

            Label lblInfo = new Label
            {
                Text = "ℹ Formato Retorno: vazio = mantém nome original do banco",
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.Gray,
                Location = new Point(130, 183),
                AutoSize = true
            };
            apelidosPanel.Controls.Add(lblInfo);

            Label lblInfo2 = new Label
            {
                Text = "ℹ Variáveis: {{SIS}} {{APL}} {{ORIGINAL}} {{TIMESTAMP}} {{DATA}}",
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.Gray,
                Location = new Point(130, 198),
                AutoSize = true
            };
            apelidosPanel.Controls.Add(lblInfo2);
        }

        /// <summary>
        /// Projects each SistemaConfig to its Nome in the order GetSistemas returns them. These
        /// same names are later passed to GetSistema, so the combo text and the lookup key are the
        /// same string.
        /// </summary>
        private List<string> GetListaSistemas()
        {
            return sistemaManager.GetSistemas().Select(s => s.Nome).ToList();
        }

        /// <summary>
        /// The label created here starts with the empty-state text and is rewritten by
        /// AtualizarSistemasAtivos whenever rows load, are removed or change system.
        /// </summary>
        private void CreateSistemasAtivosPanel()
        {
            sistemasAtivosPanel = new Panel
            {
                Location = new Point(15, 300),
                Size = new Size(870, 55),
                BackColor = Color.FromArgb(248, 250, 252),
                BorderStyle = BorderStyle.FixedSingle
            };
            contentPanel.Controls.Add(sistemasAtivosPanel);

            Label lblTitulo = new Label
            {
                Text = "Sistemas Ativos",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 85, 155),
                Location = new Point(10, 8),
                AutoSize = true
            };
            sistemasAtivosPanel.Controls.Add(lblTitulo);

            lblSistemasAtivos = new Label
            {
                Text = "(Nenhum apelido configurado)",
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(80, 80, 80),
                Location = new Point(10, 28),
                Size = new Size(840, 20)
            };
            sistemasAtivosPanel.Controls.Add(lblSistemasAtivos);
        }

        /// <summary>
        /// Lays out four label and input rows with shared widths. With labelWidth 110 and margin 8,
        /// each input starts at x = 15 + 110 + 8 = 133. Each browse button starts at 133 + 620 + 8
        /// = 761 and ends at 811, inside the 870-wide panel.
        /// </summary>
        private void CreateGlobalPanel()
        {
            globalPanel = new Panel
            {
                Location = new Point(15, 365),
                Size = new Size(870, 165),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            contentPanel.Controls.Add(globalPanel);

            Label lblTitulo = new Label
            {
                Text = "⚙ CONFIGURAÇÕES GLOBAIS",
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 85, 155),
                Location = new Point(10, 8),
                AutoSize = true
            };
            globalPanel.Controls.Add(lblTitulo);

            int yPos = 35;
            int labelWidth = 110;
            int txtWidth = 620;
            int btnWidth = 50;
            int margin = 8;

            Label lblEdiDir = new Label
            {
                Text = "Diretório EDI:",
                Location = new Point(15, yPos + 3),
                Size = new Size(labelWidth, 20),
                TextAlign = ContentAlignment.MiddleRight
            };
            globalPanel.Controls.Add(lblEdiDir);

            txtEdiDir = new TextBox
            {
                Location = new Point(15 + labelWidth + margin, yPos),
                Size = new Size(txtWidth, 23)
            };
            globalPanel.Controls.Add(txtEdiDir);

            btnBrowseEdi = new Button
            {
                Text = "...",
                Location = new Point(15 + labelWidth + margin + txtWidth + margin, yPos),
                Size = new Size(btnWidth, 23)
            };
            btnBrowseEdi.Click += BtnBrowseEdi_Click;
            globalPanel.Controls.Add(btnBrowseEdi);

            // Each input row sits 28 pixels below the one above, so the rows start at y = 35, 63,
            // 91 and 119.
            yPos += 28;

            Label lblJava = new Label
            {
                Text = "Java Path:",
                Location = new Point(15, yPos + 3),
                Size = new Size(labelWidth, 20),
                TextAlign = ContentAlignment.MiddleRight
            };
            globalPanel.Controls.Add(lblJava);

            txtJavaPath = new TextBox
            {
                Location = new Point(15 + labelWidth + margin, yPos),
                Size = new Size(txtWidth, 23)
            };
            globalPanel.Controls.Add(txtJavaPath);

            btnBrowseJava = new Button
            {
                Text = "...",
                Location = new Point(15 + labelWidth + margin + txtWidth + margin, yPos),
                Size = new Size(btnWidth, 23)
            };
            btnBrowseJava.Click += BtnBrowseJava_Click;
            globalPanel.Controls.Add(btnBrowseJava);

            yPos += 28;

            Label lblExtensoes = new Label
            {
                Text = "Extensões:",
                Location = new Point(15, yPos + 3),
                Size = new Size(labelWidth, 20),
                TextAlign = ContentAlignment.MiddleRight
            };
            globalPanel.Controls.Add(lblExtensoes);

            txtExtensoes = new TextBox
            {
                Location = new Point(15 + labelWidth + margin, yPos),
                Size = new Size(200, 23)
            };
            globalPanel.Controls.Add(txtExtensoes);

            // Placed 210 pixels after the input's left edge, which clears the 200-wide extensions
            // box by 10 pixels.
            Label lblExtDesc = new Label
            {
                Text = "(separar por vírgula: rem, txt)",
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.Gray,
                Location = new Point(15 + labelWidth + margin + 210, yPos + 3),
                AutoSize = true
            };
            globalPanel.Controls.Add(lblExtDesc);

            yPos += 28;

            Label lblFormatoRemessa = new Label
            {
                Text = "Formato Remessa:",
                Location = new Point(15, yPos + 3),
                Size = new Size(labelWidth, 20),
                TextAlign = ContentAlignment.MiddleRight
            };
            globalPanel.Controls.Add(lblFormatoRemessa);

            txtFormatoRemessa = new TextBox
            {
                Location = new Point(15 + labelWidth + margin, yPos),
                Size = new Size(350, 23)
            };
            globalPanel.Controls.Add(txtFormatoRemessa);

            // A smaller 22-pixel step, because the macro hint belongs under the remessa format box
            // rather than being its own input row. It lands at y = 141, with its text at 144,
            // which still fits inside the 165-high panel.
            yPos += 22;

            Label lblMacros = new Label
            {
                Text = "Variáveis: {{SIS}} {{APL}} {{COD}} {{TIMESTAMP}} {{DATA}}",
                Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                ForeColor = Color.Gray,
                Location = new Point(15 + labelWidth + margin, yPos + 3),
                AutoSize = true
            };
            globalPanel.Controls.Add(lblMacros);
        }

        /// <summary>
        /// The three radio buttons share modoPanel as their parent, so WinForms lets only one of
        /// them be checked at a time. LoadData and BtnSalvar_Click map them to and from the strings
        /// in ModoOperacao.
        /// </summary>
        private void CreateModoOperacaoPanel()
        {
            modoPanel = new Panel
            {
                Location = new Point(15, 540),
                Size = new Size(870, 45),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            contentPanel.Controls.Add(modoPanel);

            Label lblTitulo = new Label
            {
                Text = "◉ MODO:",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 85, 155),
                Location = new Point(15, 13),
                AutoSize = true
            };
            modoPanel.Controls.Add(lblTitulo);

            // Checked here only as the starting state; LoadData sets the real choice right after.
            rbEnviarReceber = new RadioButton
            {
                Text = "Enviar e Receber",
                Location = new Point(90, 11),
                Size = new Size(140, 22),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                Checked = true
            };
            modoPanel.Controls.Add(rbEnviarReceber);

            rbSomenteEnviar = new RadioButton
            {
                Text = "Somente Enviar",
                Location = new Point(250, 11),
                Size = new Size(130, 22),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            modoPanel.Controls.Add(rbSomenteEnviar);

            rbSomenteReceber = new RadioButton
            {
                Text = "Somente Receber",
                Location = new Point(400, 11),
                Size = new Size(140, 22),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            modoPanel.Controls.Add(rbSomenteReceber);
        }

        /// <summary>
        /// Salvar closes the form only when BtnSalvar_Click gets through every check and the save
        /// steps. Cancelar closes straight away with DialogResult.Cancel.
        /// </summary>
        private void CreateButtonsPanel()
        {
            buttonsPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 55,
                BackColor = Color.FromArgb(240, 240, 240)
            };
            Controls.Add(buttonsPanel);

            btnSalvar = new Button
            {
                Text = "💾 Salvar",
                Location = new Point(670, 12),
                Size = new Size(100, 32),
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnSalvar.Click += BtnSalvar_Click;
            buttonsPanel.Controls.Add(btnSalvar);

            btnCancelar = new Button
            {
                Text = "✗ Cancelar",
                Location = new Point(780, 12),
                Size = new Size(100, 32),
                BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // Setting DialogResult before Close lets the caller of ShowDialog tell a cancel apart
            // from a successful save.
            btnCancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            buttonsPanel.Controls.Add(btnCancelar);

            Label lblInfo = new Label
            {
                Text = "Configure pelo menos um apelido",
                Location = new Point(15, 18),
                Size = new Size(400, 20),
                Font = new Font("Segoe UI", 9F, FontStyle.Italic),
                ForeColor = Color.FromArgb(100, 100, 100)
            };
            buttonsPanel.Controls.Add(lblInfo);
        }

        /// <summary>
        /// Clears the rows first so that calling it again does not duplicate them. It then adds one
        /// row per alias from the manager, refreshes the active-systems label, and copies the four
        /// global strings and the operation mode into the controls.
        /// </summary>
        private void LoadData()
        {
            dgvApelidos.Rows.Clear();

            List<ApelidoConfig> apelidos = sistemaManager.GetTodosApelidos();
            // Debug.WriteLine is compiled only when DEBUG is defined, so these trace lines do
            // nothing in a release build.
            System.Diagnostics.Debug.WriteLine($"[MultiSistemaConfigForm] Carregando {apelidos.Count} apelidos do manager");
            System.Diagnostics.Debug.WriteLine($"[MultiSistemaConfigForm] Arquivo de apelidos: {sistemaManager.GetApelidosFilePath()}");

            foreach (ApelidoConfig apelido in apelidos)
            {
                System.Diagnostics.Debug.WriteLine($"[MultiSistemaConfigForm] Adicionando: {apelido.Apelido} | {apelido.Sistema} | HUB={apelido.UsarDiretoriosPersonalizados}");
                int rowIndex = dgvApelidos.Rows.Add();
                dgvApelidos.Rows[rowIndex].Cells["Apelido"].Value = apelido.Apelido;
                dgvApelidos.Rows[rowIndex].Cells["Sistema"].Value = apelido.Sistema;
                dgvApelidos.Rows[rowIndex].Cells["Codigo"].Value = apelido.Codigo;
                dgvApelidos.Rows[rowIndex].Cells["FormatoRetorno"].Value = apelido.NomeAmigavel;
                dgvApelidos.Rows[rowIndex].Cells["HubStatus"].Value = apelido.UsarDiretoriosPersonalizados ? "✓ HUB" : "";
                // The Tag keeps the whole ApelidoConfig, so settings with no grid column, such as
                // Acao and the HUB directory choices, are carried through to BtnSalvar_Click.
                dgvApelidos.Rows[rowIndex].Tag = apelido;
            }

            AtualizarSistemasAtivos();

            txtEdiDir.Text = sistemaManager.EdiDir;
            txtJavaPath.Text = sistemaManager.JavaPath;
            txtExtensoes.Text = sistemaManager.ExtensoesPermitidas;
            txtFormatoRemessa.Text = sistemaManager.FormatoRenomeacaoRemessa;

            // Only "enviar" and "receber" select a single-direction mode. Any other value,
            // including null or "ambos", falls to default and checks Enviar e Receber, which
            // matches what save writes for that button.
            switch (sistemaManager.ModoOperacao)
            {
                case "enviar": rbSomenteEnviar.Checked = true; break;
                case "receber": rbSomenteReceber.Checked = true; break;
                default: rbEnviarReceber.Checked = true; break;
            }
        }

        /// <summary>
        /// Collects the distinct, non-empty Sistema cell values and lists them in the label, adding
        /// the system's Prefixo when GetSistema finds it. For example, rows set to X, X and Y give
        /// "✓ X (px)   ✓ Y (py)" followed by the detected note, where px and py are those systems'
        /// prefixes.
        /// </summary>
        private void AtualizarSistemasAtivos()
        {
            HashSet<string> sistemasUsados = new HashSet<string>();

            for (int i = 0; i < dgvApelidos.Rows.Count; i++)
            {
                string sistema = dgvApelidos.Rows[i].Cells["Sistema"].Value?.ToString();
                if (!string.IsNullOrEmpty(sistema))
                {
                    sistemasUsados.Add(sistema);
                }
            }

            if (sistemasUsados.Count == 0)
            {
                lblSistemasAtivos.Text = "(Nenhum apelido configurado)";
                lblSistemasAtivos.ForeColor = Color.Gray;
            }
            else
            {
                // HashSet enumeration order is not specified, so the order of systems in the label
                // can differ from the order of the rows.
                IEnumerable<string> infos = sistemasUsados
                    .Select(s =>
                    {
                        SistemaConfig sistema = sistemaManager.GetSistema(s);
                        return sistema != null ? $"✓ {s} ({sistema.Prefixo})" : $"✓ {s}";
                    });
                lblSistemasAtivos.Text = string.Join("   ", infos) + "   (Detectado automaticamente pelos apelidos)";
                lblSistemasAtivos.ForeColor = Color.FromArgb(40, 167, 69);
            }
        }

        private void DgvApelidos_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // A RowIndex below zero is a click on the column header, which has no row to act on.
            if (e.RowIndex < 0) return;

            if (e.ColumnIndex == dgvApelidos.Columns["HUB"].Index)
            {
                ConfigurarHUB(e.RowIndex);
            }
            else if (e.ColumnIndex == dgvApelidos.Columns["Remover"].Index)
            {
                DialogResult result = MessageBox.Show(
                    "Deseja remover este apelido?",
                    "Confirmar",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    // The row and its Tag are simply dropped. The manager is not changed until
                    // Save rebuilds every system's alias list from the rows that remain.
                    dgvApelidos.Rows.RemoveAt(e.RowIndex);
                    // Removing the last row of a system must drop that system from the label, so
                    // the set is recomputed from the remaining rows.
                    AtualizarSistemasAtivos();
                }
            }
        }

        private void DgvApelidos_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // e.Value is null for rows whose HubStatus cell was never set, so the null check
            // guards the ToString call.
            if (e.ColumnIndex == dgvApelidos.Columns["HubStatus"].Index && e.Value != null)
            {
                string valor = e.Value.ToString();
                if (valor.Contains("HUB"))
                {
                    e.CellStyle.ForeColor = Color.FromArgb(40, 167, 69);
                    // One bold Font is made for the grid and reused on every formatting pass.
                    e.CellStyle.Font = fonteHub ?? (fonteHub = new Font(dgvApelidos.Font, FontStyle.Bold));
                }
            }
        }

        private void DgvApelidos_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // A system change refreshes the label at once. Together with the immediate commit
            // below, this keeps the label in step with the combo box.
            if (e.RowIndex < 0) return;

            if (e.ColumnIndex == dgvApelidos.Columns["Sistema"].Index)
            {
                AtualizarSistemasAtivos();
            }
        }

        private void DgvApelidos_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // The commit happens as soon as the cell first becomes dirty. For the Sistema combo,
            // this pushes the chosen item into the cell value without the user leaving the cell.
            if (dgvApelidos.IsCurrentCellDirty)
            {
                dgvApelidos.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Reads the row's current cells and requires a non-empty Apelido and Sistema. It then
        /// copies those values into the row's ApelidoConfig, or into a new one for a row added in
        /// this session, and opens ApelidoHubConfigForm on it. Only an OK result replaces the Tag
        /// and the HUB status text.
        /// </summary>
        private void ConfigurarHUB(int rowIndex)
        {
            ApelidoConfig apelido = dgvApelidos.Rows[rowIndex].Tag as ApelidoConfig;
            string apelidoNome = dgvApelidos.Rows[rowIndex].Cells["Apelido"].Value?.ToString()?.Trim() ?? "";
            string sistemaNome = dgvApelidos.Rows[rowIndex].Cells["Sistema"].Value?.ToString() ?? "";
            string codigoApelido = dgvApelidos.Rows[rowIndex].Cells["Codigo"].Value?.ToString()?.Trim() ?? "";
            string formatoRetorno = dgvApelidos.Rows[rowIndex].Cells["FormatoRetorno"].Value?.ToString() ?? "";

            if (string.IsNullOrEmpty(apelidoNome))
            {
                MessageBox.Show("Preencha o Apelido antes de configurar o HUB.", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrEmpty(sistemaNome))
            {
                MessageBox.Show("Selecione o Sistema antes de configurar o HUB.", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Rows added with the Adicionar button have no Tag, so a new config is built with Acao
            // set to Renomear. If the HUB dialog is cancelled, this object is discarded and the
            // row keeps a null Tag.
            if (apelido == null)
            {
                apelido = new ApelidoConfig
                {
                    Apelido = apelidoNome,
                    Sistema = sistemaNome,
                    Codigo = codigoApelido,
                    NomeAmigavel = formatoRetorno,
                    Acao = AcaoApelido.Renomear
                };
            }
            else
            {
                // Edits the Tag object in place even when the HUB dialog is later cancelled.
                // BtnSalvar_Click copies the cells into it again, so these values count for
                // nothing until Save.
                apelido.Apelido = apelidoNome;
                apelido.Sistema = sistemaNome;
                apelido.Codigo = codigoApelido;
                apelido.NomeAmigavel = formatoRetorno;
            }

            // Looked up by the name in the combo cell; the result is passed on to the HUB dialog
            // even when GetSistema returns null.
            SistemaConfig sistema = sistemaManager.GetSistema(sistemaNome);

            using (ApelidoHubConfigForm hubForm = new ApelidoHubConfigForm(apelido, sistema))
            {
                if (hubForm.ShowDialog() == DialogResult.OK)
                {
                    // The dialog's result object becomes the row's Tag, so BtnSalvar_Click picks
                    // up its UsarDiretoriosPersonalizados and directory settings.
                    apelido = hubForm.GetApelidoConfig();
                    dgvApelidos.Rows[rowIndex].Tag = apelido;
                    dgvApelidos.Rows[rowIndex].Cells["HubStatus"].Value = apelido.UsarDiretoriosPersonalizados ? "✓ HUB" : "";
                }
            }
        }

        /// <summary>
        /// Adds a row with empty cells and no Tag, then puts the cursor in its Apelido cell in edit
        /// mode. A row left with both Apelido and Sistema empty is skipped by save rather than
        /// rejected.
        /// </summary>
        private void BtnAdicionar_Click(object sender, EventArgs e)
        {
            int rowIndex = dgvApelidos.Rows.Add();
            dgvApelidos.Rows[rowIndex].Cells["HubStatus"].Value = "";
            dgvApelidos.CurrentCell = dgvApelidos.Rows[rowIndex].Cells["Apelido"];
            dgvApelidos.BeginEdit(true);
        }

        private void BtnBrowseEdi_Click(object sender, EventArgs e)
        {
            // Starts the folder browser at the path already typed, so the user can change it from
            // there.
            folderDialog.Description = "Selecione o diretório EDI";
            folderDialog.SelectedPath = txtEdiDir.Text;

            if (folderDialog.ShowDialog() == DialogResult.OK)
            {
                txtEdiDir.Text = folderDialog.SelectedPath;
            }
        }

        private void BtnBrowseJava_Click(object sender, EventArgs e)
        {
            // The dialog opens on the path already typed. Its filter, set in InitializeComponent,
            // lists java.exe first, with an all-files option as the second choice.
            fileDialog.FileName = txtJavaPath.Text;

            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                txtJavaPath.Text = fileDialog.FileName;
            }
        }

        /// <summary>
        /// The global fields are checked in a fixed order and stop at the first failure. Rows are
        /// then checked top to bottom, also stopping at the first failure. Any check that fails
        /// returns before the manager is touched, so a rejected save changes nothing in the
        /// manager.
        /// </summary>
        private void BtnSalvar_Click(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(txtEdiDir.Text))
                {
                    MessageBox.Show("Informe o diretório EDI!", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (string.IsNullOrEmpty(txtJavaPath.Text))
                {
                    MessageBox.Show("Informe o caminho do Java!", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Only an existing file at that path passes; a folder path or a bare command name
                // such as "java" is rejected.
                if (!File.Exists(txtJavaPath.Text))
                {
                    MessageBox.Show("Java não encontrado no caminho especificado!", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(txtExtensoes.Text))
                {
                    MessageBox.Show("Informe pelo menos uma extensão permitida!", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                List<ApelidoConfig> apelidos = new List<ApelidoConfig>();
                HashSet<string> apelidosUsados = new HashSet<string>();
                HashSet<string> sistemasUsados = new HashSet<string>();

                for (int i = 0; i < dgvApelidos.Rows.Count; i++)
                {
                    string apelidoNome = dgvApelidos.Rows[i].Cells["Apelido"].Value?.ToString()?.Trim() ?? "";
                    string sistemaNome = dgvApelidos.Rows[i].Cells["Sistema"].Value?.ToString() ?? "";
                    string codigoApelido = dgvApelidos.Rows[i].Cells["Codigo"].Value?.ToString()?.Trim() ?? "";
                    string formatoRetorno = dgvApelidos.Rows[i].Cells["FormatoRetorno"].Value?.ToString()?.Trim() ?? "";

                    // A row with both Apelido and Sistema empty is treated as an unused blank and
                    // skipped. A row with only one of them filled is an error.
                    if (string.IsNullOrEmpty(apelidoNome) && string.IsNullOrEmpty(sistemaNome))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(apelidoNome))
                    {
                        // i + 1 is the row's 1-based position in the grid, counting skipped blank
                        // rows, so it matches what the user sees.
                        MessageBox.Show($"Linha {i + 1}: Apelido não pode estar vazio.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    if (string.IsNullOrEmpty(sistemaNome))
                    {
                        MessageBox.Show($"Linha {i + 1}: Selecione um sistema.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // HashSet<string> compares with the default, case-sensitive string comparer,
                    // so "ABC" and "abc" both pass as different aliases.
                    if (apelidosUsados.Contains(apelidoNome))
                    {
                        MessageBox.Show($"Apelido '{apelidoNome}' está duplicado.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    apelidosUsados.Add(apelidoNome);
                    sistemasUsados.Add(sistemaNome);

                    // Reuses the row's existing config so HUB settings and Acao survive. Only the
                    // four grid-backed fields are overwritten from the trimmed cell values.
                    ApelidoConfig apelidoConfig = dgvApelidos.Rows[i].Tag as ApelidoConfig;
                    if (apelidoConfig == null)
                    {
                        apelidoConfig = new ApelidoConfig
                        {
                            Apelido = apelidoNome,
                            Sistema = sistemaNome,
                            Codigo = codigoApelido,
                            NomeAmigavel = formatoRetorno,
                            Acao = AcaoApelido.Renomear
                        };
                    }
                    else
                    {
                        apelidoConfig.Apelido = apelidoNome;
                        apelidoConfig.Sistema = sistemaNome;
                        apelidoConfig.Codigo = codigoApelido;
                        apelidoConfig.NomeAmigavel = formatoRetorno;
                    }

                    apelidos.Add(apelidoConfig);
                }

                // Every row was blank or removed; saving would leave no system active, so it is
                // refused.
                if (apelidos.Count == 0)
                {
                    MessageBox.Show("Configure pelo menos um apelido!", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Resets every system the manager knows, not only the ones in use. Ativo follows
                // whether any row names the system, and its alias list is cleared so removed rows
                // vanish and re-added ones are not duplicated. Active systems that fail
                // DiretoriosValidos are given default directories, and HubHabilitado is set when
                // any of its aliases uses custom directories.
                foreach (SistemaConfig sistema in sistemaManager.GetSistemas())
                {
                    sistema.Ativo = sistemasUsados.Contains(sistema.Nome);
                    sistema.Apelidos.Clear();

                    if (sistema.Ativo && !sistema.DiretoriosValidos())
                    {
                        sistema.PreencherDiretoriosPadrao();
                    }

                    sistema.HubHabilitado = apelidos.Any(a => a.Sistema == sistema.Nome && a.UsarDiretoriosPersonalizados);
                }

                // Must run after the clearing loop above. An alias whose system name GetSistema
                // does not find is attached to no system, but it is still counted in the success
                // message.
                foreach (ApelidoConfig apelido in apelidos)
                {
                    SistemaConfig sistema = sistemaManager.GetSistema(apelido.Sistema);
                    if (sistema != null)
                    {
                        sistema.AdicionarApelido(apelido);
                    }
                }

                // The EDI directory and Java path are stored as typed, while the extensions and
                // remessa format are trimmed first.
                sistemaManager.EdiDir = txtEdiDir.Text;
                sistemaManager.JavaPath = txtJavaPath.Text;
                sistemaManager.ExtensoesPermitidas = txtExtensoes.Text.Trim();
                sistemaManager.FormatoRenomeacaoRemessa = txtFormatoRemessa.Text.Trim();

                // Writes the inverse of LoadData's mapping, with "ambos" standing for the Enviar e
                // Receber button.
                if (rbSomenteEnviar.Checked)
                    sistemaManager.ModoOperacao = "enviar";
                else if (rbSomenteReceber.Checked)
                    sistemaManager.ModoOperacao = "receber";
                else
                    sistemaManager.ModoOperacao = "ambos";

                // These two calls run after the in-memory systems and globals were already
                // changed. If either throws, the catch below shows the error and the dialog stays
                // open, but those in-memory changes remain.
                sistemaManager.CriarDiretoriosSistemasAtivos();
                sistemaManager.SaveConfig();

                // Counts aliases whose final config uses custom directories. The HUB line is added
                // to the message only when this count is above zero.
                int qtdComHub = apelidos.Count(a => a.UsarDiretoriosPersonalizados);
                string infoHub = qtdComHub > 0 ? $"\nApelidos com HUB: {qtdComHub}" : "";
                string apelidosFile = sistemaManager.GetApelidosFilePath();

                MessageBox.Show(
                    "Configurações salvas com sucesso!\n\n" +
                    $"Apelidos: {apelidos.Count}\n" +
                    $"Sistemas ativos: {sistemasUsados.Count} ({string.Join(", ", sistemasUsados)})" +
                    infoHub +
                    "\n\nArquivo: " + apelidosFile,
                    "Sucesso",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );

                // DialogResult OK is set only here, after both manager calls have returned, so
                // callers can treat OK as meaning the settings were saved.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Catches failures from anywhere in the handler, including the manager calls, and
                // shows only the exception message.
                MessageBox.Show("Erro ao salvar: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
