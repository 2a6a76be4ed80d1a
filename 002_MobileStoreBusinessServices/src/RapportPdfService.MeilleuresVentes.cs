/*
 * Builds a PDF report of the ten best-selling articles over a date window, writes it to the
 * reports folder and returns its path. Shop parameters supply the currency and shop name. Every
 * sale in the window is fetched, its lines are grouped by article, and each group is matched to
 * the article catalogue by Id. The header totals cover only the ten ranked articles. QuestPDF lays
 * out a header with three summary boxes, a six-column ranked table, and a footer built by
 * BuildFooter.
 */
using MobileStore.Core.Entities;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

public partial class RapportPdfService
{
    public async Task<string> GenererRapportMeilleuresVentes(DateTime? dateDebut = null, DateTime? dateFin = null)
    {
        var p = await ResolveParamsAsync();
        // Blank or missing currency falls back to FCFA so the amounts always carry a unit.
        var devise = string.IsNullOrWhiteSpace(p.Devise) ? "FCFA" : p.Devise;

        var debut = dateDebut ?? DateTime.Today.AddDays(-30);
        var fin = dateFin ?? DateTime.Today.AddDays(1);

        // Page 1 with a page size of int.MaxValue asks for every sale in the window in a single
        // page.
        var ventes = (await _venteService.GetPagedAsync(1, int.MaxValue, debut, fin)).ToList();
        // The catalogue is keyed by Id so each sale-line group finds its article in one lookup.
        var articles = (await _articleService.GetAllAsync()).ToDictionary(a => a.Id);

        // Null Lignes count as empty. Ranking is by quantity, then by revenue: two articles with 5
        // units each and revenue 100 and 80 rank in that order. Only the first 10 are kept.
        var top = ventes
            .SelectMany(v => v.Lignes ?? Enumerable.Empty<LigneVente>())
            .GroupBy(l => l.ArticleId)
            .Select(g =>
            {
                // When the article is absent, a stays null and the fallbacks apply: reference
                // ART-{id}, "Article inconnu" and stock 0. Revenue is the sum of unit price times
                // quantity.
                articles.TryGetValue(g.Key, out var a);
                return new
                {
                    ArticleId = g.Key,
                    Reference = a?.Reference ?? $"ART-{g.Key}",
                    Designation = a?.Designation ?? "Article inconnu",
                    StockActuel = a?.StockActuel ?? 0,
                    QuantiteVendue = g.Sum(x => x.Quantite),
                    ChiffreAffairesHT = g.Sum(x => x.PrixUnitaire * x.Quantite)
                };
            })
            .OrderByDescending(x => x.QuantiteVendue)
            .ThenByDescending(x => x.ChiffreAffairesHT)
            .Take(10)
            .ToList();

        // Both totals add up only the kept rows, not all sales in the window.
        var totalQte = top.Sum(x => x.QuantiteVendue);
        var caHt = top.Sum(x => x.ChiffreAffairesHT);

        // The timestamp is to the second, so two runs in the same second get the same file name.
        var path = Path.Combine(GetDossierRapports(p), $"Top_Ventes_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                page.Header().Column(col =>
                {
                    col.Item().Text(p.NomBoutique).FontSize(16).Bold().FontColor(BleuPrimaire);
                    col.Item().Text("TOP 10 DES MEILLEURES VENTES").FontSize(11).FontColor(Orange);
                    col.Item().Text($"Période : {debut:dd/MM/yyyy} au {fin.AddDays(-1):dd/MM/yyyy}").FontSize(9).FontColor(Gris);
                    col.Item().PaddingVertical(8).LineHorizontal(1).LineColor(Orange);

                    col.Item().PaddingTop(8).Row(row =>
                    {
                        row.RelativeItem().Background("#EFF6FF").Padding(10).Column(c =>
                        {
                            c.Item().Text("Top articles").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{top.Count}").FontSize(16).Bold().FontColor(BleuPrimaire);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#F0FDF4").Padding(10).Column(c =>
                        {
                            c.Item().Text("Quantités vendues").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{totalQte:N0}").FontSize(16).Bold().FontColor(Vert);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#FFF7ED").Padding(10).Column(c =>
                        {
                            c.Item().Text("CA HT Top 10").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{caHt:N0} {devise}").FontSize(16).Bold().FontColor(OrangeFonce);
                        });
                    });
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The widths are relative and sum to 7.4, so Désignation gets about 36% of
                        // the table width.
                        columns.RelativeColumn(0.6f);
                        columns.RelativeColumn(1f);
                        columns.RelativeColumn(2.7f);
                        columns.RelativeColumn(1f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(0.9f);
                    });

                    table.Header(header =>
                    {
                        var style = TextStyle.Default.FontSize(8).Bold().FontColor(Colors.White);
                        foreach (var h in new[] { "#", "Réf", "Désignation", "Qté vendue", "CA HT", "Stock" })
                            header.Cell().Background(BleuPrimaire).Padding(5).Text(h).Style(style);
                    });

                    var rank = 1;
                    foreach (var item in top)
                    {
                        // Rows alternate in colour: odd ranks are white and even ranks use
                        // GrisClair.
                        var bg = (rank - 1) % 2 == 0 ? (string)Colors.White : GrisClair;
                        table.Cell().Background(bg).Padding(4).AlignCenter().Text($"{rank}").FontSize(8).Bold();
                        table.Cell().Background(bg).Padding(4).Text(item.Reference).FontSize(8);
                        table.Cell().Background(bg).Padding(4).Text(item.Designation).FontSize(8);
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{item.QuantiteVendue:N0}").FontSize(8).Bold().FontColor(Vert);
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{item.ChiffreAffairesHT:N0}").FontSize(8);
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{item.StockActuel}").FontSize(8);
                        rank++;
                    }
                });

                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(path);

        // The caller receives the full path of the PDF just written.
        return path;
    }
}
