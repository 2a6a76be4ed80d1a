/*
 * Builds two landscape A4 PDF reports with QuestPDF: a supplier directory with outstanding
 * balances, and a list of repair and after-sales files. Each method first resolves the shop
 * parameters, then loads the active records through the unit of work and computes the header
 * totals in memory. It then lays out a title block, a table with alternating row colours and the
 * shared footer, writes the file into the reports folder and returns its path. File names carry
 * only the day, so a second run on the same day writes to the same path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

public partial class RapportPdfService
{
    public async Task<string> GenererRapportFournisseurs()
    {
        var p = await ResolveParamsAsync();
        // A blank or whitespace-only currency setting falls back to FCFA, which is used only in
        // the header summary line.
        var devise = string.IsNullOrWhiteSpace(p.Devise) ? "FCFA" : p.Devise;
        var fournisseurs = (await _uow.Fournisseurs.GetAllActiveAsync()).OrderBy(f => f.RaisonSociale).ToList();
        // Only positive balances count as money owed; credit balances are treated as zero instead
        // of offsetting debts, so balances of 500, -200 and 0 give 500, not 300.
        decimal encours = fournisseurs.Sum(f => f.Solde > 0 ? f.Solde : 0);
        // The Any check is needed because Average throws on an empty sequence, so no suppliers
        // shows 0 days; the average of the integer delays comes back as a double and is cast for
        // N0 formatting.
        decimal delaiMoyen = fournisseurs.Any() ? (decimal)fournisseurs.Average(f => f.DelaiLivraisonJours) : 0;

        // The yyyyMMdd stamp has no time part, so reports generated on the same day share one file
        // name.
        string path = Path.Combine(GetDossierRapports(p), $"Fournisseurs_{DateTime.Now:yyyyMMdd}.pdf");
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape()); page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));
                page.Header().Column(col =>
                {
                    col.Item().Text(p.NomBoutique).Bold().FontSize(16).FontColor(BleuPrimaire);
                    col.Item().Text("RÉPERTOIRE FOURNISSEURS ET ENCOURS").FontSize(11).FontColor(Teal);
                    col.Item().Text($"Fournisseurs : {fournisseurs.Count} | Encours : {encours:N0} {devise} | Délai moyen : {delaiMoyen:N0} jours").FontSize(9).FontColor(Gris);
                    col.Item().PaddingVertical(8).LineHorizontal(1f).LineColor(Teal);
                });
                page.Content().PaddingTop(6).Table(table =>
                {
                    // The seven widths must stay in step with the seven header labels and the
                    // seven cells written per row, or cells shift into the wrong columns.
                    table.ColumnsDefinition(c => { c.RelativeColumn(2.4f); c.RelativeColumn(1.4f); c.RelativeColumn(2.0f); c.RelativeColumn(1.2f); c.RelativeColumn(0.9f); c.RelativeColumn(1.2f); c.RelativeColumn(1.0f); });
                    table.Header(header =>
                    {
                        var hs = TextStyle.Default.FontSize(8).Bold().FontColor(Colors.White);
                        foreach (var h in new[] { "Raison sociale", "Téléphone", "Email", "Ville", "Délai", "Solde", "Statut" })
                            header.Cell().Background(BleuPrimaire).Padding(5).Text(h).Style(hs);
                    });
                    // The row counter drives striping: even rows are white and odd rows light
                    // grey.
                    int i = 0;
                    foreach (var f in fournisseurs)
                    {
                        string bg = i % 2 == 0 ? Colors.White : GrisClair;
                        // The sign of the balance picks both the label and its colour: positive is
                        // to be paid in red, negative is a credit in green, and zero is RAS in
                        // grey.
                        string statut = f.Solde > 0 ? "À payer" : f.Solde < 0 ? "Créditeur" : "RAS";
                        string soldeCol = f.Solde > 0 ? Rouge : (f.Solde < 0 ? Vert : Gris);
                        table.Cell().Background(bg).Padding(4).Text(f.RaisonSociale).FontSize(8);
                        table.Cell().Background(bg).Padding(4).Text(f.Telephone ?? "").FontSize(8);
                        table.Cell().Background(bg).Padding(4).Text(f.Email ?? "").FontSize(8);
                        table.Cell().Background(bg).Padding(4).Text(f.Ville ?? "").FontSize(8);
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{f.DelaiLivraisonJours} j").FontSize(8);
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{f.Solde:N0}").FontSize(8).Bold();
                        table.Cell().Background(bg).Padding(4).Text(statut).FontSize(8).FontColor(soldeCol);
                        i++;
                    }
                });
                // The footer comes from the shared BuildFooter helper, so both reports get the
                // same footer.
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(path);
        return path;
    }

    public async Task<string> GenererRapportReparationsSav()
    {
        var p = await ResolveParamsAsync();
        var devise = string.IsNullOrWhiteSpace(p.Devise) ? "FCFA" : p.Devise;
        // The most recent deposits come first.
        var reparations = (await _uow.Reparations.GetAllActiveAsync()).OrderByDescending(r => r.DateDepot).ToList();
        int total = reparations.Count;
        decimal coutTotal = reparations.Sum(r => r.CoutTotal);
        // The count guard avoids Average throwing when there are no repairs; here the average is
        // taken directly on decimal costs, so no cast is needed.
        decimal coutMoyen = total > 0 ? reparations.Average(r => r.CoutTotal) : 0;

        string path = Path.Combine(GetDossierRapports(p), $"Reparations_SAV_{DateTime.Now:yyyyMMdd}.pdf");
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape()); page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));
                page.Header().Column(col =>
                {
                    col.Item().Text(p.NomBoutique).Bold().FontSize(16).FontColor(BleuPrimaire);
                    col.Item().Text("RAPPORT RÉPARATIONS / SAV").FontSize(11).FontColor(BleuSAV);
                    col.Item().Text($"Dossiers : {total} | Coût total : {coutTotal:N0} {devise} | Coût moyen : {coutMoyen:N0} {devise}").FontSize(9).FontColor(Gris);
                    col.Item().PaddingVertical(8).LineHorizontal(1f).LineColor(BleuSAV);
                });
                page.Content().PaddingTop(6).Table(table =>
                {
                    // Eight widths match the eight header labels and the eight cells added for
                    // each repair.
                    table.ColumnsDefinition(c => { c.RelativeColumn(1.2f); c.RelativeColumn(1.6f); c.RelativeColumn(1.3f); c.RelativeColumn(2.4f); c.RelativeColumn(1.1f); c.RelativeColumn(1.0f); c.RelativeColumn(1.0f); c.RelativeColumn(0.8f); });
                    table.Header(header =>
                    {
                        var hs = TextStyle.Default.FontSize(8).Bold().FontColor(Colors.White);
                        foreach (var h in new[] { "Dossier", "Client", "IMEI", "Panne", "Statut", "Coût", "Date dépôt", "Âge" })
                            header.Cell().Background(BleuPrimaire).Padding(5).Text(h).Style(hs);
                    });
                    int i = 0;
                    foreach (var r in reparations)
                    {
                        string bg = i % 2 == 0 ? Colors.White : GrisClair;
                        // The age counts whole calendar days from the date of the deposit,
                        // ignoring the time of day, so a file left yesterday at 23:59 shows 1 day;
                        // a future deposit date would show a negative age.
                        int age = (DateTime.Today - r.DateDepot.Date).Days;
                        // A repair with no linked client shows a dash instead of failing on the
                        // null.
                        string clientNom = r.Client?.NomComplet ?? "—";
                        table.Cell().Background(bg).Padding(4).Text(r.NumeroDossier ?? "").FontSize(8);
                        table.Cell().Background(bg).Padding(4).Text(clientNom).FontSize(8);
                        table.Cell().Background(bg).Padding(4).Text(r.NumeroIMEI ?? "").FontSize(8);
                        table.Cell().Background(bg).Padding(4).Text(r.DescriptionPanne ?? "").FontSize(8);
                        // The status is printed with its enum member name, without translation.
                        table.Cell().Background(bg).Padding(4).Text(r.Statut.ToString()).FontSize(8);
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{r.CoutTotal:N0}").FontSize(8).Bold();
                        table.Cell().Background(bg).Padding(4).Text(r.DateDepot.ToString("dd/MM/yyyy")).FontSize(8);
                        table.Cell().Background(bg).Padding(4).AlignRight().Text($"{age} j").FontSize(8);
                        i++;
                    }
                });
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(path);
        // The path is returned only after GeneratePdf has written the file, so callers can open it
        // straight away.
        return path;
    }
}
