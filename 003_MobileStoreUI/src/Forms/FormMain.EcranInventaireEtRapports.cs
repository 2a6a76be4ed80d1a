/*
 * Runs the main window's inventory history screen and its reports period filter. EcranInventaire
 * paints its cards, turns the period, status, search and "écarts" filters into one query, and
 * fills the grid and four stat labels from the returned list. Every filter, selection,
 * double-click and print event leads back to that load or to the loaded list. RapportsFiltre keeps
 * the reports period: a preset button sets both date pickers through AppliquerPeriode, and a
 * manual picker change removes the button highlight. Its Generer methods all share the signature
 * of CarteRapport.cardGen, and several of them pass the day after the chosen end.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;

using MobileStore.Core.Entities;
using MobileStore.UI.Forms.Inventaire;
using MobileStore.UI.Helpers;
using MobileStore.Core.Enums;
using MobileStore.Business.Services;
using MobileStore.Data.Repositories;

namespace MobileStore.UI.Forms
{
    public partial class FormMain : Form
    {
        private sealed partial class EcranInventaire
        {
            /// <summary>
            /// Paints the filter panel with the form's shared card drawer. Width and height are
            /// reduced by one so the right and bottom edges land on the panel's last visible pixel.
            /// </summary>
            internal void FilterCard_Paint(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                form.DrawSoftCard(g, new Rectangle(0, 0, filterCard.Width - 1, filterCard.Height - 1), 12, Color.White, form.CardBorder);
            }
            /// <summary>
            /// Every filter label uses the same top offset of 12 and differs only by x, so the
            /// labels line up on one row.
            /// </summary>
            internal Label CreerLabelFiltre(string text, int x)
            {
                return new Label { Text = text, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = form.TextSecondary, AutoSize = true, Location = new Point(x, 12) };
            }
            /// <summary>
            /// The value label is returned through lblValue so the caller can keep it and rewrite
            /// it after each load; it starts at "0". The CarteStat object stays reachable through
            /// the Paint subscription and supplies the accent colour for the card's left strip.
            /// </summary>
            internal Panel CreerCarteStat(string title, Color accent, out Label lblValue)
            {
                CarteStat carte = new CarteStat();
                carte.ecran = this;
                carte.accent = accent;
                carte.card = new Panel { BackColor = Color.White };
                carte.card.Paint += carte.Card_Paint;
                carte.card.Controls.Add(new Label { Text = title, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = form.TextSecondary, Location = new Point(14, 10), AutoSize = true });
                lblValue = new Label { Text = "0", Font = new Font("Segoe UI", 16f, FontStyle.Bold), ForeColor = form.TextPrimary, Location = new Point(14, 30), AutoSize = true };
                carte.card.Controls.Add(lblValue);
                return carte.card;
            }
            /// <summary>
            /// Same painting as the filter card, sized to the grid card.
            /// </summary>
            internal void GridCard_Paint(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                form.DrawSoftCard(g, new Rectangle(0, 0, gridCard.Width - 1, gridCard.Height - 1), 12, Color.White, form.CardBorder);
            }
            /// <summary>
            /// For "Personnalisée" the end is midnight after the dtAu day, so picking the 3rd to
            /// the 5th gives the 3rd at 00:00 and the 6th at 00:00, and anything timed during the
            /// 5th falls before the end. Any other choice, including no selection (treated as
            /// "Tout"), goes to ResoudrePeriodeInventaire.
            /// </summary>
            internal (DateTime?, DateTime?) ResoudrePeriodeSelectionnee()
            {
                string periode = cmbPeriode.SelectedItem?.ToString() ?? "Tout";
                if (periode == "Personnalisée")
                {
                    DateTime? debut = dtDu.Value.Date;
                    return (debut, dtAu.Value.Date.AddDays(1.0));
                }
                return ResoudrePeriodeInventaire(periode);
            }
            internal async Task ChargerInventairesAsync()
            {
                // A load asked for while another one runs is made once that one ends, with the
                // filters as they are then: two loads at once would both add their rows to the grid
                // and share the database context.
                if (chargementEnCours) { rechargerEnSuite = true; return; }
                chargementEnCours = true;
                try
                {
                    // Rows are cleared before the query, so the grid is empty while it runs.
                    dgv.Rows.Clear();
                    var (du, au) = ResoudrePeriodeSelectionnee();
                    string statut = cmbStatut.SelectedItem?.ToString() ?? "Tous";
                    string recherche = txtRecherche.Text.Trim();
                    // The cache is replaced by the new list. Grid rows are added in cache order,
                    // and Dgv_CellDoubleClick looks up cache by row index.
                    cache = await form.ChargerListeInventairesAsync(du, au, statut, recherche, chkEcartsSeulement.Checked);

                    foreach (InventaireHistoriqueItem m in cache)
                    {
                        // An inventory with no closing date shows "En cours" in place of a time.
                        string cloture = m.DateCloture.HasValue
                            ? m.DateCloture.Value.ToString("dd/MM/yyyy HH:mm")
                            : "En cours";
                        // Rows.Add returns the new row's index, which is used to style that row.
                        // The values must follow the grid's column order, with Id first because
                        // GetInventaireSelectionneId reads the Id cell.
                        int index = dgv.Rows.Add(
                            m.Id,
                            m.NumeroInventaire,
                            m.DateOuverture.ToString("dd/MM/yyyy HH:mm"),
                            cloture,
                            FormatStatutInventaireLabel(m.Statut),
                            m.TotalArticles,
                            m.TotalEcarts,
                            $"{m.ValeurEcarts:N0} FCFA",
                            m.Operateur,
                            m.Validateur);
                        DataGridViewRow row = dgv.Rows[index];
                        // The whole item is kept on the row so handlers can read it without going
                        // back to the database.
                        row.Tag = m;
                        row.Cells["Statut"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                        row.Cells["Statut"].Style.ForeColor = form.GetStatutInventaireColor(m.Statut);
                        row.Cells["Ecarts"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                        row.Cells["Valeur"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                        // Only a count above zero turns both the count and the value red; zero, or
                        // any lower number, shows green.
                        if (m.TotalEcarts > 0)
                        {
                            row.Cells["Ecarts"].Style.ForeColor = form.RedColor;
                            row.Cells["Valeur"].Style.ForeColor = form.RedColor;
                        }
                        else
                        {
                            row.Cells["Ecarts"].Style.ForeColor = form.GreenColor;
                            row.Cells["Valeur"].Style.ForeColor = form.GreenColor;
                        }

                        // Open inventories also get a tinted background across the whole row.
                        if (m.Statut == StatutInventaire.EnCours)
                            row.DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235);
                    }

                    // The totals come from the filtered list, not from all inventories. For
                    // example, 5 loaded rows with 2 open and 3 validated show 5, 2 and 3, and the
                    // value is the sum of the 5 rows' ValeurEcarts.
                    lblStatTotal.Text = cache.Count.ToString("N0");
                    lblStatEnCours.Text = cache.Count(x => x.Statut == StatutInventaire.EnCours).ToString("N0");
                    lblStatValides.Text = cache.Count(x => x.Statut == StatutInventaire.Valide).ToString("N0");
                    lblStatValeur.Text = $"{cache.Sum(x => x.ValeurEcarts):N0} FCFA";
                    // Printing the list needs at least one row. PDF export needs a current row,
                    // and the grid may have set one while rows were being added.
                    btnPrintList.Enabled = cache.Count > 0;
                    btnPrintPdf.Enabled = dgv.CurrentRow != null;
                }
                catch (Exception ex)
                {
                    // The error is only shown. The busy flag is reset below, so later loads are
                    // not blocked.
                    UIHelper.ShowError(form, "Erreur chargement inventaires : " + ex.Message);
                }
                chargementEnCours = false;
                // The flag is cleared before the extra load starts. A request made during that
                // load sets the flag again and gets one more run.
                if (rechargerEnSuite) { rechargerEnSuite = false; await ChargerInventairesAsync(); }
            }
            /// <summary>
            /// Returns null when no row is current or its Id cell is empty. Otherwise the cell is
            /// converted to an int, so the Id column must hold a numeric value.
            /// </summary>
            internal int? GetInventaireSelectionneId()
            {
                if (dgv.CurrentRow == null || dgv.CurrentRow.Cells["Id"].Value == null)
                    return null;
                return Convert.ToInt32(dgv.CurrentRow.Cells["Id"].Value);
            }
            /// <summary>
            /// ShowDialog blocks until the count form closes. The content panel is then rebuilt so
            /// a newly created count shows up in the list; the old controls are disposed.
            /// </summary>
            internal async void NouvelInventaire_Click(object s, EventArgs e)
            {
                using FormInventaire dlg =
                    new FormInventaire(
                        form._inventaireService, form._uow, userId);
                dlg.ShowDialog(form);
                form.ClearContent();
                await form.LoadInventaire();
            }
            /// <summary>
            /// Each filter handler simply reruns the load, which reads every filter itself. Which
            /// control changed therefore makes no difference to the query.
            /// </summary>
            internal async void Recherche_Click(object s, EventArgs e)
            {
                await ChargerInventairesAsync();
            }
            internal async void Statut_Changed(object s, EventArgs e)
            {
                await ChargerInventairesAsync();
            }
            /// <summary>
            /// The pickers can only be edited for "Personnalisée". For a preset they display the
            /// resolved range. The end is shown one day earlier to undo the day that
            /// ResoudrePeriodeSelectionnee adds, so an end of tomorrow's midnight displays as
            /// today. A null start or end leaves that picker as it was.
            /// </summary>
            internal async void Periode_Changed(object s, EventArgs e)
            {
                bool personnalisee = (cmbPeriode.SelectedItem?.ToString() ?? "") == "Personnalisée";
                dtDu.Enabled = personnalisee;
                dtAu.Enabled = personnalisee;
                if (!personnalisee)
                {
                    var (debut, fin) = ResoudrePeriodeInventaire(cmbPeriode.SelectedItem?.ToString() ?? "Tout");
                    if (debut.HasValue)
                        dtDu.Value = debut.Value;
                    if (fin.HasValue)
                        dtAu.Value = fin.Value.AddDays(-1.0);
                }
                await ChargerInventairesAsync();
            }
            internal async void Dates_Changed(object s, EventArgs e)
            {
                await ChargerInventairesAsync();
            }
            internal async void EcartsSeulement_Changed(object s, EventArgs e)
            {
                await ChargerInventairesAsync();
            }
            /// <summary>
            /// Only the Enter key starts a search; other keys just type into the box.
            /// </summary>
            internal async void Recherche_KeyDown(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                    await ChargerInventairesAsync();
            }
            internal void Dgv_SelectionChanged(object s, EventArgs e)
            {
                btnPrintPdf.Enabled = dgv.CurrentRow != null;
            }
            /// <summary>
            /// Header clicks give a row index of -1 and are ignored, as is any index past the
            /// cached list.
            /// </summary>
            internal async void Dgv_CellDoubleClick(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.RowIndex >= cache.Count)
                    return;
                await form.OuvrirDetailInventaireAsync(cache[e.RowIndex].Id);
            }
            /// <summary>
            /// Prints exactly the list last loaded, under a title stamped with the current time.
            /// </summary>
            internal void PrintList_Click(object s, EventArgs e)
            {
                form.ImprimerHistoriqueInventaires(cache, $"Historique filtré — {DateTime.Now:dd/MM/yyyy HH:mm}");
            }
            /// <summary>
            /// Export needs a selected row with an id. Without one, an error is shown and nothing
            /// is exported.
            /// </summary>
            internal async void PrintPdf_Click(object s, EventArgs e)
            {
                int? id = GetInventaireSelectionneId();
                if (!id.HasValue)
                {
                    UIHelper.ShowError(form, "Sélectionnez un inventaire.");
                    return;
                }
                await form.ExporterInventaireSelectionnePdfAsync(id.Value);
            }
        }

        /// <summary>
        /// Holds what Card_Paint needs for one stat card: the panel, its accent colour, and the
        /// screen whose form supplies the drawing helpers.
        /// </summary>
        private sealed class CarteStat
        {
            public Panel card;
            public Color accent;
            public EcranInventaire ecran;
            internal void Card_Paint(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                ecran.form.DrawSoftCard(g, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 12, Color.White, ecran.form.CardBorder);
                // A 4-pixel strip in the accent colour is drawn down the left edge, over the card
                // background.
                using (SolidBrush brush = new SolidBrush(accent))
                    g.FillRectangle(brush, 0, 0, 4, card.Height);
            }
        }
        /// <summary>
        /// State of the reports period filter. btnPeriodeActive is the highlighted preset button,
        /// and it is null after a manual date change.
        /// </summary>
        private sealed class RapportsFiltre
        {
            public FormMain form;
            public Panel filterCard;
            public Button btnPeriodeActive;
            public DateTimePicker dtDu;
            public DateTimePicker dtAu;
            public Label lblPeriodeActive;
            internal void FilterCard_Paint(object s, PaintEventArgs e)
            {
                // Draws a plain rectangular border, then a 4-pixel strip in the sidebar colour
                // down the left edge.
                using (Pen pen = new Pen(form.CardBorder))
                    e.Graphics.DrawRectangle(pen, 0, 0, filterCard.Width - 1, filterCard.Height - 1);
                using (SolidBrush brush = new SolidBrush(form.SidebarActive))
                    e.Graphics.FillRectangle(brush, 0, 0, 4, filterCard.Height);
            }
            /// <summary>
            /// Moves the highlight from the previous button to btn, works out an inclusive start
            /// and end day for tag, writes both pickers and updates the label. A null btn leaves no
            /// button highlighted.
            /// </summary>
            internal void AppliquerPeriode(string tag, Button btn)
            {
                if (btnPeriodeActive != null)
                {
                    btnPeriodeActive.BackColor = Color.White;
                    btnPeriodeActive.ForeColor = form.TextPrimary;
                }

                if (btn != null)
                {
                    btn.BackColor = form.SidebarActive;
                    btn.ForeColor = Color.White;
                    btnPeriodeActive = btn;
                }

                DateTime maintenant = DateTime.Now;
                DateTime debut;
                DateTime fin;
                switch (tag)
                {
                    case "Jour":
                        debut = DateTime.Today;
                        fin = DateTime.Today;
                        break;
                    case "Hier":
                        debut = DateTime.Today.AddDays(-1.0);
                        fin = DateTime.Today.AddDays(-1.0);
                        break;
                    case "Semaine":
                        // DayOfWeek counts Sunday as 0. Subtracting 1 makes Monday 0, and Sunday's
                        // -1 becomes 6. On a Wednesday n is 2, so the week starts two days back on
                        // Monday.
                        int n = (int)maintenant.DayOfWeek - 1;
                        if (n < 0)
                            n += 7;
                        debut = DateTime.Today.AddDays(-n);
                        fin = DateTime.Today;
                        break;
                    case "SemDerniere":
                        int i = (int)maintenant.DayOfWeek - 1;
                        if (i < 0)
                            i += 7;
                        // Ends on the Sunday just before this week's Monday and starts six days
                        // earlier. On a Wednesday i is 2, so the end is today minus 3 (Sunday) and
                        // the start is the Monday before it.
                        fin = DateTime.Today.AddDays(-i - 1);
                        debut = fin.AddDays(-6.0);
                        break;
                    case "Mois":
                        debut = new DateTime(maintenant.Year, maintenant.Month, 1);
                        fin = DateTime.Today;
                        break;
                    case "MoisDernier":
                        // Starts from day 1 of the current month and steps back one month. In
                        // month 3 the start is day 1 of month 2, and the end is day 1 of month 3
                        // minus one day. In January, AddMonths moves to December of the previous
                        // year.
                        DateTime moisPrecedent = new DateTime(maintenant.Year, maintenant.Month, 1).AddMonths(-1);
                        debut = moisPrecedent;
                        fin = moisPrecedent.AddMonths(1).AddDays(-1.0);
                        break;
                    case "Trimestre":
                        // Integer division maps months 1–3 to 0, 4–6 to 1 and so on. In month 8,
                        // (8 - 1) / 3 is 2, so the quarter starts on day 1 of month 7.
                        int trimestre = (maintenant.Month - 1) / 3;
                        debut = new DateTime(maintenant.Year, trimestre * 3 + 1, 1);
                        fin = DateTime.Today;
                        break;
                    case "Annee":
                        debut = new DateTime(maintenant.Year, 1, 1);
                        fin = DateTime.Today;
                        break;
                    case "Tout":
                        debut = new DateTime(2020, 1, 1);
                        fin = DateTime.Today;
                        break;
                    default:
                        // An unknown tag keeps the dates already in the pickers, cut down to their
                        // date part.
                        debut = dtDu.Value.Date;
                        fin = dtAu.Value.Date;
                        break;
                }

                // Setting the pickers fires their ValueChanged handlers, which clear
                // btnPeriodeActive and write a plain date range into the label.
                dtDu.Value = debut;
                dtAu.Value = fin;
                // The pickers' handlers just took the highlight off, as for a manual edit.
                if (btn != null) { btn.BackColor = form.SidebarActive; btn.ForeColor = Color.White; btnPeriodeActive = btn; }
                // Written last so the preset's wording replaces the plain range text the picker
                // handlers just set.
                lblPeriodeActive.Text = "Periode : " + FormatPeriodeLabel(tag, debut, fin);
            }
            /// <summary>
            /// A manual start change no longer matches any preset, so the highlight is removed and
            /// the label shows the raw picker range.
            /// </summary>
            internal void DtDu_ValueChanged(object s, EventArgs e)
            {
                if (btnPeriodeActive != null)
                {
                    btnPeriodeActive.BackColor = Color.White;
                    btnPeriodeActive.ForeColor = form.TextPrimary;
                }

                btnPeriodeActive = null;
                lblPeriodeActive.Text = $"Periode : {dtDu.Value:dd/MM/yyyy} au {dtAu.Value:dd/MM/yyyy}";
            }
            /// <summary>
            /// Same as for the start picker. Both handlers write the full range, so either edit
            /// shows both dates.
            /// </summary>
            internal void DtAu_ValueChanged(object s, EventArgs e)
            {
                if (btnPeriodeActive != null)
                {
                    btnPeriodeActive.BackColor = Color.White;
                    btnPeriodeActive.ForeColor = form.TextPrimary;
                }

                btnPeriodeActive = null;
                lblPeriodeActive.Text = $"Periode : {dtDu.Value:dd/MM/yyyy} au {dtAu.Value:dd/MM/yyyy}";
            }
            /// <summary>
            /// Each Generer method takes inclusive start and end days to fit cardGen. This one uses
            /// only the start day.
            /// </summary>
            internal async Task<string> GenererVentesJour(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportVentesJour(debut);
            }
            /// <summary>
            /// Only the start day is passed; the end is ignored.
            /// </summary>
            internal async Task<string> GenererVentesMensuelles(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportVentesMensuelles(
                    debut);
            }
            /// <summary>
            /// The end is moved to the next midnight so the whole last day is covered. The two
            /// further arguments are passed as null.
            /// </summary>
            internal async Task<string> GenererHistoriqueVentes(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportHistoriqueVentes(
                    debut,
                    fin.AddDays(1.0),
                    null,
                    null);
            }
            /// <summary>
            /// Same next-midnight end as the sales history, so the last chosen day is included.
            /// </summary>
            internal async Task<string> GenererDepenses(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportDepenses(
                    debut,
                    fin.AddDays(1.0));
            }
            internal async Task<string> GenererBilan(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererBilanFinancier(
                    debut,
                    fin.AddDays(1.0));
            }
            internal async Task<string> GenererMeilleuresVentes(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportMeilleuresVentes(
                    debut,
                    fin.AddDays(1.0));
            }
            internal async Task<string> GenererJournalMouvements(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportJournalMouvements(
                    debut,
                    fin.AddDays(1.0));
            }
            /// <summary>
            /// From here down the reports take no dates, so the chosen period does not change their
            /// content.
            /// </summary>
            internal async Task<string> GenererReparationsSav(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportReparationsSav();
            }
            internal async Task<string> GenererStock(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportStock();
            }
            internal async Task<string> GenererRuptures(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportRuptures();
            }
            internal async Task<string> GenererStockDormant(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportStockDormant(90);
            }
            internal async Task<string> GenererInventaireAuto(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportInventaireAuto();
            }
            internal async Task<string> GenererCreancesClients(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportCreancesAsync();
            }
            internal async Task<string> GenererFournisseurs(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportFournisseurs();
            }
            internal async Task<string> GenererValorisation(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportValorisation();
            }
            internal async Task<string> GenererMarges(DateTime debut, DateTime fin)
            {
                return await form._rapportPdfService.GenererRapportMarges();
            }
        }
        /// <summary>
        /// Binds one preset button to its tag, so the Click handler can pass both to
        /// AppliquerPeriode.
        /// </summary>
        private sealed class BoutonPeriode
        {
            public string capturedTag;
            public Button capturedBtn;
            public RapportsFiltre filtre;
            internal void OnClick(object s, EventArgs e)
            {
                filtre.AppliquerPeriode(capturedTag, capturedBtn);
            }
        }
        private sealed partial class CarteRapport
        {
            public Panel card;
            public Color cardColor;
            public string cardTitle;
            public string cardDesc;
            public bool cardUsePeriode;
            /// <summary>
            /// Generator given the start and end days, with the same shape as RapportsFiltre's
            /// Generer methods, returning a Task of string.
            /// </summary>
            public Func<DateTime, DateTime, Task<string>> cardGen;
            public RapportsFiltre filtre;
        }
    }
}
