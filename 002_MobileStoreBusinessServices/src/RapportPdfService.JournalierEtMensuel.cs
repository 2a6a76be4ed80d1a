/*
 * Builds the daily and monthly shop reports as A4 PDF byte arrays with QuestPDF, from a report DTO
 * and the shop settings. Each public method first works out its figures, then describes one page:
 * a header drawn by BuildHeader with the shop identity and the report title, a row of cards drawn
 * by KpiCard, then titled sections of tables. GeneratePdf turns that description into bytes. Both
 * methods decide whether to show amounts with tax by the same test on the settings: VAT is enabled
 * and its rate is above zero. The colour fields are static readonly strings shared by every
 * builder.
 */
using MobileStore.Core.DTOs.Rapport;
using MobileStore.Core.Entities;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

public partial class RapportPdfService
{
    // ── Palette ───────────────────────────────────────────────────
    private static readonly string VertClair = "#D1FAE5";
    /// <summary>
    /// Light red fill behind each cancelled-sale row in the daily report.
    /// </summary>
    private static readonly string RougeClair = "#FEE2E2";
    /// <summary>
    /// Light amber fill of the daily Commission card, paired with Orange for its border and value.
    /// </summary>
    private static readonly string OrangeClr = "#FEF3C7";
    /// <summary>
    /// Border and value colour of the daily Vendeurs card.
    /// </summary>
    private static readonly string Violet    = "#7C3AED";
    private static readonly string VioletClr = "#EDE9FE";

