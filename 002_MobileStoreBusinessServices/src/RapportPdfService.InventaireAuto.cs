/*
 * Builds an automatic stock inventory PDF and saves it to disk. It loads every article through
 * _articleService and sorts them. It then computes stock totals and a per-category summary, and
 * lays out one landscape QuestPDF document. The header holds shop details, six summary cards and
 * the category table. The body table has one row per article, and the footer comes from
 * BuildFooter. A small helper maps ModePaiement values to display labels and falls back to the
 * enum name.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
using MobileStore.Data.Context;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

/// <summary>
/// Service de génération de rapports PDF professionnels pour MobileStore.
/// Utilise QuestPDF pour la génération native en C#.
/// </summary>
public partial class RapportPdfService
{
    // ==================== INVENTAIRE AUTO ====================
    public async Task<string> GenererRapportInventaireAuto()
    {
        // Builds the stock report from every article and writes it to a timestamped PDF in the
        // auto-inventory folder, then returns the file path. A blank currency setting falls back
        // to FCFA.
        var params_ = await ResolveParamsAsync();
        var devise = string.IsNullOrWhiteSpace(params_.Devise) ? "FCFA" : params_.Devise;

        // Articles without a category sort under the key ZZZ, which puts them after any category
        // whose name sorts before it. Within a category, articles are ordered by designation, and
        // this order is kept for the detail table.
        var articles = (await _articleService.GetAllAsync())
            .OrderBy(a => a.Categorie?.Nom ?? "ZZZ").ThenBy(a => a.Designation)
            .ToList();

        // Each value figure is price times current stock. For example, a purchase price of 1500
        // with 4 in stock adds 6000 to valeurAchat. Negative stock lowers the totals.
        int totalRefs = articles.Count;
        int totalPieces = articles.Sum(a => a.StockActuel);
        decimal valeurAchat = articles.Sum(a => a.PrixAchatHT * a.StockActuel);
        decimal valeurVente = articles.Sum(a => a.PrixVenteHT * a.StockActuel);
        // Counts articles at or below their minimum, negative stock included, as the category
        // rows do. A zero-stock article is counted here and also in stockZero.
        int enRupture = articles.Count(a => a.StockActuel <= a.StockMinimum);
        // Only an exact zero counts here, so an article at -1 appears in enRupture but not in
        // stockZero.
        int stockZero = articles.Count(a => a.StockActuel == 0);

        // Grouper par catégorie
        var parCategorie = articles.GroupBy(a => a.Categorie?.Nom ?? "Sans categorie")
            .Select(g => new { Categorie = g.Key, NbRefs = g.Count(), NbPieces = g.Sum(a => a.StockActuel), ValeurAchat = g.Sum(a => a.PrixAchatHT * a.StockActuel), EnRupture = g.Count(a => a.StockActuel <= a.StockMinimum) })
            .OrderByDescending(x => x.ValeurAchat).ToList();

        // The name is precise to the second, so two runs in the same second give the same path.
        // Written where AutoInventaireService looks for the monthly reports.
        Directory.CreateDirectory(AutoInventaireService.DossierInventaires);
        var cheminFichier = Path.Combine(AutoInventaireService.DossierInventaires, $"Inventaire_Auto_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

        // GeneratePdf writes the file synchronously before the method returns. QuestPDF spreads
        // this single page definition over as many pages as the article table needs.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape leaves room for the eleven detail columns.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

                // QuestPDF repeats the page header on every page, so the summary cards and the
                // category table appear on each one.
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text(params_.NomBoutique).Bold().FontSize(16).FontColor(BleuPrimaire);
                            c.Item().Text("INVENTAIRE AUTOMATIQUE DU STOCK").FontSize(11).FontColor(BleuAccent);
                            // The letter a is not a .NET date specifier, so it is printed
                            // literally. Day and month names follow the current culture.
                            c.Item().Text($"Date : {DateTime.Now:dddd dd MMMM yyyy a HH:mm}").FontSize(9).FontColor(Gris);
                        });
                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().Text($"References : {totalRefs}").FontColor(Gris);
                            c.Item().Text($"Pieces en stock : {totalPieces:N0}").FontColor(Gris);
                            // N0 rounds to whole units and adds culture group separators. For
                            // example, 1234567.4 prints as 1,234,567 under en-US.
                            c.Item().Text($"Valeur (achat) : {valeurAchat:N0} {devise}").Bold().FontColor(BleuPrimaire);
                        });
                    });
                    col.Item().PaddingVertical(6).LineHorizontal(1).LineColor(BleuAccent);

                    // Tableau synthese
                    col.Item().PaddingTop(6).Row(row =>
                    {
                        // Six equal-width cards are separated by empty 6-point spacer items.
                        CarteSynthese(row.RelativeItem(1), "References", $"{totalRefs}", "#EFF6FF", BleuPrimaire);
                        row.ConstantItem(6);
                        CarteSynthese(row.RelativeItem(1), "Pieces totales", $"{totalPieces:N0}", "#F0FDF4", Vert);
                        row.ConstantItem(6);
                        CarteSynthese(row.RelativeItem(1), "Valeur achat", $"{valeurAchat:N0} {devise}", "#EFF6FF", BleuPrimaire);
                        row.ConstantItem(6);
                        CarteSynthese(row.RelativeItem(1), "Valeur vente", $"{valeurVente:N0} {devise}", "#F0FDF4", Vert);
                        row.ConstantItem(6);
                        CarteSynthese(row.RelativeItem(1), "En rupture", $"{enRupture}", "#FEF2F2", Rouge);
                        row.ConstantItem(6);
                        CarteSynthese(row.RelativeItem(1), "Stock zero", $"{stockZero}", "#FEF2F2", Rouge);
                    });

                    // Section par categorie
                    if (parCategorie.Any())
                    {
                        // This section is only reached when there is at least one article, because
                        // every article falls into some group.
                        col.Item().PaddingTop(8).Text("RESUME PAR CATEGORIE").Bold().FontSize(8).FontColor(BleuPrimaire);
                        col.Item().PaddingTop(3).Table(tCat =>
                        {
                            // The five weights must match the five header cells and the five cells
                            // written per category. QuestPDF fills the cells row by row, so a
                            // mismatch would shift the columns.
                            tCat.ColumnsDefinition(c => { c.RelativeColumn(2); c.RelativeColumn(0.8f); c.RelativeColumn(0.8f); c.RelativeColumn(1.2f); c.RelativeColumn(0.7f); });
                            var hs = TextStyle.Default.Bold().FontSize(7).FontColor(Colors.White);
                            tCat.Header(h => { h.Cell().Background(BleuPrimaire).Padding(3).Text("Categorie").Style(hs); h.Cell().Background(BleuPrimaire).Padding(3).Text("Refs").Style(hs); h.Cell().Background(BleuPrimaire).Padding(3).Text("Pieces").Style(hs); h.Cell().Background(BleuPrimaire).Padding(3).Text("Valeur").Style(hs); h.Cell().Background(BleuPrimaire).Padding(3).Text("Ruptures").Style(hs); });
                            // The rows follow parCategorie, which is ordered by purchase value
                            // with the highest first.
                            foreach (var cat in parCategorie)
                            {
                                tCat.Cell().Padding(2).Text(cat.Categorie).FontSize(7);
                                tCat.Cell().Padding(2).AlignRight().Text($"{cat.NbRefs}").FontSize(7);
                                tCat.Cell().Padding(2).AlignRight().Text($"{cat.NbPieces}").FontSize(7);
                                tCat.Cell().Padding(2).AlignRight().Text($"{cat.ValeurAchat:N0}").FontSize(7).Bold();
                                // The count turns red as soon as any article in the category is at
                                // or below its minimum.
                                tCat.Cell().Padding(2).AlignRight().Text($"{cat.EnRupture}").FontSize(7).FontColor(cat.EnRupture > 0 ? Rouge : Vert);
                            }
                        });
                    }
                });

                // The header row of this table is repeated at the top of each page that the table
                // spans.
                page.Content().PaddingTop(6).Table(table =>
                {
                    // Adding a column requires a new weight here, a new label in the header array
                    // and a new cell in the row loop, so that all three stay at eleven.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.0f);   // Ref
                        columns.RelativeColumn(2.8f);  // Designation
                        columns.RelativeColumn(1.3f);  // Categorie
                        columns.RelativeColumn(0.8f);  // Marque
                        columns.RelativeColumn(1.0f);  // PA
                        columns.RelativeColumn(1.0f);  // PV
                        columns.RelativeColumn(0.7f);  // Stock
                        columns.RelativeColumn(0.7f);  // Min
                        columns.RelativeColumn(0.7f);  // Max
                        columns.RelativeColumn(1.1f);  // Valeur
                        columns.RelativeColumn(0.8f);  // Etat
                    });

                    table.Header(header =>
                    {
                        var style = TextStyle.Default.Bold().FontSize(7).FontColor(Colors.White);
                        foreach (var h in new[] { "Ref", "Designation", "Categorie", "Marque", "P.Achat", "P.Vente", "Stock", "Min", "Max", "Valeur", "Etat" })
                            header.Cell().Background(BleuPrimaire).Padding(4).Text(h).Style(style);
                    });

                    // This counter drives the alternating row background.
                    int rowIdx = 0;
                    foreach (var a in articles)
                    {
                        // The cast gives both branches of the conditional the same type.
                        var bg = rowIdx % 2 == 0 ? (string)Colors.White : GrisClair;
                        bool enRuptF = a.StockActuel <= a.StockMinimum;
                        bool isZero = a.StockActuel == 0;
                        // The zero check is evaluated first. Stock 0 with a minimum of 2 shows
                        // VIDE in red, and stock 2 with a minimum of 2 shows ALERTE in orange.
                        // Stock 3 with a minimum of 2 shows OK in green, and stock -1 with a
                        // minimum of 0 shows ALERTE.
                        var etat = isZero ? "VIDE" : enRuptF ? "ALERTE" : "OK";
                        var colEtat = isZero ? Rouge : enRuptF ? Orange : Vert;

                        table.Cell().Background(bg).Padding(3).Text(a.Reference).FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(a.Designation).FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(a.Categorie?.Nom ?? "").FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(a.Marque?.Nom ?? "").FontSize(7);
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{a.PrixAchatHT:N0}").FontSize(7);
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{a.PrixVenteHT:N0}").FontSize(7);
                        // The stock figure uses the same color rule as the Etat column, except
                        // that OK rows are printed in black.
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{a.StockActuel}").FontSize(7).Bold().FontColor(isZero ? Rouge : enRuptF ? Orange : (string)Colors.Black);
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{a.StockMinimum}").FontSize(7);
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{a.StockMaximum}").FontSize(7);
                        // This is the same product summed into valeurAchat, so the column totals
                        // the header value before rounding.
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{a.PrixAchatHT * a.StockActuel:N0}").FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(etat).FontSize(7).Bold().FontColor(colEtat);
                        rowIdx++;
                    }
                });

                // BuildFooter supplies the footer content on every page.
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(cheminFichier);

        // The returned path points to the file that was just written.
        return cheminFichier;
    }

    /// <summary>
    /// Turns a payment mode into its French display label, and any value not listed falls back to
    /// its enum name. GenererRapportInventaireAuto does not use it.
    /// </summary>
    private static string FormatModePaiementLabel(ModePaiement mode) => mode switch
    {
        ModePaiement.Especes => "Espèces",
        ModePaiement.OrangeMoney => "Orange Money",
        ModePaiement.Wave => "Wave",
        ModePaiement.MtnMoney => "MTN Money",
        ModePaiement.CarteBancaire => "Carte bancaire",
        ModePaiement.Credit => "Crédit client",
        _ => mode.ToString()
    };
}
