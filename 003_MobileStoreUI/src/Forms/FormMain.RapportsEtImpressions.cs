/*
 * Builds the reporting and printing side of the main window. It exports one inventory to PDF,
 * prints an inventory history table through a print preview, and lays out the reports page, where
 * a period filter feeds a grid of report cards. Each card holds a generator delegate that returns
 * the path of a PDF, and a shared click path then offers to open that file. The financial balance
 * gathers sales, repairs and expenses over a half-open range [debut, fin) and hands a summary
 * table to the report generator; when a user is logged in, sales and repairs are limited to that
 * user. Small switch helpers turn inventory statuses, expense categories and payment modes into
 * display labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using MobileStore.UI.Helpers;
using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;
using MobileStore.Core.Enums;
using MobileStore.Business.Services;

namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
    /// <summary>
    /// Builds one display row per non-deleted inventory line by looking up that line's article and
    /// category, then asks the PDF service to write the file. Any exception raised while loading,
    /// generating or opening the file is shown as an error message instead of propagating to the
    /// caller.
    /// </summary>
    private async Task ExporterInventaireSelectionnePdfAsync(int inventaireId)
    {
        try
        {
            var inventaire = await _uow.Inventaires.GetByIdAsync(inventaireId);
            if (inventaire == null)
            {
                UIHelper.ShowError(this, "Inventaire introuvable.");
                return;
            }

            // Ordering by Id gives the PDF a stable row order from one export to the next.
            var lignes = (await _uow.LignesInventaire.FindAsync(l => l.InventaireId == inventaireId && !l.EstSupprime))
                .OrderBy(l => l.Id)
                .ToList();

            var lignesPdf = new List<InventairePdfLigneDto>();
            foreach (var ligne in lignes)
            {
                // Each line costs two lookups, article then category. A line whose article no
                // longer exists produces no row, so the PDF can have fewer rows than the inventory
                // has lines.
                var article = await _uow.Articles.GetByIdAsync(ligne.ArticleId);
                if (article == null) continue;

                var categorie = await _uow.Categories.GetByIdAsync(article.CategorieId);
                // The gap is physical minus theoretical. With 10 expected and 8 counted it is -2
                // and the status is "Manquant"; with 12 counted it is +2 and "Excédent"; equal
                // counts give "Conforme".
                int ecartLigne = ligne.StockPhysique - ligne.StockTheorique;
                string statut = ecartLigne == 0 ? "Conforme" : ecartLigne > 0 ? "Excédent" : "Manquant";

                // Quantities are preformatted with N0 in the current culture, so the PDF receives
                // ready-made strings. Null article texts and a missing category become empty
                // strings.
                lignesPdf.Add(new InventairePdfLigneDto
                {
                    Reference = article.Reference ?? "",
                    Designation = article.Designation ?? "",
                    Categorie = categorie?.Nom ?? "",
                    StockTheorique = ligne.StockTheorique.ToString("N0"),
                    StockPhysique = ligne.StockPhysique.ToString("N0"),
                    Ecart = ecartLigne.ToString("N0"),
                    ValeurEcart = $"{ligne.ValeurEcart:N0}",
                    Statut = statut
                });
            }

            var pdfService = new InventairePdfService();
            // The inventory number falls back to "INV-" plus the Id when it is null, and the
            // operator name falls back to "Administrateur" when no one is logged in. The service
            // returns the path of the file it wrote.
            string outputPath = pdfService.GenererInventairePdf(
                inventaire.NumeroInventaire ?? $"INV-{inventaire.Id}",
                lignesPdf,
                "MOBILE STORE",
                _authService.UtilisateurConnecte?.NomComplet ?? "Administrateur",
                "FCFA");

            var ouvrir = MessageBox.Show($"PDF généré :\n{Path.GetFileName(outputPath)}\n\nOuvrir le document ?",
                "Inventaire PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (ouvrir == DialogResult.Yes)
            {
                // UseShellExecute lets the operating system open the PDF with its associated
                // viewer. Without it, Process.Start would try to run the PDF file as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = outputPath,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            UIHelper.ShowError(this, "Erreur génération PDF : " + ex.Message);
        }
    }

    /// <summary>
    /// Prints the list as a landscape table that can span several pages. printIdx is captured by
    /// both event lambdas and acts as the row cursor shared across successive PrintPage calls.
    /// </summary>
    private void ImprimerHistoriqueInventaires(List<InventaireHistoriqueItem> source, string titre)
    {
        if (source == null || source.Count == 0) { UIHelper.ShowError(this, "Aucune donnée à imprimer."); return; }
        int printIdx = 0;
        var pd = new PrintDocument { DocumentName = "Historique des inventaires" };
        pd.DefaultPageSettings.Landscape = true;
        // The document is rendered again each time it is produced, once for the preview and again
        // when printing is started from the preview. Resetting the cursor here makes each run
        // start at the first row instead of past the last one.
        pd.BeginPrint += (s, e) => { printIdx = 0; };
        pd.PrintPage += (s, e) =>
        {
            var g = e.Graphics;
            float gauche = e.MarginBounds.Left, top = e.MarginBounds.Top;
            // Fonts are created and disposed for each page, because every page redraws its own
            // title block.
            using var titleFont = new Font("Segoe UI", 14, FontStyle.Bold);
            using var subFont = new Font("Segoe UI", 8);
            using var boldFont = new Font("Segoe UI", 8, FontStyle.Bold);
            using var rowFont = new Font("Segoe UI", 8);
            g.DrawString("MOBILE STORE — HISTORIQUE DES INVENTAIRES", titleFont, Brushes.Black, gauche, top); top += 24;
            g.DrawString(titre, subFont, Brushes.Gray, gauche, top); top += 18;
            g.DrawString($"Imprimé le {DateTime.Now:dd/MM/yyyy HH:mm}", subFont, Brushes.Gray, gauche, top); top += 18;
            // widths and headers are paired by index and give nine columns totalling 895 page
            // units. The header rule below is drawn across that sum.
            var widths = new[] { 135, 105, 105, 80, 65, 60, 95, 125, 125 };
            var headers = new[] { "Inventaire", "Ouverture", "Clôture", "Statut", "Articles", "Écarts", "Valeur", "Opérateur", "Validateur" };
            float x = gauche;
            for (int i = 0; i < headers.Length; i++) { g.DrawString(headers[i], boldFont, Brushes.Black, x, top); x += widths[i]; }
            top += 18; g.DrawLine(Pens.Black, gauche, top, gauche + widths.Sum(), top); top += 6;
            // Rows are drawn one below another, 18 units apart, until the page fills or the list
            // ends.
            while (printIdx < source.Count)
            {
                var item = source[printIdx];
                var cells = new[]
                {
                    item.NumeroInventaire,
                    item.DateOuverture.ToString("dd/MM/yyyy"),
                    item.DateCloture.HasValue ? item.DateCloture.Value.ToString("dd/MM/yyyy") : "En cours",
                    FormatStatutInventaireLabel(item.Statut),
                    item.TotalArticles.ToString("N0"),
                    item.TotalEcarts.ToString("N0"),
                    item.ValeurEcarts.ToString("N0"),
                    item.Operateur,
                    item.Validateur
                };
                float x2 = gauche;
                for (int c = 0; c < cells.Length; c++)
                {
                    string cellText = cells[c];
                    // Only the operator and validator columns, at indexes 7 and 8, are shortened.
                    // A 30-character name prints as its first 22 characters followed by "...",
                    // which keeps it out of the next column.
                    if (cellText.Length > 22 && (c == 7 || c == 8)) cellText = cellText.Substring(0, 22) + "...";
                    Brush br = Brushes.Black;
                    // The status cell is green only for a validated inventory and orange for every
                    // other status. A non-zero gap count or gap value is drawn in dark red.
                    if (c == 3) br = item.Statut == StatutInventaire.Valide ? Brushes.DarkGreen : Brushes.DarkOrange;
                    if (c == 5 && item.TotalEcarts > 0) br = Brushes.DarkRed;
                    if (c == 6 && item.ValeurEcarts != 0) br = Brushes.DarkRed;
                    g.DrawString(cellText, rowFont, br, x2, top);
                    x2 += widths[c];
                }
                top += 18;
                printIdx++;
                // The index has already moved past the row just drawn, so the next PrintPage call
                // resumes at the following row. The title and headers are redrawn at the top of
                // each page. After the last row there is no page to ask for.
                if (top > e.MarginBounds.Bottom - 25 && printIdx < source.Count) { e.HasMorePages = true; return; }
            }
            // Reached once the last row has been drawn, so the job ends on this page.
            e.HasMorePages = false;
        };
        // Opening the dialog renders the document through the PrintPage handler. The using
        // statement disposes the dialog once it closes.
        using var pvd = new PrintPreviewDialog { Document = pd, Width = 1200, Height = 800 };
        pvd.ShowDialog(this);
    }

    /// <summary>
    /// Turns a period keyword into a half-open range [debut, fin). "Mois" gives the first day of
    /// the current month up to the first day of the next month. Any keyword not listed returns both
    /// bounds as null.
    /// </summary>
    private static (DateTime? debut, DateTime? fin) ResoudrePeriodeInventaire(string periode)
    {
        // The month and year bounds both come from this single reading, so they refer to the same
        // instant.
        DateTime now = DateTime.Now;
        DateTime? debut = null;
        DateTime? fin = null;
        switch (periode)
        {
            case "Jour":
                debut = DateTime.Today; fin = DateTime.Today.AddDays(1);
                break;
            case "Mois":
                debut = new DateTime(now.Year, now.Month, 1);
                fin = new DateTime(now.Year, now.Month, 1).AddMonths(1);
                break;
            case "Année":
                debut = new DateTime(now.Year, 1, 1);
                fin = new DateTime(now.Year + 1, 1, 1);
                break;
        }

        return (debut, fin);
    }

    /// <summary>
    /// Unlisted statuses fall back to the enum member's name.
    /// </summary>
    private static string FormatStatutInventaireLabel(StatutInventaire statut)
    {
        return statut switch
        {
            StatutInventaire.EnCours => "En cours",
            StatutInventaire.Valide => "Validé",
            _ => statut.ToString(),
        };
    }

    /// <summary>
    /// Maps a status to one of the form's theme colours, with the primary text colour for any other
    /// status.
    /// </summary>
    private Color GetStatutInventaireColor(StatutInventaire statut)
    {
        return statut switch
        {
            StatutInventaire.EnCours => AccentColor,
            StatutInventaire.Valide => GreenColor,
            _ => TextPrimary,
        };
    }

    /// <summary>
    /// Rebuilds the reports page from scratch: a filter card with quick-period buttons and two date
    /// pickers, then a grid of report cards. Period reports come first, and the "current state"
    /// reports follow under their own heading.
    /// </summary>
    private void LoadRapports()
    {
        // Layout is suspended while dozens of controls are added and resumed at the end, so the
        // panel lays out once.
        panelContent.SuspendLayout();
        panelContent.Controls.Clear();
        panelContent.AutoScroll = true;
        // The content width never drops below 980. A client area of 1200 gives 1144, while one of
        // 900 still gives 980, and AutoScroll then lets the panel scroll.
        int w = Math.Max(980, panelContent.ClientSize.Width - 56);

        var filterCard = new Panel { Location = new Point(0, 0), Size = new Size(w, 110), BackColor = Color.White, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        // The border is drawn at Width-1 and Height-1 so the right and bottom edges fall inside
        // the panel's drawable area.
        filterCard.Paint += (s, e) => { using var pen = new Pen(CardBorder); pen.DashStyle = DashStyle.Dash; e.Graphics.DrawRectangle(pen, 0, 0, filterCard.Width - 1, filterCard.Height - 1); };
        filterCard.Controls.Add(new Label { Text = "FILTRES DE PERIODE", Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = SidebarActive, Location = new Point(16, 8), AutoSize = true });
        filterCard.Controls.Add(new Label { Text = "Selectionnez la periode avant de generer un rapport. Tous les rapports utiliseront ces filtres.", Font = new Font("Segoe UI", 8), ForeColor = TextSecondary, Location = new Point(16, 26), AutoSize = true });

        int bx = 16, by = 48;
        // Each pair is the button caption and the tag passed to PeriodeHelper.Period.
        var btnData = new[] { ("Aujourd'hui", "Jour"), ("Hier", "Hier"), ("Cette semaine", "Semaine"), ("Semaine derniere", "SemDerniere"), ("Ce mois", "Mois"), ("Mois dernier", "MoisDernier"), ("Ce trimestre", "Trimestre"), ("Cette annee", "Annee"), ("Tout", "Tout") };
        // Holds the currently highlighted button, shared by every button's click handler. It
        // starts as the "Mois" button, which matches the "Ce mois" label and the initial picker
        // dates.
        Button? btnPeriodeActive = null;
        // The pickers start at the first day of the current month and today, matching the
        // preselected "Ce mois" button.
        dtDu = new DateTimePicker { Location = new Point(16, 78), Size = new Size(140, 26), Format = DateTimePickerFormat.Short, Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), Font = new Font("Segoe UI", 9) };
        dtAu = new DateTimePicker { Location = new Point(170, 78), Size = new Size(140, 26), Format = DateTimePickerFormat.Short, Value = DateTime.Today, Font = new Font("Segoe UI", 9) };
        filterCard.Controls.Add(new Label { Text = "Du :", Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = TextSecondary, Location = new Point(16, 62), AutoSize = true });
        filterCard.Controls.Add(new Label { Text = "Au :", Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = TextSecondary, Location = new Point(170, 62), AutoSize = true });
        filterCard.Controls.Add(dtDu); filterCard.Controls.Add(dtAu);
        var lblPeriodeActive = new Label { Text = "Periode : Ce mois", Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = SidebarActive, Location = new Point(330, 80), AutoSize = true };
        filterCard.Controls.Add(lblPeriodeActive);

        foreach (var (txt, tag) in btnData)
        {
            // The button width follows the caption length: under 8 characters gives 90, under 14
            // gives 115, otherwise 135. "Hier" gets 90, "Cette semaine" (13 characters) gets 115
            // and "Semaine derniere" gets 135.
            var bar = new Button { Text = txt, Tag = tag, Location = new Point(bx, by), Size = new Size(txt.Length < 8 ? 90 : txt.Length < 14 ? 115 : 135, 26), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), BackColor = Color.White, ForeColor = TextPrimary, Cursor = Cursors.Hand };
            bar.FlatAppearance.BorderColor = CardBorder; bar.FlatAppearance.BorderSize = 1;
            if (tag == "Mois") { bar.BackColor = SidebarActive; bar.ForeColor = Color.White; btnPeriodeActive = bar; }
            // txt and tag are new variables on each iteration, so each handler keeps its own
            // caption and tag. A click writes the helper's dates into the pickers, resets the
            // previous button's colours and highlights this one.
            bar.Click += (s, e) =>
            {
                var (debut, fin) = PeriodeHelper.Period(tag);
                dtDu.Value = debut; dtAu.Value = fin;
                lblPeriodeActive.Text = $"Periode : {txt}";
                if (btnPeriodeActive != null) { btnPeriodeActive.BackColor = Color.White; btnPeriodeActive.ForeColor = TextPrimary; }
                bar.BackColor = SidebarActive; bar.ForeColor = Color.White;
                btnPeriodeActive = bar;
            };
            filterCard.Controls.Add(bar);
            bx += bar.Width + 4;
            // When fewer than 130 units would remain for another button, the next one starts a new
            // row 30 units lower.
            if (bx + 130 > w) { bx = 16; by += 30; }
        }

        dtDu.ValueChanged += (s, e) => { }; // changement manuel des dates
        dtAu.ValueChanged += (s, e) => { };

        panelContent.Controls.Add(filterCard);

        // Each entry holds the title, description, bullet colour, generator and whether the
        // generator receives the picked period. All entries with true must come before those with
        // false, because the second heading is inserted only once, at the first false entry.
        var cards = new[] {
            ("Ventes journalieres", "Detail des ventes de la periode", GreenColor, (Func<DateTime, DateTime, Task<string>>)GenererRapportVentes, true),
            ("Ventes mensuelles", "Synthese par jour sur la periode", VioletColor, (Func<DateTime, DateTime, Task<string>>)GenererRapportVentesMensuel, true),
            ("Historique ventes", "Liste complete des ventes filtrees", SidebarActive, (Func<DateTime, DateTime, Task<string>>)GenererHistoriqueVentes, true),
            ("Rapport depenses", "Detail des charges de la boutique", RedColor, (Func<DateTime, DateTime, Task<string>>)GenererRapportDepenses, true),
            ("Bilan financier", "Recettes - Depenses = Resultat", Color.FromArgb(15, 23, 42), (Func<DateTime, DateTime, Task<string>>)GenererBilanFinancier, true),
            ("Meilleures ventes", "Top 10 articles les plus vendus", Color.FromArgb(255, 152, 0), (Func<DateTime, DateTime, Task<string>>)GenererRapportMeilleuresVentes, true),
            ("Journal mouvements", "Historique des mouvements de stock", Color.FromArgb(121, 85, 72), (Func<DateTime, DateTime, Task<string>>)GenererRapportHistoriqueMouvements, true),
            ("Reparations SAV", "Stats reparations et SAV", Color.FromArgb(33, 150, 243), (Func<DateTime, DateTime, Task<string>>)GenererRapportReparations, true),
            ("Etat du stock", "Stock actuel par article et categorie", SidebarActive, (Func<DateTime, DateTime, Task<string>>)GenererRapportEtatStock, false),
            ("Articles en rupture", "Articles sous le seuil minimum", RedColor, (Func<DateTime, DateTime, Task<string>>)GenererRapportRupture, false),
            ("Stock dormant", "90+ jours sans mouvement", AccentColor, (Func<DateTime, DateTime, Task<string>>)GenererRapportDormants, false),
            ("Inventaire auto", "Etat des lieux complet du stock", TealColor, (Func<DateTime, DateTime, Task<string>>)GenererRapportInventaireAutomatique, false),
            ("Creances clients", "Soldes debiteurs en cours", Color.FromArgb(63, 81, 181), (Func<DateTime, DateTime, Task<string>>)GenererRapportCreancesClients, false),
            ("Fournisseurs", "Repertoire et encours fournisseurs", Color.FromArgb(0, 150, 136), (Func<DateTime, DateTime, Task<string>>)GenererRapportFournisseurs, false),
            ("Valorisation stock", "CUMP — valeur du stock", VioletColor, (Func<DateTime, DateTime, Task<string>>)GenererRapportValeurStock, false),
            ("Marges produit", "Rentabilite par article", GreenColor, (Func<DateTime, DateTime, Task<string>>)GenererRapportMargesProduit, false),
        };
        panelContent.Controls.Add(new Label { Text = "RAPPORTS AVEC FILTRE DE PERIODE", Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = SidebarActive, Location = new Point(0, 122), AutoSize = true });

        // Cards are 300 by 78 with a 10-unit gap and start 22 units below the first heading at y
        // 122.
        int bx2 = 0, by2 = 122 + 22, cardW = 300, cardH = 78, gap = 10;
        bool sectionEtatAjoutee = false;
        foreach (var (title, desc, color, gen, usePeriode) in cards)
        {
            // The first state report ends the current row and starts a new one, 10 units further
            // down, below its own heading.
            if (!usePeriode && !sectionEtatAjoutee)
            {
                sectionEtatAjoutee = true; bx2 = 0; by2 += cardH + gap + 10;
                panelContent.Controls.Add(new Label { Text = "RAPPORTS ETAT ACTUEL (sans filtre de periode)", Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = AccentColor, Location = new Point(0, by2), AutoSize = true });
                by2 += 22;
            }
            var card = new Panel { Size = new Size(cardW, cardH), Location = new Point(bx2, by2), BackColor = Color.White, Cursor = Cursors.Hand };
            // The bullet and both texts are painted from the values captured for this card.
            card.Paint += (s, e) =>
            {
                using var bs = new SolidBrush(color); e.Graphics.FillEllipse(bs, 14, 14, 16, 16);
                using var fTitre = new Font("Segoe UI", 10f, FontStyle.Bold); using var fDesc = new Font("Segoe UI", 8f);
                using var brTitre = new SolidBrush(TextPrimary); using var brDesc = new SolidBrush(TextSecondary);
                e.Graphics.DrawString(title, fTitre, brTitre, 38, 12);
                e.Graphics.DrawString(desc, fDesc, brDesc, 38, 38);
            };
            // The handler is async void, so this try/catch is what turns a failing generator into
            // a message box instead of an exception raised on the UI thread.
            card.Click += async (s, e) =>
            {
                    string path;
                    try
                    {
                        if (usePeriode)
                        {
                            // The picked dates go through PeriodeHelper.Period before they reach
                            // the generator.
                            var (debut, fin) = PeriodeHelper.Period(dtDu.Value, dtAu.Value);
                            path = await gen(debut, fin);
                        }
                        else
                        {
                            // State reports receive the widest possible range, so no date falls
                            // outside it.
                            path = await gen(DateTime.MinValue, DateTime.MaxValue);
                        }
                        var ouvrir = MessageBox.Show($"{title}\n\nPDF généré :\n{Path.GetFileName(path)}\n\nOuvrir le document ?",
                            "Rapport genere", MessageBoxButtons.YesNo, MessageBoxIcon.Information,
                            MessageBoxDefaultButton.Button1);
                        if (ouvrir == DialogResult.Yes) Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                    }
                    catch (Exception ex) { UIHelper.ShowError(this, "Erreur rapport: " + ex.Message); }
            };
            panelContent.Controls.Add(card);
            bx2 += cardW + gap;
            // At the minimum width of 980, cards sit at 0, 310 and 620. The next would start at
            // 930, and 930 + 300 exceeds 980, so each row holds three cards.
            if (bx2 + cardW > w) { bx2 = 0; by2 += cardH + gap; }
        }
        panelContent.ResumeLayout();
    }

    /// <summary>
    /// Builds a readable period label from a quick-period tag. Month names come from MMMM, so they
    /// follow the current culture, and any other tag falls back to the explicit range.
    /// </summary>
    private static string FormatPeriodeLabel(string tag, DateTime debut, DateTime fin)
    {
        return tag switch
        {
            "Jour" => $"Aujourd'hui ({debut:dd/MM/yyyy})",
            "Hier" => $"Hier ({debut:dd/MM/yyyy})",
            "Semaine" => $"Cette semaine ({debut:dd/MM} au {fin:dd/MM})",
            "SemDerniere" => $"Semaine derniere ({debut:dd/MM} au {fin:dd/MM})",
            "Mois" => $"Ce mois ({debut:MMMM yyyy})",
            "MoisDernier" => $"Mois dernier ({debut:MMMM yyyy})",
            "Trimestre" => $"Ce trimestre ({debut:dd/MM} au {fin:dd/MM})",
            "Annee" => $"Annee {debut.Year}",
            "Tout" => "Toutes les donnees",
            _ => $"{debut:dd/MM/yyyy} au {fin:dd/MM/yyyy}",
        };
    }

    /// <summary>
    /// Builds the balance for the calendar month of the given date, or of today when none is given.
    /// Any day in a month yields the first of that month up to the first of the next.
    /// </summary>
    public async Task<string> GenererBilanMensuel(DateTime? mois = null)
    {
        DateTime target = mois ?? DateTime.Today;
        DateTime debut = new DateTime(target.Year, target.Month, 1);
        DateTime fin = debut.AddMonths(1);
        return await GenererBilanFinancier(debut, fin);
    }

    /// <summary>
    /// Collects the period's sales, repairs and expenses, derives income, expenses and result, and
    /// writes a summary table as a PDF whose path it returns.
    /// </summary>
    private async Task<string> GenererBilanFinancier(DateTime debut, DateTime fin)
    {
        // The date filter is passed to the repository query. The user filter runs in memory on the
        // returned list and keeps every sale when no one is logged in.
        var ventes = (await _uow.Ventes.FindAsync(v => v.DateVente >= debut && v.DateVente < fin && !v.EstSupprime)).Where(v => _authService.UtilisateurConnecte == null || v.VendeurId == _authService.UtilisateurConnecte!.Id).ToList();
        // A repair is included when its drop-off date falls in [debut, fin), or its creation date
        // when the drop-off date is unset (default). It counts in one period only, even when the
        // two dates fall in different months.
        var reparations = (await _uow.Reparations.FindAsync(r => (r.DateDepot != default ? r.DateDepot : r.DateCreation) >= debut && (r.DateDepot != default ? r.DateDepot : r.DateCreation) < fin && !r.EstSupprime)).Where(r => _authService.UtilisateurConnecte == null || r.TechnicienId == _authService.UtilisateurConnecte!.Id).ToList();
        // Expenses are not limited to the logged-in user, so every shop expense in the period is
        // counted.
        var depenses = (await _uow.Depenses.FindAsync(d => d.DateDepense >= debut && d.DateDepense < fin && !d.EstSupprime)).ToList();

        // Cancelled sales add nothing to the revenue total.
        decimal totalVentes = ventes.Where(v => v.Statut != StatutVente.Annulee).Sum(v => v.MontantTTC);
        // A billed repair counts at its cost (CoutTotal, parts plus labour) when that is positive
        // and falls back to the quote (MontantDevis) otherwise. For example, CoutTotal 0 with
        // MontantDevis 15000 adds 15000.
        decimal totalReparationsFacturees = reparations.Where(r => r.StatutFacturation == StatutFacturation.Facturee).Sum(r => r.CoutTotal > 0 ? r.CoutTotal : r.MontantDevis);
        // With sales of 500000, billed repairs of 75000 and expenses of 120000, income is 575000
        // and the result is 455000.
        decimal totalRecettes = totalVentes + totalReparationsFacturees;
        decimal totalDepenses = depenses.Sum(d => d.Montant);
        decimal beneficeBrut = totalRecettes - totalDepenses;

        // The end bound is exclusive, so one day is subtracted for display. A range from 01/03 to
        // 01/04 reads "01/03 au 31/03" with the years included.
        string periodeLabel = $"{debut:dd/MM/yyyy} au {fin.AddDays(-1):dd/MM/yyyy}";
        ReportService.ReportData<dynamic> report = new ReportService.ReportData<dynamic> { Title = "BILAN FINANCIER", Subtitle = $"Periode: {periodeLabel}" };

        // Counts are cast to decimal so every row shares the Montant column type.
        var summary = new List<dynamic>
        {
            new { Rubrique = "Total ventes articles", Montant = totalVentes },
            new { Rubrique = "Total reparations facturees", Montant = totalReparationsFacturees },
            new { Rubrique = "TOTAL RECETTES", Montant = totalRecettes },
            new { Rubrique = "Total depenses boutique", Montant = totalDepenses },
            new { Rubrique = "RESULTAT (benefice brut)", Montant = beneficeBrut },
            new { Rubrique = "Nombre de ventes", Montant = (decimal)ventes.Count },
            new { Rubrique = "Nombre de reparations facturees", Montant = (decimal)reparations.Count(r => r.StatutFacturation == StatutFacturation.Facturee) },
            new { Rubrique = "Nombre de depenses", Montant = (decimal)depenses.Count },
        };
        report.Data.AddRange(summary);

        // Slashes are replaced with hyphens because '/' cannot appear in a Windows file name.
        string bilanName = $"Bilan_Financier_{periodeLabel.Replace("/", "-")}.pdf";
        return GenerateFinancialReport(report, bilanName, debut, fin);
    }

    /// <summary>
    /// Maps an expense category to its display label, falling back to the enum name for any other
    /// value.
    /// </summary>
    private static string FormatCategorieDepense(CategorieDepense cat)
    {
        return cat switch
        {
            CategorieDepense.Loyer => "Loyer",
            CategorieDepense.Electricite => "Electricite",
            CategorieDepense.Eau => "Eau",
            CategorieDepense.Internet => "Internet / WiFi",
            CategorieDepense.Telephone => "Telephone",
            CategorieDepense.Transport => "Transport",
            CategorieDepense.Salaires => "Salaires",
            CategorieDepense.Fournitures => "Fournitures",
            CategorieDepense.Marketing => "Marketing / Pub",
            CategorieDepense.Entretien => "Entretien / Menage",
            CategorieDepense.Impots => "Impots / Taxes",
            CategorieDepense.Assurance => "Assurance",
            CategorieDepense.Reparation => "Reparations boutique",
            CategorieDepense.Nourriture => "Nourriture / Repas",
            CategorieDepense.Carburant => "Carburant",
            CategorieDepense.Autre => "Autres",
            _ => cat.ToString(),
        };
    }

    /// <summary>
    /// Maps an expense payment mode to its display label, falling back to the enum name for any
    /// other value.
    /// </summary>
    private static string FormatModeDepense(ModePaiementDepense mode)
    {
        return mode switch
        {
            ModePaiementDepense.Especes => "Especes",
            ModePaiementDepense.OrangeMoney => "Orange Money",
            ModePaiementDepense.Wave => "Wave",
            ModePaiementDepense.MtnMoney => "MTN Money",
            ModePaiementDepense.Virement => "Virement",
            ModePaiementDepense.Cheque => "Cheque",
            ModePaiementDepense.CarteBancaire => "Carte bancaire",
            _ => mode.ToString(),
        };
    }
}
