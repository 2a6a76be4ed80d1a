/*
 * Runs the point-of-sale cart on the main form. Scanned codes add items to the in-memory list
 * `_panier`, and each change rebuilds the grid and the totals labels. `ValiderVentePOS` works out
 * the total the same way `CalculerTotauxPOS` does: subtotal, plus TVA from `GetPosTvaAmount`,
 * minus the discount from `GetPosRemiseAmount` taken on the taxed amount. It then asks for
 * confirmation, creates, validates and pays the sale through `_venteService`, produces a PDF
 * receipt and empties the cart. Scanner callbacks are moved onto the UI thread before they touch
 * the cart. `BuildPaiementPartielHtml` is a standalone static helper that renders a payment
 * summary as HTML.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms
{
    public partial class FormMain : Form
    {
        // METHODES DE VALIDATION DE VENTE
        private async Task ValiderVentePOS(ModePaiement mode, decimal montantRecu)
        {
            // The empty-cart check comes first, so no totals or dialogs are produced for an empty
            // sale.
            if (_panier.Count == 0)
            {
                UIHelper.ShowError(this, "Le panier est vide.");
                return;
            }

            // The discount applies to the taxed total, not the subtotal. For example, if the
            // subtotal is 10000, `GetPosTvaAmount` returns 1800 and `GetPosRemiseAmount` returns
            // 590, then `total` is 11210. A null discount control counts as 0 percent.
            decimal sousTotal = _panier.Sum(p => p.Total);
            decimal montantTVA = GetPosTvaAmount(sousTotal);
            decimal remisePct = _numRemisePOS?.Value ?? 0;
            decimal totalTTC = sousTotal + montantTVA;
            decimal remiseMontant = GetPosRemiseAmount(totalTTC, remisePct);
            decimal total = totalTTC - remiseMontant;

            // A zero or negative amount is rejected before any confirmation dialog, so nothing is
            // recorded.
            if (montantRecu <= 0)
            {
                UIHelper.ShowError(this, "Le montant recu doit etre superieur a zero.");
                return;
            }

            // The recorded payment never exceeds the total. With a total of 11210, receiving 15000
            // gives payment 11210, change 3790 and nothing left to pay. Receiving 5000 gives
            // payment 5000, no change and 6210 left to pay.
            decimal montantPaiement = Math.Min(montantRecu, total);
            decimal monnaie = montantRecu > total ? montantRecu - total : 0;
            decimal resteAPayer = total - montantPaiement;

            string paiementMessage;
            // Any amount left to pay triggers the partial-payment wording, which tells the cashier
            // the remainder becomes a receivable.
            if (resteAPayer > 0)
            {
                paiementMessage = $"Vente avec paiement PARTIEL\n\n" +
                    $"Total : {total:N0} {_posDevise}\n" +
                    $"Montant recu : {montantRecu:N0} {_posDevise}\n" +
                    $"Paiement enregistre : {montantPaiement:N0} {_posDevise}\n" +
                    $"Reste a payer : {resteAPayer:N0} {_posDevise}\n" +
                    $"Mode : {mode}\n\n" +
                    $"Le reste sera enregistre comme creance.\n\nConfirmer ?";
            }
            else
            {
                paiementMessage = $"Valider la vente ?\n\n" +
                    $"Total : {total:N0} {_posDevise}\n" +
                    $"Montant recu : {montantRecu:N0} {_posDevise}\n" +
                    (monnaie > 0 ? $"Monnaie a rendre : {monnaie:N0} {_posDevise}\n" : "") +
                    $"Mode : {mode}";
            }

            // Declining returns with the cart and discount untouched.
            if (!UIHelper.Confirm(paiementMessage, "Confirmation"))
                return;

            // The pattern matches only a non-null `Id` above zero. A missing selection, a
            // non-`ComboItem` entry or an `Id` of zero or less all leave `clientId` null, which
            // means an anonymous sale.
            int? clientId = (_cmbClientPOS?.SelectedItem as ComboItem)?.Id is var id and > 0 ? id : null;
            // A partial payment with no client needs a second, explicit Yes, because the
            // receivable would have no one attached to it.
            if (resteAPayer > 0 && !clientId.HasValue)
            {
                var warningResult = MessageBox.Show(
                    "Paiement partiel sans client identifie !\n\n" +
                    "Il est recommande de selectionner un client\n" +
                    "pour suivre la creance.\n\n" +
                    "Continuer avec un client anonyme ?",
                    "Attention",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (warningResult != DialogResult.Yes) return;
            }

            try
            {
                // Without a logged-in user, the sale is recorded under user id 1 with a generic
                // cashier name.
                int userId = _authService.UtilisateurConnecte?.Id ?? 1;
                string nomClient = _cmbClientPOS?.SelectedItem?.ToString() ?? "Client anonyme";
                string nomCaissier = _authService.UtilisateurConnecte?.NomComplet ?? "Caissier";
                // When TVA is switched off, the lines and the sale carry a rate of 0.
                decimal tauxTVAPourcent = _posTvaActive ? GetPosTvaPercent() : 0;

                var vente = new Vente { ClientId = clientId };
                // Every line gets the same cart-wide discount percentage and TVA rate. The
                // discount is stored as a percentage, not as a per-line amount.
                var lignes = _panier.Select(p => new LigneVente
                {
                    ArticleId = p.ArticleId,
                    Quantite = p.Quantite,
                    PrixUnitaire = p.PrixUnitaire,
                    Remise = remisePct,
                    TauxTVA = tauxTVAPourcent
                }).ToList();

                // Creation, validation and payment run in sequence. If validation or payment
                // throws, the sale just created is cancelled (its stock put back if it was taken)
                // before control jumps to the outer catch, so a retry of the kept cart does not
                // record the same goods twice.
                var venteResult = await _venteService.CreerVenteAsync(vente, lignes, userId, _posTvaActive, tauxTVAPourcent);
                try
                {
                    await _venteService.ValiderVenteAsync(venteResult.Id, userId);
                    await _venteService.EnregistrerPaiementAsync(venteResult.Id, montantPaiement, mode, userId);
                }
                catch
                {
                    // The bare `throw` rethrows the original exception after cancellation, so the
                    // outer catch shows the real cause and the cart is kept.
                    await _venteService.AnnulerVenteAsync(venteResult.Id, userId);
                    throw;
                }

                // The receipt does not decide whether the sale succeeds. If the detailed call
                // throws, a second call without payment details is tried. If that also throws,
                // `cheminRecu` stays null and only the success message is shown.
                string? cheminRecu = null;
                try
                {
                    cheminRecu = await _recuPdfService.GenererRecuAsync(
                        venteResult, lignes, nomClient, mode, nomCaissier, remisePct,
                        montantPaye: montantPaiement, resteAPayer: resteAPayer, monnaieRendue: monnaie);
                }
                catch
                {
                    try
                    {
                        cheminRecu = await _recuPdfService.GenererRecuAsync(
                            venteResult, lignes, nomClient, mode, nomCaissier, remisePct);
                    }
                    catch (Exception)
                    {
                    }
                }

                // The status label depends only on the remainder. An overpayment still reads
                // `PAYE`.
                string statutText = resteAPayer > 0 ? "PARTIEL" : "PAYE";
                string message = $"Vente {venteResult.NumeroFacture} validee !\n\n" +
                    $"Total : {total:N0} {_posDevise}\n" +
                    $"Paye : {montantPaiement:N0} {_posDevise}\n" +
                    (monnaie > 0 ? $"Monnaie rendue : {monnaie:N0} {_posDevise}\n" : "") +
                    (resteAPayer > 0 ? $"Reste a payer : {resteAPayer:N0} {_posDevise}\n" : "") +
                    $"Statut : {statutText}\n" +
                    $"Paiement : {mode}";

                // A receipt path adds an offer to open the file; without one, a plain success
                // message is shown.
                if (cheminRecu != null)
                {
                    var ouvrir = MessageBox.Show(message + "\n\nRecu enregistre. Ouvrir ?", "Vente validee", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    // The sale is recorded: a receipt that cannot be opened is reported, and the
                    // cart is still cleared below.
                    if (ouvrir == DialogResult.Yes)
                    {
                        try
                        {
                            // `UseShellExecute` hands the file to the operating system, which
                            // opens it with the program associated with its type.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = cheminRecu,
                                UseShellExecute = true
                            });
                        }
                        catch (Exception ex)
                        {
                            UIHelper.ShowError(this, $"Ouverture du recu impossible : {ex.Message}\n{cheminRecu}");
                        }
                    }
                }
                else
                {
                    UIHelper.ShowSuccess(this, message);
                }

                // The cart and discount are reset only after the sale is recorded. `RefreshPanier`
                // then clears the grid and sets the labels back to zero.
                _panier.Clear();
                RefreshPanier();
                if (_numRemisePOS != null) _numRemisePOS.Value = 0;
            }
            catch (Exception ex)
            {
                // Errors from creation, validation or payment reach this catch. The cart is left
                // as it was so the cashier can retry.
                UIHelper.ShowError(this, ex.Message);
            }
        }

        //TELEPHONE SCANNER
        private void PhoneScanner_OnCodeScanned(string code)
        {
            // The scanner may raise its event on a worker thread. `BeginInvoke` queues the same
            // call on the UI thread without blocking the scanner.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => PhoneScanner_OnCodeScanned(code)));
                return;
            }
            // The returned task is discarded. `AjouterAuPanierParCode` catches its own exceptions
            // and shows them, so none are lost silently.
            _ = AjouterAuPanierParCode(code);
        }

        private async Task AjouterAuPanierParCode(string code)
        {
            try
            {
                // The search can return partial matches. The filter below keeps the first exact
                // match in result order.
                var results = await _articleService.SearchAsync(code);
                // Only an exact barcode or reference match (any case) is taken; a code that only
                // appears inside another article's text is reported as not found.
                var article = results.FirstOrDefault(a => string.Equals(a.CodeBarres, code, StringComparison.OrdinalIgnoreCase)
                                                       || string.Equals(a.Reference, code, StringComparison.OrdinalIgnoreCase));

                if (article == null)
                {
                    UIHelper.ShowError(this, $"Article non trouvé : {code}");
                    return;
                }

                // Stock is read from the search result at scan time. An article with no stock is
                // refused before it enters the cart.
                if (article.StockActuel <= 0)
                {
                    UIHelper.ShowError(this, $"Stock insuffisant : {article.Designation}");
                    return;
                }

                // Scanning the same article again adds to the existing line instead of creating a
                // new one. The quantity is capped at the current stock: with stock 3 and quantity
                // already 3, the scan is refused.
                var existing = _panier.FirstOrDefault(p => p.ArticleId == article.Id);
                if (existing != null)
                {
                    if (existing.Quantite >= article.StockActuel)
                    {
                        UIHelper.ShowError(this, "Stock max atteint.");
                        return;
                    }
                    existing.Quantite++;
                }
                else
                {
                    // The line uses the pre-tax price. TVA is added later on the cart totals, not
                    // per item.
                    _panier.Add(new PanierItem
                    {
                        ArticleId = article.Id,
                        Designation = article.Designation,
                        PrixUnitaire = article.PrixVenteHT,
                        Quantite = 1
                    });
                }

                // The grid and totals are rebuilt only after a successful add or increment.
                RefreshPanier();
            }
            catch (Exception ex)
            {
                UIHelper.ShowError(this, ex.Message);
            }
        }

        /// <summary>
        /// Rafraîchit le tableau du panier
        /// </summary>
        private void RefreshPanier()
        {
            // While the grid is null nothing is drawn and the totals are not recalculated. The
            // cart itself is unaffected.
            if (_dgvPanier == null) return;
            // The grid is cleared and rebuilt from `_panier` on every call, so it always mirrors
            // the list. `N0` formatting rounds prices and totals for display only.
            _dgvPanier.Rows.Clear();
            foreach (var item in _panier)
            {
                _dgvPanier.Rows.Add(
                    item.ArticleId,
                    item.Designation,
                    $"{item.PrixUnitaire:N0}",
                    item.Quantite,
                    $"{item.Total:N0}"
                );
            }
            CalculerTotauxPOS();
        }

        /// <summary>
        /// Calcule les totaux TTC/HT avec remise
        /// </summary>
        private void CalculerTotauxPOS()
        {
            // If any required label or the discount control is missing, nothing is updated,
            // including the TVA visibility.
            if (_lblSousTotal == null || _lblTVA == null || _lblTotal == null || _numRemisePOS == null)
                return;

            // This formula must stay in step with `ValiderVentePOS`. If it drifts, the displayed
            // total will differ from the amount charged and confirmed.
            decimal sousTotal = _panier.Sum(p => p.Total);
            decimal montantTVA = GetPosTvaAmount(sousTotal);
            decimal remise = _numRemisePOS.Value;
            decimal totalSansRemise = sousTotal + montantTVA;
            decimal remiseMontant = GetPosRemiseAmount(totalSansRemise, remise);
            decimal total = totalSansRemise - remiseMontant;

            _lblSousTotal.Text = $"{sousTotal:N0} {_posDevise}";
            _lblTVA.Text = $"{montantTVA:N0} {_posDevise}";
            _lblTotal.Text = $"{total:N0} {_posDevise}";
            if (_lblTvaCaption != null)
            {
                // The caption shows the rate with up to two decimals. Both the TVA caption and its
                // amount are hidden when TVA is off, and the total caption switches between TTC
                // and HT.
                _lblTvaCaption.Text = $"TVA ({GetPosTvaPercent():0.##}%)";
                _lblTvaCaption.Visible = _posTvaActive;
            }
            if (_lblTVA != null) _lblTVA.Visible = _posTvaActive;
            if (_lblTotalCaption != null)
            {
                _lblTotalCaption.Text = _posTvaActive ? "TOTAL TTC" : "TOTAL HT";
            }
        }

        /// <summary>
        /// Construit le bloc HTML pour paiement partiel (méthode utilitaire)
        /// </summary>
        private static string BuildPaiementPartielHtml(decimal totalTTC, decimal montantPaye, decimal resteAPayer, decimal monnaieRendue, string modePaiement, string devise)
        {
            // Builds a dashed-top table containing the amount paid and the payment mode. A change
            // row is added only when change is above zero.
            var html = new System.Text.StringBuilder();
            html.AppendLine("<div style='margin-top:15px;padding:12px;border-top:2px dashed #333'>");
            html.AppendLine("<table style='width:100%;font-size:14px'>");
            
            html.AppendLine("<tr>");
            html.AppendLine("<td style='padding:4px 0;font-weight:bold'>Montant paye :</td>");
            html.AppendLine($"<td style='padding:4px 0;text-align:right;font-weight:bold;color:#16a34a'>{montantPaye:N0} {devise}</td>");
            html.AppendLine("</tr>");
            
            html.AppendLine("<tr>");
            html.AppendLine("<td style='padding:4px 0;color:#666'>Mode :</td>");
            html.AppendLine($"<td style='padding:4px 0;text-align:right'>{modePaiement}</td>");
            html.AppendLine("</tr>");
            
            if (monnaieRendue > 0)
            {
                html.AppendLine("<tr>");
                html.AppendLine("<td style='padding:4px 0'>Monnaie rendue :</td>");
                html.AppendLine($"<td style='padding:4px 0;text-align:right;color:#16a34a'>{monnaieRendue:N0} {devise}</td>");
                html.AppendLine("</tr>");
            }
            
            // A positive remainder adds a red "remaining to pay" row and a partial-payment notice.
            // Otherwise a green paid-in-full notice is added instead.
            if (resteAPayer > 0)
            {
                html.AppendLine("<tr style='border-top:1px solid #ddd'>");
                html.AppendLine("<td style='padding:8px 0 4px;font-weight:bold;font-size:16px;color:#dc2626'>RESTE A PAYER :</td>");
                html.AppendLine($"<td style='padding:8px 0 4px;text-align:right;font-weight:bold;font-size:16px;color:#dc2626'>{resteAPayer:N0} {devise}</td>");
                html.AppendLine("</tr>");
                html.AppendLine("<tr><td colspan='2' style='padding:8px 0;text-align:center;background:#fef2f2;color:#dc2626;font-size:12px;border-radius:4px'>");
                html.AppendLine($"<strong>PAIEMENT PARTIEL</strong><br/>Le client doit encore {resteAPayer:N0} {devise}");
                html.AppendLine("</td></tr>");
            }
            else
            {
                html.AppendLine("<tr><td colspan='2' style='padding:8px 0;text-align:center;background:#f0fdf4;color:#16a34a;font-size:12px;border-radius:4px'>");
                html.AppendLine("<strong>PAYE INTEGRALEMENT</strong>");
                html.AppendLine("</td></tr>");
            }
            
            html.AppendLine("</table></div>");
            return html.ToString();
        }
    }
}
