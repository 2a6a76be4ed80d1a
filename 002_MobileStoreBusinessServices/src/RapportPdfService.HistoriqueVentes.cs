/*
 * Builds a landscape PDF listing past sales, one row per non-deleted sale, and returns the path of
 * the written file. It loads every non-deleted sale and sale line, plus every non-deleted
 * collection payment tied to a sale. These are joined in memory per sale to derive the client
 * name, item count, amount paid, remaining balance, payment mode label and status. The optional
 * date, mode and text filters then apply to those derived rows, followed by sorting and totals, so
 * the header figures match the printed rows. Shop settings supply the currency, a VAT switch that
 * adds or removes a table column, and the output folder.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

public partial class RapportPdfService
{
    /// <summary>
    /// Every parameter is optional and a null one disables its filter, so calling with no arguments
    /// reports every non-deleted sale.
    /// </summary>
    public async Task<string> GenererRapportHistoriqueVentes(
    DateTime? debut = null,
    DateTime? fin = null,
    ModePaiement? modePaiement = null,
    string? recherche = null)
    {
        // ── Paramètres boutique ───────────────────────────────────────────
        ParametresBoutique params_ = await ResolveParamsAsync();
        // A blank or whitespace-only currency setting falls back to "FCFA", which is appended to
        // the header total.
        string devise = string.IsNullOrWhiteSpace(params_.Devise) ? "FCFA" : params_.Devise;
        // Read once and reused by the column definitions, the header cells and the row cells,
        // which keeps all three in step.
        bool afficherTva = params_.TVAActive;

        // ── Chargement des données ────────────────────────────────────────
        var ventesQuery = await _uow.Ventes.FindAsync(v =>
            !v.EstSupprime);

        // Materialized once because the per-sale projection below scans these collections
        // repeatedly.
        var ventes = ventesQuery.ToList();

        // Keyed by Id so each sale resolves its client in one lookup; only the clients returned as
        // active are present, and ToDictionary throws if two share an Id.
        var clients = (await _uow.Clients.GetAllActiveAsync())
            .ToDictionary(c => c.Id);

        // ── Chargement des paiements ──────────────────────────────────────
        var paiementsQuery = await _uow.Paiements.FindAsync(x =>
            !x.EstSupprime &&
            x.TypePaiement == TypePaiement.Encaissement &&
            x.VenteId != null);

        // Only collection-type payments linked to a sale are kept, so other payment types never
        // count toward the amount paid.
        var paiements = paiementsQuery.ToList();

        // ── Chargement des lignes ─────────────────────────────────────────
        var lignesQuery = await _uow.LignesVente.FindAsync(l =>
            !l.EstSupprime);

        // Each sale filters this full list by VenteId to count its items.
        var lignes = lignesQuery.ToList();

        // ── Construction des lignes du rapport ────────────────────────────
        var rows = ventes.Select(v =>
        {
            // Kept when the sale has no client, or when its client is absent from the
            // active-client dictionary.
            string clientNom = "Client anonyme";
            if (v.ClientId.HasValue &&
                clients.TryGetValue(v.ClientId.Value, out var client))
            {
                // Trim drops the stray space when either name part is empty, for example a last
                // name with no first name.
                clientNom = $"{client.Nom} {client.Prenom}".Trim();
            }

            // Sums quantities rather than counting lines: two lines of 3 and 2 units give 5, and a
            // sale with no lines gives 0.
            int nbArticles = lignes
                .Where(l => l.VenteId == v.Id)
                .Sum(l => l.Quantite);

            // ── Paiements liés à la vente ─────────────────────────────────
            var paiementsVente = paiements
                .Where(x => x.VenteId == v.Id)
                .OrderBy(x => x.DatePaiement)
                .ToList();

            // Zero when the sale has no linked payment. The status below then reads "Non payé"; a
            // sum at or above TTC reads "Payé", and anything in between reads "Partiel".
            decimal montantPaye = paiementsVente.Sum(x => x.Montant);

            // Clamped at zero so overpayment never shows a negative balance: TTC 10000 with 12000
            // paid gives 0, while 4000 paid gives 6000.
            decimal reste = Math.Max(
                0,
                v.MontantTTC - montantPaye);

            // ── Mode unique ou mixte ──────────────────────────────────────
            var modesUtilises = paiementsVente
                .Select(x => x.ModePaiement)
                .Distinct()
                .ToList();

            // Holds a mode only when every payment used the same one; it is null both for unpaid
            // sales and for mixed sales, which the mode filter below relies on.
            ModePaiement? modeFinal =
                modesUtilises.Count == 1
                    ? modesUtilises[0]
                    : null;

            // Two payments with the same mode give that mode's formatted label, two different
            // modes give "Mixte", and no payment gives "Non payé".
            string modePaiementLabel =
                paiementsVente.Count == 0
                    ? "Non payé"
                    : modesUtilises.Count == 1
                        ? FormatModePaiementLabel(modesUtilises[0])
                        : "Mixte";

            // ── Statut ────────────────────────────────────────────────────
            string statut =
                montantPaye <= 0
                    ? "Non payé"
                    : montantPaye >= v.MontantTTC
                        ? "Payé"
                        : "Partiel";

            // The named tuple carries the raw amounts and the display strings. A missing invoice
            // number becomes FAC- followed by the Id, and null observations become empty so the
            // text search can lower-case them without a null check.
            return (
                Id: v.Id,
                NumeroFacture: v.NumeroFacture ?? $"FAC-{v.Id}",
                DateVente: v.DateVente,
                Client: clientNom,
                NbArticles: nbArticles,
                MontantHT: v.MontantHT,
                MontantTVA: v.MontantTVA,
                MontantTTC: v.MontantTTC,
                MontantPaye: montantPaye,
                Reste: reste,
                ModePaiementUnique: modeFinal,
                ModePaiementLabel: modePaiementLabel,
                Statut: statut,
                Observations: v.Observations ?? ""
            );

        }).ToList();

        // ── Filtres ───────────────────────────────────────────────────────

        if (debut.HasValue)
            rows = rows
                .Where(x => x.DateVente >= debut.Value)
                .ToList();

        // The end bound is exclusive: a sale dated exactly at fin is dropped, so passing midnight
        // of a day leaves out that day's sales.
        if (fin.HasValue)
            rows = rows
                .Where(x => x.DateVente < fin.Value)
                .ToList();

        // Compares against the single-mode value, so mixed and unpaid sales, whose value is null,
        // never match a requested mode.
        if (modePaiement.HasValue)
            rows = rows
                .Where(x =>
                    x.ModePaiementUnique == modePaiement.Value)
                .ToList();

        // Null, empty or whitespace-only search text skips this filter entirely.
        if (!string.IsNullOrWhiteSpace(recherche))
        {
            // Both sides are lower-cased with the invariant culture, which makes the match
            // case-insensitive: "fac" finds "FAC-12".
            string q = recherche.Trim().ToLowerInvariant();

            // A row is kept when the query appears anywhere in the invoice number, the client name
            // or the observations.
            rows = rows
                .Where(x =>
                    x.NumeroFacture.ToLowerInvariant().Contains(q) ||
                    x.Client.ToLowerInvariant().Contains(q) ||
                    x.Observations.ToLowerInvariant().Contains(q))
                .ToList();
        }

        // Newest sales come first; the Id tie-break keeps rows with the same date in a fixed
        // order.
        rows = rows
            .OrderByDescending(x => x.DateVente)
            .ThenByDescending(x => x.Id)
            .ToList();

        // ── Totaux ────────────────────────────────────────────────────────

        decimal totalHT = rows.Sum(x => x.MontantHT);
        // Totals are taken after filtering, so they cover only the rows that will be printed.
        decimal totalTVA = rows.Sum(x => x.MontantTVA);
        decimal totalTtc = rows.Sum(x => x.MontantTTC);
        decimal totalPaye = rows.Sum(x => x.MontantPaye);
        decimal totalReste = rows.Sum(x => x.Reste);

        // ── Génération PDF ────────────────────────────────────────────────

        string filePath = Path.Combine(
            GetDossierRapports(params_),
            $"Historique_Ventes_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

        // The file name carries the creation time down to the second, and GeneratePdf writes the
        // file synchronously at filePath before the method returns.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape A4 leaves room for up to eleven columns at 8-point text.
                page.Size(PageSizes.A4.Landscape());

                // The margin is in QuestPDF's default unit, points.
                page.Margin(28);

                // Any text without its own size or font inherits 8-point Arial.
                page.DefaultTextStyle(x =>
                    x.FontSize(8).FontFamily("Arial"));

                // ════════════════════════════════════════════════════════════
                // HEADER
                // ════════════════════════════════════════════════════════════

                page.Header().Column(col =>
                {
                    // The left half shows the shop name and report title; the right half shows the
                    // print time, row count and filtered TTC total.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item()
                                .Text(params_.NomBoutique)
                                .Bold()
                                .FontSize(16)
                                .FontColor(BleuPrimaire);

                            c.Item()
                                .Text("HISTORIQUE DES VENTES")
                                .FontSize(11)
                                .FontColor(BleuAccent);
                        });

                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item()
                                .Text($"Édité le : {DateTime.Now:dd/MM/yyyy HH:mm}")
                                .FontColor(Gris);

                            c.Item()
                                .Text($"Ventes : {rows.Count}")
                                .FontColor(Gris);

                            // N0 formats with group separators and no decimals in the current
                            // culture, so 12500.75 prints as 12,501 under an English culture.
                            c.Item()
                                .Text($"Total TTC : {totalTtc:N0} {devise}")
                                .Bold()
                                .FontColor(BleuPrimaire);
                        });
                    });

                    // This rule sits inside page.Header, so it repeats on every page with the rest
                    // of the header.
                    col.Item()
                        .PaddingVertical(8)
                        .LineHorizontal(1)
                        .LineColor(BleuAccent);
                });

                // ════════════════════════════════════════════════════════════
                // CONTENT
                // ════════════════════════════════════════════════════════════

                page.Content().PaddingTop(8).Table(table =>
                {
                    // Relative widths share the page width in proportion. The table has ten
                    // columns, or eleven with VAT shown, and each row must add exactly one cell
                    // per column in this order, or cells shift into the wrong column.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.2f); // Facture
                        columns.RelativeColumn(1.2f); // Date
                        columns.RelativeColumn(1.8f); // Client
                        columns.RelativeColumn(0.8f); // Articles
                        columns.RelativeColumn(1.0f); // HT

                        if (afficherTva)
                            columns.RelativeColumn(0.9f); // TVA

                        columns.RelativeColumn(1.0f); // TTC
                        columns.RelativeColumn(1.0f); // Payé
                        columns.RelativeColumn(1.0f); // Reste
                        columns.RelativeColumn(1.2f); // Mode
                        columns.RelativeColumn(0.9f); // Statut
                    });

                    // ───── En-tête tableau ─────

                    table.Header(header =>
                    {
                        // One shared style for every header label: bold white 8-point text on the
                        // primary-color background, repeated at the top of each page the table
                        // spans.
                        var style = TextStyle.Default
                            .Bold()
                            .FontSize(8)
                            .FontColor(Colors.White);

                        header.Cell()
                            .Background(BleuPrimaire)
                            .Padding(5)
                            .Text("Facture")
                            .Style(style);

                        header.Cell()
                            .Background(BleuPrimaire)
                            .Padding(5)
                            .Text("Date")
                            .Style(style);

                        header.Cell()
                            .Background(BleuPrimaire)
                            .Padding(5)
                            .Text("Client")
                            .Style(style);

                        header.Cell()
                            .Background(BleuPrimaire)
                            .Padding(5)
                            .Text("Articles")
                            .Style(style);

                        header.Cell()
                            .Background(BleuPrimaire)
                            .Padding(5)
                            .Text("HT")
                            .Style(style);

                        // Uses the same condition as the column definition, so the header cell
                        // count equals the column count.
                        if (afficherTva)
                        {
                            header.Cell()
                                .Background(BleuPrimaire)
                                .Padding(5)
                                .Text("TVA")
                                .Style(style);
                        }

                        header.Cell()
                            .Background(BleuPrimaire)
                            .Padding(5)
                            .Text("TTC")
                            .Style(style);

                        header.Cell()
                            .Background(BleuPrimaire)
                            .Padding(5)
                            .Text("Payé")
                            .Style(style);

                        header.Cell()
                            .Background(BleuPrimaire)
                            .Padding(5)
                            .Text("Reste")
                            .Style(style);

                        header.Cell()
                            .Background(BleuPrimaire)
                            .Padding(5)
                            .Text("Mode")
                            .Style(style);

                        header.Cell()
                            .Background(BleuPrimaire)
                            .Padding(5)
                            .Text("Statut")
                            .Style(style);
                    });

                    // ───── Lignes ─────

                    int index = 0;

                    // Cells fill left to right and wrap to a new row after the last column, so
                    // each iteration must emit one complete row.
                    foreach (var x in rows)
                    {
                        // Alternates row shading: even indexes get white, odd indexes get light
                        // gray.
                        string bg =
                            index % 2 == 0
                                ? Colors.White
                                : GrisClair;

                        table.Cell()
                            .Background(bg)
                            .Padding(4)
                            .Text(x.NumeroFacture)
                            .FontSize(8);

                        // Only the date is printed; the time of the sale is dropped.
                        table.Cell()
                            .Background(bg)
                            .Padding(4)
                            .Text(x.DateVente.ToString("dd/MM/yyyy"))
                            .FontSize(8);

                        table.Cell()
                            .Background(bg)
                            .Padding(4)
                            .Text(x.Client)
                            .FontSize(8);

                        // Numeric cells are right-aligned so digits line up down the column.
                        table.Cell()
                            .Background(bg)
                            .Padding(4)
                            .AlignRight()
                            .Text($"{x.NbArticles}")
                            .FontSize(8);

                        table.Cell()
                            .Background(bg)
                            .Padding(4)
                            .AlignRight()
                            .Text($"{x.MontantHT:N0}")
                            .FontSize(8);

                        // Tied to afficherTva again so the body row stays aligned with the
                        // headers.
                        if (afficherTva)
                        {
                            table.Cell()
                                .Background(bg)
                                .Padding(4)
                                .AlignRight()
                                .Text($"{x.MontantTVA:N0}")
                                .FontSize(8);
                        }

                        // TTC is the only bold cell in the body.
                        table.Cell()
                            .Background(bg)
                            .Padding(4)
                            .AlignRight()
                            .Text($"{x.MontantTTC:N0}")
                            .FontSize(8)
                            .Bold();

                        table.Cell()
                            .Background(bg)
                            .Padding(4)
                            .AlignRight()
                            .Text($"{x.MontantPaye:N0}")
                            .FontSize(8);

                        table.Cell()
                            .Background(bg)
                            .Padding(4)
                            .AlignRight()
                            .Text($"{x.Reste:N0}")
                            .FontSize(8);

                        // Mode and status text come precomputed from the row projection rather
                        // than from the sale.
                        table.Cell()
                            .Background(bg)
                            .Padding(4)
                            .Text(x.ModePaiementLabel)
                            .FontSize(8);

                        table.Cell()
                            .Background(bg)
                            .Padding(4)
                            .Text(x.Statut)
                            .FontSize(8);

                        // Incremented after every printed row, so shading alternates over the
                        // filtered, sorted list.
                        index++;
                    }
                });

                // ════════════════════════════════════════════════════════════
                // FOOTER
                // ════════════════════════════════════════════════════════════

                page.Footer().Element(BuildFooter);
            });

        }).GeneratePdf(filePath);

        // Points to the newly written PDF inside the report folder resolved from shop settings.
        return filePath;
    }
}
