/*
 * Dialog recording one stock movement of the type given at construction; that type fixes the
 * title, the accent color and what is sent to the service. The user searches articles, picks one
 * with the Choisir button in the grid, which stores its id, then enters a quantity, a motive and
 * an optional document reference. ValiderMouvement checks these inputs, asks for confirmation and
 * passes them to ArticleService.UpdateStockAsync with the user id. Saved and DialogResult.OK
 * report success to the opener.
 */
using MobileStore.Business.Services;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
using MobileStore.UI.Forms.Articles;
using MobileStore.UI.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace MobileStore.UI.Forms.Stock
{
    public class FormMouvement : Form
    {
        private readonly ArticleService _articleService;
        private readonly IUnitOfWork _uow;
        /// <summary>
        /// Sent with each movement to identify who recorded it.
        /// </summary>
        private readonly int _utilisateurId;
        /// <summary>
        /// Fixed for the dialog's lifetime; read by TitreType, CouleurType and ValiderMouvement.
        /// </summary>
        private readonly TypeMouvement _typeMouvement;

        private TextBox txtSearchArticle;
        private DataGridView dgvArticles;
        private DataGridView dgvLignes;
        private NumericUpDown numQuantite;
        private TextBox txtMotif;
        private TextBox txtRefDocument;
        private Label lblArticleSelectionne;
        /// <summary>
        /// Null until a Choisir click; a new search clears the grid but not this id, so an earlier
        /// choice and its label survive.
        /// </summary>
        private int? _articleSelectionneId;

        public bool Saved { get; private set; } = false;

        public FormMouvement(ArticleService articleService, IUnitOfWork uow,int utilisateurId, TypeMouvement type)
        {
            _articleService = articleService;
            _uow = uow;
            _utilisateurId = utilisateurId;
            _typeMouvement = type;
            BuildUI();
        }

        /// <summary>
        /// Used by the stock dialogs of the movements screen: the services come from the
        /// program's container and the user from the session.
        /// </summary>
        public FormMouvement(AuthService authService, TypeMouvement type)
            : this(Program.ServiceProvider.GetRequiredService<ArticleService>(), Program.ServiceProvider.GetRequiredService<IUnitOfWork>(),
                   authService.UtilisateurConnecte?.Id ?? 1, type)
        {
        }

        /// <summary>
        /// Some types share a label: EntreeInventaire shows as "Ajustement positif" and
        /// AjustementPerte as "Perte / Vol"; unlisted values get the generic title. Used for the
        /// window title, the header and the confirmation and success messages.
        /// </summary>
        private string TitreType => _typeMouvement switch
        {
            TypeMouvement.Entree           => "Entree de stock",
            TypeMouvement.Sortie           => "Sortie de stock",
            TypeMouvement.AjustementPositif or TypeMouvement.EntreeInventaire => "Ajustement positif",
            TypeMouvement.AjustementNegatif => "Ajustement negatif",
            TypeMouvement.RetourClient     => "Retour client",
            TypeMouvement.RetourFournisseur => "Retour fournisseur",
            TypeMouvement.Perte or TypeMouvement.AjustementPerte => "Perte / Vol",
            TypeMouvement.Transfert        => "Transfert",
            _                              => "Mouvement de stock"
        };

        /// <summary>
        /// Green for Entree, AjustementPositif, RetourClient and EntreeInventaire; red for Sortie,
        /// AjustementNegatif, Perte and AjustementPerte; blue for Transfert and every other value,
        /// including RetourFournisseur.
        /// </summary>
        private Color CouleurType => _typeMouvement switch
        {
            TypeMouvement.Entree or TypeMouvement.AjustementPositif or TypeMouvement.RetourClient or TypeMouvement.EntreeInventaire
                                     => UIHelper.Green,
            TypeMouvement.Sortie or TypeMouvement.AjustementNegatif or TypeMouvement.Perte or TypeMouvement.AjustementPerte
                                     => UIHelper.Red,
            TypeMouvement.Transfert  => UIHelper.Blue,
            _                        => UIHelper.Blue
        };

        private void BuildUI()
        {
            Text = TitreType;
            ClientSize = new Size(800, 600);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = UIHelper.ContentBg;

            // Bandeau couleur selon type
            var bandeau = new Panel { Size = new Size(800, 4), Location = new Point(0, 0), BackColor = CouleurType };
            Controls.Add(bandeau);

            Controls.Add(UIHelper.MakeLabel(TitreType, 20, 15, bold: true, fontSize: 14, color: CouleurType));

            // Section recherche article
            var section1 = UIHelper.MakeFormSection("1. Selectionner un article", 15, 48, 770, 200);
            // Row top inside the current section; reset for each section.
            int y = 35;
            section1.Controls.Add(UIHelper.MakeFieldLabel("RECHERCHE", 15, y + 4));
            txtSearchArticle = UIHelper.MakeTextBox(110, y, 300, "Nom, reference ou code-barres...");
            section1.Controls.Add(txtSearchArticle);

            var btnSearch = UIHelper.MakeButton("Chercher", 420, y, 100, UIHelper.Blue);
            btnSearch.Click += async (s, e) => await SearchArticles();
            section1.Controls.Add(btnSearch);
            // Pressing Enter in the search box runs the same search as the button.
            txtSearchArticle.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) await SearchArticles();
            };

            dgvArticles = UIHelper.MakeDataGrid();
            dgvArticles.Location = new Point(15, y + 38);
            dgvArticles.Size     = new Size(740, 115);
            // Order matters: CellClick detects the button by index 5, so inserting or moving a
            // column before it breaks the selection; the hidden Id column is read by name.
            dgvArticles.Columns.AddRange(
                new DataGridViewColumn[]
                {
                new DataGridViewTextBoxColumn { Name = "Id", Visible = false },
                new DataGridViewTextBoxColumn { Name = "Ref",  HeaderText = "Reference",    Width = 100 },
                new DataGridViewTextBoxColumn { Name = "Des",  HeaderText = "Designation",  Width = 250 },
                new DataGridViewTextBoxColumn { Name = "Stk",  HeaderText = "Stock actuel", Width = 100 },
                new DataGridViewTextBoxColumn { Name = "PA",   HeaderText = "Prix Achat",   Width = 100 },
                new DataGridViewButtonColumn  { Name = "Sel",  HeaderText = "", Text = "Choisir", Width = 80, UseColumnTextForButtonValue = true }
                });
            dgvArticles.CellClick += (s, e) =>
            {
                // RowIndex is -1 for the header row, so header clicks are ignored.
                if (e.ColumnIndex == 5 && e.RowIndex >= 0)
                {
                    var row = dgvArticles.Rows[e.RowIndex];
                    _articleSelectionneId = Convert.ToInt32(row.Cells["Id"].Value);
                    // The label shows the designation and the stock from the last search, e.g.
                    // "Article: Ecran | Stock: 12".
                    lblArticleSelectionne.Text = $"Article: {row.Cells["Des"].Value}  |  Stock: {row.Cells["Stk"].Value}";
                    lblArticleSelectionne.ForeColor = UIHelper.Blue;
                }
            };
            section1.Controls.Add(dgvArticles);
            Controls.Add(section1);

            // Section mouvement
            var section2 = UIHelper.MakeFormSection("2. Details du mouvement", 15, 258, 770, 200);
            y = 35;

            // Created after the CellClick handler is attached; that is fine because the handler
            // reads the field only on a click, after BuildUI has finished.
            lblArticleSelectionne = new Label
            {
                Text      = "Aucun article selectionne",
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = UIHelper.TextGray,
                Location  = new Point(15, y),
                AutoSize  = true
            };
            section2.Controls.Add(lblArticleSelectionne);
            y += 35;

            section2.Controls.Add(UIHelper.MakeFieldLabel("QUANTITE *", 15, y + 4));
            numQuantite = UIHelper.MakeNumeric(120, y, 120, 1, 99999, 0);
            // Starts at 1, the smallest quantity ValiderMouvement accepts.
            numQuantite.Value = 1;
            section2.Controls.Add(numQuantite);

            section2.Controls.Add(UIHelper.MakeFieldLabel("REF. DOCUMENT", 260, y + 4));
            txtRefDocument = UIHelper.MakeTextBox(380, y, 200, "N. bon, facture...");
            section2.Controls.Add(txtRefDocument);
            y += 40;

            section2.Controls.Add(UIHelper.MakeFieldLabel("MOTIF *", 15, y + 4));
            // Built directly rather than through MakeTextBox so it can be multiline, 70 pixels
            // tall, with a vertical scroll bar.
            txtMotif = new TextBox
            {
                Font       = new Font("Segoe UI", 10f),
                Size       = new Size(580, 70),
                Location   = new Point(120, y),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor  = UIHelper.InputBg,
                Multiline  = true,
                ScrollBars = ScrollBars.Vertical,
                PlaceholderText = "Motif du mouvement (obligatoire)..."
            };
            section2.Controls.Add(txtMotif);
            Controls.Add(section2);

            // Boutons
            var btnSave = UIHelper.MakeButton("VALIDER LE MOUVEMENT", 400, 480, 220, CouleurType);
            // Both buttons are enlarged to 42 pixels high after creation.
            btnSave.Size = new Size(220, 42);
            btnSave.Click += async (s, e) => await ValiderMouvement();
            Controls.Add(btnSave);

            var btnCancel = UIHelper.MakeOutlineButton("ANNULER", 630, 480, 150, UIHelper.Red);
            btnCancel.Size = new Size(150, 42);
            btnCancel.Click += (s, e) => Close();
            Controls.Add(btnCancel);
        }

        private async Task SearchArticles()
        {
            // Clearing comes first, so a blank search leaves an empty grid instead of the previous
            // results.
            dgvArticles.Rows.Clear();
            if (string.IsNullOrWhiteSpace(txtSearchArticle.Text)) return;
            try
            {
                var articles = await _articleService.SearchAsync(txtSearchArticle.Text);
                foreach (var article in articles)
                    dgvArticles.Rows.Add(article.Id, article.Reference, article.Designation,
                        article.StockActuel, $"{article.PrixAchatHT:N0}");
            }
            catch (Exception ex) { UIHelper.ShowError(this, "Erreur recherche articles : " + ex.Message); }
        }

        /// <summary>
        /// The checks run in order and the first failure shows its message and returns; the
        /// confirmation then reads, e.g., "Confirmer Sortie de stock de 3 unite(s) ?".
        /// </summary>
        private async Task ValiderMouvement()
        {
            if (_articleSelectionneId == null)
            { UIHelper.ShowError(this, "Selectionnez un article."); return; }
            if (numQuantite.Value <= 0)
            { UIHelper.ShowError(this, "La quantite doit etre > 0."); return; }
            if (string.IsNullOrWhiteSpace(txtMotif.Text))
            { UIHelper.ShowError(this, "Le motif est obligatoire."); return; }

            // Declining leaves the dialog open with the inputs kept.
            if (!UIHelper.Confirm($"Confirmer {TitreType} de {numQuantite.Value} unite(s) ?", "Confirmation"))
                return;

            try
            {
                // The quantity is converted from decimal to int and passed as a positive count
                // together with the movement type; the document reference may be empty.
                await _articleService.UpdateStockAsync(
                    _articleSelectionneId.Value,
                    (int)numQuantite.Value,
                    _typeMouvement,
                    _utilisateurId,
                    txtMotif.Text,
                    txtRefDocument.Text);

                // Set before the message and Close, so the caller sees true (and OK) once
                // ShowDialog returns.
                Saved = true;
                UIHelper.ShowSuccess(this, TitreType + " enregistre avec succes !");
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            { UIHelper.ShowError(this, ex.Message); }
        }
    }
}
