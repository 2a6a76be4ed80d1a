/*
 * Sets an article's stock to an absolute value. On load it fills the combo with every article
 * sorted by designation. Picking one shows its current stock and presets the numeric box to it. On
 * save it reloads the article and computes the gap to the entered value. It then passes the size
 * of that gap, a movement type and the connected user's id to ArticleService.UpdateStockAsync, and
 * closes with OK.
 */
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.UI.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace MobileStore.UI.Forms.Stock
{
    /// <summary>
    /// Fixe le stock d'un article à une valeur. L'écart est enregistré comme un ajustement rapide
    /// de l'écran des mouvements : EntreeInventaire s'il est positif, CorrectionInventaire sinon.
    /// </summary>
    public class FormModifierStock : Form
    {
        /// <summary>
        /// Both services come from the static Program.ServiceProvider rather than from the
        /// constructor.
        /// </summary>
        private readonly ArticleService _articleService;
        private readonly AuthService _authService;

        private ComboBox cmbArticle;
        private Label lblStockActuel;
        private NumericUpDown numNouveauStock;
        private TextBox txtMotif;

        public FormModifierStock()
        {
            _articleService = Program.ServiceProvider.GetRequiredService<ArticleService>();
            _authService = Program.ServiceProvider.GetRequiredService<AuthService>();
            BuildUI();
            Load += async (s, e) => await ChargerArticles();
        }

        private void BuildUI()
        {
            Text = "Modifier le stock";
            ClientSize = new Size(560, 330);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = UIHelper.ContentBg;

            Controls.Add(new Panel { Size = new Size(560, 4), Location = new Point(0, 0), BackColor = UIHelper.Blue });
            Controls.Add(UIHelper.MakeLabel("Modifier le stock", 20, 15, bold: true, fontSize: 14, color: UIHelper.Blue));

            var section = UIHelper.MakeFormSection("Nouveau stock", 15, 50, 530, 210);
            // Vertical cursor for the rows: 40 pixels per input row and 30 for the stock label.
            // Field labels sit 4 pixels lower so they line up with the inputs.
            int y = 35;
            section.Controls.Add(UIHelper.MakeFieldLabel("ARTICLE *", 15, y + 4));
            cmbArticle = UIHelper.MakeCombo(150, y, 360);
            cmbArticle.DisplayMember = nameof(Article.Designation);
            // This handler uses lblStockActuel and numNouveauStock, which are created further
            // down. It can only fire once items exist, and those are added after BuildUI has
            // finished.
            cmbArticle.SelectedIndexChanged += (s, e) =>
            {
                if (cmbArticle.SelectedItem is not Article article) return;
                lblStockActuel.Text = $"Stock actuel : {article.StockActuel}";
                // Clamped to 0 because the box cannot go below it: a stored stock of -3 presets 0
                // instead of making the Value assignment throw.
                numNouveauStock.Value = Math.Max(0, article.StockActuel);
            };
            section.Controls.Add(cmbArticle);
            y += 40;

            lblStockActuel = new Label { Text = "Stock actuel : -", Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = UIHelper.TextGray, Location = new Point(15, y), AutoSize = true };
            section.Controls.Add(lblStockActuel);
            y += 30;

            section.Controls.Add(UIHelper.MakeFieldLabel("NOUVEAU STOCK *", 15, y + 4));
            numNouveauStock = UIHelper.MakeNumeric(150, y, 120, 0, 99999, 0);
            section.Controls.Add(numNouveauStock);
            y += 40;

            section.Controls.Add(UIHelper.MakeFieldLabel("MOTIF", 15, y + 4));
            txtMotif = UIHelper.MakeTextBox(150, y, 360, "Motif de la modification...");
            section.Controls.Add(txtMotif);
            Controls.Add(section);

            var btnSave = UIHelper.MakeButton("ENREGISTRER", 235, 275, 170, UIHelper.Blue);
            btnSave.Click += async (s, e) => await Enregistrer();
            Controls.Add(btnSave);

            var btnCancel = UIHelper.MakeOutlineButton("ANNULER", 415, 275, 130, UIHelper.Red);
            btnCancel.Click += (s, e) => Close();
            Controls.Add(btnCancel);
        }

        private async Task ChargerArticles()
        {
            try
            {
                // Articles are added as objects so DisplayMember shows their Designation and
                // SelectedItem hands back the Article. If loading fails, the error is shown and
                // the combo stays empty.
                cmbArticle.Items.AddRange((await _articleService.GetAllAsync()).OrderBy(a => a.Designation).ToArray<object>());
            }
            catch (Exception ex) { UIHelper.ShowError(this, ex.Message); }
        }

        private async Task Enregistrer()
        {
            // Nothing selected stops here, before any database call.
            if (cmbArticle.SelectedItem is not Article choisi)
            { UIHelper.ShowError(this, "Selectionnez un article."); return; }
            try
            {
                // The gap is taken against the stored stock, not the figure shown when chosen.
                var article = await _articleService.GetByIdAsync(choisi.Id)
                    ?? throw new InvalidOperationException("Article introuvable.");
                // For a stored stock of 12, entering 8 gives -4 and entering 15 gives +3.
                int ecart = (int)numNouveauStock.Value - article.StockActuel;
                // A zero gap writes no movement and keeps the dialog open.
                if (ecart == 0)
                { UIHelper.ShowError(this, "Le stock est déjà à cette valeur."); return; }

                // A blank motive is replaced by a generated one that contains the target value.
                var motif = string.IsNullOrWhiteSpace(txtMotif.Text) ? $"Fixation du stock à {numNouveauStock.Value}" : txtMotif.Text.Trim();
                // The quantity is always positive (4 for a gap of -4); the direction travels only
                // in the movement type. With no connected user, the id falls back to 1.
                await _articleService.UpdateStockAsync(article.Id, Math.Abs(ecart),
                    ecart > 0 ? TypeMouvement.EntreeInventaire : TypeMouvement.CorrectionInventaire,
                    _authService.UtilisateurConnecte?.Id ?? 1, motif);

                // OK is set only after UpdateStockAsync has returned; any exception shows its
                // message and leaves the dialog open.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { UIHelper.ShowError(this, ex.Message); }
        }
    }
}
