/*
 * Builds a landscape A4 PDF report of one calendar month's sales and returns the path of the
 * written file. It reads the shop parameters, fetches every sale in the month through the sale
 * service, groups the sales by day and computes totals for the month. QuestPDF then lays out three
 * parts: a header with the month totals, a table with one row per day, and a footer built by
 * BuildFooter. The TVA setting decides whether totals and averages use the TTC or the HT amount,
 * and whether the table shows separate TVA and TTC columns or a single Total column.
 */
using MobileStore.Core.Entities;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

public partial class RapportPdfService
{
    /// <summary>
    /// Only the year and month of mois are used; its day and time are ignored, and a null value
    /// means the current month.
    /// </summary>
    public async Task<string> GenererRapportVentesMensuelles(DateTime? mois = null)
    {
        var parametres = await ResolveParamsAsync();
        // A null or blank currency in the parameters falls back to "FCFA" for every amount label.
        var devise = string.IsNullOrWhiteSpace(parametres.Devise) ? "FCFA" : parametres.Devise;
        var afficherTva = parametres.TVAActive;

        var m = mois ?? DateTime.Today;
        // The month window runs from the first day of the month to the first day of the next
        // month. For example, any day in mid-March gives debut = 1 March and fin = 1 April.
        var debut = new DateTime(m.Year, m.Month, 1);
        var fin = debut.AddMonths(1);

        // Page 1 with a page size of int.MaxValue loads the whole month in a single call.
        var ventes = (await _venteService.GetPagedAsync(1, int.MaxValue, debut, fin)).ToList();

        // Only days with at least one sale get a row. A sale whose Lignes is null counts as zero
        // articles.
        var ventesParJour = ventes
            .GroupBy(v => v.DateVente.Date)
            .Select(g => new
            {
                Jour = g.Key,
                NbVentes = g.Count(),
                NbArticles = g.Sum(v => v.Lignes?.Sum(l => l.Quantite) ?? 0),
                MontantHT = g.Sum(v => v.MontantHT),
                MontantTVA = g.Sum(v => v.MontantTVA),
                MontantTTC = g.Sum(v => v.MontantTTC),
                Total = g.Sum(v => afficherTva ? v.MontantTTC : v.MontantHT),
                PanierMoyen = g.Any() ? g.Average(v => afficherTva ? v.MontantTTC : v.MontantHT) : 0
            })
            .OrderBy(x => x.Jour)
            .ToList();

        // The month total uses the same TTC-or-HT choice as each day's Total, so the header
        // matches the table's totals column.
        var caTotal = ventes.Sum(v => afficherTva ? v.MontantTTC : v.MontantHT);
        var nbVentes = ventes.Count;
        var nbArticles = ventes.Sum(v => v.Lignes?.Sum(l => l.Quantite) ?? 0);

        var dossier = GetDossierRapports(parametres);
        // The file name holds only the year and month, so every report for the same month gets the
        // same name.
        var chemin = Path.Combine(dossier, $"Ventes_Mensuelles_{debut:yyyyMM}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text(parametres.NomBoutique).Bold().FontSize(16).FontColor(BleuPrimaire);
                            // The month name is formatted with the current culture and then
                            // uppercased.
                            c.Item().Text($"RAPPORT DES VENTES MENSUELLES - {debut:MMMM yyyy}".ToUpper()).FontSize(11).FontColor(BleuAccent);
                        });
                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            // fin is the exclusive start of the next month, so one day is taken
                            // off to show the last day of the month.
                            c.Item().Text($"Période : {debut:dd/MM/yyyy} au {fin.AddDays(-1):dd/MM/yyyy}").FontColor(Gris);
                            c.Item().Text($"Ventes : {nbVentes} | Articles : {nbArticles:N0}").FontColor(Gris);
                            c.Item().Text($"{(afficherTva ? "CA TTC" : "CA HT")} : {caTotal:N0} {devise}").FontColor(BleuPrimaire).Bold();
                        });
                    });
                    col.Item().PaddingVertical(8).LineHorizontal(1).LineColor(BleuAccent);

                    col.Item().PaddingTop(8).Row(row =>
                    {
                        row.RelativeItem().Background("#EFF6FF").Padding(10).Column(c =>
                        {
                            c.Item().Text("Nombre de ventes").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{nbVentes}").FontSize(18).Bold().FontColor(BleuPrimaire);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#F0FDF4").Padding(10).Column(c =>
                        {
                            c.Item().Text(afficherTva ? "Chiffre d'affaires TTC" : "Chiffre d'affaires HT").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{caTotal:N0} {devise}").FontSize(18).Bold().FontColor(Vert);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#FFF7ED").Padding(10).Column(c =>
                        {
                            c.Item().Text("Panier moyen").FontSize(8).FontColor(Gris);
                            // The average basket is the month total divided by the number of
                            // sales. With no sales it shows 0 instead of dividing by zero.
                            c.Item().Text($"{(nbVentes > 0 ? caTotal / nbVentes : 0):N0} {devise}").FontSize(18).Bold().FontColor(OrangeFonce);
                        });
                    });
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    // The number of columns must match the cells added to each row: 6 without TVA
                    // and 7 with TVA. The header and the rows below follow the same afficherTva
                    // branch in the same order, because the table fills cells from left to right.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.2f); // Jour
                        columns.RelativeColumn(1f);   // Nb ventes
                        columns.RelativeColumn(1f);   // Articles
                        columns.RelativeColumn(1.2f); // HT
                        if (afficherTva)
                        {
                            columns.RelativeColumn(1.1f); // TVA
                            columns.RelativeColumn(1.2f); // TTC
                        }
                        else
                        {
                            columns.RelativeColumn(1.2f); // Total
                        }
                        columns.RelativeColumn(1.2f); // Panier moyen
                    });

                    table.Header(header =>
                    {
                        var style = TextStyle.Default.FontSize(8).Bold().FontColor(Colors.White);
                        header.Cell().Background(BleuPrimaire).Padding(5).Text("Jour").Style(style);
                        header.Cell().Background(BleuPrimaire).Padding(5).Text("Nb ventes").Style(style);
                        header.Cell().Background(BleuPrimaire).Padding(5).Text("Articles").Style(style);
                        header.Cell().Background(BleuPrimaire).Padding(5).Text("HT").Style(style);
                        if (afficherTva)
                        {
                            header.Cell().Background(BleuPrimaire).Padding(5).Text("TVA").Style(style);
                            header.Cell().Background(BleuPrimaire).Padding(5).Text("TTC").Style(style);
                        }
                        else
                        {
                            header.Cell().Background(BleuPrimaire).Padding(5).Text("Total").Style(style);
                        }
                        header.Cell().Background(BleuPrimaire).Padding(5).Text("Panier moyen").Style(style);
                    });

                    // i counts the rows so the background can alternate: even rows are white and
                    // odd rows use GrisClair.
                    var i = 0;
                    foreach (var r in ventesParJour)
                    {
                        // The cast makes both branches of the conditional strings, so bg can be
                        // passed to Background.
                        var bg = i % 2 == 0 ? (string)Colors.White : GrisClair;
                        table.Cell().Background(bg).Padding(4).Text(r.Jour.ToString("dd/MM/yyyy")).FontSize(8);
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{r.NbVentes}").FontSize(8);
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{r.NbArticles}").FontSize(8);
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{r.MontantHT:N0}").FontSize(8);
                        if (afficherTva)
                        {
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{r.MontantTVA:N0}").FontSize(8);
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{r.MontantTTC:N0}").FontSize(8).Bold();
                        }
                        else
                        {
                            table.Cell().Background(bg).Padding(4).AlignRight().Text($"{r.Total:N0}").FontSize(8).Bold();
                        }
                        // A day's average basket is the mean of the chosen amount over that day's
                        // sales, so it can differ from the day's Total divided by its count only
                        // through rounding in the N0 display.
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{r.PanierMoyen:N0}").FontSize(8);
                        i++;
                    }
                });

                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(chemin);

        // The path is returned only after GeneratePdf has written the file.
        return chemin;
    }
}
