/*
 * Shows one stock movement, looked up by id, and lets the user change only its motive and document
 * reference. The date, type, article, quantity and before/after stock are shown as read-only text.
 * The Load event runs Charger, which fills _mouvement and the two text boxes. Enregistrer writes
 * the trimmed texts back onto that same entity through the unit of work and closes with OK. Saving
 * does nothing until a load has succeeded.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;
using MobileStore.UI.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace MobileStore.UI.Forms.Stock
{
    /// <summary>
    /// Modifie le motif et la référence d'un mouvement de stock. Les quantités et les stocks
    /// avant/après sont affichés tels qu'enregistrés.
    /// </summary>
    public class FormModifierMouvement : Form
    {
        /// <summary>
        /// Taken from the static Program.ServiceProvider; the same instance both reads the movement
        /// in Charger and saves it in Enregistrer.
        /// </summary>
        private readonly IUnitOfWork _uow;
        private readonly int _mouvementId;
        /// <summary>
        /// Stays null if the id is not found or loading throws, which turns Enregistrer into a
        /// no-op.
        /// </summary>
        private MouvementStock? _mouvement;

        /// <summary>
        /// Multi-line read-only summary of the movement; 80 pixels high so its three lines fit.
        /// </summary>
        private Label lblDetail;
        private TextBox txtMotif;
        private TextBox txtRefDocument;

        public FormModifierMouvement(int mouvementId)
        {
            _uow = Program.ServiceProvider.GetRequiredService<IUnitOfWork>();
            _mouvementId = mouvementId;
            // The controls are built before Load is subscribed, so they exist when Charger writes
            // into them.
            BuildUI();
            // Load fires when the dialog is first shown; exceptions from the load are caught and
            // shown inside Charger.
            Load += async (s, e) => await Charger();
        }

        private void BuildUI()
        {
            Text = "Modifier le mouvement";
            ClientSize = new Size(560, 340);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = UIHelper.ContentBg;

            Controls.Add(new Panel { Size = new Size(560, 4), Location = new Point(0, 0), BackColor = UIHelper.Blue });
            Controls.Add(UIHelper.MakeLabel("Modifier le mouvement", 20, 15, bold: true, fontSize: 14, color: UIHelper.Blue));

            var section = UIHelper.MakeFormSection("Mouvement", 15, 50, 530, 220);
            lblDetail = new Label { Font = new Font("Segoe UI", 10f), ForeColor = UIHelper.TextDark, Location = new Point(15, 35), Size = new Size(500, 80) };
            section.Controls.Add(lblDetail);

            section.Controls.Add(UIHelper.MakeFieldLabel("MOTIF", 15, 129));
            txtMotif = UIHelper.MakeTextBox(150, 125, 360, "Motif du mouvement...");
            section.Controls.Add(txtMotif);

            section.Controls.Add(UIHelper.MakeFieldLabel("REF. DOCUMENT", 15, 169));
            txtRefDocument = UIHelper.MakeTextBox(150, 165, 240, "N. bon, facture...");
            section.Controls.Add(txtRefDocument);
            Controls.Add(section);

            var btnSave = UIHelper.MakeButton("ENREGISTRER", 235, 285, 170, UIHelper.Blue);
            btnSave.Click += async (s, e) => await Enregistrer();
            Controls.Add(btnSave);

            var btnCancel = UIHelper.MakeOutlineButton("ANNULER", 415, 285, 130, UIHelper.Red);
            btnCancel.Click += (s, e) => Close();
            Controls.Add(btnCancel);
        }

        private async Task Charger()
        {
            try
            {
                _mouvement = await _uow.MouvementsStock.GetByIdAsync(_mouvementId);
                // An unknown id shows an error and closes the dialog, so the caller does not get
                // DialogResult.OK.
                if (_mouvement == null) { UIHelper.ShowError(this, "Mouvement introuvable."); Close(); return; }
                // Builds three lines. An article that was not loaded leaves "Article :" empty. A
                // quantity of 5 taking stock from 10 to 15 reads "Quantité : 5   (stock 10 → 15)".
                lblDetail.Text = $"{_mouvement.DateMouvement:dd/MM/yyyy HH:mm}  —  {FormMain.GetTypeMouvementLabel(_mouvement.TypeMouvement)}\n"
                    + $"Article : {_mouvement.Article?.Designation}\n"
                    + $"Quantité : {_mouvement.Quantite}   (stock {_mouvement.StockAvant} → {_mouvement.StockApres})";
                // A null motive or reference is shown as an empty box.
                txtMotif.Text = _mouvement.Motif ?? "";
                txtRefDocument.Text = _mouvement.ReferenceDocument ?? "";
            }
            catch (Exception ex) { UIHelper.ShowError(this, ex.Message); }
        }

        private async Task Enregistrer()
        {
            // Reached only when Charger failed or found nothing, since the button is otherwise
            // active.
            if (_mouvement == null) return;
            try
            {
                // Texts are trimmed, so an empty or blank box is stored as an empty string, not
                // null.
                _mouvement.Motif = txtMotif.Text.Trim();
                _mouvement.ReferenceDocument = txtRefDocument.Text.Trim();
                await _uow.MouvementsStock.UpdateAsync(_mouvement);
                // Nothing is persisted until SaveChangesAsync; if it throws, the message is shown
                // and the dialog stays open without OK.
                await _uow.SaveChangesAsync();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { UIHelper.ShowError(this, ex.Message); }
        }
    }
}
