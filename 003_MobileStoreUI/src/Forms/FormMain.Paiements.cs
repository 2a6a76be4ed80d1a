/*
 * Builds the list of sales shown with their payment state, and a modal detail dialog for one sale.
 * ChargerListeVentesAsync loads sales, clients, sale-linked incoming payments and sale lines once.
 * For each sale it works out the item count, amount paid, balance, mode label and status, then
 * filters and sorts in memory. AfficherDetailVente takes one of those items and builds its dialog
 * by stacking controls down a running y offset. Its payment grid is filled on Load and reloaded
 * after FormPaiementAchat records a payment; FormPaiementAchat also produces the receipt, and both
 * methods read through the shared _uow.
 */
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
using MobileStore.UI.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MobileStore.UI.Forms
{
    public partial class FormMain : Form
    {
        #region PAIEMENTS - Chargement
        // ── Charger liste ventes avec info paiement ───
        // Seuls les paiements LIÉS à la vente (VenteId != null) sont pris en compte.
        // Les créances sans vente (VenteId = null) ne sont pas mélangées.
        private async Task<List<VenteListeItem>> ChargerListeVentesAsync(
            DateTime? debut = null, DateTime? fin = null,
            ModePaiement? modePaiement = null, string? recherche = null)
        {
            // === Récupérer toutes les données d'un coup ===
            var toutesVentes = (await _uow.Ventes.FindAsync(v => !v.EstSupprime)).ToList();
            // A sale whose ClientId is not among these clients falls back to "Client anonyme"
            // below, and ToDictionary throws if two clients share an Id.
            var tousClients = await _uow.Clients.GetAllActiveAsync();
            // Only encaissements carrying a VenteId are loaded, so every payment kept here can be
            // matched to a sale by the grouping below.
            var toutesPaiements = (await _uow.Paiements.FindAsync(
                p => !p.EstSupprime && p.TypePaiement == TypePaiement.Encaissement && p.VenteId != null)).ToList();
            // Lines are filtered per sale in memory rather than queried per sale, trading one
            // large read for many small ones.
            var toutesLignes = (await _uow.LignesVente.FindAsync(l => !l.EstSupprime)).ToList();

            // === Construire les dictionnaires pour accès O(1) ===
            var clients = tousClients.ToDictionary(c => c.Id);

            // Each sale is projected once, and its lines and payments are picked from the full
            // preloaded lists by VenteId.
            var resultat = toutesVentes.Select(v =>
            {
                var clientNom = "Client anonyme";
                // A sale with no ClientId, or with one missing from the dictionary, keeps the
                // anonymous label; otherwise the name is built as "Nom Prenom" and trimmed for an
                // empty Prenom.
                if (v.ClientId.HasValue && clients.TryGetValue(v.ClientId.Value, out var c))
                    clientNom = (c.Nom + " " + c.Prenom).Trim();

                // === Nb articles calculé EN MÉMOIRE ===
                var nbArticles = toutesLignes
                    .Where(l => l.VenteId == v.Id)
                    .ToList()
                    .Sum(l => l.Quantite);

                // === UNIQUEMENT paiements LIÉS à cette vente ===
                // (VenteId == v.Id) : les anciennes créances (VenteId = null) sont ignorées
                var paiementsForVente = toutesPaiements
                    .Where(p => p.VenteId == v.Id)
                    .OrderBy(p => p.DatePaiement)
                    .ToList();

                // Example: a TTC of 100000 with payments of 30000 and 10000 gives totalPaye 40000,
                // reste 60000 and status "Partiel".
                var totalPaye = paiementsForVente.Sum(p => p.Montant);
                // Clamped at zero so an overpayment (say 120000 paid on 100000) shows no negative
                // balance; the status below still reads "Payé".
                var reste = Math.Max(0, v.MontantTTC - totalPaye);

                // Compter les modes DISTINCTS.
                // - 0 mode  → "Non payé"
                // - 1 mode  → mode unique
                // - 2+ modes → "Mixte"
                var modesPaiements = paiementsForVente
                    .Select(p => p.ModePaiement)
                    .Distinct()
                    .ToList();

                // Null both when nothing is paid and when modes are mixed, so the mode filter
                // further down keeps only sales paid entirely in one mode.
                ModePaiement? modeUnique = modesPaiements.Count == 1 ? modesPaiements[0] : null;

                // Mode display
                string modeStr = paiementsForVente.Count == 0 ? "Non payé"
                    : (modesPaiements.Count == 1 ? FormatModePaiementLabel(modesPaiements[0]) : "Mixte");

                // Statut selon le montant PAYÉ par rapport au TTC, sauf pour une vente annulée
                string statut = v.Statut == StatutVente.Annulee ? "Annulée" : totalPaye <= 0m ? "Non payé"
                    : (totalPaye >= v.MontantTTC ? "Payé" : "Partiel");

                // A missing invoice number becomes FAC-{Id} and null observations become "", so
                // the text search never meets a null string.
                return new VenteListeItem
                {
                    Id = v.Id,
                    NumeroFacture = v.NumeroFacture ?? $"FAC-{v.Id}",
                    DateVente = v.DateVente,
                    Client = clientNom,
                    NbArticles = nbArticles,
                    MontantHT = v.MontantHT,
                    MontantTVA = v.MontantTVA,
                    MontantTTC = v.MontantTTC,
                    MontantPaye = totalPaye,
                    ResteAPayer = reste,
                    ModePaiementLabel = modeStr,
                    ModePaiementUnique = modeUnique,
                    StatutPaiement = statut,
                    Observations = v.Observations ?? ""
                };
            }).ToList();

            // === Filtres en mémoire ===
            if (debut.HasValue)         resultat = resultat.Where(x => x.DateVente >= debut.Value).ToList();
            // The end bound is exclusive, so passing midnight of the following day covers the
            // whole last day.
            if (fin.HasValue)           resultat = resultat.Where(x => x.DateVente < fin.Value).ToList();
            // A mixed or unpaid sale has no single mode and is dropped whenever a mode filter is
            // given.
            if (modePaiement.HasValue)  resultat = resultat.Where(x => x.ModePaiementUnique == modePaiement.Value).ToList();
            if (!string.IsNullOrWhiteSpace(recherche))
            {
                // The search term is trimmed and lowercased once, and each field is lowercased
                // before the substring test, making the match case-insensitive.
                var q = recherche.Trim().ToLowerInvariant();
                resultat = resultat.Where(x =>
                    x.NumeroFacture.ToLowerInvariant().Contains(q) ||
                    x.Client.ToLowerInvariant().Contains(q) ||
                    x.Observations.ToLowerInvariant().Contains(q)).ToList();
            }

            // Newest sales come first, and sales with the same timestamp are ordered by descending
            // Id so the order is stable.
            return resultat.OrderByDescending(x => x.DateVente).ThenByDescending(x => x.Id).ToList();
        }

        #endregion

        #region PAIEMENTS - Dialogue détail

        // ── Dialogue détail vente + paiement ─────────
        private void AfficherDetailVente(VenteListeItem item, string devise)
        {
            // The dialog is disposed when the method returns, after the modal ShowDialog call at
            // the end has closed.
            using var dlg = new Form
            {
                Text = $"Detail vente {item.NumeroFacture}",
                Size = new Size(680, 720),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 10),
                AutoScroll = true
            };

            // y is the vertical cursor shared by every control below and advanced after each one;
            // leftW is the label column width, so values start at x = 220.
            int y = 16, leftW = 200;

            // Titre
            dlg.Controls.Add(new Label
            {
                Text = $"FACTURE {item.NumeroFacture}",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = SidebarActive,
                Location = new Point(20, y),
                AutoSize = true
            });
            y += 36;

            // Statut badge
            bool estPaye = item.ResteAPayer <= 0;
            // The badge follows the balance first: nothing left reads PAYE in green, "Partiel" is
            // shown in the accent colour, and any other status such as "Non payé" or "Annulée" in
            // red.
            var lblStatut = new Label
            {
                Text = estPaye ? " PAYE " : $" {item.StatutPaiement.ToUpperInvariant()} ",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = estPaye ? GreenColor : (item.StatutPaiement == "Partiel" ? AccentColor : RedColor),
                Location = new Point(20, y),
                AutoSize = true,
                Padding = new Padding(8, 3, 8, 3)
            };
            dlg.Controls.Add(lblStatut);
            y += 38;

            // Informations vente
            dlg.Controls.Add(new Panel { Location = new Point(20, y), Size = new Size(620, 1), BackColor = CardBorder });
            y += 12;

            // The local function captures y, so each call draws a label/value pair on the current
            // row and moves y down 30 pixels for the next call.
            void AjouterLigne(string lbl, string val, Color? couleur = null)
            {
                dlg.Controls.Add(new Label { Text = lbl, Location = new Point(20, y), Size = new Size(leftW, 22), ForeColor = TextSecondary, TextAlign = ContentAlignment.MiddleLeft });
                dlg.Controls.Add(new Label { Text = val, Location = new Point(20 + leftW, y), Size = new Size(390, 22), Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = couleur ?? Color.FromArgb(44, 62, 80), TextAlign = ContentAlignment.MiddleLeft });
                y += 30;
            }

            AjouterLigne("Date :", item.DateVente.ToString("dd/MM/yyyy HH:mm"));
            AjouterLigne("Client :", item.Client);
            AjouterLigne("Articles :", $"{item.NbArticles} article(s)");
            AjouterLigne("Mode paiement :", item.ModePaiementLabel);
            y += 6;

            dlg.Controls.Add(new Label { Text = "MONTANTS", Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = TextSecondary, Location = new Point(20, y), AutoSize = true });
            y += 24;
            AjouterLigne("Montant HT :", $"{item.MontantHT:N0} {devise}");
            AjouterLigne("TVA :", $"{item.MontantTVA:N0} {devise}");
            AjouterLigne("Montant TTC :", $"{item.MontantTTC:N0} {devise}", SidebarActive);
            AjouterLigne("Total encaisse :", $"{item.MontantPaye:N0} {devise}", GreenColor);
            // The balance row only appears when something is still owed, so the rows after it move
            // up by one on a settled sale.
            if (item.ResteAPayer > 0)
                AjouterLigne("Reste a payer :", $"{item.ResteAPayer:N0} {devise}", RedColor);

            y += 10;
            dlg.Controls.Add(new Panel { Location = new Point(20, y), Size = new Size(620, 1), BackColor = CardBorder });
            y += 12;

            // Historique paiements
            dlg.Controls.Add(new Label { Text = "HISTORIQUE DES PAIEMENTS", Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = TextSecondary, Location = new Point(20, y), AutoSize = true });
            y += 24;

            // The column fill weights add up to 100, so they act as percentages of the 620-pixel
            // grid width.
            var dgvPaiements = UIHelper.MakeDataGrid();
            dgvPaiements.Location = new Point(20, y);
            dgvPaiements.Size = new Size(620, 150);
            dgvPaiements.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvPaiements.Columns.AddRange(
                new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "N. Paiement", FillWeight = 20 },
                new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", FillWeight = 18 },
                new DataGridViewTextBoxColumn { Name = "Montant", HeaderText = $"Montant ({devise})", FillWeight = 15 },
                new DataGridViewTextBoxColumn { Name = "Mode", HeaderText = "Mode", FillWeight = 15 },
                new DataGridViewTextBoxColumn { Name = "Ref", HeaderText = "Reference", FillWeight = 15 },
                new DataGridViewTextBoxColumn { Name = "Obs", HeaderText = "Observations", FillWeight = 17 }
            );
            dlg.Controls.Add(dgvPaiements);
            // Advances past the 150-pixel grid plus a 10-pixel gap.
            y += 160;

            // Totaux paiements
            var lblTotalPaiements = new Label { Text = "", Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = GreenColor, Location = new Point(20, y), AutoSize = true };
            dlg.Controls.Add(lblTotalPaiements);
            // Sits on the same row as the total label, offset to x = 350.
            var lblResteLabel = new Label { Text = "", Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = RedColor, Location = new Point(350, y), AutoSize = true };
            dlg.Controls.Add(lblResteLabel);
            y += 32;

            // Chargement des paiements LIÉS à la vente
            Func<Task> chargerPaiements = async () =>
            {
                // An item with Id 0 returns before any query, leaving the grid empty.
                if (item.Id == 0) return;

                var paiements = await _uow.Paiements.FindAsync(
                    p => p.VenteId == item.Id && !p.EstSupprime && p.TypePaiement == TypePaiement.Encaissement);
                // Rows are cleared before refilling so a reload after a new payment does not
                // duplicate earlier rows.
                dgvPaiements.Rows.Clear();

                // Tri avant affichage
                foreach (var p in paiements.OrderBy(p => p.DatePaiement))
                {
                    // Amounts are shown without decimals, and the mode uses the enum's ToString
                    // rather than the formatted label used in the list.
                    dgvPaiements.Rows.Add(
                        p.NumeroPaiement,
                        p.DatePaiement.ToString("dd/MM/yyyy HH:mm"),
                        $"{p.Montant:N0}",
                        p.ModePaiement.ToString(),
                        p.ReferenceExterne ?? "-",
                        p.Observations ?? "-"
                    );
                }
            };

            // Boutons
            var btnNouveauPaie = UIHelper.MakeButton("+ Ajouter un paiement", 20, y, 240, GreenColor);
            btnNouveauPaie.Click += async (s, e) =>
            {
                // The balance comes from the amounts held in item, as computed when the list was
                // loaded, rounded to two decimals before subtracting; for example 150000 TTC with
                // 150000 paid gives 0 and stops here.
                var resteActuel = Math.Max(0, decimal.Round(item.MontantTTC, 2) - decimal.Round(item.MontantPaye, 2));

                if (resteActuel <= 0m)
                {
                    MessageBox.Show("Cette facture est deja soldee.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The payment dialog reads the sale and its balance itself.
                using var dlgP = new FormPaiementAchat(item.Id);
                // The grid is reloaded only when the payment dialog reports OK, and the
                // confirmation shows after that reload.
                if (dlgP.ShowDialog() == DialogResult.OK)
                {
                    await chargerPaiements();
                    MessageBox.Show("Paiement enregistre avec succes !", "Succes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            dlg.Controls.Add(btnNouveauPaie);

            // Generer un recu pour le dernier paiement de la vente
            var btnRecuPaie = UIHelper.MakeButton("Generer un recu", 270, y, 190, SidebarActive);
            btnRecuPaie.Click += async (s, e) =>
            {
                // Payments are re-read from the store here instead of from the grid, so the check
                // reflects what is currently recorded.
                var histP = (await _uow.Paiements.FindAsync(
                    p => p.VenteId == item.Id && !p.EstSupprime && p.TypePaiement == TypePaiement.Encaissement)).ToList();
                // With no recorded payment there is nothing for a receipt to show, so the receipt
                // is not opened.
                if (histP.Count == 0)
                {
                    MessageBox.Show("Aucun paiement enregistre.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The sale's receipt shows what has been paid so far and what is left.
                await FormPaiementAchat.OuvrirRecuAsync(item.Id);
            };
            dlg.Controls.Add(btnRecuPaie);

            var btnFermerP = new Button
            {
                Text = "Fermer",
                Location = new Point(470, y),
                Size = new Size(100, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand
            };
            btnFermerP.FlatAppearance.BorderColor = CardBorder;
            // Closing returns control from the ShowDialog call at the end of the method, after
            // which the dialog is disposed.
            btnFermerP.Click += (s, e) => dlg.Close();
            dlg.Controls.Add(btnFermerP);

            // The grid is filled once the dialog loads, so the first query runs only when the
            // dialog is actually shown.
            dlg.Load += async (s, e) => await chargerPaiements();
            // Shown modally with this form as owner, which is what CenterParent centres against.
            dlg.ShowDialog(this);
        }

        #endregion
    }
}
