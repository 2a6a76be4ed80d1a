/*
 * A payment dialog for one sale from the history. On Load it reads the shop currency, the sale and
 * its collected payments, then fills the grid and computes the remainder (_reste). It enables
 * Confirmer only while something is still owed, and Annuler la vente only until the sale is
 * cancelled. Recording a payment or cancelling goes through VenteService and then sets
 * DialogResult to OK. The static OuvrirRecuAsync and PaiementsAsync resolve their own services, so
 * they can be used without an open dialog.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms;

public partial class FormMain
{
    /// <summary>
    /// Paiements d'une vente de l'historique : la liste de ses paiements, son reçu, et un paiement
    /// de plus tant qu'il reste à payer (comme ShowFormPaiementComplementaire), et son annulation.
    /// Le dialogue rend OK quand un paiement a été enregistré ou la vente annulée.
    /// </summary>
    private sealed class FormPaiementAchat : Form
    {
        private readonly int _venteId;
        /// <summary>
        /// The services are resolved from the root provider when the dialog is constructed, not
        /// from a scope.
        /// </summary>
        private readonly IUnitOfWork _uow = Program.ServiceProvider.GetRequiredService<IUnitOfWork>();
        private readonly VenteService _venteService = Program.ServiceProvider.GetRequiredService<VenteService>();
        private readonly AuthService _authService = Program.ServiceProvider.GetRequiredService<AuthService>();
        /// <summary>
        /// Amount still owed, never negative. Both ChargerAsync and the Max button use it.
        /// </summary>
        private decimal _reste;
        private string _devise = "FCFA";

        private readonly Label lblTitre, lblResume, lblErr;
        private readonly DataGridView dgvPaiements;
        private readonly TextBox txtMontant, txtRef, txtObs;
        private readonly ComboBox cmbMode;
        private readonly Button btnOk, btnAnnulerVente;

        public FormPaiementAchat(int venteId)
        {
            _venteId = venteId;
            Text = "Paiements de la vente";
            ClientSize = new Size(690, 560);
            // L'historique l'ouvre sans propriétaire.
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;

            lblTitre = UIHelper.MakeLabel("", 20, 14, bold: true, fontSize: 14);
            lblResume = UIHelper.MakeLabel("", 20, 50, bold: true);
            Controls.Add(lblTitre);
            Controls.Add(lblResume);
            Controls.Add(UIHelper.MakeFieldLabel("HISTORIQUE DES PAIEMENTS", 20, 84));
            dgvPaiements = UIHelper.MakeDataGrid();
            dgvPaiements.Location = new Point(20, 104);
            dgvPaiements.Size = new Size(650, 170);
            dgvPaiements.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            foreach (var (nom, titre) in new[] { ("Numero", "N. Paiement"), ("Date", "Date"), ("Montant", "Montant"), ("Mode", "Mode"), ("Ref", "Reference"), ("Obs", "Observations") })
                dgvPaiements.Columns.Add(nom, titre);
            Controls.Add(dgvPaiements);

            Controls.Add(UIHelper.MakeFieldLabel("NOUVEAU PAIEMENT", 20, 290));
            Controls.Add(UIHelper.MakeFieldLabel("MONTANT", 20, 318));
            txtMontant = UIHelper.MakeTextBox(170, 314, 160);
            txtMontant.TextAlign = HorizontalAlignment.Right;
            Controls.Add(txtMontant);
            var btnMax = UIHelper.MakeOutlineButton("Max", 340, 311, 70);
            // Max remet le reste entier, comme à l'ouverture.
            btnMax.Click += (s, e) => txtMontant.Text = $"{_reste:0}";
            Controls.Add(btnMax);
            Controls.Add(UIHelper.MakeFieldLabel("MODE", 20, 358));
            cmbMode = UIHelper.MakeCombo(170, 354, 300);
            foreach (var mode in new[] { ModePaiement.Especes, ModePaiement.OrangeMoney, ModePaiement.Wave, ModePaiement.MtnMoney, ModePaiement.CarteBancaire, ModePaiement.Virement, ModePaiement.Cheque })
                cmbMode.Items.Add(new ModePaiementComboItem(mode, FormatModePaiementLabel(mode)));
            // Index 0 makes Especes, the first mode added, the default.
            cmbMode.SelectedIndex = 0;
            Controls.Add(cmbMode);
            Controls.Add(UIHelper.MakeFieldLabel("REFERENCE", 20, 398));
            txtRef = UIHelper.MakeTextBox(170, 394, 500, "Reference de transaction (mobile money, virement...)");
            Controls.Add(txtRef);
            Controls.Add(UIHelper.MakeFieldLabel("OBSERVATIONS", 20, 438));
            txtObs = UIHelper.MakeTextBox(170, 434, 500);
            Controls.Add(txtObs);
            lblErr = UIHelper.MakeLabel("", 20, 472, color: UIHelper.Red);
            Controls.Add(lblErr);

            btnOk = UIHelper.MakeButton("Confirmer le paiement", 20, 505, 220, UIHelper.Green);
            btnOk.Click += async (s, e) => await EnregistrerAsync();
            Controls.Add(btnOk);
            var btnRecu = UIHelper.MakeOutlineButton("Recu PDF", 250, 505, 140);
            btnRecu.Click += async (s, e) =>
            {
                try { await OuvrirRecuAsync(_venteId); }
                catch (Exception ex) { UIHelper.ShowError(this, "Erreur recu : " + ex.Message); }
            };
            Controls.Add(btnRecu);
            btnAnnulerVente = UIHelper.MakeOutlineButton("Annuler la vente", 400, 505, 140, UIHelper.Red);
            btnAnnulerVente.Click += async (s, e) => await AnnulerVenteAsync();
            Controls.Add(btnAnnulerVente);
            var btnFermer = UIHelper.MakeOutlineButton("Fermer", 550, 505, 120, UIHelper.TextGray);
            btnFermer.Click += (s, e) => Close();
            Controls.Add(btnFermer);

            // Loading waits for Load, so the controls exist before the labels and grid are filled.
            Load += async (s, e) => await ChargerAsync();
        }

        private async Task ChargerAsync()
        {
            _devise = (await Program.ServiceProvider.GetRequiredService<ParametreService>().ChargerParametresBoutiqueAsync()).Devise;
            // A sale that cannot be found throws, so the dialog does not show a partial invoice.
            var vente = await _uow.Ventes.GetByIdAsync(_venteId) ?? throw new InvalidOperationException("Vente introuvable.");
            var paiements = await PaiementsAsync(_uow, _venteId);
            decimal paye = paiements.Sum(p => p.Montant);
            // Example: a TTC of 100000 with 60000 collected gives a remainder of 40000. Collecting
            // 110000 gives 0, not -10000.
            _reste = Math.Max(0, vente.MontantTTC - paye);

            lblTitre.Text = $"FACTURE {vente.NumeroFacture}";
            lblResume.Text = $"Total TTC : {vente.MontantTTC:N0}   Encaisse : {paye:N0}   Reste : {_reste:N0} {_devise}";
            lblResume.ForeColor = _reste > 0 ? UIHelper.Red : UIHelper.Green;
            // The grid is cleared before it is filled, so the rows do not duplicate when it is
            // reloaded.
            dgvPaiements.Rows.Clear();
            foreach (var p in paiements)
                dgvPaiements.Rows.Add(p.NumeroPaiement, p.DatePaiement.ToString("dd/MM/yyyy HH:mm"), $"{p.Montant:N0}",
                    FormatModePaiementLabel(p.ModePaiement), p.ReferenceExterne ?? "", p.Observations ?? "");
            txtMontant.Text = $"{_reste:0}";
            // Une vente soldée ne prend plus de paiement.
            btnOk.Enabled = _reste > 0;
            // A cancelled sale cannot be cancelled again.
            btnAnnulerVente.Enabled = vente.Statut != StatutVente.Annulee;
        }

        /// <summary>VenteService.AnnulerVenteAsync après confirmation : statut Annulée, stock remis.</summary>
        private async Task AnnulerVenteAsync()
        {
            if (!UIHelper.Confirm("Annuler cette vente ? Le stock de ses articles sera remis.", "Confirmation")) return;
            try
            {
                // When no user is logged in, id 1 is passed as the author.
                await _venteService.AnnulerVenteAsync(_venteId, _authService.UtilisateurConnecte?.Id ?? 1);
                UIHelper.ShowSuccess(this, "Vente annulee.");
                // When the form is shown modally, setting DialogResult closes it and returns OK to
                // the caller.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { lblErr.Text = $"Erreur : {ex.Message}"; }
        }

        /// <summary>Mêmes contrôles que le paiement complémentaire, puis VenteService.EnregistrerPaiementAsync.</summary>
        private async Task EnregistrerAsync()
        {
            lblErr.Text = "";
            // The order of the checks matters: a positive amount first, then no more than the
            // remainder, then a mode. Example: with 40000 owed, 50000 is refused with both amounts
            // shown.
            decimal montant = ParseDecimalInput(txtMontant.Text);
            if (montant <= 0)
            { lblErr.Text = "Montant invalide."; return; }
            if (montant > _reste)
            { lblErr.Text = $"Le montant ({montant:N0}) depasse le reste ({_reste:N0})."; return; }
            if ((cmbMode.SelectedItem as ModePaiementComboItem)?.Value is not ModePaiement mode)
            { lblErr.Text = "Selectionnez un mode de paiement."; return; }
            // The confirmation names the mode through the ToString of the selected combo item.
            if (!UIHelper.Confirm($"Enregistrer un paiement de {montant:N0} {_devise} par {cmbMode.SelectedItem} ?", "Confirmation")) return;

            try
            {
                int userId = _authService.UtilisateurConnecte?.Id ?? 1;
                var paiement = await _venteService.EnregistrerPaiementAsync(_venteId, montant, mode, userId,
                    string.IsNullOrWhiteSpace(txtRef.Text) ? null : txtRef.Text.Trim());
                if (!string.IsNullOrWhiteSpace(txtObs.Text))
                {
                    // The service does not receive observations, so they are written to the
                    // returned payment afterwards and saved in a second update.
                    paiement.Observations = txtObs.Text.Trim();
                    await _uow.Paiements.UpdateAsync(paiement);
                    await _uow.SaveChangesAsync();
                }
                UIHelper.ShowSuccess(this, $"Paiement de {montant:N0} {_devise} enregistre.");
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { lblErr.Text = $"Erreur : {ex.Message}"; }
        }

        /// <summary>Paiements encaissés de la vente, du plus ancien au plus récent.</summary>
        private static async Task<List<Paiement>> PaiementsAsync(IUnitOfWork uow, int venteId)
            => (await uow.Paiements.FindAsync(p => !p.EstSupprime && p.VenteId == venteId && p.TypePaiement == TypePaiement.Encaissement))
                .OrderBy(p => p.DatePaiement).ToList();

        /// <summary>
        /// Reçu de la vente (RecuPdfService) avec le total encaissé et le reste, au mode du dernier
        /// paiement, puis ouvert.
        /// </summary>
        public static async Task<string> OuvrirRecuAsync(int venteId)
        {
            // The method is static, so it resolves its own services and can open a receipt without
            // a dialog instance.
            var sp = Program.ServiceProvider;
            var uow = sp.GetRequiredService<IUnitOfWork>();
            var vente = await uow.Ventes.GetByIdAsync(venteId) ?? throw new InvalidOperationException("Vente introuvable.");
            var lignes = (await uow.LignesVente.FindAsync(l => l.VenteId == venteId && !l.EstSupprime)).ToList();
            var paiements = await PaiementsAsync(uow, venteId);
            var client = vente.ClientId.HasValue ? await uow.Clients.GetByIdAsync(vente.ClientId.Value) : null;
            decimal paye = paiements.Sum(p => p.Montant);
            var chemin = await sp.GetRequiredService<RecuPdfService>().GenererRecuAsync(
                vente, lignes, client?.NomComplet ?? "Client anonyme",
                paiements.LastOrDefault()?.ModePaiement ?? ModePaiement.Especes,
                sp.GetRequiredService<AuthService>().UtilisateurConnecte?.NomComplet ?? "Caissier",
                0, paye, Math.Max(0, vente.MontantTTC - paye), 0);
            // UseShellExecute opens the generated file with the program the system associates with
            // its type, rather than starting it as an executable.
            Process.Start(new ProcessStartInfo { FileName = chemin, UseShellExecute = true });
            return chemin;
        }
    }
}
