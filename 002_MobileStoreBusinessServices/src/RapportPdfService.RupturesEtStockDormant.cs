/*
 * Builds two stock-alert PDF reports for the shop and returns the path of each written file. Both
 * methods follow the same path: they resolve the shop settings and load the data, filter and sort
 * it in memory, and lay out one A4 document with a header, a seven-column table and a shared
 * footer. The document is then written straight into the reports folder that the settings give.
 * The first report lists articles at or below their minimum stock. The second lists articles that
 * still hold stock but have had no stock movement for a given number of days, and values that idle
 * stock.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services
{
    /// <summary>
    /// Service de génération de rapports PDF
    /// </summary>
    public partial class RapportPdfService
    {
        // ================================================================
        // RAPPORT RUPTURES DE STOCK
        // ================================================================

        /// <summary>
        /// Génère un rapport PDF des articles en rupture ou sous le minimum
        /// </summary>
        public async Task<string> GenererRapportRuptures()
        {
            // The settings are resolved first because they give both the shop name shown in the
            // header and the folder where the file is written.
            var parametres = await ResolveParamsAsync();

            // An article whose stock equals its minimum is included, not only those below it.
            // Sorting ascending puts the emptiest articles, including any at zero or below, at the
            // top of the table.
            var articles = (await _articleService.GetAllAsync())
                .Where(a => a.StockActuel <= a.StockMinimum)
                .OrderBy(a => a.StockActuel)
                .ToList();

            // The file name carries only the day, so every run on the same day targets the same
            // path.
            var cheminFichier = Path.Combine(GetDossierRapports(parametres), $"Ruptures_{DateTime.Now:yyyyMMdd}.pdf");

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    page.Header().Column(col =>
                    {
                        col.Item().Text(parametres.NomBoutique)
                            .Bold().FontSize(16).FontColor(BleuPrimaire);
                        col.Item().Text("ALERTE RUPTURE DE STOCK")
                            .FontSize(12).FontColor(Rouge);
                        col.Item().Text($"Date: {DateTime.Now:dd/MM/yyyy} — {articles.Count} article(s) concerné(s)")
                            .FontSize(9).FontColor(Gris);
                        col.Item().PaddingVertical(8).LineHorizontal(1).LineColor(Rouge);
                    });

                    // The seven relative widths must stay in step with the seven header titles and
                    // the seven cells added per row. QuestPDF fills cells left to right, so a
                    // missing or extra cell shifts every later row.
                    page.Content().PaddingTop(5).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1.5f);
                            columns.RelativeColumn(0.8f);
                            columns.RelativeColumn(0.8f);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1.2f);
                        });

                        table.Header(header =>
                        {
                            var headerStyle = TextStyle.Default.Bold().FontSize(8).FontColor(Colors.White);
                            foreach (var c in new[] { "Ref", "Désignation", "Catégorie", "Stock", "Min", "Manquant", "Fournisseur" })
                            {
                                header.Cell().Background(Rouge).Padding(5).Text(c).Style(headerStyle);
                            }
                        });

                        // The counter exists only to alternate row backgrounds between white and a
                        // light red.
                        int i = 0;
                        foreach (var article in articles)
                        {
                            var bg = i % 2 == 0 ? Colors.White : "#FEF2F2";
                            // The filter guarantees this is zero or positive. For example, a
                            // minimum of 5 and a stock of 2 give 3, shown as "+3", and an article
                            // sitting exactly at its minimum shows "+0".
                            var manquant = article.StockMinimum - article.StockActuel;
                            table.Cell().Background(bg).Padding(4).Text(article.Reference).FontSize(8);
                            table.Cell().Background(bg).Padding(4).Text(article.Designation).FontSize(8);
                            table.Cell().Background(bg).Padding(4).Text(article.Categorie?.Nom ?? "").FontSize(8);
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{article.StockActuel}").FontSize(8).Bold().FontColor(Rouge);
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{article.StockMinimum}").FontSize(8);
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"+{manquant}").FontSize(8).Bold().FontColor(Rouge);
                            // The supplier column always shows a dash; no supplier data is read
                            // here.
                            table.Cell().Background(bg).Padding(4).Text("—").FontSize(8);
                            i++;
                        }
                    });

                    page.Footer().Element(BuildFooter);
                });
            })
            .GeneratePdf(cheminFichier);

            // The caller receives only the path, so it has to open or share the file itself.
            return cheminFichier;
        }

        // ================================================================
        // RAPPORT STOCK DORMANT
        // ================================================================

        /// <summary>
        /// Génère un rapport des articles sans mouvement depuis X jours
        /// </summary>
        public async Task<string> GenererRapportStockDormant(int joursSeuil = 90)
        {
            var parametres = await ResolveParamsAsync();
            // A blank or missing currency in the settings falls back to "FCFA" for the header
            // total.
            var devise = string.IsNullOrWhiteSpace(parametres.Devise) ? "FCFA" : parametres.Devise;

            var articles = (await _articleService.GetAllAsync()).ToList();
            // All active movements are loaded at once and grouped in memory, so no per-article
            // query is needed.
            var mouvements = (await _uow.MouvementsStock.GetAllActiveAsync()).ToList();

            // The cutoff compares whole dates. With the default of 90 days, a last movement
            // exactly 90 days ago equals the cutoff and is excluded, while one 91 days ago is
            // included.
            var limite = DateTime.Today.AddDays(-joursSeuil);

            // Dernier mouvement par article
            var derniersMouvements = mouvements
                .GroupBy(m => m.ArticleId)
                .ToDictionary(g => g.Key, g => g.Max(x => x.DateMouvement));

            // Articles with no stock are skipped because there is nothing idle to value. The
            // remaining ones are kept either when they have never moved or when their latest
            // movement date falls before the cutoff. Sorting longest-idle first, then by
            // designation, puts never-moved articles at the top.
            var dormants = articles
                .Where(a => a.StockActuel > 0)
                .Select(a =>
                {
                    // Articles that never had an active movement get null here, and the table
                    // later shows them as "Jamais".
                    var dernier = derniersMouvements.ContainsKey(a.Id)
                        ? (DateTime?)derniersMouvements[a.Id]
                        : null;
                    // The time part of the movement is dropped so the count is in whole calendar
                    // days. Articles that never moved get 999 as a fixed sort value, not a real
                    // count.
                    var joursSans = dernier.HasValue
                        ? (DateTime.Today - dernier.Value.Date).Days
                        : 999;
                    return new
                    {
                        Article = a,
                        DernierMouvement = dernier,
                        JoursSansMouvement = joursSans,
                        Valeur = a.StockActuel * a.PrixAchatHT
                    };
                })
                .Where(x => !x.DernierMouvement.HasValue || x.DernierMouvement.Value.Date < limite)
                .OrderByDescending(x => x.JoursSansMouvement)
                .ThenBy(x => x.Article.Designation)
                .ToList();

            // The total is the sum of stock times purchase price excluding tax over the listed
            // articles only. For example, 4 units at 2500 and 10 at 300 give 13000.
            var valeurTotale = dormants.Sum(x => x.Valeur);

            var cheminFichier = Path.Combine(GetDossierRapports(parametres), $"Stock_Dormant_{DateTime.Now:yyyyMMdd}.pdf");

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(28);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    page.Header().Column(col =>
                    {
                        col.Item().Text(parametres.NomBoutique)
                            .FontSize(16).Bold().FontColor(BleuPrimaire);
                        col.Item().Text($"STOCK DORMANT ({joursSeuil}+ JOURS SANS MOUVEMENT)")
                            .FontSize(11).FontColor(Orange);
                        // The N0 format shows the value rounded, with no decimals, using group
                        // separators from the current culture.
                        col.Item().Text($"Articles concernés : {dormants.Count} | Valeur immobilisée : {valeurTotale:N0} {devise}")
                            .FontSize(9).FontColor(Gris);
                        col.Item().PaddingVertical(8).LineHorizontal(1).LineColor(Orange);
                    });

                    // As in the shortage report, the column widths, header titles and per-row
                    // cells must all stay at seven.
                    page.Content().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2.7f);
                            columns.RelativeColumn(1.3f);
                            columns.RelativeColumn(0.8f);
                            columns.RelativeColumn(1.2f);
                            columns.RelativeColumn(1.1f);
                            columns.RelativeColumn(1.2f);
                        });

                        table.Header(header =>
                        {
                            var headerStyle = TextStyle.Default.FontSize(8).Bold().FontColor(Colors.White);
                            foreach (var c in new[] { "Ref", "Désignation", "Catégorie", "Stock", "Dernier mouv.", "Jours", "Valeur" })
                            {
                                header.Cell().Background(Orange).Padding(5).Text(c).Style(headerStyle);
                            }
                        });

                        int i = 0;
                        foreach (var d in dormants)
                        {
                            // Even rows are white and odd rows light grey.
                            var bg = i % 2 == 0 ? Colors.White : GrisClair;
                            table.Cell().Background(bg).Padding(4).Text(d.Article.Reference).FontSize(8);
                            table.Cell().Background(bg).Padding(4).Text(d.Article.Designation).FontSize(8);
                            table.Cell().Background(bg).Padding(4).Text(d.Article.Categorie?.Nom ?? "").FontSize(8);
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{d.Article.StockActuel}").FontSize(8);
                            // The date is written in day/month/year order whatever the current
                            // culture is.
                            table.Cell().Background(bg).Padding(4).Text(d.DernierMouvement?.ToString("dd/MM/yyyy") ?? "Jamais").FontSize(8);
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{d.JoursSansMouvement}").FontSize(8).FontColor(Rouge);
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{d.Valeur:N0}").FontSize(8).Bold();
                            i++;
                        }
                    });

                    page.Footer().Element(BuildFooter);
                });
            })
            .GeneratePdf(cheminFichier);

            // As with the shortage report, a second run on the same day reuses the same file name.
            return cheminFichier;
        }
    }
}
