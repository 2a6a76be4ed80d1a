/*
 * Builds two PDF reports with QuestPDF and returns the path each one is written to. The daily
 * report takes all its figures from the caller and reads only the shop settings, for the currency,
 * VAT display and output folder. It lays out revenue cards, a margin line, a payments-by-method
 * table and a key-indicator table. The receivables report instead loads non-deleted, non-cancelled
 * sales and their incoming payments through the unit of work, works out what is still owed on each
 * sale, and groups the debts by client. Both use the partial class's shared helpers for page
 * style, header, footer, section titles and money formatting.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Data.UnitOfWork;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

public partial class RapportPdfService
{
    #region Rapport Journalier

    /// <summary>
    /// Nothing is computed from storage here, so the totals must already agree with each other; the
    /// encaissementsParMode rows are printed in the order given.
    /// </summary>
    public async Task<string> GenererRapportJournalierAsync(
        DateTime date, decimal caTTC, decimal caHT, decimal totalDepenses,
        List<KeyValuePair<ModePaiement, decimal>> encaissementsParMode,
        decimal totalEncaisse, int nbVentes, decimal creancesClients,
        decimal valeurStock, int nbArticlesStock, decimal seuilRentabilite)
    {
        ParametresBoutique p = await ResolveParamsAsync();
        // An empty or blank currency setting falls back to FCFA, which then labels every amount
        // below.
        string devise = string.IsNullOrWhiteSpace(p.Devise) ? "FCFA" : p.Devise;

        bool afficherTva = p.TVAActive;

        // The file name depends only on the date, so every run for the same day targets the same
        // path.
        string cheminFinal = Path.Combine(GetDossierRapports(p),
            $"Rapport_Journalier_{date:yyyyMMdd}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                PageStyleA4(page);

                // The subtitle is the full day and month name in the current culture, uppercased
                // with invariant rules.
                page.Header().Element(cont => BuildHeader(cont, p,
                    "RAPPORT JOURNALIER", date.ToString("dddd dd MMMM yyyy").ToUpperInvariant(), BleuPrimaire));

                page.Content().Column(col =>
                {
                    col.Spacing(8);

                    // 1. CA et Marge
                    col.Item().Element(cont => SectionTitle(cont, "Chiffre d'affaires & Marge"));
                    // With VAT on the row holds four cards (CA TTC, CA HT, TVA as TTC minus HT,
                    // Depenses). With VAT off it holds two (CA shown as HT, and Depenses), and
                    // RelativeItem splits the width evenly. Any expense above zero turns the
                    // Depenses card red.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Element(cont => KpiCard(cont,
                            afficherTva ? "CA TTC" : "CA", FormatMoney(afficherTva ? caTTC : caHT, devise),
                            BleuPrimaire));
                        if (afficherTva)
                        {
                            row.RelativeItem().Element(cont => KpiCard(cont, "CA HT",
                                FormatMoney(caHT, devise), BleuAccent));
                            row.RelativeItem().Element(cont => KpiCard(cont, "TVA",
                                FormatMoney(caTTC - caHT, devise), Orange));
                        }
                        row.RelativeItem().Element(cont => KpiCard(cont, "Depenses",
                            FormatMoney(totalDepenses, devise),
                            totalDepenses > decimal.Zero ? Rouge : Vert));
                    });

                    // Marge calculée directement
                    decimal marge = caHT - totalDepenses;
                    // The margin always uses the HT figure, whatever the VAT setting: caHT 500000
                    // with 120000 of expenses shows 380000 in green, and a negative result shows
                    // in red.
                    col.Item().Padding(6)
                       .Row(row =>
                       {
                           row.RelativeItem().Text("Marge brute (CA HT - Depenses)").FontSize(8.5f).FontColor(Ardoise600);
                           row.ConstantItem(160).AlignRight().Text($"{marge:N0} {devise}")
                              .FontSize(9.5f).Bold().FontColor(marge >= decimal.Zero ? Vert : Rouge);
                       });

                    // 2. Encaissements par mode du jour
                    col.Item()
                       .Element(cont => SectionTitle(cont, "Encaissements aujourd'hui"));
                    col.Item()
                       .Table(tEnc =>
                       {
                           tEnc.ColumnsDefinition(c => { c.RelativeColumn(2f); c.RelativeColumn(1.2f); c.RelativeColumn(0.8f); });
                           TextStyle hStyle = TextStyle.Default.Bold().FontSize(7f).FontColor(Colors.White);
                           tEnc.Header(h =>
                           {
                               h.Cell().Background(BleuPrimaire).Padding(3).Text("Mode").Style(hStyle);
                               h.Cell().Background(BleuPrimaire).Padding(3).Text("Montant").Style(hStyle);
                               h.Cell().Background(BleuPrimaire).Padding(3).Text("%").Style(hStyle);
                           });
                           foreach (KeyValuePair<ModePaiement, decimal> item in encaissementsParMode)
                           {
                               // Each share is measured against the totalEncaisse passed in, not
                               // against the sum of the rows: 30000 of 120000 gives 25.0%. A zero
                               // total shows 0.0% on every row instead of dividing by zero.
                               decimal pct = totalEncaisse > decimal.Zero
                                   ? item.Value / totalEncaisse * 100m : decimal.Zero;
                               tEnc.Cell().Padding(2).Text(FormatModePaiementLabel(item.Key)).FontSize(7f);
                               tEnc.Cell().Padding(2).AlignRight().Text($"{item.Value:N0} {devise}").FontSize(7f).Bold();
                               tEnc.Cell().Padding(2).AlignRight().Text($"{pct:N1}%").FontSize(7f);
                           }
                           // The total row fills all three columns, with an empty percent cell, so
                           // the table's cell flow stays aligned.
                           tEnc.Cell().Padding(2).Text("TOTAL ENCAISSE").FontSize(7f).Bold();
                           tEnc.Cell().Padding(2).AlignRight().Text($"{totalEncaisse:N0} {devise}")
                               .FontSize(7f).Bold().FontColor(Vert);
                           tEnc.Cell().Padding(2).Text("").FontSize(7f);
                       });

                    // 3. Indicateurs operationnels
                    col.Item().Column(colInd =>
                    {
                        colInd.Item().Text("Indicateurs cles").FontSize(9f).Bold().FontColor(BleuPrimaire);
                        colInd.Item().PaddingTop(4).Table(tInd =>
                        {
                            tInd.ColumnsDefinition(c => { c.RelativeColumn(2.5f); c.RelativeColumn(1.5f); });
                            // Each call adds a label cell and a value cell, which fills exactly
                            // one row of this two-column table. Values without a colour use
                            // Ardoise900.
                            void Row(string lbl, string val, string? couleur = null)
                            {
                                tInd.Cell().BorderBottom(0.3f).BorderColor(MarginLight).Padding(3)
                                    .Text(lbl).FontSize(8f).FontColor(Ardoise600);
                                tInd.Cell().BorderBottom(0.3f).BorderColor(MarginLight).Padding(3)
                                    .AlignRight().Text(val).FontSize(8f).Bold()
                                    .FontColor(couleur ?? Ardoise900);
                            }
                            Row("Nombre de ventes", $"{nbVentes}");
                            // The average basket uses TTC when VAT is shown and HT otherwise,
                            // matching the first card. With zero sales it shows 0 instead of
                            // dividing.
                            Row("Panier moyen", $"{(nbVentes > 0 ? (afficherTva ? caTTC : caHT) / nbVentes : decimal.Zero):N0} {devise}");
                            Row("Creances clients", $"{creancesClients:N0} {devise}",
                                creancesClients > decimal.Zero ? Rouge : Vert);
                            Row("Valeur du stock", $"{valeurStock:N0} {devise}", BleuPrimaire);
                            Row("Articles en stock", $"{nbArticlesStock:N0} pieces");
                            Row("Seuil de rentabilite", $"{seuilRentabilite:N0} {devise}", OrangeFonce);
                            // The displayed ratio is 0% when caHT is zero, but the colour test
                            // divides by one in that case, so any expense with no revenue shows
                            // red. Otherwise red starts above 50%: 60000 of expenses on 100000 of
                            // HT revenue gives 60.0% in red.
                            Row("Ratio depenses/CA", $"{(caHT > decimal.Zero ? totalDepenses / caHT * 100m : decimal.Zero):N1}%",
                                totalDepenses / (caHT > decimal.Zero ? caHT : decimal.One) > 0.5m ? Rouge : Vert);
                        });
                    });
                });

                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(cheminFinal);

        return cheminFinal;
    }
    #endregion

    #region Rapport Créances Clients

    /// <summary>
    /// Takes no input: the sales, payments and clients are all loaded here, and the report is dated
    /// with DateTime.Now.
    /// </summary>
    public async Task<string> GenererRapportCreancesAsync()
    {
        var p = await ResolveParamsAsync();
        string devise = string.IsNullOrWhiteSpace(p.Devise) ? "FCFA" : p.Devise;

        var ventes = (await _uow.Ventes.FindAsync(v =>
            !v.EstSupprime
            && v.Statut != StatutVente.Annulee)).ToList();

        // Only Encaissement payments tied to a sale count toward settling it; other payment types
        // and payments with no sale are ignored.
        var paiements = (await _uow.Paiements.FindAsync(x =>
            !x.EstSupprime
            && x.TypePaiement == TypePaiement.Encaissement
            && x.VenteId != null)).ToList();

        // Active clients are keyed by Id, used both to look up names and, by their count, for the
        // CLIENTS SOLDES card.
        var clients = (await _uow.Clients.GetAllActiveAsync()).ToDictionary(c => c.Id);

        var ventesAvecReste = ventes
            .Select(v =>
            {
                // A sale of 100000 TTC with payments of 60000 and 40000 leaves 0 and is dropped by
                // the filter. Remainders of 0.5 or less, or overpayments, are treated as settled.
                var regle = paiements.Where(x => x.VenteId == v.Id).Sum(x => x.Montant);
                var reste = v.MontantTTC - regle;
                return new { Vente = v, Regle = regle, Reste = reste, v.ClientId };
            })
            .Where(x => x.Reste > 0.5m)
            .ToList();

        // Sales with no client are grouped under key 0 and named "Client anonyme".
        var creancesParClient = ventesAvecReste
            .GroupBy(x => x.ClientId ?? 0)
            .Select(g =>
            {
                // An inactive client is not in the dictionary: its details come from its sale.
                clients.TryGetValue(g.Key, out var cl);
                // When neither the dictionary nor the sale yields a client, the null-conditional
                // fallbacks below give empty phone and email.
                cl ??= g.First().Vente.Client;
                // PlusAncien and JoursMax both come from the oldest DateVente in the group.
                // JoursMax truncates partial days, so 45.9 days becomes 45.
                var factures = g.ToList();
                return new
                {
                    ClientId = g.Key,
                    Nom = cl?.Nom ?? "Client anonyme",
                    Tel = cl?.Telephone ?? "",
                    Email = cl?.Email ?? "",
                    TotalCreance = factures.Sum(x => x.Reste),
                    NbFactures = factures.Count,
                    PlusAncien = factures.Min(x => x.Vente.DateVente),
                    JoursMax = (int)(DateTime.Now - factures.Min(x => x.Vente.DateVente)).TotalDays,
                    Factures = factures
                };
            })
            .OrderByDescending(x => x.TotalCreance)
            .ToList();

        // The groups are already sorted by descending debt, so the largest debtor heads the table.
        decimal totalCreances = creancesParClient.Sum(x => x.TotalCreance);
        // Only active clients count as debtors, so that the settled ones are the rest of them.
        int nbClients = creancesParClient.Count(x => clients.ContainsKey(x.ClientId));
        // Counts every unpaid sale across all groups, including anonymous sales.
        int nbFacturesTotal = creancesParClient.Sum(x => x.NbFactures);

        // Named by today's date, so runs on the same day share one path.
        string cheminFinal = Path.Combine(GetDossierRapports(p),
            $"Creances_Clients_{DateTime.Now:yyyyMMdd}.pdf");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                PageStyleA4(page);

                page.Header().Element(cont => BuildHeader(cont, p,
                    "CREANCES CLIENTS",
                    $"Situation au {DateTime.Now:dd/MM/yyyy}", BleuPrimaire));

                page.Content().Column(col =>
                {
                    col.Spacing(8);

                    // CLIENTS SOLDES is the active client count minus the active debtors: 40
                    // active clients with 7 owing gives 33.
                    col.Item().Element(cont => KpiRow(cont,
                        ("CREANCES TOTALES",
                         FormatMoney(totalCreances, devise),
                         totalCreances > decimal.Zero ? Rouge : Vert),
                        ("CLIENTS DEBITEURS", $"{nbClients}", BleuPrimaire),
                        ("FACTURES IMPAYEES", $"{nbFacturesTotal}", Orange),
                        ("CLIENTS SOLDES", $"{clients.Count - nbClients}", Vert)));

                    col.Item().Element(cont => SectionTitle(cont, "Synthese par client"));

                    // With no debts, a message replaces the table while the KPI cards above still
                    // show their zero values.
                    if (creancesParClient.Count == 0)
                    {
                        col.Item().AlignCenter().PaddingVertical(16).Text("Aucune creance client.")
                            .FontSize(10).FontColor(Vert);
                    }
                    else
                    {
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(2.5f);
                                c.RelativeColumn(1.2f);
                                c.RelativeColumn(0.8f);
                                c.RelativeColumn(1.0f);
                            });
                            table.Header(h =>
                            {
                                // Header helper: every column but Client is right-aligned, to sit
                                // over the amount and date cells.
                                void say(string t, bool left = false)
                                {
                                    var cell = h.Cell().Background(BleuPrimaire).Padding(4)
                                                .Text(t).Style(TextStyle.Default.Bold().FontSize(7.5f).FontColor(Colors.White));
                                    if (!left) cell.AlignRight();
                                }
                                say("Client", left: true); say("Creance"); say("Factures"); say("Plus ancien");
                            });
                            foreach (var item in creancesParClient)
                            {
                                table.Cell().BorderBottom(0.3f).BorderColor(MarginLight).Padding(4)
                                     .Text(item.Nom).FontSize(8f);
                                table.Cell().BorderBottom(0.3f).BorderColor(MarginLight).Padding(4)
                                     .AlignRight().Text($"{item.TotalCreance:N0} {devise}")
                                     .FontSize(8f).Bold().FontColor(Rouge);
                                table.Cell().BorderBottom(0.3f).BorderColor(MarginLight).Padding(4)
                                     .AlignCenter().Text($"{item.NbFactures}").FontSize(8f);
                                // Shows the oldest unpaid date with its age in days on a second
                                // line, in red beyond 30 days.
                                table.Cell().BorderBottom(0.3f).BorderColor(MarginLight).Padding(4)
                                     .AlignRight().Text($"{item.PlusAncien:dd/MM/yyyy}\n({item.JoursMax}j)")
                                     .FontSize(7f).FontColor(item.JoursMax > 30 ? Rouge : Ardoise600);
                            }
                        });
                    }

                    // This banner is always printed and points to the Excel export for per-invoice
                    // detail, since this PDF only summarises by client.
                    col.Item().Background(AlerteFond).Border(1).BorderColor(Rouge).Padding(8)
                       .Text(t =>
                       {
                           t.Span("! Detail complet disponible en Excel (feuilles 'Par Client' et 'Detail Impayees').")
                               .FontSize(8f).FontColor(Rouge);
                       });
                });

                // The same shared footer closes both reports.
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(cheminFinal);

        return cheminFinal;
    }
    #endregion
}
