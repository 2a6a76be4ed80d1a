/*
 * Builds PDF reports with QuestPDF inside a partial class that supplies the database context,
 * colours, text styles and footer used here. The receivables report loads the payments and clients
 * for the given unpaid sales in two queries. It then computes each sale's remaining balance in
 * memory and groups the sales by client. Finally it lays out a landscape page whose header shows
 * the totals and whose body is drawn by ComposerContenuCreances. The other helpers add a revenue
 * card, an average-basket card and a sales table to a container supplied by the caller; the
 * table's columns depend on whether VAT is shown.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MobileStore.Data;
using MobileStore.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace MobileStore.Business.Services;

/// <summary>
/// Service de génération des rapports PDF.
/// </summary>
public partial class RapportPdfService
{
    /// <summary>
    /// Génère un rapport PDF des créances clients :
    /// clients débiteurs, nombre de factures impayées, montant maximal,
    /// date de la facture la plus ancienne et jours de retard.
    /// </summary>
    public byte[] GenererRapportCreancesClients(
        List<Vente> clientsAvecCreances,   // Ventes impayées
        ParametresBoutique p)
    {
        // The licence type is set on every call, before any document is built, because QuestPDF
        // requires it to generate output.
        QuestPDF.Settings.License = LicenseType.Community;

        // The currency label is fixed here and is not read from the shop parameters.
        string devise = "FCFA";

        // Chargement des paiements des ventes concernées en une seule fois.
        var ventesIds = clientsAvecCreances.Select(v => v.Id).ToList();
        // EF Core translates Contains on the in-memory id list into a single SQL IN query, so
        // payments for all sales load in one round trip. Payments with no sale id are left out.
        var paiements = _context.Paiements
            .Where(x => x.VenteId.HasValue && ventesIds.Contains(x.VenteId.Value))
            .ToList();

        // Sales without a client add nothing here; they are grouped together under key 0 further
        // down.
        var clientIds = clientsAvecCreances
            .Where(v => v.ClientId.HasValue)
            .Select(v => v.ClientId!.Value)
            .Distinct()
            .ToList();
        // Clients are keyed by Id so that the grouping step can look each one up directly.
        var clients = _context.Clients
            .Where(x => clientIds.Contains(x.Id))
            .ToDictionary(x => x.Id);

        // Calculer les restes à payer en mémoire
        var creancesParClient = clientsAvecCreances
            .Select(v =>
            {
                // Sum over no payments gives 0, so an unpaid sale keeps its full amount. For
                // example, a sale of 50000 TTC with payments of 20000 and 10000 gives a remainder
                // of 20000. Remainders of zero or below are not filtered out.
                decimal totalPaye = paiements.Where(x => x.VenteId == v.Id).Sum(x => x.Montant);
                decimal reste = v.MontantTTC - totalPaye;
                return new { Vente = v, TotalPaye = totalPaye, Reste = reste, ClientId = v.ClientId };
            })
            .GroupBy(x => x.ClientId ?? 0)
            .Select(g =>
            {
                // Key 0 gathers every sale that has no client, and those sales share one anonymous
                // row.
                int clientId = g.Key;
                string nom = "Client anonyme";
                string tel = "";
                string type = "";
                // A positive id that is not found in the dictionary also keeps the anonymous
                // defaults.
                if (clientId > 0 && clients.TryGetValue(clientId, out Client? c))
                {
                    // Trim removes the joining space when the last name or first name is missing.
                    nom = ((c.Nom ?? "") + " " + (c.Prenom ?? "")).Trim();
                    tel = c.Telephone ?? "";
                    type = c.TypeClient.ToString();
                }
                var factures = g.ToList();
                decimal restaApayer = factures.Sum(x => x.Reste);
                int nbFact = factures.Count;
                // Max and Min cannot fail on an empty sequence here, because every group holds at
                // least one sale.
                decimal plusGrande = factures.Max(x => x.Reste);
                var plusAnciennDate = factures.Min(x => x.Vente.DateVente);
                // Whole days run from the date of the oldest sale to today, with the time of day
                // ignored. For example, a sale on the 1st at 18:00 seen on the 11th gives 10.
                int joursRetard = (DateTime.Today - plusAnciennDate.Date).Days;
                return new { ClientId = clientId, NomClient = nom, Telephone = tel, TypeClient = type,
                             TotalCreance = restaApayer, NbFactures = nbFact,
                             MontantMax = plusGrande, DatePlusAncienne = plusAnciennDate,
                             JoursRetard = joursRetard, Ventes = factures };
            })
            .ToList();

        int nbClients = creancesParClient.Count;
        // This counts the input sales, including anonymous ones, not the number of groups.
        int nbFacturesTotal = clientsAvecCreances.Count;
        // The total is the sum of the remainders, not of the TTC amounts.
        decimal totalCreances = creancesParClient.Sum(c => c.TotalCreance);

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(28);
                page.DefaultTextStyle(x => StyleTexteParDefaut(x));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text(p.NomBoutique)
                                .FontSize(16).Bold().FontColor(BleuPrimaire);
                            c.Item().Text("ETAT DES CREANCES CLIENTS")
                                .FontSize(11).FontColor(Indigo);
                            // The print time uses the current clock, while the overdue days above
                            // use today's date only.
                            c.Item().Text($"Edite le : {DateTime.Now:dd/MM/yyyy HH:mm}")
                                .FontSize(8).FontColor(Gris);
                        });
                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().Text($"Clients debiteurs : {nbClients}")
                                .FontColor(Gris);
                            c.Item().Text($"Factures impayees : {nbFacturesTotal}")
                                .FontColor(Gris);
                            // N0 formats with the current culture and no decimals.
                            c.Item().Text($"Encours total : {totalCreances:N0} {devise}")
                                .FontSize(12).Bold().FontColor(Rouge);
                        });
                    });
                    col.Item().PaddingVertical(6).LineHorizontal(1).LineColor(Indigo);
                });

                // The body receives the grouped list and the currency, so both must stay in the
                // shape built above.
                page.Content().PaddingTop(8).Column(col => ComposerContenuCreances(col, creancesParClient, devise));

                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Carte indicateur du chiffre d'affaires (TTC si la TVA est affichée, sinon HT).
    /// </summary>
    private void AddChiffreAffairesCard(ColumnDescriptor c, bool tva, decimal caTotal, string devise)
    {
        // Only the label depends on the VAT flag; the caller must pass a caTotal that matches it.
        c.Item().Text(tva ? "Chiffre d'affaires TTC" : "Chiffre d'affaires HT")
            .FontSize(8).FontColor(Gris);
        c.Item().Text($"{caTotal:N0} {devise}")
            .Bold().FontSize(18).FontColor(Vert);
    }

    /// <summary>
    /// Carte indicateur du panier moyen (chiffre d'affaires / nombre de ventes).
    /// </summary>
    private void AddPanierMoyenCard(ColumnDescriptor c, decimal caTotal, int nbVentes, string devise)
    {
        c.Item().Text("Panier moyen")
            .FontSize(8).FontColor(Gris);
        // The zero check avoids dividing by zero. For example, 150000 over 4 sales gives 37500,
        // and with no sales the card shows 0.
        c.Item().Text($"{(nbVentes > 0 ? caTotal / nbVentes : 0m):N0} {devise}")
            .Bold().FontSize(18).FontColor(OrangeFonce);
    }

    /// <summary>
    /// Tableau détaillé des ventes, triées par date : facture, heure, client,
    /// nombre d'articles, montants (HT, TVA, TTC si la TVA est affichée) et mode de paiement.
    /// </summary>
    private void AddSalesTable(IContainer container, List<Vente> ventes, bool tva)
    {
        // Each row must fill exactly as many cells as there are columns: 8 with VAT and 7 without.
        // The headers and rows below take the same tva branches to keep that count.
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(1.5f); // Facture
                columns.RelativeColumn(1f);   // Heure
                columns.RelativeColumn(2f);   // Client
                columns.RelativeColumn(1f);   // Articles

                if (tva) {
                    columns.RelativeColumn(1.2f); // total HT
                    columns.RelativeColumn(1f);   // TVA
                    columns.RelativeColumn(1.2f); // total TTC
                } else {
                    columns.RelativeColumn(1.2f); // Montant HT
                    columns.RelativeColumn(1.2f); // Total
                }

                columns.RelativeColumn(1.2f); // Mode
            });

            table.Header(header =>
            {
                var headerStyle = TextStyle.Default.Bold().FontSize(8).FontColor(Colors.White);
                header.Cell().Background(BleuPrimaire).Padding(5).Text("N° Facture").Style(headerStyle);
                header.Cell().Background(BleuPrimaire).Padding(5).Text("Heure").Style(headerStyle);
                header.Cell().Background(BleuPrimaire).Padding(5).Text("Client").Style(headerStyle);
                header.Cell().Background(BleuPrimaire).Padding(5).Text("Articles").Style(headerStyle);
                // The HT column appears in both layouts.
                header.Cell().Background(BleuPrimaire).Padding(5).Text("HT").Style(headerStyle);

                if (tva) {
                    header.Cell().Background(BleuPrimaire).Padding(5).Text("TVA").Style(headerStyle);
                    header.Cell().Background(BleuPrimaire).Padding(5).Text("TTC").Style(headerStyle);
                } else {
                    header.Cell().Background(BleuPrimaire).Padding(5).Text("Total").Style(headerStyle);
                }

                header.Cell().Background(BleuPrimaire).Padding(5).Text("Paiement").Style(headerStyle);
            });

            int i = 0;
            // Rows are ordered by full date and time, but only the hour is printed, so sales from
            // different days can appear with no day shown.
            foreach (var v in ventes.OrderBy(x => x.DateVente))
            {
                // The counter i advances once per row to alternate the background colour.
                string bgColor = (i % 2 == 0) ? Colors.White : GrisClair;
                // A sale whose lines are not loaded counts as 0 articles.
                int articles = v.Lignes?.Sum(l => l.Quantite) ?? 0;
                // Without VAT, total equals MontantHT, so that row shows the same amount in the HT
                // and Total columns.
                decimal total = tva ? v.MontantTTC : v.MontantHT;

                table.Cell().Background(bgColor).Padding(4).Text(v.NumeroFacture ?? "").FontSize(8);
                table.Cell().Background(bgColor).Padding(4).Text(v.DateVente.ToString("HH:mm")).FontSize(8);
                // A sale whose client is not loaded or is missing is shown as anonymous.
                table.Cell().Background(bgColor).Padding(4).Text(v.Client?.NomComplet ?? "Anonyme").FontSize(8);
                
                table.Cell().Background(bgColor).Padding(4).AlignRight().Text(articles.ToString()).FontSize(8);

                // HT
                table.Cell().Background(bgColor).Padding(4).AlignRight().Text($"{v.MontantHT:N0}").FontSize(8);
                // TVA (si actif)
                if (tva) {
                    table.Cell().Background(bgColor).Padding(4).AlignRight().Text($"{v.MontantTVA:N0}").FontSize(8);
                    table.Cell().Background(bgColor).Padding(4).AlignRight().Text($"{v.MontantTTC:N0}").FontSize(8).Bold();
                } else {
                    // Si TVA non actif, on affiche MontantHT
                    table.Cell().Background(bgColor).Padding(4).AlignRight().Text($"{total:N0}").FontSize(8).Bold();
                }

                // Mode paiement
                // Only the first payment's mode is shown. A sale with no payments, or an unloaded
                // list, gives an empty cell.
                string? modePaiement = v.Paiements?.FirstOrDefault()?.ModePaiement.ToString();
                table.Cell().Background(bgColor).Padding(4).Text(modePaiement ?? "").FontSize(8);

                i++;
            }
        });
    }
}
