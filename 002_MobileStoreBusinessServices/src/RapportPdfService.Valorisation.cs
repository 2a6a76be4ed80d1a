/*
 * Builds a stock valuation PDF report and returns the path it was written to.
 * GenererRapportValorisation resolves the shop parameters, keeps only articles that have stock,
 * and totals their value at purchase and sale price. It then renders one A4 page: a header with
 * three summary cards, a table with one row per article, and the shared footer. The static helpers
 * draw small title-over-value cards and two-cell label/value table rows with fixed sizes and the
 * shared grey title colour.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Data;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services
{
    public partial class RapportPdfService
    {
        // ════════════════════════════════════════════════════════════════════
        // RAPPORT VALORISATION DU STOCK
        // ════════════════════════════════════════════════════════════════════
        public async Task<string> GenererRapportValorisation()
        {
            var params_      = await ResolveParamsAsync();
            // A blank or whitespace-only currency falls back to "FCFA", so every amount label
            // always carries a currency suffix.
            var devise = string.IsNullOrWhiteSpace(params_.Devise) ? "FCFA" : params_.Devise;
            // Only articles with StockActuel above zero are kept, so zero or negative stock never
            // appears or counts. Sorting by purchase value descending puts the largest holdings
            // first.
            var articles     = (await _articleService.GetAllAsync())
                .Where(a => a.StockActuel > 0)
                .OrderByDescending(a => a.PrixAchatHT * a.StockActuel)
                .ToList();

            // Both totals are sums over the filtered list only. The margin card shows valeurVente
            // minus valeurTotale, which goes negative when sale prices sit below purchase prices.
            // For example, 10 units bought at 1,000 and sold at 1,500 add 10,000 and 15,000, a
            // margin of 5,000.
            decimal valeurTotale  = articles.Sum(a => a.PrixAchatHT * a.StockActuel);
            decimal valeurVente   = articles.Sum(a => a.PrixVenteHT  * a.StockActuel);

            // The file name carries only the day, so a second run on the same day targets the same
            // file in the reports folder.
            var chemin = Path.Combine(GetDossierRapports(params_),
                $"Valorisation_{DateTime.Now:yyyyMMdd}.pdf");

            // GeneratePdf runs synchronously, so the whole render and the file write block this
            // async method until done.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    // En-tête
                    page.Header().Column(col =>
                    {
                        col.Item().Text(params_.NomBoutique)
                            .Bold().FontSize(16).FontColor(BleuPrimaire);
                        col.Item().Text("VALORISATION DU STOCK (CUMP)")
                            .FontSize(11).FontColor(BleuAccent);
                        col.Item().PaddingVertical(5)
                            .LineHorizontal(1).LineColor(BleuAccent);

                        // Résumé haut
                        col.Item().PaddingVertical(8).Row(row =>
                        {
                            // The three cards share the row width equally, separated by two fixed
                            // 10-point gaps.
                            row.RelativeItem().Background("#EFF6FF").Padding(10).Column(c =>
                            {
                                c.Item().Text("Valeur au coût d'achat").FontSize(8).FontColor(Gris);
                                c.Item().Text($"{valeurTotale:N0} {devise}").Bold().FontSize(16).FontColor(BleuPrimaire);
                            });
                            row.ConstantItem(10);
                            row.RelativeItem().Background("#F0FDF4").Padding(10).Column(c =>
                            {
                                c.Item().Text("Valeur au prix de vente").FontSize(8).FontColor(Gris);
                                c.Item().Text($"{valeurVente:N0} {devise}").Bold().FontSize(16).FontColor(Vert);
                            });
                            row.ConstantItem(10);
                            row.RelativeItem().Background("#FFF7ED").Padding(10).Column(c =>
                            {
                                c.Item().Text("Marge potentielle").FontSize(8).FontColor(Gris);
                                c.Item().Text($"{valeurVente - valeurTotale:N0} {devise}").Bold().FontSize(16).FontColor(OrangeFonce);
                            });
                        });
                    });

                    // Tableau
                    page.Content().PaddingTop(10).Table(table =>
                    {
                        // The relative widths add up to 8.5. The designation column, for instance,
                        // gets 3/8.5, about 35% of the table width.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(1);   // Ref
                            cols.RelativeColumn(3);   // Désignation
                            cols.RelativeColumn(0.8f); // Stock
                            cols.RelativeColumn(1.2f); // CUMP
                            cols.RelativeColumn(1.5f); // Valeur
                            cols.RelativeColumn(1);   // Part %
                        });

                        // Entête
                        table.Header(header =>
                        {
                            var headerStyle = TextStyle.Default
                                .Bold().FontSize(8)
                                .FontColor(Colors.White);

                            // Header texts must stay six and in the same order as the columns and
                            // the per-row cells, or labels shift against the data.
                            foreach (var h in new[] { "Ref", "Désignation", "Stock", $"CUMP ({devise})", "Valeur stock", "% Total" })
                            {
                                header.Cell()
                                    .Background(BleuPrimaire)
                                    .Padding(5)
                                    .Text(h)
                                    .Style(headerStyle);
                            }
                        });

                        // The post-increment means the first row (i = 0) is white and the
                        // following rows alternate with GrisClair.
                        int i = 0;
                        foreach (var a in articles)
                        {
                            var bg     = i++ % 2 == 0 ? (string)Colors.White : GrisClair;
                            decimal val = a.PrixAchatHT * a.StockActuel;
                            // The guard avoids dividing by zero when the total purchase value is
                            // 0, for example when there are no articles or all purchase prices are
                            // zero. Otherwise, an item worth 250,000 out of 1,000,000 shows 25.0%.
                            decimal pct = valeurTotale > 0 ? (val / valeurTotale * 100) : 0;

                            // QuestPDF fills table cells left to right and wraps after six, so
                            // each article must add exactly six cells to stay aligned.
                            table.Cell().Background(bg).Padding(4).Text(a.Reference).FontSize(8);
                            table.Cell().Background(bg).Padding(4).Text(a.Designation).FontSize(8);
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{a.StockActuel}").FontSize(8);
                            // The price column shows the article's purchase price rounded to whole
                            // units by N0.
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{a.PrixAchatHT:N0}").FontSize(8);
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{val:N0}").Bold().FontSize(8);
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{pct:N1}%").FontSize(8);
                        }
                    });

                    // Pied de page
                    page.Footer().Element(BuildFooter);
                });
            }).GeneratePdf(chemin);

            return chemin;
        }

        // ════════════════════════════════════════════════════════════════════
        // HELPERS
        // ════════════════════════════════════════════════════════════════════
        internal static void CarteIndicateur(IContainer c, string title, string value, string bg, string color)
        {
            // Draws a title in small grey text over a bold 14-point value, with 8 points of
            // padding on a coloured background.
            c.Background(bg).Padding(8).Column(col =>
            {
                col.Item().Text(title).FontSize(7).FontColor(Gris);
                col.Item().Text(value).Bold().FontSize(14).FontColor(color);
            });
        }

        internal static void CarteResume(IContainer c, string title, string value, string bg, string color)
        {
            // Same layout as CarteIndicateur but with 10 points of padding.
            c.Background(bg).Padding(10).Column(col =>
            {
                col.Item().Text(title).FontSize(7).FontColor(Gris);
                col.Item().Text(value).Bold().FontSize(14).FontColor(color);
            });
        }

        /// <summary>
        /// Adds two cells per call, so calls must come in pairs matching a two-column table: the
        /// label on the left and a bold value aligned right.
        /// </summary>
        private static void LigneIndicateur(TableDescriptor tInd, string label, string value, string? color = null)
        {
            tInd.Cell().Padding(3).Text(label).FontSize(8);
            var textStyle = TextStyle.Default.Bold().FontSize(8);
            // When no colour is given, the value keeps the default text colour.
            if (color != null) textStyle = textStyle.FontColor(color);
            tInd.Cell().Padding(3).AlignRight().Text(value).Style(textStyle);
        }

        internal static void CarteSynthese(IContainer c, string title, string value, string bg, string color)
        {
            // Matches CarteIndicateur exactly: 8 points of padding and the same font sizes and
            // colours.
            c.Background(bg).Padding(8).Column(col =>
            {
                col.Item().Text(title).FontSize(7).FontColor(Gris);
                col.Item().Text(value).Bold().FontSize(14).FontColor(color);
            });
        }
    }
}
