/*
 * Builds the shop's PDF reports with QuestPDF. The reports are a cash closing, daily sales, top
 * customers, unpaid invoices, stock valuation, gross profit by category, stock movements, payment
 * split, expenses, a daily commercial journal and a corrective accounting report. Each public
 * method takes data its caller has already loaded and computes its totals in plain LINQ first. It
 * then describes an A4 page whose header, content and footer callbacks run when GeneratePdf is
 * called, and returns the finished file as a byte array. The methods share the partial class's
 * colour values and its HeaderCell, BuildFooter and expense-formatting helpers, and none of them
 * writes a field.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Data;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

public partial class RapportPdfService
{
    // ════════════ RAPPORT COMPTABILITÉ ════════════
    public byte[] GenererRapportCloture(CompteBoutique compte, Paiement[] paiements, decimal totalVentes)
    {
        // Each mode total filters the whole array again, one pass per mode. An empty array gives 0
        // for every mode. A payment whose mode is none of these four adds to no total and produces
        // no table row.
        decimal enCaisse = paiements.Where(x => x.ModePaiement == ModePaiement.Especes).Sum(x => x.Montant);
        decimal enOM = paiements.Where(x => x.ModePaiement == ModePaiement.OrangeMoney).Sum(x => x.Montant);
        decimal enMM = paiements.Where(x => x.ModePaiement == ModePaiement.MvolaMoney).Sum(x => x.Montant);
        decimal enWave = paiements.Where(x => x.ModePaiement == ModePaiement.Wave).Sum(x => x.Montant);
        // Total Paiements is the sum of these four modes only, not of the whole array. It is
        // computed independently of totalVentes, which comes from the caller, so the two figures
        // can differ.
        decimal totalPaiements = enCaisse + enOM + enMM + enWave;
        // The licence is a static QuestPDF setting, set here before Document.Create. None of the
        // other methods in this file set it, so they depend on it having been set before they
        // generate a document.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

        // Document.Create only records the layout callbacks. They run, and read the totals
        // computed above, when GeneratePdf lays out the document and returns its bytes.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                // This is the base style for every text on the page. Later calls such as
                // FontSize(16) or Bold() override it for a single item only.
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                page.Header().Column(col =>
                {
                    // If the Boutique navigation is not loaded, the header shows the fixed name
                    // "Ma Boutique" instead of throwing.
                    col.Item().Text(compte.Boutique?.Nom ?? "Ma Boutique").FontSize(16).Bold().FontColor(BleuPrimaire);
                    // Day and month names follow the current culture's date format, and the whole
                    // title is then upper-cased with that culture's rules.
                    col.Item().Text($"RAPPORT DE CLÔTURE - {compte.DateCompte:dddd dd MMMM yyyy}".ToUpper()).FontSize(11).FontColor(BleuAccent);
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(BleuAccent);
                    col.Item().PaddingVertical(8).Row(row =>
                    {
                        // The card for the closing user is always drawn. It fills the whole row
                        // when no gap is flagged, and it shows "Système" when
                        // ClotureParUtilisateur is null.
                        row.RelativeItem().Background("#EFF6FF").Padding(8).Column(c =>
                        {
                            c.Item().Text("Clôturé par");
                            c.Item().Text(compte.ClotureParUtilisateur?.NomComplet ?? "Système").Bold();
                        });
                        // When AUnEcart is true, an 8-point spacer and a red card are added, and
                        // the two relative items split the remaining width equally. MontantEcart
                        // is printed with N0, so a gap of 1 250.60 shows as 1 251.
                        if (compte.AUnEcart)
                        {
                            row.ConstantItem(8);
                            row.RelativeItem().Background("#FEE2E2").Padding(8).Column(c =>
                            {
                                c.Item().Text("⚠️ Écart détecté").FontColor("#DC2626").Bold();
                                c.Item().Text($"{compte.MontantEcart:N0} {compte.Devise}").FontColor("#DC2626").FontSize(14).Bold();
                            });
                        }
                    });
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    // The band holds four equal-width figures. The first comes from the
                    // totalVentes argument, the two fund values come from the closing record, and
                    // the last is the four-mode sum computed above.
                    col.Item().Background(BleuPrimaire).Padding(10).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("CA Ventes").FontColor("#93C5FD").FontSize(9);
                            c.Item().Text($"{totalVentes:N0} {compte.Devise}").FontColor("#FFFFFF").FontSize(16).Bold();
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Fonds Ouverture").FontColor("#93C5FD").FontSize(9);
                            c.Item().Text($"{compte.FondsOuverture:N0} {compte.Devise}").FontColor("#FFFFFF").FontSize(16).Bold();
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Fonds Clôture").FontColor("#93C5FD").FontSize(9);
                            c.Item().Text($"{compte.FondsCloture:N0} {compte.Devise}").FontColor("#FFFFFF").FontSize(16).Bold();
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Total Paiements").FontColor("#93C5FD").FontSize(9);
                            c.Item().Text($"{totalPaiements:N0} {compte.Devise}").FontColor("#FFFFFF").FontSize(16).Bold();
                        });
                    });

                    // The heading sits above the per-mode table and is followed by a 5-point gap.
                    col.Item().PaddingTop(10).Text("DÉTAIL PAR MODE DE PAIEMENT").FontSize(11).Bold().FontColor(BleuPrimaire);
                    col.Item().PaddingTop(5).Table(table =>
                    {
                        // The relative weights 3:1:2 give the mode label half the width. On A4
                        // with 30-point margins, about 535 points of content become roughly 267,
                        // 89 and 178 points.
                        table.ColumnsDefinition(columns => { columns.RelativeColumn(3); columns.RelativeColumn(1); columns.RelativeColumn(2); });
                        table.Header(header =>
                        {
                            HeaderCell(header.Cell(), "Mode de paiement");
                            HeaderCell(header.Cell(), "Nb");
                            HeaderCell(header.Cell(), "Montant");
                        });
                        // Each tuple carries the display label, the amount computed above and a
                        // fresh count of payments in that mode. The order of this array fixes the
                        // order of the table rows.
                        var modes = new[] {
                            ("💵 Espèces", enCaisse, paiements.Count(x=>x.ModePaiement==ModePaiement.Especes)),
                            ("🟠 Orange Money", enOM, paiements.Count(x=>x.ModePaiement==ModePaiement.OrangeMoney)),
                            ("🔴 MVola", enMM, paiements.Count(x=>x.ModePaiement==ModePaiement.MvolaMoney)),
                            ("🔵 Wave", enWave, paiements.Count(x=>x.ModePaiement==ModePaiement.Wave)),
                        };
                        // Modes whose total is zero or negative are skipped. A day paid entirely
                        // in cash shows a single row, and with no payments the table has only its
                        // header.
                        foreach (var (mode, mon, nb) in modes)
                            if (mon > 0)
                            {
                                // QuestPDF places cells left to right and wraps after the third,
                                // so each row must emit exactly three cells to match the three
                                // columns defined above.
                                table.Cell().Padding(6).BorderBottom(1).BorderColor(MarginLight).Text(mode);
                                table.Cell().Padding(6).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text(nb.ToString());
                                table.Cell().Padding(6).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{mon:N0} {compte.Devise}").Bold();
                            }
                    });
                });

                // The footer is built by the shared BuildFooter helper, the same one every report
                // in this file uses.
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }

    // ════════════ L'UNIQUE ET SEUL RAPPORT DESIGN A4 ════════════
    public byte[] GenererRapportVentesJour(ParametresBoutique p, DateTime date,
        List<Vente> ventes, int nbVentes, decimal caTotal, string devise, bool afficherTva)
    {
        // nbVentes and caTotal are printed as passed and are not recomputed from ventes. The
        // summary cards and the table rows agree only if the caller passes matching figures.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                // This report uses 9-point default text, one point below the others, to fit up to
                // eight columns on the page.
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));
                page.Header().Column(col =>
                {
                    col.Item().Text(p.NomBoutique).FontSize(16).Bold().FontColor(BleuPrimaire);
                    col.Item().Text($"RAPPORT DES VENTES - {date:dddd dd MMMM yyyy}".ToUpper()).FontSize(11).FontColor(BleuAccent);
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(BleuAccent);
                    // Three equal cards are separated by two 10-point spacers: count, turnover and
                    // average ticket.
                    col.Item().PaddingVertical(8).Row(row =>
                    {
                        row.RelativeItem().Background("#EFF6FF").Padding(10).Column(c =>
                        {
                            c.Item().Text("Nombre de ventes").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{nbVentes}").FontSize(18).Bold().FontColor(BleuPrimaire);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#F0FDF4").Padding(10).Column(c =>
                        {
                            c.Item().Text("Chiffre d'affaires").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{caTotal:N0} {devise}").FontSize(18).Bold().FontColor("#16A34A");
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#FFF7ED").Padding(10).Column(c =>
                        {
                            c.Item().Text("Ticket moyen").FontSize(8).FontColor(Gris);
                            // The average ticket is caTotal divided by nbVentes, with 0 when there
                            // are no sales, which avoids a division by zero. For example, 150 000
                            // over 4 sales prints 37 500.
                            c.Item().Text($"{(nbVentes > 0 ? caTotal / nbVentes : 0):N0} {devise}").FontSize(18).Bold().FontColor("#EA580C");
                        });
                    });
                });
                page.Content().PaddingTop(10).Table(table =>
                {
                    // Time and reference get fixed widths of 100 and 75 points. The remaining
                    // columns share what is left in proportion to their weights.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(100);
                        columns.ConstantColumn(75);
                        columns.RelativeColumn(3f);   // Client
                        columns.RelativeColumn(1);    // Art.
                        columns.RelativeColumn(2f);   // HT
                        // The TVA column definition, its header and each row's TVA cell are all
                        // guarded by the same afficherTva flag. If only some of the three were
                        // added, every later cell would shift into the wrong column.
                        if (afficherTva) columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1.5f); // TTC
                        columns.RelativeColumn(2);    // Paiement
                    });
                    table.Header(header =>
                    {
                        HeaderCell(header.Cell(), "Heure"); HeaderCell(header.Cell(), "Réf."); HeaderCell(header.Cell(), "Client");
                        HeaderCell(header.Cell(), "Art.");
                        // The optional TVA header sits between HT and TTC, in the same position as
                        // the optional column in the definition above.
                        HeaderCell(header.Cell(), "HT"); if (afficherTva) HeaderCell(header.Cell(), "TVA");
                        HeaderCell(header.Cell(), "TTC"); HeaderCell(header.Cell(), "Paiement");
                    });
                    // There is one row per sale, in the order of the list. The list is not sorted
                    // here.
                    foreach (var v in ventes)
                    {
                        // Only the hour and minute of DateVente are printed, because the day
                        // already appears in the title.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(v.DateVente.ToString("HH:mm"));
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(v.NumeroFacture ?? "").Bold();
                        // A sale whose Client is not loaded shows "Comptoir".
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(v.Client?.NomComplet ?? "Comptoir");
                        // The article count is the sum of line quantities; a null Lignes
                        // shows 0.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{v.Lignes?.Sum(l => l.Quantite) ?? 0}");
                        // HT and TVA are printed as bare rounded numbers. Only the TTC cell
                        // carries the currency.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{v.MontantHT:N0}");
                        if (afficherTva) table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{v.MontantTVA:N0}");
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{v.MontantTTC:N0} {devise}").Bold();
                        // A null ModePaiement leaves the cell empty. Otherwise the value's
                        // ToString text is printed unchanged.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text(v.ModePaiement?.ToString() ?? "");
                    }
                });
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// clients is a list of dynamic, so Prenom, Nom, NbAchats and TotalDepense are bound at run
    /// time. An element without one of them throws a RuntimeBinderException while GeneratePdf runs,
    /// not at compile time.
    /// </summary>
    public byte[] GenererRapportClientsFideles(ParametresBoutique p, string periode,
        List<dynamic> clients, decimal caTotal)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                page.Header().Column(col =>
                {
                    // A null NomBoutique falls back to "Ma Boutique", as in most reports here.
                    col.Item().Text(p.NomBoutique ?? "Ma Boutique").FontSize(16).Bold().FontColor(BleuPrimaire);
                    // periode is printed as given, upper-cased with the current culture.
                    col.Item().Text($"RAPPORT CLIENTS - {periode}".ToUpper()).FontSize(11).FontColor(BleuAccent);
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(BleuAccent);
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // A fixed 40-point column holds the rank, which is wide enough for the
                        // crown prefix plus a short number.
                        columns.ConstantColumn(40);
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(2);
                    });
                    table.Header(header =>
                    {
                        HeaderCell(header.Cell(), "#");
                        HeaderCell(header.Cell(), "Client");
                        HeaderCell(header.Cell(), "Achats");
                        HeaderCell(header.Cell(), "Total");
                    });
                    // The rank is the 1-based list index, so the caller's ordering of clients
                    // decides who is first.
                    for (int i = 0; i < clients.Count; i++)
                    {
                        var c = clients[i];
                        // More than 20 purchases adds a crown before the rank. NbAchats 21 at
                        // index 2 prints "👑 3", while exactly 20 prints plain "3".
                        string rang = (c.NbAchats > 20 ? "👑 " : "") + (i+1);
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(rang);
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{c.Prenom} {c.Nom}");
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{c.NbAchats}");
                        // The amount column uses the shop's currency from p.Devise, because no
                        // separate currency argument is passed to this method.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{c.TotalDepense:N0} {p.Devise}").Bold();
                    }
                });
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Each tuple is one unpaid invoice. Jours drives both the late-invoice count and the
    /// highlighted border, and Id is not printed.
    /// </summary>
    public byte[] GenererRapportImpaye(ParametresBoutique p,
        List<(int Id, string Ref, string Client, DateTime Date, int Jours, decimal Ttc, decimal Verse, decimal Reste, string Puce)> dettes)
    {
        // totalDette sums Reste, the amount still due, not Ttc. For example, Reste values of 10
        // 000 and 5 000 give 15 000, whatever the invoice totals were.
        decimal totalDette = dettes.Sum(x => x.Reste);
        // Late means strictly more than 7 days. Jours 8 counts as late and Jours 7 does not.
        int nbFacturesEnRetard = dettes.Count(x => x.Jours > 7);

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text(p.NomBoutique ?? "Ma Boutique").FontSize(16).Bold().FontColor(BleuPrimaire);
                    col.Item().Text("SITUATION DES CRÉANCES CLIENTS").FontSize(11).FontColor("#DC2626");
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(BleuAccent);
                    col.Item().PaddingVertical(8).Row(row =>
                    {
                        row.RelativeItem().Background("#EFF6FF").Padding(10).Column(c =>
                        {
                            c.Item().Text("Total Factures").FontSize(8).FontColor(Gris);
                            // Total Factures is simply the number of tuples passed.
                            c.Item().Text($"{dettes.Count}").FontSize(18).Bold().FontColor(BleuPrimaire);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#FEE2E2").Padding(10).Column(c =>
                        {
                            c.Item().Text("Factures > 7 Jours").FontSize(8).FontColor("#DC2626");
                            c.Item().Text($"{nbFacturesEnRetard}").FontSize(18).Bold().FontColor("#DC2626");
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#FFF7ED").Padding(10).Column(c =>
                        {
                            c.Item().Text("Créance Totale Dette").FontSize(8).FontColor(Gris);
                            // This card is drawn at 17 points, one below the other two cards,
                            // which leaves room for a long amount followed by the currency.
                            c.Item().Text($"{totalDette:N0} {p.Devise}").FontSize(17).Bold().FontColor("#EA580C");
                        });
                    });
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Ref gets a fixed 80 points. The other five columns share the remaining
                        // width in the ratio 2.5:1.5:1.5:1.5:1.5.
                        columns.ConstantColumn(80);
                        columns.RelativeColumn(2.5f);
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1.5f);
                    });
                    table.Header(header =>
                    {
                        HeaderCell(header.Cell(), "Ref."); 
                        HeaderCell(header.Cell(), "Client"); 
                        HeaderCell(header.Cell(), "Date");
                        HeaderCell(header.Cell(), "Total TTC"); 
                        HeaderCell(header.Cell(), "Versé"); 
                        HeaderCell(header.Cell(), "Reste");
                    });

                    foreach (var item in dettes)
                    {
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(item.Ref).Bold();
                        // Puce is printed verbatim before the client name, separated by a space.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{item.Puce} {item.Client}");
                        // The "/" in this custom pattern is replaced by the current culture's date
                        // separator.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(item.Date.ToString("dd/MM/yyyy"));
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{item.Ttc:N0}");
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{item.Verse:N0}");
                        // Only the Reste cell's bottom border changes colour for overdue invoices,
                        // using the same strict "more than 7 days" rule as the summary card.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(item.Jours > 7 ? BleuAccent : MarginLight).AlignRight().Text($"{item.Reste:N0}").Bold();
                    }
                });
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Marge is printed as received and is not recomputed from the prices. Approv and Vendus travel
    /// in the tuple but are not printed.
    /// </summary>
    public byte[] GenererRapportValorisationStock(ParametresBoutique p,
        List<(Article Art, DateTime? Approv, int Vendus, decimal Marge)> stocks)
    {
        // Both totals weight the unit HT price by the current stock. For example, 50 000 × 3 plus
        // 20 000 × 10 gives a purchase value of 350 000.
        decimal totalAchat = stocks.Sum(x => x.Art.PrixAchatHT * x.Art.StockActuel);
        decimal totalVente = stocks.Sum(x => x.Art.PrixVenteHT * x.Art.StockActuel);
        // The potential margin is sale value minus purchase value. It is negative when the stock
        // as a whole is priced below cost.
        decimal margePotent = totalVente - totalAchat;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text(p.NomBoutique ?? "Ma Boutique").FontSize(16).Bold().FontColor(BleuPrimaire);
                    col.Item().Text("VALORISATION DES STOCKS ACTUELS").FontSize(11).FontColor(BleuAccent);
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(BleuAccent);
                    col.Item().PaddingVertical(8).Row(row =>
                    {
                        row.RelativeItem().Background("#EFF6FF").Padding(10).Column(c =>
                        {
                            c.Item().Text("Valeur achat (HT)").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{totalAchat:N0} {p.Devise}").FontSize(17).Bold().FontColor(BleuPrimaire);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#F0FDF4").Padding(10).Column(c =>
                        {
                            c.Item().Text("Valeur vente (HT)").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{totalVente:N0} {p.Devise}").FontSize(17).Bold().FontColor("#16A34A");
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#FFF7ED").Padding(10).Column(c =>
                        {
                            c.Item().Text("Marge potentielle").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{margePotent:N0} {p.Devise}").FontSize(17).Bold().FontColor("#EA580C");
                        });
                    });
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // A fixed 70-point barcode column comes first, then six relative columns
                        // for designation, stock, two prices, taxed value and margin.
                        columns.ConstantColumn(70);
                        columns.RelativeColumn(2.5f);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.2f);
                    });
                    table.Header(header =>
                    {
                        HeaderCell(header.Cell(), "Code-barre");
                        HeaderCell(header.Cell(), "Désignation");
                        HeaderCell(header.Cell(), "Stock");
                        HeaderCell(header.Cell(), "P. Achat");
                        HeaderCell(header.Cell(), "P. Vente");
                        HeaderCell(header.Cell(), "Valeur (T)");
                        HeaderCell(header.Cell(), "Marge %");
                    });

                    // There is one row per tuple, in list order. The header totals above already
                    // cover every tuple.
                    foreach (var item in stocks)
                    {
                        var art = item.Art;
                        // At or below the threshold counts as an alert, so stock equal to
                        // StockMinimum is flagged with a red border.
                        bool alertStock = art.StockActuel <= art.StockMinimum;
                        
                        // A null CodeBarres prints an empty cell rather than throwing.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(art.CodeBarres ?? "").Bold();
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(art.Designation);
                        // The stock cell is the only one whose border colour depends on
                        // alertStock.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(alertStock ? "#DC2626" : MarginLight).AlignRight().Text($"{art.StockActuel}");
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{art.PrixAchatHT:N0}");
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{art.PrixVenteHT:N0}");
                        // TauxTVA is a percentage, so 100 000 HT at 18 prints 118 000. A rate of
                        // zero or below prints the HT price unchanged.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{(art.TauxTVA > 0 ? art.PrixVenteHT * (1 + art.TauxTVA / 100m) : art.PrixVenteHT):N0}");
                        // The margin is printed with one decimal and the culture's separator, so
                        // 23.456 shows as 23.5%.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{item.Marge:N1}%").Bold();
                    }
                });
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }

    public byte[] GenererRapportBenefice(ParametresBoutique p, 
        List<(string Cat, decimal CaHT, decimal CouteAchatHT, decimal MargeBrute)> benefices)
    {
        // The summary sums CaHT and MargeBrute over all categories. CouteAchatHT is only displayed
        // per row.
        decimal sumCa = benefices.Sum(x => x.CaHT);
        decimal sumMarge = benefices.Sum(x => x.MargeBrute);
        // The average rate is total margin over total revenue, not the mean of the row rates. Rows
        // of 100 000/20 000 and 20 000/10 000 give 30 000 / 120 000 = 25.0 %, while their row
        // rates of 20 % and 50 % would average 35 %. Zero revenue gives 0.
        decimal tauxMoyen = sumCa > 0 ? (sumMarge / sumCa) * 100 : 0;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text(p.NomBoutique ?? "Ma Boutique").FontSize(16).Bold().FontColor(BleuPrimaire);
                    col.Item().Text("RAPPORT DE RENTABILITÉ & BÉNÉFICE BRUT").FontSize(11).FontColor(BleuAccent);
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(BleuAccent);
                    col.Item().PaddingVertical(8).Row(row =>
                    {
                        row.RelativeItem().Background("#EFF6FF").Padding(10).Column(c =>
                        {
                            c.Item().Text("CA net vente (HT)").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{sumCa:N0} {p.Devise}").FontSize(17).Bold().FontColor(BleuPrimaire);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#F0FDF4").Padding(10).Column(c =>
                        {
                            c.Item().Text("MARGE BRUTE TOTALE").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{sumMarge:N0} {p.Devise}").FontSize(17).Bold().FontColor("#16A34A");
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#FFF7ED").Padding(10).Column(c =>
                        {
                            c.Item().Text("TAUX MOYEN NOBE").FontSize(8).FontColor(Gris);
                            // The rate is shown with one decimal place, followed by a space and a
                            // percent sign.
                            c.Item().Text($"{tauxMoyen:N1} %").FontSize(17).Bold().FontColor("#EA580C");
                        });
                    });
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // All five columns are relative, so the category name gets 3 parts out of
                        // 10.5 of the page width.
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(2);
                    });
                    table.Header(header =>
                    {
                        HeaderCell(header.Cell(), "Catégorie");
                        HeaderCell(header.Cell(), "CA HT");
                        HeaderCell(header.Cell(), "Achat HT");
                        HeaderCell(header.Cell(), "% Marge");
                        HeaderCell(header.Cell(), "Bénéfice brut");
                    });

                    foreach (var item in benefices)
                    {
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(item.Cat).Bold();
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{item.CaHT:N0}");
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{item.CouteAchatHT:N0}");
                        // The per-row rate uses the same formula as the average card. A category
                        // with CaHT 0 prints 0.0% instead of dividing by zero.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{(item.CaHT > 0 ? (item.MargeBrute / item.CaHT) * 100 : 0):N1}%");
                        // The profit column shows the MargeBrute from the tuple. It is not
                        // computed as CaHT minus CouteAchatHT here.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{item.MargeBrute:N0}").Bold();
                    }
                });
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Movements are listed in the order given, with one row per MouvementStock.
    /// </summary>
    public byte[] GenererRapportMouvementsStock(ParametresBoutique p, DateTime jour,
        List<MouvementStock> mouvements, int entrees, int sorties, int total, int ajust)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text(p.NomBoutique ?? "Ma Boutique").FontSize(16).Bold().FontColor(BleuPrimaire);
                    // jour uses a numeric day/month/year pattern, so upper-casing changes nothing
                    // but the fixed text.
                    col.Item().Text($"MOUVEMENTS DE STOCK - {jour:dd/MM/yyyy}".ToUpper()).FontSize(11).FontColor(BleuAccent);
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(BleuAccent);
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Time gets a fixed 90 points. Article, type, quantity and author share
                        // the rest in the ratio 2.5:1.5:1:2.
                        columns.ConstantColumn(90);
                        columns.RelativeColumn(2.5f);
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(2);
                    });
                    table.Header(header =>
                    {
                        HeaderCell(header.Cell(), "Heure");
                        HeaderCell(header.Cell(), "Article");
                        HeaderCell(header.Cell(), "Type");
                        HeaderCell(header.Cell(), "Qté");
                        HeaderCell(header.Cell(), "Auteur");
                    });
                    foreach (var m in mouvements)
                    {
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(m.DateMouvement.ToString("HH:mm"));
                        // A movement without a loaded Article prints an empty designation.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{m.Article?.Designation}");
                        // The type is printed through string interpolation, that is, the ToString
                        // text of TypeMouvement.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text($"{m.TypeMouvement}");
                        // Quantite is printed as stored, so any sign the caller's data carries
                        // appears unchanged.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{m.Quantite}").Bold();
                        // A movement with no loaded Utilisateur leaves the author cell empty.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{m.Utilisateur?.NomComplet}");
                    }
                });
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }

    public byte[] GenererRapportRepartitionCaisses(ParametresBoutique p, DateTime date,
        List<Paiement> toutPaiements, decimal totalParModeCalcule)
    {
        // The grouping is deferred. It runs when the table callback enumerates it during
        // GeneratePdf, and groups come out in the order each mode first appears in the list.
        var totalParMode = toutPaiements.GroupBy(x => x.ModePaiement);
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text(p.NomBoutique ?? "Ma Boutique").FontSize(16).Bold().FontColor(BleuPrimaire);
                    // The date is rendered with the current culture's day and month names, then
                    // upper-cased.
                    col.Item().Text($"RÉPARTITION DES CAISSES - {date:dddd dd MMMM yyyy}".ToUpper()).FontSize(11).FontColor(BleuAccent);
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(BleuAccent);
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(2);
                    });
                    table.Header(header =>
                    {
                        HeaderCell(header.Cell(), "Mode Paiement");
                        HeaderCell(header.Cell(), "Nb Opérations");
                        HeaderCell(header.Cell(), "Montant Encaissé");
                    });
                    // grandCumul is local to the table callback and grows as each group row is
                    // emitted, so the total row always equals the sum of the printed amounts.
                    decimal grandCumul = 0;
                    foreach (var g in totalParMode)
                    {
                        // Each group's amount is summed from its own payments. A mode with several
                        // payments of 5 000 and 2 500 prints 7 500.
                        decimal montant = g.Sum(x => x.Montant);
                        grandCumul += montant;
                        // The group key is printed through interpolation, so the cell shows that
                        // value's ToString text.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{g.Key}");
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text($"{g.Count()}");
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{montant:N0} {p.Devise}").Bold();
                    }
                    // The total row has no bottom border. Its count is the list size, which equals
                    // the sum of the group counts because every payment falls into exactly one
                    // group.
                    table.Cell().Padding(5).Text("TOTAL GLOBAL").Bold().FontColor(BleuPrimaire);
                    table.Cell().Padding(5).AlignCenter().Text($"{toutPaiements.Count}").Bold().FontColor(BleuPrimaire);
                    table.Cell().Padding(5).AlignRight().Text($"{grandCumul:N0} {p.Devise}").Bold().FontColor(BleuPrimaire);
                });
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// nbDepenses and totalEncaisse fill the two first cards as passed. The table below lists the
    /// depenses themselves, so the cards reflect the caller's figures.
    /// </summary>
    public byte[] GenererRapportDepenses(ParametresBoutique parametres, DateTime date,
        List<Depense> depenses, int nbDepenses, decimal totalEncaisse, string devise,
        decimal codiTotalEncaisse, decimal codiEspeces, SessionCaisse? sess)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));
                page.Header().Column(col =>
                {
                    col.Item().Text(parametres.NomBoutique ?? "Ma Boutique").FontSize(16).Bold().FontColor(BleuPrimaire);
                    col.Item().Text($"RAPPORT DES DÉPENSES - {date:dddd dd MMMM yyyy}".ToUpper()).FontSize(11).FontColor(BleuAccent);
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(BleuAccent);
                    col.Item().PaddingVertical(8).Row(row =>
                    {
                        row.RelativeItem().Background("#EFF6FF").Padding(10).Column(c =>
                        {
                            c.Item().Text("Opérations de dépenses").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{nbDepenses}").FontSize(18).Bold().FontColor(BleuPrimaire);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#FEF2F2").Padding(10).Column(c =>
                        {
                            c.Item().Text("Total dépenses").FontSize(8).FontColor(Gris);
                            c.Item().Text($"{totalEncaisse:N0} {devise}").FontSize(18).Bold().FontColor("#DC2626");
                        });
                        // The third card appears only when a cash session is passed. Without one,
                        // the row holds just two equal cards.
                        if (sess != null)
                        {
                            row.ConstantItem(10);
                            row.RelativeItem().Background("#F0FDF4").Padding(10).Column(c =>
                            {
                                c.Item().Text("Fonds Caisse Final").FontSize(8).FontColor(Gris);
                                // The final fund is the session's opening fund plus codiEspeces.
                                // For example, 20 000 + 85 000 prints 105 000.
                                c.Item().Text($"{(sess.FondsOuverture + codiEspeces):N0} {devise}").FontSize(18).Bold().FontColor("#16A34A");
                            });
                        }
                    });
                });
                page.Content().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Eight columns: a fixed 75-point reference column and seven relative
                        // columns weighted 1.2, 2.5, 2, 1.2, 1.2, 1 and 2.
                        columns.ConstantColumn(75);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(2.5f);
                        columns.RelativeColumn(2f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1f);
                        columns.RelativeColumn(2);
                    });
                    table.Header(header =>
                    {
                        HeaderCell(header.Cell(), "N° Référence");
                        HeaderCell(header.Cell(), "Heure");
                        HeaderCell(header.Cell(), "Libellé Dépense");
                        HeaderCell(header.Cell(), "Catégorie Métier");
                        HeaderCell(header.Cell(), "Montant");
                        HeaderCell(header.Cell(), "Mode Paiement");
                        HeaderCell(header.Cell(), "Impacte");
                        HeaderCell(header.Cell(), "Bénéficiaire");
                    });
                    // There is one row per expense, in list order, with eight cells to match the
                    // eight columns.
                    foreach (var d in depenses)
                    {
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(d.NumeroDepense);
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text(d.DateDepense.ToString("HH:mm"));
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{d.Description}").Bold();
                        // Category and payment mode go through FormatCategorieDepense and
                        // FormatModeDepense rather than being printed raw.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{FormatCategorieDepense(d.Categorie)}");
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{d.Montant:N0} {devise}").Bold();
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{FormatModeDepense(d.ModePaiement)}");
                        // ImpacterCaisse true prints "Caisse". False prints the other label.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text(d.ImpacterCaisse ? "Caisse" : "Hors Cloître");
                        // This cell prints the raw UtilisateurId value through interpolation.
                        table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{d.UtilisateurId}");
                    }
                });
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }

    public byte[] GenererRapportCommercialJournalier(ParametresBoutique p, DateTime date,
        List<Vente> ventes, List<LigneVente> lignes, List<Paiement> paiements, List<Depense> depenses, decimal fondsInitial)
    {
        // sumCash adds every payment whatever its mode, so mobile-money receipts are included
        // alongside cash.
        decimal sumCash = paiements.Sum(x => x.Montant);
        // Totals per mode are computed once and materialised, in the order each mode first appears
        // in paiements.
        var payMethods = paiements.GroupBy(x => x.ModePaiement).Select(g => new { g.Key, Total = g.Sum(x => x.Montant) }).ToList();

        decimal totalDepenses = depenses.Sum(x => x.Montant);
        // Expenses are grouped by Categorie with a count and an amount per group. Section C prints
        // these groups.
        var depCategories = depenses.GroupBy(x => x.Categorie).Select(g => new { g.Key, Nb = g.Count(), Montant = g.Sum(x => x.Montant) }).ToList();

        // The expected till is the opening fund plus all payments minus all expenses: 50 000 + 200
        // 000 − 30 000 = 220 000.
        decimal caisseFinale = fondsInitial + sumCash - totalDepenses;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text(p.NomBoutique ?? "Ma Boutique").FontSize(16).Bold().FontColor(BleuPrimaire);
                    col.Item().Text($"JOURNAL COMMERCIAL & DE CLÔTURE - {date:dddd dd MMMM yyyy}".ToUpper()).FontSize(11).FontColor(BleuAccent);
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(BleuAccent);
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    // Section A: Ventes
                    col.Item().Text("A. DÉTAIL DES ENCAISSEMENTS / VENTES (TTC)").FontSize(11).Bold().FontColor(BleuPrimaire);
                    // This count is the number of sales passed in, not the number of payments.
                    col.Item().PaddingVertical(3).Text($"Opérations de ventes aboutics : {ventes.Count}").FontSize(9).FontColor(Gris);
                    col.Item().PaddingTop(3).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // The invoice number gets a fixed 80 points. The other five columns
                            // are relative.
                            columns.ConstantColumn(80);
                            columns.RelativeColumn(1.5f);
                            columns.RelativeColumn(2.5f);
                            columns.RelativeColumn(1.5f);
                            columns.RelativeColumn(2f);
                            columns.RelativeColumn(2);
                        });
                        table.Header(header =>
                        {
                            HeaderCell(header.Cell(), "N° Facture");
                            HeaderCell(header.Cell(), "Heure");
                            HeaderCell(header.Cell(), "Client / Caissier");
                            HeaderCell(header.Cell(), "Articles");
                            HeaderCell(header.Cell(), "Montant Encaissé");
                            HeaderCell(header.Cell(), "Mode");
                        });
                        foreach (var v in ventes)
                        {
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{v.NumeroFacture}").Bold();
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{v.DateVente:HH:mm}");
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{v.Client?.NomComplet ?? "Comptoir"}");
                            // The article count is the sum of line quantities, with 0 when Lignes
                            // is null.
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text($"{v.Lignes?.Sum(l => l.Quantite) ?? 0}");
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{v.MontantTTC:N0} {p.Devise}").Bold();
                            // Here a null ModePaiement is labelled "Espèces", whereas the daily
                            // sales report leaves that cell empty.
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text($"{v.ModePaiement?.ToString() ?? "Espèces"}");
                        }
                    });

                    // Section B: Modes
                    col.Item().PaddingTop(12).Text("B. RÉPARTITION PAR MÉDIA DE COLLECTE").FontSize(11).Bold().FontColor(BleuPrimaire);
                    col.Item().PaddingTop(3).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                        });
                        table.Header(header =>
                        {
                            HeaderCell(header.Cell(), "Mode de paiement");
                            HeaderCell(header.Cell(), "Nb encaissements");
                            HeaderCell(header.Cell(), "Total");
                        });
                        foreach (var m in payMethods)
                        {
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{m.Key}");
                            // The count rescans paiements for each mode. It yields the same figure
                            // as that mode's group size.
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text($"{paiements.Count(x => x.ModePaiement == m.Key)}");
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{m.Total:N0} {p.Devise}").Bold();
                        }
                    });

                    // Section C: Dépenses
                    col.Item().PaddingTop(12).Text("C. CHARGES ET DÉPENSES D'EXPLOITATION").FontSize(11).Bold().FontColor("#DC2626");
                    col.Item().PaddingTop(3).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2);
                        });
                        table.Header(header =>
                        {
                            HeaderCell(header.Cell(), "Catégorie des charges");
                            HeaderCell(header.Cell(), "Nombre");
                            HeaderCell(header.Cell(), "Montant");
                        });
                        foreach (var d in depCategories)
                        {
                            // Categories go through FormatCategorieDepense, as in the expense
                            // report, so both reports show the same label.
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{FormatCategorieDepense(d.Key)}");
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text($"{d.Nb}");
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{d.Montant:N0} {p.Devise}").Bold();
                        }
                    });

                    // Section D: Codi Caisse Solde
                    col.Item().PaddingTop(12).Row(row =>
                    {
                        row.RelativeItem().Text("Caisse réelle prévue (Codi Caisse) :").Bold().FontSize(11);
                        // The expected till amount computed before Document.Create is shown
                        // right-aligned in the primary colour.
                        row.RelativeItem().AlignRight().Text($"{caisseFinale:N0} {p.Devise}").Bold().FontSize(14).FontColor(BleuPrimaire);
                    });
                });

                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Each list is rendered in its own section in the order given. valorisationInventaire and
    /// codiCaisseReelle are printed as passed and are not computed here.
    /// </summary>
    public byte[] GenererRapportCorrective(ParametresBoutique p, DateTime jour, string periode,
        List<Vente> sorties, List<LigneVente> lignesVente, List<Paiement> paiements, List<Depense> depenses, decimal fondsInitialCaisse,
        List<Reparation> entreesReparation, List<MouvementStock> entreesMouvements, decimal valorisationInventaire, decimal codiCaisseReelle)
    {
        // Gross turnover sums the HT amount of every sale, whatever its margin.
        decimal caBrute = sorties.Sum(x => x.MontantHT);
        // Net turnover keeps only lines with a positive Margebrute and adds PrixUnitaire ×
        // Quantite for each. Lines of 3 × 10 000 with margin 4 000 and 2 × 5 000 with margin 0
        // give 30 000.
        decimal caNet = lignesVente.Sum(x => x.Margebrute > 0 ? x.PrixUnitaire * x.Quantite : 0);
        // balance is the sum of all payments, whatever their mode.
        decimal balance = paiements.Sum(x => x.Montant);
        decimal sumDepenses = depenses.Sum(x => x.Montant);

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text($"{p.NomBoutique ?? "Ma Boutique"} - RAPPORT COMPTABLE CORRECTIF".ToUpper()).FontSize(17).Bold().FontColor(BleuPrimaire);
                    // The time shown is the machine's local clock at generation, not a time taken
                    // from the data.
                    col.Item().Text($"Période filtrée : {periode}    |    Heure : {DateTime.Now:HH:mm}".ToUpper()).FontSize(10).FontColor(BleuAccent);
                    col.Item().PaddingVertical(5).LineHorizontal(1).LineColor(BleuAccent);
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    // SECTION A: VENTES
                    col.Item().Text($"Sorties et factures (SORTIES -> CADUCITÉ + DEGATS) ({sorties.Count} factures)").FontSize(10).Bold().FontColor(BleuPrimaire);
                    col.Item().PaddingTop(2).Table(table =>
                    {
                        // Seven relative columns, with the client column widest at 5 parts.
                        table.ColumnsDefinition(c => { c.RelativeColumn(2); c.RelativeColumn(2); c.RelativeColumn(5); c.RelativeColumn(2); c.RelativeColumn(2); c.RelativeColumn(1); c.RelativeColumn(1.5f); });
                        table.Header(h => { HeaderCell(h.Cell(), "N° FACTURE"); HeaderCell(h.Cell(), "DATE COMPTABLE CONSTATÉE"); HeaderCell(h.Cell(), "CLIENT / BENEF."); HeaderCell(h.Cell(), "TOTAL HT"); HeaderCell(h.Cell(), "TOTAL TTC"); HeaderCell(h.Cell(), "Nb. Art."); HeaderCell(h.Cell(), "Mode"); });
                        foreach (var v in sorties)
                        {
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{v.NumeroFacture}");
                            // Date and time are both printed, because the period can span several
                            // days.
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{v.DateVente.ToString("dd/MM/yyyy")} {v.DateVente:HH:mm}");
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).Text($"{v.Client?.NomComplet ?? "Comptoir"}");
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{v.MontantHT:N0} {p.Devise}");
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{v.MontantTTC:N0} {p.Devise}").Bold();
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text($"{v.Lignes?.Sum(l => l.Quantite) ?? 0}");
                            table.Cell().Padding(5).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text($"{v.ModePaiement?.ToString() ?? "Espèces"}");
                        }
                    });

                    // SECTION B: RECAPITULATIF CA BRUT VS CA NET
                    col.Item().PaddingTop(12).Row(row =>
                    {
                        row.RelativeItem().Background("#F1F5F9").Padding(10).Column(c =>
                        {
                            c.Item().Text($"CA global brut (N={sorties.Count})").FontSize(9).FontColor(Gris);
                            c.Item().Text($"{caBrute:N0} {p.Devise}").FontSize(16).Bold().FontColor(BleuPrimaire);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#F0FDF4").Padding(10).Column(c =>
                        {
                            c.Item().Text("CA net réel (Marge positive seule)").FontSize(9).FontColor(Gris);
                            c.Item().Text($"{caNet:N0} {p.Devise}").FontSize(16).Bold().FontColor("#16A34A");
                        });
                        row.ConstantItem(10);
                        row.RelativeItem().Background("#FEF2F2").Padding(10).Column(c =>
                        {
                            c.Item().Text("Balance Encaissements / Financé").FontSize(9).FontColor(Gris);
                            // The third card prints payments and expenses added together. For
                            // example, 200 000 received and 30 000 spent print 230 000.
                            c.Item().Text($"{balance+sumDepenses:N0} {p.Devise}").FontSize(16).Bold().FontColor("#DC2626");
                        });
                    });

                    // SECTION C: ENTREES
                    col.Item().PaddingTop(12).Text("Récapitulatif mouvements & Entrées Stocks (ENTREES -> PARAPHERNALIA)").FontSize(10).Bold().FontColor(BleuPrimaire);
                    col.Item().PaddingTop(2).Table(table =>
                    {
                        // Six columns are shared by repair rows and stock-movement rows, so both
                        // loops must emit six cells per row.
                        table.ColumnsDefinition(c => { c.RelativeColumn(1); c.RelativeColumn(2); c.RelativeColumn(4); c.RelativeColumn(1.5f); c.RelativeColumn(2); c.RelativeColumn(2); });
                        table.Header(h => { HeaderCell(h.Cell(), "HEURE"); HeaderCell(h.Cell(), "RÉF."); HeaderCell(h.Cell(), "NOM RÉPARATION"); HeaderCell(h.Cell(), "QTÉ (+1)"); HeaderCell(h.Cell(), "MONTANT"); HeaderCell(h.Cell(), "AGENT"); });
                        foreach (var r in entreesReparation)
                        {
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{r.DateDepot:dd/MM/yyyy} {r.DateDepot:HH:mm}");
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{r.NumeroDossier}");
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{r.DescriptionPanne} — {r.MarqueAppareil} {r.ModeleAppareil}");
                            // Each repair counts as a quantity of one.
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text("1");
                            // The amount shown for a repair is its quote, MontantDevis.
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{r.MontantDevis:N0} {p.Devise}");
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{r.Technicien?.NomComplet}");
                        }
                        // Stock movements are appended after every repair row in the same table.
                        // They are not merged by time.
                        foreach (var m in entreesMouvements)
                        {
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{m.DateMouvement.ToString("dd/MM/yyyy")} {m.DateMouvement:HH:mm}");
                            // An empty reference cell keeps the six-cell rhythm for movements,
                            // which have no file number.
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text("");
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{m.Article?.Designation}");
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).AlignCenter().Text($"{m.Quantite}");
                            // A movement without an Article prints 0. Otherwise the amount is sale
                            // price HT times quantity, for example 5 000 × 3 = 15 000.
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{(m.Article?.PrixVenteHT * m.Quantite ?? 0):N0} {p.Devise}");
                            // The Motif text fills the sixth column, which is headed "AGENT".
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{m.Motif}");
                        }
                    });

                    // SECTION D: DÉPENSES ANNEXES
                    col.Item().PaddingTop(12).Text($"Frais & Dépenses d'exploitation ({depenses.Count} saisies — Balance : {sumDepenses:N0} {p.Devise})").FontSize(10).Bold().FontColor("#DC2626");
                    col.Item().PaddingTop(2).Table(table =>
                    {
                        // Six relative columns, with the designation and category columns widest
                        // at 5 and 5.5 parts.
                        table.ColumnsDefinition(c => { c.RelativeColumn(2); c.RelativeColumn(2); c.RelativeColumn(5); c.RelativeColumn(2); c.RelativeColumn(5.5f); c.RelativeColumn(3); });
                        table.Header(h => { HeaderCell(h.Cell(), "N° RÉFÉR."); HeaderCell(h.Cell(), "DATE ET HEURE"); HeaderCell(h.Cell(), "LIBELLÉ / DÉSIGNATION"); HeaderCell(h.Cell(), "MONTANT"); HeaderCell(h.Cell(), "CATÉGORIE FISCALE"); HeaderCell(h.Cell(), "IMPACT TRÉSORERIE"); });
                        foreach (var d in depenses)
                        {
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{d.NumeroDepense}");
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{d.DateDepense:dd/MM/yyyy} {d.DateDepense:HH:mm}");
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{d.Description}");
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{d.Montant:N0} {p.Devise}").Bold();
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{FormatCategorieDepense(d.Categorie)}");
                            // The payment mode label fills the "IMPACT TRÉSORERIE" column.
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{FormatModeDepense(d.ModePaiement)}");
                        }
                    });

                    // SECTION E: INVENTAIRE & VALEURISATION
                    col.Item().PaddingTop(12).Text($"Valorisation inventaire stock en magasin\n(Stock physique zéro, total valorisation : {valorisationInventaire:N0} {p.Devise})").FontSize(10).Bold().FontColor(BleuPrimaire);
                    // Only lines with a positive margin are kept, and quantities are summed per
                    // designation. Lines with no Article fall into a group named "Article".
                    var articlesStock = lignesVente.Where(l => l.Margebrute > 0).GroupBy(l => l.Article?.Designation ?? "Article").Select(g => new { Nom = g.Key, Qte = g.Sum(x => x.Quantite) }).ToList();
                    col.Item().PaddingTop(2).Table(table =>
                    {
                        table.ColumnsDefinition(c => { c.RelativeColumn(5); c.RelativeColumn(2); c.RelativeColumn(2); });
                        table.Header(h => { HeaderCell(h.Cell(), "NOM DE L'ARTICLE MOUVEMENTÉ"); HeaderCell(h.Cell(), "QTÉ SORTIE"); HeaderCell(h.Cell(), "PRIX NET TTC"); });
                        foreach (var a in articlesStock)
                        {
                            // The price comes from the first line with a positive unit price and
                            // the same designation. The "Article" group never matches, because
                            // those lines have no Article, so its price prints 0.
                            var lv = lignesVente.FirstOrDefault(x => x.PrixUnitaire > 0 && x.Article?.Designation == a.Nom);
                            // TauxTVA is a percentage, and a null Article counts as zero tax. For
                            // example, 10 000 HT at 20 gives 12 000.
                            decimal prix = lv != null ? (lv.PrixUnitaire * (1 + (lv.Article?.TauxTVA ?? 0) / 100m)) : 0;
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).Text($"{a.Nom}").Bold();
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{a.Qte}");
                            table.Cell().Padding(4).BorderBottom(1).BorderColor(MarginLight).AlignRight().Text($"{prix:N0} {p.Devise}");
                        }
                    });

                    // The closing banner shows codiCaisseReelle on a yellow background,
                    // right-aligned against its label.
                    col.Item().PaddingTop(12).Background("#FDE68A").Padding(10).Row(row =>
                    {
                        row.RelativeItem().AlignLeft().Text("Codi Caisse Réelle et Régularisée :").Bold().FontSize(11).FontColor("#92400E");
                        row.RelativeItem().AlignRight().Text($"{codiCaisseReelle:N0} {p.Devise}").Bold().FontSize(13).FontColor("#92400E");
                    });
                });
                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf();
    }
}