    // ══════════════════════════════════════════════════════════════
    // RAPPORT JOURNALIER PDF
    // ══════════════════════════════════════════════════════════════
    public byte[] GenererRapportJournalier(
        RapportJournalierDto rapport,
        ParametresBoutique p)
    {
        // The currency text is appended after every amount. Amounts use the N0 format, so they are
        // rounded to whole units with the current culture's group separator; for example,
        // 1234567.8 prints as 1,234,568 under an English culture.
        var devise = p.Devise;
        // A shop with VAT switched on but a zero rate is treated as having no VAT, so its headings
        // read HT.
        var afficherTva = p.TVAActive && p.TauxTVA > 0;
        // The lambdas only describe the layout; GeneratePdf at the end runs them and returns the
        // finished PDF as a byte array.
        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                // The margin is 36 points on every side of the A4 page.
                page.Margin(36);
                page.DefaultTextStyle(s => s.FontSize(9).FontFamily("Arial"));

                // The period line is the report date with the day and month names in the current
                // culture. The daily header is accented with BleuAccent and the monthly one with
                // BleuPrimaire.
                page.Header().Element(h => BuildHeader(h, p, "Rapport Journalier",
                    rapport.Date.ToString("dddd dd MMMM yyyy"), BleuAccent));

                page.Content().Column(content =>
                {
                    // Both figures are taken as they stand from the DTO. The monthly report
                    // instead derives its HT figure from TTC.
                    var caAffiche = afficherTva ? rapport.ChiffreAffairesTTC : rapport.ChiffreAffairesHT;
                    // Four equal-width relative cards separated by fixed 6-point spacers.
                    content.Item().PaddingTop(8).Row(row =>
                    {
                        KpiCard(row.RelativeItem(), afficherTva ? "CA TTC" : "CA HT",
                            $"{caAffiche:N0} {devise}", "#EFF6FF", BleuPrimaire);
                        row.ConstantItem(6);
                        KpiCard(row.RelativeItem(), "Nb Ventes",
                            rapport.NombreVentes.ToString(), "#F0FDF4", Vert);
                        row.ConstantItem(6);
                        KpiCard(row.RelativeItem(), "Commission",
                            $"{rapport.TotalCommissionsAPayer:N0} {devise}", OrangeClr, Orange);
                        row.ConstantItem(6);
                        // Counts the DetailVendeurs entries, not distinct seller names found in
                        // DetailVentes.
                        KpiCard(row.RelativeItem(), "Vendeurs",
                            rapport.DetailVendeurs.Count.ToString(), "#F5F3FF", Violet);
                    });

                    content.Item().PaddingTop(14)
                        .Text("DETAIL DES VENTES").Bold().FontSize(11).FontColor(BleuPrimaire);
                    content.Item().PaddingTop(2).LineHorizontal(1).LineColor(BleuAccent);

                    // The relative weights add up to 10.3. For example, the Client column gets
                    // 3/10.3, about 29% of the usable width.
                    content.Item().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(1.5f); // Heure
                            cols.RelativeColumn(2.5f); // Vendeur
                            cols.RelativeColumn(3f);   // Client
                            cols.RelativeColumn(1.3f); // Paiement
                            cols.RelativeColumn(2f);   // Montant
                        });

                        // A static local function, so it cannot capture any state from the report.
                        static IContainer CellHeader(IContainer c) =>
                            c.Background("#1E3A5F").Padding(6);

                        // QuestPDF repeats table header cells at the top of each page when the
                        // table breaks across pages.
                        table.Header(header =>
                        {
                            header.Cell().Element(CellHeader)
                                .Text("Heure").FontColor("#FFFFFF").Bold().FontSize(8);
                            header.Cell().Element(CellHeader)
                                .Text("Vendeur").FontColor("#FFFFFF").Bold().FontSize(8);
                            header.Cell().Element(CellHeader)
                                .Text("Client").FontColor("#FFFFFF").Bold().FontSize(8);
                            header.Cell().Element(CellHeader)
                                .AlignLeft().Text("Mode paiement").FontColor("#FFFFFF").Bold().FontSize(8);
                            header.Cell().Element(CellHeader)
                                .AlignRight().Text("Montant").FontColor("#FFFFFF").Bold().FontSize(8);
                        });

                        // Row counter for zebra striping. It is incremented inside the test, so
                        // the first row (i = 0) is white, the second GrisClair, and so on.
                        int i = 0;
                        // Every sale gets a row, cancelled ones included. Each iteration adds
                        // exactly five cells, which fill one row in column order, so their order
                        // must match ColumnsDefinition.
                        foreach (var v in rapport.DetailVentes)
                        {
                            // bg is declared inside the loop, so each row's cell lambdas capture
                            // that row's own colour.
                            var bg = i++ % 2 == 0 ? "#FFFFFF" : GrisClair;

                            static IContainer CellNormal(IContainer c, string bgColor) =>
                                c.Background(bgColor)
                                 .BorderBottom(0.5f).BorderColor("#E5E7EB")
                                 .Padding(5);

                            table.Cell().Element(c => CellNormal(c, bg))
                                .Text(v.DateVente.ToString("HH:mm")).FontSize(8).FontColor(Gris);
                            table.Cell().Element(c => CellNormal(c, bg))
                                .Text(v.NomVendeur).FontSize(8);
                            // A sale with no client name shows as Anonyme.
                            table.Cell().Element(c => CellNormal(c, bg))
                                .Text(v.NomClient ?? "Anonyme").FontSize(8).FontColor(Gris);
                            table.Cell().Element(c => CellNormal(c, bg))
                                .AlignLeft().Text(FormatModePaiementLabel(v.ModePaiement)).FontSize(8);
                            // The row amount is always TotalTTC, whatever the VAT display setting.
                            table.Cell().Element(c => CellNormal(c, bg))
                                .AlignRight().Text($"{v.TotalTTC:N0} {devise}").FontSize(8).Bold();
                        }
                    });

                    // "ANNULEES" (sans apostrophe typographique)
                    var ventesAnnulees = rapport.DetailVentes.Where(v => v.EstAnnulee).ToList();
                    // The section is drawn only when at least one sale is flagged EstAnnulee. Such
                    // sales then appear both in the table above and here.
                    if (ventesAnnulees.Any())
                    {
                        content.Item().PaddingTop(14)
                            .Text("VENTES ANNULEES").Bold().FontSize(11).FontColor(Rouge);
                        content.Item().PaddingTop(2).LineHorizontal(1).LineColor(Rouge);
                        content.Item().PaddingTop(6).Column(col =>
                        {
                            // One shaded row per cancelled sale: the invoice number, the seller
                            // over twice the width, and the amount right-aligned in a fixed
                            // 90-point column.
                            foreach (var v in ventesAnnulees)
                                col.Item()
                                    .Background(RougeClair)
                                    .BorderBottom(0.5f).BorderColor(Rouge)
                                    .PaddingHorizontal(8).PaddingVertical(5)
                                    .Row(row =>
                                    {
                                        row.RelativeItem().Text(v.NumeroFacture)
                                            .FontSize(8).FontColor(Rouge);
                                        row.RelativeItem(2).Text($"Par {v.NomVendeur}")
                                            .FontSize(8).FontColor(Rouge);
                                        row.ConstantItem(90).AlignRight()
                                            .Text($"{v.TotalTTC:N0} {devise}")
                                            .FontSize(8).Bold().FontColor(Rouge);
                                    });
                        });
                    }

                    // "COMMISSIONS"
                    if (rapport.DetailCommissions.Any())
                    {
                        // Drawn only when DetailCommissions has entries. It reuses the section
                        // styling of the sales detail.
                        content.Item().PaddingTop(14)
                            .Text("COMMISSIONS VENDEURS").Bold().FontSize(11).FontColor(BleuPrimaire);
                        content.Item().PaddingTop(2).LineHorizontal(1).LineColor(BleuAccent);
                        content.Item().PaddingTop(6).Table(table =>
                        {
                            // Four columns in cell order: seller, rate, calculation base, amount
                            // to pay.
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(2.5f);
                                cols.RelativeColumn(1.5f);
                                cols.RelativeColumn(3f);
                                cols.RelativeColumn(2f);
                            });

                            // Same shape as the sales table header but a different background
                            // colour, kept in a separate local function.
                            static IContainer CellHeader(IContainer c) =>
                                c.Background("#1E40AF").Padding(6);

                            table.Header(header =>
                            {
                                header.Cell().Element(CellHeader)
                                    .Text("Vendeur").FontColor("#FFFFFF").Bold().FontSize(8);
                                header.Cell().Element(CellHeader)
                                    .AlignLeft().Text("Taux").FontColor("#FFFFFF").Bold().FontSize(8);
                                header.Cell().Element(CellHeader)
                                    .Text("Base calcul").FontColor("#FFFFFF").Bold().FontSize(8);
                                header.Cell().Element(CellHeader)
                                    .AlignRight().Text("A verser").FontColor("#FFFFFF").Bold().FontSize(8);
                            });

                            // A fresh counter in this table's scope, so striping starts again with
                            // a white row.
                            int i = 0;
                            // The loop variable is named c, so the cell lambdas name their
                            // parameter c2 and CellNormal names its own co.
                            foreach (var c in rapport.DetailCommissions)
                            {
                                var bg = i++ % 2 == 0 ? "#FFFFFF" : GrisClair;

                                static IContainer CellNormal(IContainer co, string bgColor) =>
                                    co.Background(bgColor)
                                      .BorderBottom(0.5f).BorderColor("#E5E7EB")
                                      .Padding(5);

                                table.Cell().Element(c2 => CellNormal(c2, bg))
                                    .Text(c.NomUtilisateur).FontSize(8);
                                // The stored rate is printed verbatim with a percent sign: 5
                                // prints as 5% and 0.05 prints as 0.05%.
                                table.Cell().Element(c2 => CellNormal(c2, bg))
                                    .AlignLeft().Text($"{c.TauxCommission}%").FontSize(8);
                                // The base column shows the seller's TotalVentesUser, greyed out.
                                table.Cell().Element(c2 => CellNormal(c2, bg))
                                    .Text($"{c.TotalVentesUser:N0} {devise}").FontSize(8).FontColor(Gris);
                                table.Cell().Element(c2 => CellNormal(c2, bg))
                                    .AlignRight().Text($"{c.MontantCommission:N0} {devise}")
                                    .FontSize(8).Bold().FontColor(Orange);
                            }
                        });
                    }

                    // This footnote depends on the DTO's own counter, not on the EstAnnulee list
                    // above, so either block can appear without the other.
                    if (rapport.NombreVentesAnnulees > 0)
                    {
                        content.Item().PaddingTop(14).Row(row =>
                        {
                            // AutoItem fits the asterisk exactly; the message takes the remaining
                            // width and wraps beside it.
                            row.AutoItem().Text("* ")
                                .FontSize(8).FontColor(Rouge).Bold();
                            row.RelativeItem().Text(
                                $"{rapport.NombreVentesAnnulees} vente(s) annulee(s) exclue(s) du chiffre d'affaires.")
                                .FontSize(8).FontColor(Rouge);
                        });
                    }

                    // Le message configuré de la boutique, sinon la mention de confidentialité.
                    var texteFooter = string.IsNullOrWhiteSpace(p.PiedDePageRecu)
                        ? $"Ce rapport est confidentiel et fonctionne exclusivement pour {p.NomBoutique}."
                        : $"Ce rapport est confidentiel. " +
                          p.PiedDePageRecu;

                    // The separator and the footer text are the last items of the page content,
                    // not a page footer. They follow the last section instead of sitting at the
                    // bottom of every page.
                    content.Item().PaddingTop(8)
                        .LineHorizontal(0.5f).LineColor("#D1D5DB");
                    content.Item().PaddingTop(4)
                        .Text(texteFooter).FontSize(7).FontColor(Gris).Italic();
                });
            });
        }).GeneratePdf();
    }

    // ══════════════════════════════════════════════════════════════
    // RAPPORT MENSUEL PDF
    // ══════════════════════════════════════════════════════════════
    public byte[] GenererRapportMensuelPdf(
        RapportMensuelDto r, ParametresBoutique p)
    {
        // The same currency suffix and VAT test as in the daily report.
        var devise = p.Devise;
        var afficherTva = p.TVAActive && p.TauxTVA > 0;
        // Only TTC revenue comes from the DTO. The margin, expenses and result below are derived
        // here.
        var caTTC = r.ChiffreAffairesTTC;
        // HT is derived from TTC with the shop's rate, or equals TTC when VAT is off or zero.
        // Example: 118 000 TTC at 18% gives 100 000 HT.
        var caHT = caTTC / (1 + (afficherTva ? p.TauxTVA : 0m));
        // The margin is always computed from HT revenue. For example, 100 000 HT minus 70 000
        // purchase cost gives 30 000.
        var margeBrute = caHT - r.CoutTotalAchat;
        // The expense sum is converted to decimal so it combines with the decimal margin. An empty
        // category list sums to zero.
        var totalDepenses = (decimal)r.DepensesParCategorie.Sum(d => d.Montant);
        // For example, a 30 000 margin minus 12 000 of expenses gives 18 000.
        var resultatExploitation = margeBrute - totalDepenses;

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.DefaultTextStyle(s => s.FontSize(9).FontFamily("Arial"));

                // The subtitle is the month name from MoisNom followed by the year.
                page.Header().Element(h => BuildHeader(h, p,
                    "Rapport Mensuel",
                    $"{MoisNom(r.Mois)} {r.Annee}", BleuPrimaire));

                page.Content().Column(content =>
                {
                    // ── 4 KPI spécialisés ──
                    content.Item().PaddingTop(8).Row(row =>
                    {
                        // When VAT is not displayed, caHT was divided by 1, so it equals caTTC
                        // anyway.
                        KpiCard(row.RelativeItem(),
                            afficherTva ? "CA TTC" : "CA HT",
                            $"{(afficherTva ? caTTC : caHT):N0} {devise}",
                            "#EFF6FF", BleuPrimaire);
                        row.ConstantItem(6);
                        KpiCard(row.RelativeItem(), "Marge brute",
                            $"{margeBrute:N0} {devise}", "#F0FDF4", Vert);
                        row.ConstantItem(6);
                        KpiCard(row.RelativeItem(), "Total depenses",
                            $"{totalDepenses:N0} {devise}", "#FEF2F2", Rouge);
                        row.ConstantItem(6);
                        // Zero counts as positive, so it gets the green colours and a plus sign.
                        // For example, 18000 prints +18,000, 0 prints +0 and -5000 keeps its own
                        // minus as -5,000.
                        var positif = resultatExploitation >= 0;
                        KpiCard(row.RelativeItem(), "Resultat net",
                            $"{(positif ? "+" : "")}{resultatExploitation:N0} {devise}",
                            positif ? "#F0FDF4" : "#FEF2F2",
                            positif ? Vert : Rouge);
                    });

                    // 1. Compte de résultat simplifié
                    content.Item().PaddingTop(14)
                        .Text("COMPTE DE RESULTAT SIMPLIFIE")
                        .Bold().FontSize(11).FontColor(BleuPrimaire);
                    content.Item().PaddingTop(2).LineHorizontal(1).LineColor(BleuAccent);

                    // A two-column label/amount table with weights 3:2, giving 60% and 40% of the
                    // width.
                    content.Item().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(3f);
                            cols.RelativeColumn(2f);
                        });

                        static IContainer CellHeader(IContainer c) =>
                            c.Background("#1E3A5F").Padding(6);

                        // Unlike the daily report, one CellNormal here serves every block of this
                        // table.
                        static IContainer CellNormal(IContainer c, string bg) =>
                            c.Background(bg)
                             .BorderBottom(0.5f).BorderColor("#E5E7EB")
                             .Padding(5);

                        table.Header(header =>
                        {
                            header.Cell().Element(CellHeader)
                                .Text("Produit").FontColor("#FFFFFF").Bold().FontSize(8);
                            header.Cell().Element(CellHeader)
                                .AlignRight().Text("Montant").FontColor("#FFFFFF").Bold().FontSize(8);
                        });

                        // One counter is shared by the four striped blocks in their fixed order:
                        // revenue white, purchase cost grey, margin white, expenses grey.
                        int i = 0;

                        // Chiffre d'affaires HT
                        {
                            // Each block sits in its own braces so it can declare its own bg for
                            // its two cell lambdas.
                            var bg = i++ % 2 == 0 ? "#FFFFFF" : GrisClair;
                            table.Cell().Element(c => CellNormal(c, bg))
                                .Text($"Chiffre d'affaires {(afficherTva ? "TTC" : "HT")}").FontSize(8).Bold();
                            table.Cell().Element(c => CellNormal(c, bg))
                                .AlignRight()
                                .Text($"{(afficherTva ? caTTC : caHT):N0} {devise}")
                                .FontSize(8).Bold().FontColor(BleuPrimaire);
                        }

                        // Coût total d'achat (déduction)
                        {
                            var bg = i++ % 2 == 0 ? "#FFFFFF" : GrisClair;
                            // The purchase cost is indented, grey and italic as a sub-line of
                            // revenue, and it is shown without a minus sign.
                            table.Cell().Element(c => CellNormal(c, bg))
                                .Text("  dont cout total d'achat").FontSize(8).FontColor(Gris)
                                .Italic();
                            table.Cell().Element(c => CellNormal(c, bg))
                                .AlignRight()
                                .Text($"{r.CoutTotalAchat:N0} {devise}")
                                .FontSize(8).FontColor(Gris);
                        }

                        // Marge brute
                        {
                            var bg = i++ % 2 == 0 ? "#FFFFFF" : GrisClair;
                            table.Cell().Element(c => CellNormal(c, bg))
                                .Text("Marge brute").FontSize(8).Bold();
                            table.Cell().Element(c => CellNormal(c, bg))
                                .AlignRight()
                                .Text($"{margeBrute:N0} {devise}")
                                .FontSize(8).Bold().FontColor(Vert);
                        }

                        // Total dépenses
                        {
                            // The expenses row has a grey background because it is the fourth
                            // striped block.
                            var bg = i++ % 2 == 0 ? "#FFFFFF" : GrisClair;
                            table.Cell().Element(c => CellNormal(c, bg))
                                .Text("Total depenses").FontSize(8);
                            table.Cell().Element(c => CellNormal(c, bg))
                                .AlignRight()
                                .Text($"{totalDepenses:N0} {devise}")
                                .FontSize(8).FontColor(Rouge);
                        }

                        // Ligne de totalisation Résultat net — surlignée
                        {
                            // The result row uses a fixed light fill and leaves the counter
                            // unchanged, so it stands apart from the striping.
                            var bg = "#F9FAFB";
                            // Zero is green, as on the KPI card, but this row prints no plus sign.
                            var couleurResultat = resultatExploitation >= 0 ? Vert : Rouge;

                            table.Cell().Element(c => CellNormal(c, bg))
                                .Text("Resultat net").FontSize(9).Bold();
                            table.Cell().Element(c => CellNormal(c, bg))
                                .AlignRight()
                                .Text($"{resultatExploitation:N0} {devise}")
                                .FontSize(9).Bold().FontColor(couleurResultat);
                        }
                    });

                    // 2. Trésorerie et encaissements
                    content.Item().PaddingTop(14)
                        .Text("TRESORERIE ET ENCAISSEMENTS").Bold().FontSize(11).FontColor(BleuPrimaire);
                    content.Item().PaddingTop(2).LineHorizontal(1).LineColor(BleuAccent);

                    // One card per payment mode. The premier flag adds a spacer only between
                    // cards, so n modes give n−1 spacers.
                    content.Item().PaddingTop(6).Row(row =>
                    {
                        var premier = true;
                        // All cards share the row width equally, so more modes make narrower
                        // cards. An empty list leaves an empty row.
                        foreach (var mode in r.VentesParModePaiement)
                        {
                            if (!premier)
                                row.ConstantItem(6);
                            premier = false;

                            KpiCard(row.RelativeItem(), FormatModePaiementLabel(mode.ModePaiement),
                                $"{mode.Montant:N0} {devise}", "#EFF6FF", BleuPrimaire);
                        }
                    });

                    // 3. Disclaimer légal
                    content.Item().PaddingTop(16)
                        .LineHorizontal(0.5f).LineColor("#D1D5DB");
                    // A fixed internal-use disclaimer naming the shop closes the monthly content.
                    content.Item().PaddingTop(4)
                        .Text(
                            $"Ce document est genere automatiquement par {p.NomBoutique}. " +
                            "Il constitue un etat financier simplifie a usage interne " +
                            "et ne remplace pas un bilan comptable certifie par un expert-comptable agree."
                        )
                        .FontSize(7).FontColor(Gris).Italic();
                });
            });
        }).GeneratePdf();
    }

    // ── Header ────────────────────────────────────────────────────
    private void BuildHeader(
        IContainer container,
        ParametresBoutique p,
        string typeRapport,
        string periode,
        string couleurAccent)
    {
        // The decorators nest from the outside in: a white background, then a 2-point bottom rule
        // in the accent colour, then 10 points of space between the text and that rule.
        container
            .Background(Colors.White)
            .BorderBottom(2)
            .BorderColor(couleurAccent)
            .PaddingBottom(10)
            .Row(row =>
            {
                // ── Colonne gauche — Identité boutique ──
                row.RelativeItem().Column(col =>
                {
                    // The shop name is always printed. The manager, phone and RCCM lines are
                    // skipped when empty or whitespace.
                    col.Item().Text(p.NomBoutique)
                        .Bold().FontSize(16).FontColor(BleuPrimaire);

                    if (!string.IsNullOrWhiteSpace(p.NomGerant))
                        col.Item().Text($"Gerant : {p.NomGerant}")
                            .FontSize(9).FontColor(Gris);

                    // The edit stamp is the local clock at generation time, not the report's date.
                    col.Item().Text($"Edite le : {DateTime.Now:dd/MM/yyyy HH:mm}")
                        .FontSize(8).FontColor(Gris);

                    // Unlike the optional lines, the address is always added; a null address
                    // becomes an empty text item.
                    col.Item().Text(p.Adresse ?? "")
                        .FontSize(8).FontColor(Gris);

                    if (!string.IsNullOrWhiteSpace(p.Telephone))
                        col.Item().Text($"Tel : {p.Telephone}")
                            .FontSize(8).FontColor(Gris);

                    if (!string.IsNullOrWhiteSpace(p.RCCM))
                        col.Item().Text($"RCCM : {p.RCCM}")
                            .FontSize(8).FontColor(Gris);
                });

                // ── Colonne droite — Titre du rapport ──
                row.ConstantItem(180).AlignRight().Column(col =>
                {
                    // The right column is fixed at 180 points. The report type is upper-cased with
                    // the current culture and drawn in the accent colour.
                    col.Item().AlignRight()
                        .Text(typeRapport.ToUpper())
                        .Bold().FontSize(14).FontColor(couleurAccent);
                    col.Item().AlignRight().PaddingTop(2)
                        .Text(periode).FontSize(9).FontColor(Gris);
                });
            });
    }

    // ── Helpers ───────────────────────────────────────────────────
    private static void KpiCard(IContainer c, string label, string valeur,
        string bg, string valueColor)
    {
        // The border and the value share valueColor, while the small label stays grey. The method
        // is static and reads only its arguments and the shared colour fields.
        c.Background(bg)
         .Border(0.5f)
         .BorderColor(valueColor)
         .Padding(8)
         .Column(col =>
         {
             col.Item().Text(label).FontSize(7).FontColor(Gris);
             col.Item().Text(valeur).Bold().FontSize(13).FontColor(valueColor);
         });
    }
}
