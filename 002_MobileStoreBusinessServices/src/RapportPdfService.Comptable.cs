/*
 * Builds an A4 accounting report with QuestPDF from figures the caller has already computed, and
 * returns it as PDF bytes. The only arithmetic done here is the payment-share percentages and the
 * split of the journal list. GenererRapportComptable lays out the page in order: header, a
 * two-column income statement, an optional breakdown of fixed charges, two side-by-side
 * cash-receipt blocks, an optional journal summary, an optional top-articles table and a footer.
 * It hands each block to the private static helpers below. Those helpers share the class's colour
 * fields and the currency label chosen once from afficherTva.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

/// <summary>
/// Service de generation de rapports PDF comptables (1 seul rapport : comptable).
/// Couvre toutes les ecritures comptables de la periode : ventes HT/TVA, achats, charges,
/// encaissements par mode de paiement.
/// Utilise la bibliotheque QuestPDF (Community License).
/// </summary>
public partial class RapportPdfService
{
    // Couleurs de la charte graphique
    private static readonly string Blanc           = "#FFFFFF";

    // ============================================================
    // RAPPORT COMPTABLE
    // ============================================================

    /// <summary>
    /// Genere le rapport comptable (compte de resultat simplifie + tresorerie par mode de paiement).
    /// </summary>
    public byte[] GenererRapportComptable(
        string periode, DateTime debut, DateTime fin,
        decimal caHT, decimal caTTC, decimal caTVA, decimal coutMarchandises,
        decimal margeBrute, decimal tauxMargeBrute,
        Dictionary<CategorieDepense, decimal> depensesParCategorie,
        decimal totalChargesVariables, decimal totalChargesFixes, decimal totalDepenses,
        decimal resultatExploitation, decimal tauxRentabilite,
        List<(ModeEncaissement mode, int nb, decimal total)> encaissementsParMode,
        decimal encaissementTotal,
        List<(string modePaiement, decimal montant)> paiementsParModeHistorique,
        decimal encaissementHistoriqueTotal,
        int nbArticlesVendus,
        List<(string ref_, string designation, int qte, decimal montant)> topArticles,
        string magasin,
        bool afficherTva = true,
        List<string>? syntheseJournaux = null,
        decimal? depenseAdminVentes = null,
        decimal? depenseFinancementCa = null,
        decimal? depenseAutresTitre = null)
    {
        // The currency label follows afficherTva: with TVA shown every amount ends in "FCFA", and
        // without it in "F". Every helper receives this label, so the whole report uses the same
        // one.
        var devise = afficherTva ? "FCFA" : "F";
        // Identification des catégories dites "fixes" (frais liés à la structure
        // de l'entreprise, pas au volume) : on utilise les 3 nouveaux groupes
        // dédiés au SYSCOHADA. Tout le reste est classé en charges variables.
        var chargesFixes = new[]
        {
            CategorieDepense.AdministrationVentes,
            CategorieDepense.FinancementCa,
            CategorieDepense.AutresTitre,
        };

        // Document.Create only describes the layout. GeneratePdf at the end renders it and returns
        // the byte array, so no file is written here.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Content that is longer than the page flows onto further A4 pages, and QuestPDF
                // repeats the header and footer on each one.
                page.Size(PageSizes.A4);
                page.Margin(30);
                // Any text that sets no style of its own gets Arial at 9 points from this default.
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));

                // The header receives the period label, both dates and the store name, so every
                // page shows which period and store the figures cover.
                page.Header().Element(c => EnTeteRapport(c, "RAPPORT COMPTABLE", periode, debut, fin, magasin));

                // Items in this column stack vertically with 12 points between them. Sections
                // skipped by the conditions below leave no empty space behind.
                page.Content().PaddingTop(10).Column(col =>
                {
                    col.Spacing(12);

                    // 1-3. COMPTE DE RESULTAT SIMPLIFIE
                    col.Item().Table(table =>
                    {
                        // The income statement uses two columns in a 3 to 1.5 ratio, so the labels
                        // get two thirds of the width and the amounts get one third.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(3f);
                            cols.RelativeColumn(1.5f);
                        });

                        // These three styles are built once and reused by every cell, so each
                        // level of the statement looks the same everywhere.
                        var titreStyle = TextStyle.Default.Bold().FontSize(9);
                        var grisStyle = TextStyle.Default.FontSize(9).FontColor(Gris);
                        var normalStyle = TextStyle.Default.FontSize(9);

                        // 1. PRODUITS D'EXPLOITATION (ventes)
                        table.Cell().Padding(4).Text("PRODUITS D'EXPLOITATION").Style(titreStyle);
                        // QuestPDF fills table cells left to right and wraps every two cells. This
                        // empty cell completes the title row. Removing it would push every later
                        // label into the amount column.
                        table.Cell().Padding(4).Text("").FontSize(9);
                        // Detail lines are indented by 20 points so they read as children of the
                        // bold title above them.
                        table.Cell().PaddingHorizontal(20).PaddingVertical(3).Text("Chiffre d'affaires HT").Style(normalStyle);
                        table.Cell().Padding(3).AlignRight().Text($"{caHT:N0} {devise}").FontSize(9);
                        // The TVA row is only added when TVA is shown. Both of its cells are added
                        // together, so skipping it keeps the label and amount pairs aligned.
                        if (afficherTva)
                        {
                            table.Cell().PaddingHorizontal(20).PaddingVertical(3).Text("TVA collectee").Style(grisStyle);
                            table.Cell().Padding(3).AlignRight().Text($"{caTVA:N0} {devise}").Style(grisStyle);
                        }
                        // The label and the amount change together. With TVA shown the row reads
                        // TTC and prints caTTC. Without it the row reads HT and prints caHT, for
                        // example 1,500,000 F.
                        table.Cell().Padding(4).Text("Chiffre d'affaires " + (afficherTva ? "TTC" : "HT")).Style(titreStyle);
                        table.Cell().Padding(4).AlignRight().Text($"{(afficherTva ? caTTC : caHT):N0} {devise}").Style(titreStyle).FontColor(BleuPrimaire);
                        // A cell spanning both columns holds a thin rule that fills a whole row,
                        // so the pairing of later cells is not disturbed.
                        table.Cell().ColumnSpan(2).PaddingVertical(2).LineHorizontal(0.5f).LineColor("#E5E7EB");

                        // 2. COUT DES MARCHANDISES VENDUES (achats revendus)
                        table.Cell().Padding(4).Text("COUT DES MARCHANDISES VENDUES").Style(titreStyle);
                        // This empty cell pads the section title row to two cells, as in the first
                        // section.
                        table.Cell().Padding(4).Text("").FontSize(9);
                        // The item count comes from nbArticlesVendus. It is shown only inside this
                        // label and is not used in any calculation.
                        table.Cell().PaddingHorizontal(20).PaddingVertical(3).Text($"Achats revendus ({nbArticlesVendus} articles)").FontSize(9);
                        // The minus sign is written as text in front of the amount, so the caller
                        // passes the cost as a positive number.
                        table.Cell().Padding(3).AlignRight().Text($"-{coutMarchandises:N0} {devise}").FontSize(9).FontColor(Rouge);
                        table.Cell().ColumnSpan(2).PaddingVertical(2).LineHorizontal(0.5f).LineColor("#E5E7EB");
                        table.Cell().Padding(4).Text("MARGE BRUTE").Style(titreStyle);
                        // The colour depends on the sign: a margin of zero or more is green
                        // (Vert), and a negative margin is red (Rouge).
                        table.Cell().Padding(4).AlignRight().Text($"{margeBrute:N0} {devise}").Style(titreStyle).FontColor(margeBrute >= 0 ? Vert : Rouge);
                        table.Cell().PaddingHorizontal(20).PaddingVertical(3).Text("Taux de marge brute").Style(grisStyle);
                        // The rate is printed as given with one decimal place, for example 23.456
                        // becomes "23.5%". No multiplication by 100 happens here.
                        table.Cell().Padding(3).AlignRight().Text($"{tauxMargeBrute:N1}%").Style(grisStyle);
                        table.Cell().ColumnSpan(2).PaddingVertical(2).LineHorizontal(0.5f).LineColor("#E5E7EB");

                        // 3. CHARGES D'EXPLOITATION
                        table.Cell().Padding(4).Text("CHARGES D'EXPLOITATION").Style(titreStyle);
                        // This empty cell completes the title row of the charges section.
                        table.Cell().Padding(4).Text("").FontSize(9);
                        table.Cell().PaddingHorizontal(20).PaddingVertical(3).Text("Charges fixes").FontSize(9);
                        // The fixed total is the caller's own value. It is not summed from the
                        // category rows listed below it.
                        table.Cell().Padding(3).AlignRight().Text($"-{totalChargesFixes:N0} {devise}").FontSize(9).FontColor(Rouge);
                        // Only categories in the chargesFixes array are listed here. They appear
                        // in the dictionary's enumeration order, and a category missing from the
                        // dictionary gets no row.
                        foreach (var depense in depensesParCategorie.Where(x => chargesFixes.Contains(x.Key)))
                        {
                            // Category rows are indented by 32 points, one level deeper than the
                            // fixed and variable subtotals, and are drawn in grey.
                            table.Cell().PaddingHorizontal(32).PaddingVertical(2).Text(FormatCategorieDepense(depense.Key)).Style(grisStyle);
                            table.Cell().Padding(2).AlignRight().Text($"-{depense.Value:N0} {devise}").Style(grisStyle);
                        }
                        table.Cell().PaddingHorizontal(20).PaddingVertical(3).Text("Charges variables").FontSize(9);
                        // The variable total also comes from the caller as it is.
                        table.Cell().Padding(3).AlignRight().Text($"-{totalChargesVariables:N0} {devise}").FontSize(9).FontColor(Rouge);
                        // Every category outside the three fixed ones falls into this loop, so
                        // each dictionary entry appears under exactly one of the two groups.
                        foreach (var depense in depensesParCategorie.Where(x => !chargesFixes.Contains(x.Key)))
                        {
                            table.Cell().PaddingHorizontal(32).PaddingVertical(2).Text(FormatCategorieDepense(depense.Key)).Style(grisStyle);
                            table.Cell().Padding(2).AlignRight().Text($"-{depense.Value:N0} {devise}").Style(grisStyle);
                        }
                        table.Cell().Padding(4).Text("Total charges").Style(titreStyle);
                        // The total of all charges also comes from the caller, so it can differ
                        // from the fixed and variable subtotals added together.
                        table.Cell().Padding(4).AlignRight().Text($"-{totalDepenses:N0} {devise}").Style(titreStyle).FontColor(Rouge);
                        table.Cell().ColumnSpan(2).PaddingVertical(2).LineHorizontal(0.5f).LineColor("#E5E7EB");
                        // The result row uses 11 points and extra padding so it stands out as the
                        // bottom line of the statement.
                        table.Cell().Padding(6).Text("RESULTAT D'EXPLOITATION").Style(TextStyle.Default.Bold().FontSize(11));
                        // A "+" is added only for values of zero or more, so 0 prints as "+0". A
                        // negative value already carries its own minus sign from the N0 format.
                        table.Cell().Padding(6).AlignRight().Text($"{(resultatExploitation >= 0 ? "+" : "")}{resultatExploitation:N0} {devise}")
                            .Bold().FontSize(11).FontColor(resultatExploitation >= 0 ? Vert : Rouge);
                        // The profitability rate is printed like the margin rate, with one decimal
                        // place and no conversion.
                        table.Cell().PaddingHorizontal(20).PaddingVertical(3).Text("Taux de rentabilite").Style(grisStyle);
                        table.Cell().Padding(3).AlignRight().Text($"{tauxRentabilite:N1}%").Style(grisStyle);
                    });

                    // DÉTAIL ADMIN VENTES / FINANCEMENT DU CA / AUTRES TITRE
                    // — sous-postes du groupe "Charges fixes" affichés séparément pour
                    // que le comptable voie les 3 natures distinctes dans l'interface
                    // et dans le PDF.
                    var subRows = new List<(string, string, string)>();
                    // The pattern "is > 0" rejects both null and zero, so a sub-item only appears
                    // when the caller passes a positive amount.
                    if (depenseAdminVentes is > 0)
                        subRows.Add(($"    Administration et ventes", $"{depenseAdminVentes:N0} {devise}", Gris));
                    // Same rule for the financing amount.
                    if (depenseFinancementCa is > 0)
                        subRows.Add(($"    Financement du chiffre d'affaires", $"{depenseFinancementCa:N0} {devise}", Gris));
                    // Same rule for the last sub-item.
                    if (depenseAutresTitre is > 0)
                        subRows.Add(($"    Autres titre (vendeur, transport, etc.)", $"{depenseAutresTitre:N0} {devise}", Gris));
                    // When none of the three amounts is positive, the framed section is left out
                    // entirely instead of being drawn empty.
                    if (subRows.Count > 0)
                        col.Item().Element(c => Section(c, "DETAIL DES CHARGES FIXES (par nature)", subRows.ToArray()));

                    // 4. ENCAISSEMENT EFFECTIF PAR MODE (trésorerie) + encaissement historique
                    col.Item().Row(row =>
                    {
                        // The left half holds the table of receipts by payment mode. Its two
                        // relative items give equal widths to the two halves.
                        row.RelativeItem().Column(colEnc =>
                        {
                            // The heading sits outside the table so the table can start directly
                            // with its shaded column headers.
                            colEnc.Item().Text("Encaissements par mode de paiement").Bold().FontSize(9).FontColor(BleuPrimaire);
                            // The table is given the same currency label as the rest of the
                            // report.
                            colEnc.Item().PaddingTop(4).Table(table => TableauEncaissements(table, encaissementsParMode, encaissementTotal, devise));
                        });
                        // A fixed 20-point gap separates the two halves.
                        row.ConstantItem(20);
                        // When the historical total is not positive, the helper returns without
                        // adding anything. The right half then stays blank but still takes up its
                        // share of the width.
                        row.RelativeItem().Column(colHist => ColonneEncaissementHistorique(colHist, paiementsParModeHistorique, encaissementHistoriqueTotal, devise));
                    });

                    // 5. SYNTHESE COMPTABLE (liste des journaux comptables generes)
                    if (syntheseJournaux is { Count: > 0 })
                        col.Item().Element(c => SectionSyntheseComptable(c, syntheseJournaux));

                    // 6. TOP ARTICLES
                    if (topArticles.Count > 0)
                        col.Item().Element(c => TableauTopArticles(c, topArticles, devise));
                });

                // The footer shows the time of generation, not the end of the reporting period.
                page.Footer().Element(EnPiedRapport);
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Draws the report title, store name and period line, then a full-width rule.
    /// </summary>
    private static void EnTeteRapport(IContainer container, string titre, string periode,
        DateTime debut, DateTime fin, string magasin)
    {
        // The items are stacked in a column so each line of the header sits under the one before.
        container.Column(col =>
        {
            // The title is the most prominent text on the page: 16 points, bold, in BleuPrimaire.
            col.Item().Text(titre).Bold().FontSize(16).FontColor(BleuPrimaire);
            // The store name is drawn below the title in grey at 10 points.
            col.Item().Text(magasin).FontSize(10).FontColor(Gris);
            // Both dates use day/month/year, for example "Periode : Mars | 01/03/2025 au
            // 31/03/2025".
            col.Item().Text($"Periode : {periode} | {debut:dd/MM/yyyy} au {fin:dd/MM/yyyy}").FontSize(9).FontColor(Gris);
            // The rule uses the same blue as the title and separates the header from the content.
            col.Item().PaddingTop(4).LineHorizontal(1).LineColor(BleuPrimaire);
        });
    }

    /// <summary>
    /// Draws a thin grey rule and then a row of two equal halves: generation time on the left,
    /// fixed text aligned right.
    /// </summary>
    private static void EnPiedRapport(IContainer container)
    {
        // The rule and the text row are stacked in a single column.
        container.Column(col =>
        {
            // A half-point grey rule separates the footer from the page content.
            col.Item().LineHorizontal(0.5f).LineColor(Gris);
            // The two relative items share the footer width equally.
            col.Item().Row(row =>
            {
                // DateTime.Now is read while the footer is being built, so the stamp is the local
                // time of generation to the minute.
                row.RelativeItem().Text($"Documents comptables - {DateTime.Now:dd/MM/yyyy HH:mm}")
                    .FontSize(7.5f).FontColor(Gris);
                row.RelativeItem().AlignRight().Text("Caisse365 - © 2026 - Rapport comptable")
                    .FontSize(7.5f).FontColor(Gris);
            });
        });
    }

    /// <summary>
    /// Draws a framed block with a shaded title over a two-column table. Each tuple gives a label,
    /// an already-formatted value and the colour of that value.
    /// </summary>
    private static void Section(IContainer container, string titre, (string libelle, string valeur, string couleur)[] lignes)
    {
        // A half-point rounded grey border with 6 points of padding frames the whole block.
        container.Border(0.5f).BorderColor(Gris).CornerRadius(4).Padding(6).Column(col =>
        {
            // The shaded title bar uses GrisClair so it stands apart from the rows below.
            col.Item().Background(GrisClair).Padding(4).Text(titre).Bold().FontSize(9);
            // The table uses the same 3 to 1.5 column ratio as the income statement, so both line
            // up alike.
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(cols =>
                {
                    cols.RelativeColumn(3f);
                    cols.RelativeColumn(1.5f);
                });

                // Rows are drawn in the order of the array, two cells each.
                foreach (var ligne in lignes)
                {
                    // The tuple is split into its three parts so each can be tested and styled
                    // separately.
                    var (libelle, valeur, couleur) = ligne;
                    // Bold applies only when the label matches these texts. The sub-item labels
                    // passed by the report start with spaces and match none of them, so they stay
                    // in normal weight.
                    var isGras = libelle.Contains("RESULTAT") || libelle.Contains("MARGE BRUTE") || libelle == "Chiffre d'affaires" || libelle == "Total charges";
                    // A label that starts with four spaces is drawn in grey. Any other label is
                    // drawn in dark grey.
                    var style = TextStyle.Default.FontSize(9).FontColor(libelle.StartsWith("    ") ? Gris : "#1F2937");

                    // A bold row takes the tuple's colour for its label too, replacing the grey or
                    // dark-grey choice.
                    if (isGras)
                        style = TextStyle.Default.FontSize(9.5f).Bold().FontColor(couleur);

                    // Labels starting with two or more spaces get 20 points of indent, in addition
                    // to the spaces that are printed.
                    table.Cell().Padding(3).PaddingHorizontal(libelle.StartsWith("    ") || libelle.StartsWith("  ") ? 20f : 0f).Text(libelle).Style(style);
                    // The value always uses the tuple's colour, whether or not the row is bold.
                    table.Cell().Padding(3).AlignRight().Text(valeur).Style(TextStyle.Default.FontSize(9).FontColor(couleur));
                }
            });
        });
    }

    // ============================================================
    // SECTION TRESORERIE - Encaissements par mode de paiement
    // ============================================================

    /// <summary>
    /// Tableau des encaissements effectifs de la période, regroupés par mode de paiement.
    /// </summary>
    private static void TableauEncaissements(
        TableDescriptor table,
        List<(ModeEncaissement mode, int nb, decimal total)> encaissementsParMode,
        decimal encaissementTotal,
        string devise)
    {
        // Four columns in a 2.5 : 1.5 : 1.5 : 1.5 ratio: the mode name gets the widest one.
        table.ColumnsDefinition(cols =>
        {
            cols.RelativeColumn(2.5f);
            cols.RelativeColumn(1.5f);
            cols.RelativeColumn(1.5f);
            cols.RelativeColumn(1.5f);
        });

        // En-tête du tableau
        table.Cell().Background("#E0E7FF").Padding(3).Text("Mode de paiement").Bold().FontSize(8.5f);
        // Header cells share the same light blue background and are aligned right above the
        // numeric columns.
        table.Cell().Background("#E0E7FF").Padding(3).AlignRight().Text("Nb ventes").Bold().FontSize(8.5f);
        // The currency label appears in the header as well as after each amount.
        table.Cell().Background("#E0E7FF").Padding(3).AlignRight().Text("Total " + devise).Bold().FontSize(8.5f);
        // The share column holds each mode's percentage of the total received.
        table.Cell().Background("#E0E7FF").Padding(3).AlignRight().Text("Part").Bold().FontSize(8.5f);

        // Lignes par mode
        foreach (var (mode, nb, total) in encaissementsParMode)
        {
            // The enum member name is printed as it is, with no translation.
            var libelle = mode.ToString();
            // Rows for the Inconnu mode are only marked by a grey percentage. Their count and
            // amount are printed like every other row.
            var isHistorique = mode == ModeEncaissement.Inconnu;
            // Share = total / encaissementTotal × 100. For example, 250,000 out of 1,000,000 gives
            // 25.0%. A total of zero or less gives 0%, which avoids dividing by zero.
            var part = encaissementTotal > 0 ? (total / encaissementTotal * 100) : 0m;

            // Each mode adds exactly four cells, matching the four columns.
            table.Cell().Padding(3).Text(libelle).FontSize(9);
            // The number of sales is printed as a plain integer.
            table.Cell().Padding(3).AlignRight().Text($"{nb}").FontSize(9);
            // Amounts are rounded to whole units with thousands separators.
            table.Cell().Padding(3).AlignRight().Text($"{total:N0} {devise}").FontSize(9);
            // Apart from Inconnu rows, the share is drawn in BleuPrimaire.
            table.Cell().Padding(3).AlignRight().Text($"{part:N1}%")
                .FontSize(8.5f).FontColor(isHistorique ? Gris : BleuPrimaire);
        }

        // Ligne de total
        table.Cell().BorderTop(1).BorderColor(Gris).Padding(4).Text("TOTAL ENCAISSÉ").Bold().FontSize(9.5f);
        // The empty cell leaves the sales-count column blank on the total row. No overall count is
        // printed.
        table.Cell().BorderTop(1).BorderColor(Gris).Padding(4).Text("");
        // The total shown is the caller's value, not the sum of the rows.
        table.Cell().BorderTop(1).BorderColor(Gris).Padding(4).AlignRight()
            .Text($"{encaissementTotal:N0} {devise}").Bold().FontSize(11).FontColor(BleuPrimaire);
        // "100%" is fixed text. It is printed even when the row shares do not add up to 100 or the
        // total is zero.
        table.Cell().BorderTop(1).BorderColor(Gris).Padding(4).AlignRight()
            .Text("100%").Bold().FontSize(9.5f).FontColor(BleuPrimaire);
    }

    /// <summary>
    /// Bloc informatif : cumul de l'historique (paiements enregistrés avant
    /// l'activation de ModeEncaissement). Ne s'affiche que si l'historique existe.
    /// </summary>
    private static void ColonneEncaissementHistorique(
        ColumnDescriptor col,
        List<(string modePaiement, decimal montant)> paiementsParModeHistorique,
        decimal encaissementHistoriqueTotal,
        string devise)
    {
        // Returns without adding anything when the historical total is zero or negative, so the
        // block only appears when there is a positive historical amount.
        if (encaissementHistoriqueTotal <= 0m)
            return;

        // The block sits in the same framed style as the other sections.
        col.Item().Border(0.5f).BorderColor(Gris).CornerRadius(4).Padding(6).Column(inner =>
        {
            // The heading has an amber background to set it apart from the current payment-mode
            // table next to it.
            inner.Item().Background("#FEF3C7").Padding(4).Column(h =>
            {
                // The heading states that these amounts date from before payment modes were
                // recorded.
                h.Item().Text("ENCAISSEMENT HISTORIQUE (AVANT ACTIVATION DU MODE D'ENCAISSEMENT)").Bold().FontSize(9);
                // The smaller grey line explains that these sales are not assigned to any mode.
                h.Item().Text("Ventes enregistrées avant l'activation du multi-modes (LEGACY) — non affectées à un mode")
                    .FontSize(7).FontColor(Gris);
            });

            // Only the historical total is printed here, with no breakdown by mode.
            inner.Item().Padding(6).Row(r =>
            {
                // The label and the amount share the row in two equal halves.
                r.RelativeItem().Text("Total encaissé sur l'historique").Bold().FontSize(9.5f);
                // The amount uses a dark amber colour that matches the amber heading.
                r.RelativeItem().AlignRight().Text($"{encaissementHistoriqueTotal:N0} {devise}")
                    .Bold().FontSize(11).FontColor("#B45309");
            });
        });
    }

    // ============================================================
    // SECTION SYNTHESE COMPTABLE - liste des journaux comptables generes
    // ============================================================

    private static void SectionSyntheseComptable(IContainer container, List<string> journaux)
    {
        // The journal summary uses the same framed block with a shaded title as Section.
        container.Border(0.5f).BorderColor(Gris).CornerRadius(4).Padding(6).Column(col =>
        {
            // The title bar uses GrisClair, like the other framed sections.
            col.Item().Background(GrisClair).Padding(4).Text("SYNTHESE COMPTABLE DES JOURNAUX GENERES").Bold().FontSize(9);
            // The journal names are laid out inside the padded inner column.
            col.Item().Padding(6).Column(c =>
            {
                // Distribution en deux colonnes pour gain de place
                var half = (journaux.Count + 1) / 2;
                // The two halves sit side by side in one row, with a fixed 20-point gap between
                // them.
                c.Item().Row(row =>
                {
                    // The left column takes the first half of the entries, rounded up. With 5
                    // journals, half = (5 + 1) / 2 = 3, so 3 go left and 2 go right.
                    row.RelativeItem().Column(left =>
                    {
                        // Each entry is printed with a bullet at 9 points.
                        foreach (var j in journaux.Take(half))
                            left.Item().Text($"• {j}").FontSize(9);
                    });
                    // This fixed gap keeps the two lists apart.
                    row.ConstantItem(20);
                    // The right column gets whatever is left. With a single journal, half = 1, so
                    // the right column stays empty.
                    row.RelativeItem().Column(right =>
                    {
                        // Skip(half) starts exactly where Take(half) stopped, so every journal is
                        // printed once.
                        foreach (var j in journaux.Skip(half))
                            right.Item().Text($"• {j}").FontSize(9);
                    });
                });
            });
        });
    }

    // ============================================================
    // TABLEAU TOP ARTICLES
    // ============================================================

    private static void TableauTopArticles(IContainer container,
        List<(string ref_, string designation, int qte, decimal montant)> articles, string devise)
    {
        // The top-articles table uses the same framed style as the other sections.
        container.Border(0.5f).BorderColor(Gris).CornerRadius(4).Padding(6).Column(col =>
        {
            // The title announces ten items, which matches Take(10) below.
            col.Item().Background(GrisClair).Padding(4)
                .Text("TOP 10 ARTICLES LES PLUS VENDUS").Bold().FontSize(9);

            // The reference, quantity and amount columns have fixed widths. The designation column
            // takes all the remaining width.
            col.Item().Table(table =>
            {
                // Column widths are set once for the whole table.
                table.ColumnsDefinition(cols =>
                {
                    // The reference column is fixed at 50 points.
                    cols.ConstantColumn(50);
                    // The designation column is the only relative one, so it stretches to fill the
                    // row.
                    cols.RelativeColumn(3);
                    // The quantity and amount columns are fixed at 60 and 80 points.
                    cols.ConstantColumn(60);
                    cols.ConstantColumn(80);
                });

                // The header row is BleuPrimaire with text in the Blanc colour.
                table.Cell().Background(BleuPrimaire).Padding(4).Text("Ref").Bold().FontColor(Blanc).FontSize(8);
                // Header cells are filled in the same order as the columns.
                table.Cell().Background(BleuPrimaire).Padding(4).Text("Designation").Bold().FontColor(Blanc).FontSize(8);
                // The quantity header is aligned right above its numbers.
                table.Cell().Background(BleuPrimaire).Padding(4).AlignRight().Text("Qte").Bold().FontColor(Blanc).FontSize(8);
                // The amount header is aligned right as well.
                table.Cell().Background(BleuPrimaire).Padding(4).AlignRight().Text("Montant").Bold().FontColor(Blanc).FontSize(8);

                // This flag alternates the row background to create stripes.
                var alt = false;
                // Only the first ten entries are drawn, in the order the caller supplied. Any
                // further entries are ignored.
                foreach (var (ref_, designation, qte, montant) in articles.Take(10))
                {
                    // The first row is plain and the second is light grey, and the pattern then
                    // repeats.
                    var bg = alt ? "#F9FAFB" : Blanc;
                    // Rows use text slightly smaller than the page default.
                    table.Cell().Background(bg).Padding(3).Text(ref_).FontSize(8.5f);
                    // The designation is printed as given.
                    table.Cell().Background(bg).Padding(3).Text(designation).FontSize(8.5f);
                    // The quantity is printed as a plain integer.
                    table.Cell().Background(bg).Padding(3).AlignRight().Text($"{qte}").FontSize(8.5f);
                    // The amount carries the report's currency label.
                    table.Cell().Background(bg).Padding(3).AlignRight().Text($"{montant:N0} {devise}").FontSize(8.5f);
                    // The flag flips after every row, which produces the alternating stripes.
                    alt = !alt;
                }
            });
        });
    }
}
