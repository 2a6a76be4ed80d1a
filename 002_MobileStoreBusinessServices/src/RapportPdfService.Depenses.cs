/*
 * Builds a landscape A4 PDF that lists the non-deleted expenses in a date range and returns the
 * path of the written file. The method loads shop settings, expenses and users first. It then
 * computes totals, groupings by category and by payment mode, and an average in memory. Only after
 * that does it describe the document, which QuestPDF renders to disk in one call at the end. The
 * header carries the summary cards and the category table, and the content carries one row per
 * expense.
 */
using MobileStore.Core.Entities;
using MobileStore.Data;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.IO;

namespace MobileStore.Business.Services;

/// <summary>
/// Générateur de rapports PDF d'analyse pour le gestionnaire.
/// Utilise QuestPDF pour produire des documents en français
/// (paysage A4, en-tête, tableau, totaux par catégorie, etc.).
/// </summary>
public partial class RapportPdfService
{
    // ───────────────────────── Rapport : Dépenses ─────────────────────────
    public async Task<string> GenererRapportDepenses(DateTime? dateDebut = null, DateTime? dateFin = null)
    {
        // Shop settings supply the shop name, the currency and the output folder; a blank currency
        // falls back to FCFA.
        var p = await ResolveParamsAsync();
        var devise = string.IsNullOrWhiteSpace(p.Devise) ? "FCFA" : p.Devise;
        // With no start date, the range starts at midnight on the first day of the current month.
        var debut = dateDebut ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        // The end bound is exclusive, so the default of now plus one day keeps every expense dated
        // today, whatever its time.
        var fin = dateFin ?? DateTime.Now.AddDays(1);

        // Soft-deleted expenses are excluded, and rows are sorted newest first in memory; both the
        // detail table and the tie order of the groupings follow this order.
        var depenses = (await _uow.Depenses.FindAsync(d =>
            d.EstSupprime == false && d.DateDepense >= debut && d.DateDepense < fin))
            .OrderByDescending(d => d.DateDepense)
            .ToList();
        // Deleted users are left out of this lookup, so their expenses show the "#Id" fallback in
        // the last column.
        var utilisateurs = (await _uow.Utilisateurs.FindAsync(u => u.EstSupprime == false))
            .ToDictionary(u => u.Id, u => (u.Nom + " " + u.Prenom).Trim());

        var totalDepenses = depenses.Sum(d => d.Montant);
        var nbDepenses = depenses.Count;

        // Groups are sorted by amount descending, so index 0 is the category shown as the main
        // one; among equal totals, the first group in the date order wins.
        var parCategorie = depenses.GroupBy(d => d.Categorie)
            .Select(g => new { Categorie = g.Key, Total = g.Sum(d => d.Montant), Count = g.Count() })
            .OrderByDescending(x => x.Total).ToList();

        // This mode grouping is computed but not printed by the layout below.
        var parModePaiement = depenses.GroupBy(d => d.ModePaiement)
            .Select(g => new { Mode = g.Key, Total = g.Sum(d => d.Montant) })
            .OrderByDescending(x => x.Total).ToList();

        // The file name uses the raw bounds, so the default range names the file after tomorrow's
        // date, while the header prints fin minus one day as the last covered day.
        var chemin = Path.Combine(GetDossierRapports(p), $"Depenses_{debut:yyyyMMdd}_{fin:yyyyMMdd}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

                // QuestPDF repeats the header on every page, so the summary cards and the category
                // table appear above each page of detail rows.
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text(p.NomBoutique).Bold().FontSize(16).FontColor(BleuPrimaire);
                            c.Item().Text("RAPPORT DES DEPENSES").FontSize(11).FontColor(Rouge);
                            c.Item().Text($"Periode : {debut:dd/MM/yyyy} au {fin.AddDays(-1):dd/MM/yyyy}").FontSize(9).FontColor(Gris);
                        });
                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().Text($"Edite le : {DateTime.Now:dd/MM/yyyy HH:mm}").FontColor(Gris);
                            c.Item().Text($"Nombre de depenses : {nbDepenses}").FontColor(Gris);
                            c.Item().Text($"Total : {totalDepenses:N0} {devise}").Bold().FontSize(12).FontColor(Rouge);
                        });
                    });
                    col.Item().PaddingVertical(6).LineHorizontal(1).LineColor(Rouge);

                    col.Item().PaddingTop(6).Row(row =>
                    {
                        row.RelativeItem().Background("#FEF2F2").Padding(10).Column(c =>
                        {
                            c.Item().Text("Total depenses").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{totalDepenses:N0} {devise}").Bold().FontSize(16).FontColor(Rouge);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#EFF6FF").Padding(10).Column(c =>
                        {
                            c.Item().Text("Nombre d'operations").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{nbDepenses}").Bold().FontSize(16).FontColor(BleuPrimaire);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#FFF7ED").Padding(10).Column(c =>
                        {
                            c.Item().Text("Depense moyenne").FontSize(8).FontColor(Gris);
                            // The count guard avoids dividing by zero when the range has no
                            // expenses; for example, 3 expenses totalling 45 000 show 15 000.
                            c.Item().Text($"{(nbDepenses > 0 ? totalDepenses / nbDepenses : 0):N0} {devise}").Bold().FontSize(16).FontColor(OrangeFonce);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#F0FDF4").Padding(10).Column(c =>
                        {
                            c.Item().Text("Categorie principale").FontSize(8).FontColor(Gris);
                            c.Item().Text(parCategorie.Any() ? FormatCategorieDepense(parCategorie[0].Categorie) : "—").Bold().FontSize(12).FontColor(Vert);
                        });
                    });

                    // With no expenses there are no groups, so the category section is omitted
                    // entirely rather than drawn as an empty table.
                    if (parCategorie.Any())
                    {
                        col.Item().PaddingTop(8).Text("REPARTITION PAR CATEGORIE").Bold().FontSize(9).FontColor(BleuPrimaire);
                        col.Item().PaddingTop(4).Table(tCat =>
                        {
                            // Four relative widths match the four header cells and the four cells
                            // added per row; cells fill row by row, so any mismatch shifts later
                            // rows.
                            tCat.ColumnsDefinition(c => { c.RelativeColumn(2); c.RelativeColumn(1); c.RelativeColumn(0.6f); c.RelativeColumn(0.8f); });
                            var hStyle = TextStyle.Default.Bold().FontSize(7).FontColor(Colors.White);
                            tCat.Header(h =>
                            {
                                h.Cell().Background(BleuPrimaire).Padding(3).Text("Categorie").Style(hStyle);
                                h.Cell().Background(BleuPrimaire).Padding(3).Text("Montant").Style(hStyle);
                                h.Cell().Background(BleuPrimaire).Padding(3).Text("Nb").Style(hStyle);
                                h.Cell().Background(BleuPrimaire).Padding(3).Text("% Total").Style(hStyle);
                            });
                            foreach (var cat in parCategorie)
                            {
                                // For example, a category totalling 30 000 out of 120 000 gives
                                // 25.0%; a zero total, possible only if all amounts are zero,
                                // prints 0 instead of dividing.
                                var pct = totalDepenses > 0 ? cat.Total / totalDepenses * 100 : 0;
                                tCat.Cell().Padding(2).Text(FormatCategorieDepense(cat.Categorie)).FontSize(7);
                                tCat.Cell().Padding(2).AlignRight().Text($"{cat.Total:N0} {devise}").FontSize(7).Bold();
                                tCat.Cell().Padding(2).AlignRight().Text($"{cat.Count}").FontSize(7);
                                tCat.Cell().Padding(2).AlignRight().Text($"{pct:N1}%").FontSize(7);
                            }
                        });
                    }
                });

                page.Content().PaddingTop(8).Table(table =>
                {
                    // Eight columns, matching the eight header labels below; each loop iteration
                    // must add exactly eight cells to keep rows aligned.
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(1.2f);
                        c.RelativeColumn(1);
                        c.RelativeColumn(1.3f);
                        c.RelativeColumn(2.8f);
                        c.RelativeColumn(1.3f);
                        c.RelativeColumn(1);
                        c.RelativeColumn(1.1f);
                        c.RelativeColumn(1);
                    });

                    // Table headers are repeated by QuestPDF at the top of each page the table
                    // spans.
                    table.Header(header =>
                    {
                        var h = TextStyle.Default.Bold().FontSize(7).FontColor(Colors.White);
                        foreach (var t in new[] { "N. Depense", "Date", "Categorie", "Description", "Beneficiaire", "Montant", "Mode", "Enregistre par" })
                            header.Cell().Background(BleuPrimaire).Padding(4).Text(t).Style(h);
                    });

                    var i = 0;
                    foreach (var d in depenses)
                    {
                        // Even rows are white and odd rows light grey; the cast gives both
                        // branches of the conditional one common type.
                        var bg = i % 2 == 0 ? (string)Colors.White : GrisClair;
                        // If the user is missing from the lookup, user stays null and the cell
                        // below falls back to the numeric id.
                        utilisateurs.TryGetValue(d.UtilisateurId, out var user);
                        table.Cell().Background(bg).Padding(3).Text(d.NumeroDepense).FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(d.DateDepense.ToString("dd/MM/yyyy")).FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(FormatCategorieDepense(d.Categorie)).FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(d.Description).FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(d.Beneficiaire ?? "—").FontSize(7);
                        // The amount is printed without the currency; the currency appears only in
                        // the summary figures and the category table.
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{d.Montant:N0}").FontSize(7).Bold().FontColor(Rouge);
                        table.Cell().Background(bg).Padding(3).Text(FormatModeDepense(d.ModePaiement)).FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(user ?? $"#{d.UtilisateurId}").FontSize(7);
                        i++;
                    }
                });

                // The footer is built by the class's shared BuildFooter.
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(chemin);

        // The returned path is the same one passed to GeneratePdf, so callers can open or attach
        // the file directly.
        return chemin;
    }
}
