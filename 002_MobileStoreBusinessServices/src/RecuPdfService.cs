/*
 * Builds an 80 mm thermal-printer sale receipt as a PDF file and returns the path of the file it
 * wrote. Shop settings come either from ParametreService on every call or from a
 * ParametresBoutique object fixed at construction. The async and sync entry points resolve those
 * settings first, then hand them to GenererRecuInterne. GenererRecuInterne computes discount, VAT
 * and total, then stacks the header, item table, totals, optional payment block and footer as rows
 * of one QuestPDF column. Nothing is cached between calls, so a settings change in the service
 * shows on the next receipt.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MobileStore.Business.Services;

/// <summary>
/// Genere un recu de caisse au format PDF ticket 80mm (compatible imprimante thermique).
/// Les infos boutique (nom, adresse, logo, pied de page) viennent de la table ParametresBoutique.
/// </summary>
public class RecuPdfService
{
    /// <summary>
    /// When this is set, ResolveParams and ResolveParamsAsync return the service's settings and
    /// ignore _fallbackParams; when it is null, _fallbackParams is used for every receipt.
    /// </summary>
    private readonly ParametreService? _parametreService;
    private readonly ParametresBoutique _fallbackParams;

    public RecuPdfService()
        : this(new ParametresBoutique()) // valeurs par defaut si pas de service fourni
    {
    }

    public RecuPdfService(ParametresBoutique parametres)
    {
        _fallbackParams = parametres;
    }

    /// <summary>
    /// _fallbackParams still gets a default object here, but the resolve methods never read it
    /// while the service is non-null.
    /// </summary>
    public RecuPdfService(ParametreService parametreService)
    {
        _parametreService = parametreService;
        _fallbackParams = new ParametresBoutique();
    }

    /// <summary>
    /// Passes null for the three payment amounts, so BuildPaiementPartiel draws no payment section
    /// on this receipt.
    /// </summary>
    public async Task<string> GenererRecuAsync(
        Vente vente, List<LigneVente> lignes, string? nomClient,
        ModePaiement modePaiement, string nomCaissier, decimal remisePourcent = 0)
    {
        var p = await ResolveParamsAsync();
        return GenererRecuInterne(p, vente, lignes, nomClient, modePaiement, nomCaissier,
            remisePourcent, null, null, null);
    }

    /// <summary>
    /// Giving montantPaye adds the payment section; a positive resteAPayer turns it into the red
    /// partial-payment box, otherwise it shows the paid-in-full stamp.
    /// </summary>
    public async Task<string> GenererRecuAsync(
        Vente vente, List<LigneVente> lignes, string? nomClient,
        ModePaiement modePaiement, string nomCaissier, decimal remisePourcent,
        decimal montantPaye, decimal resteAPayer, decimal monnaieRendue)
    {
        var p = await ResolveParamsAsync();
        return GenererRecuInterne(p, vente, lignes, nomClient, modePaiement, nomCaissier,
            remisePourcent, montantPaye, resteAPayer, monnaieRendue);
    }

    // (sync) Anciens appelants synchrones - charge les params en mode synchrone
    // si un service est fourni, sinon reutilise les params injectes.
    public string GenererRecu(
        Vente vente, List<LigneVente> lignes, string? nomClient,
        ModePaiement modePaiement, string nomCaissier, decimal remisePourcent = 0)
    {
        var p = ResolveParams();
        return GenererRecuInterne(p, vente, lignes, nomClient, modePaiement, nomCaissier,
            remisePourcent, null, null, null);
    }

    /// <summary>Charge les parametres depuis le service si dispo, sinon utilise le fallback.</summary>
    private async Task<ParametresBoutique> ResolveParamsAsync()
    {
        if (_parametreService != null)
            return await _parametreService.ChargerParametresBoutiqueAsync();
        return _fallbackParams;
    }

    private ParametresBoutique ResolveParams()
    {
        if (_parametreService != null)
            return _parametreService.ChargerParametresBoutiqueAsync().GetAwaiter().GetResult();
        return _fallbackParams;
    }

    private string GenererRecuInterne(
        ParametresBoutique pb, Vente vente, List<LigneVente> lignes, string? nomClient,
        ModePaiement modePaiement, string nomCaissier, decimal remisePourcent,
        decimal? montantPaye, decimal? resteAPayer, decimal? monnaieRendue)
    {
        // QuestPDF requires a license type to be set before a document is generated, so it is set
        // on every call.
        QuestPDF.Settings.License = LicenseType.Community;

        // Chemin du dossier de sortie depuis les parametres
        Directory.CreateDirectory(pb.DossierExportPDF);
        // The file name holds the invoice number and the time to the second, so two receipts for
        // the same invoice within one second get the same path.
        string nomFichier = Path.Combine(pb.DossierExportPDF,
            $"Recu_{vente.NumeroFacture}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

        // Total brut
        decimal sousTotalBrut = lignes.Sum(l => l.PrixUnitaire * l.Quantite);

        // Remise
        decimal montantRemise = vente.Remise > 0
            ? vente.Remise
            : Math.Round(sousTotalBrut * remisePourcent / 100, 2, MidpointRounding.AwayFromZero);

        decimal sousTotalNetRemise = sousTotalBrut - montantRemise;

        // TVA : calcul dynamique depuis les parametres
        decimal tva = pb.TVAActive
            ? (vente.MontantTVA > 0 ? vente.MontantTVA : Math.Round(sousTotalNetRemise * pb.TauxTVA, 2, MidpointRounding.AwayFromZero))
            : 0;

        // VAT is 0 when disabled; otherwise stored MontantTVA wins, else net × TauxTVA (11700 ×
        // 0.18 = 2106). A positive stored MontantTTC then overrides the computed total (11700 +
        // 2106 = 13806).
        decimal totalFinal = vente.MontantTTC > 0 ? vente.MontantTTC : (sousTotalNetRemise + tva);
        // An empty or blank currency in the settings falls back to FCFA on every amount and column
        // header.
        string devise = string.IsNullOrWhiteSpace(pb.Devise) ? "FCFA" : pb.Devise;

        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Only the width matches the paper roll; the height is an A4 page, and longer
                // receipts continue on further pages of the same size.
                page.Size(227, PageSizes.A4.Height, Unit.Point);  // 227pt ~ 80mm largeur fixe
                page.MarginVertical(15);
                page.MarginHorizontal(10);
                page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

                // Items are added top to bottom in the order they print, so moving a call here
                // moves that section on the receipt.
                page.Content().Column(col =>
                {
                    BuildEntete(col, pb, nomClient, nomCaissier, vente);
                    col.Item().PaddingVertical(5).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);
                    BuildTableLignes(col, lignes, devise);
                    col.Item().PaddingVertical(5).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);
                    BuildTotaux(col, pb, sousTotalBrut, montantRemise, tva, totalFinal, remisePourcent, devise, modePaiement);
                    BuildPaiementPartiel(col, devise, totalFinal, montantPaye, resteAPayer, monnaieRendue, modePaiement);
                    col.Item().PaddingVertical(8).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);
                    BuildPiedDePage(col, pb);
                });
            });
        })
        .GeneratePdf(nomFichier);

        return nomFichier;
    }

    /// <summary>
    /// Writes the shop identity block, then the receipt number, date, client and cashier.
    /// </summary>
    private static void BuildEntete(
        ColumnDescriptor col, ParametresBoutique p, string? nomClient, string nomCaissier, Vente vente)
    {
        // Logo (si configure)
        if (!string.IsNullOrEmpty(p.CheminLogo) && File.Exists(p.CheminLogo))
        {
            // The logo appears only if the path is set and the file exists on disk, so a missing
            // file is skipped without error; FitArea scales it into a 40 pt high box.
            col.Item().AlignCenter().Height(40).Image(p.CheminLogo, ImageScaling.FitArea);
            // This empty item only adds 3 pt of space below the logo.
            col.Item().PaddingBottom(3);
        }

        // Nom boutique + slogan
        col.Item().AlignCenter().Text(p.NomBoutique.ToUpper()).Bold().FontSize(14);
        if (!string.IsNullOrWhiteSpace(p.Slogan))
            col.Item().AlignCenter().Text(p.Slogan).FontSize(7).Italic();
        col.Item().PaddingTop(2);

        // Adresse + contact
        col.Item().AlignCenter().Text(p.Adresse).FontSize(7);
        if (!string.IsNullOrWhiteSpace(p.Telephone))
            col.Item().AlignCenter().Text($"Tel : {p.Telephone}").FontSize(7);
        if (!string.IsNullOrWhiteSpace(p.Email))
            col.Item().AlignCenter().Text(p.Email).FontSize(7);
        if (!string.IsNullOrWhiteSpace(p.SiteWeb))
            col.Item().AlignCenter().Text(p.SiteWeb).FontSize(7);
        if (!string.IsNullOrWhiteSpace(p.RCCM))
            col.Item().AlignCenter().Text($"RCCM : {p.RCCM}").FontSize(7);
        if (!string.IsNullOrWhiteSpace(p.NINEA))
            col.Item().AlignCenter().Text($"NINEA : {p.NINEA}").FontSize(7);

        col.Item().PaddingVertical(5).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);

        // Infos recu
        col.Item().Text($"RECU N. : {vente.NumeroFacture}").FontSize(9).Bold();
        // Prints the time the PDF is generated, not a date read from the sale.
        col.Item().Text($"Date : {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(8);
        // A null client prints as "Client anonyme"; an empty string prints as an empty name.
        col.Item().Text($"Client : {nomClient ?? "Client anonyme"}").FontSize(8);
        col.Item().Text($"Caissier : {nomCaissier}").FontSize(8);
        // The tax regime is printed only when it is set and differs from "Normal".
        if (!string.IsNullOrWhiteSpace(p.RegimeFiscal) && p.RegimeFiscal != "Normal")
            col.Item().Text($"Regime : {p.RegimeFiscal}").FontSize(7);
    }

    private static void BuildTableLignes(ColumnDescriptor col, List<LigneVente> lignes, string devise)
    {
        col.Item().Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The relative widths 3.2, 0.8, 1.5 and 1.5 sum to 7, so the article name gets
                // about 46% of the width.
                columns.RelativeColumn(3.2f);
                columns.RelativeColumn(0.8f);
                columns.RelativeColumn(1.5f);
                columns.RelativeColumn(1.5f);
            });

            table.Header(header =>
            {
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).Text("Article").Bold().FontSize(7);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Qte").Bold().FontSize(7);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text($"P.U.({devise})").Bold().FontSize(7);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text($"Total({devise})").Bold().FontSize(7);
            });

            // Rows alternate starting with white, then Lighten5, so the first item is always on a
            // white background.
            bool zebra = false;
            foreach (var l in lignes)
            {
                // Same price × quantity formula as sousTotalBrut, so the line totals add up to the
                // printed subtotal.
                decimal sousTotalLigne = l.PrixUnitaire * l.Quantite;
                // If the Article navigation is not loaded, the row shows the article id instead of
                // its name.
                string nomArticle = l.Article?.Designation ?? $"Art#{l.ArticleId}";
                var bg = zebra ? Colors.Grey.Lighten5 : Colors.White;
                zebra = !zebra;

                table.Cell().Background(bg).Padding(2).Text(nomArticle).FontSize(7);
                table.Cell().Background(bg).Padding(2).AlignRight().Text($"{l.Quantite}").FontSize(7);
                // N0 rounds to whole units and uses the current culture's group separator.
                table.Cell().Background(bg).Padding(2).AlignRight().Text($"{l.PrixUnitaire:N0}").FontSize(7);
                table.Cell().Background(bg).Padding(2).AlignRight().Text($"{sousTotalLigne:N0}").FontSize(7);
            }
        });
    }

    private static void BuildTotaux(
        ColumnDescriptor col, ParametresBoutique p,
        decimal sousTotalBrut, decimal montantRemise, decimal tva, decimal totalFinal,
        decimal remisePourcent, string devise, ModePaiement modePaiement)
    {
        col.Item().Row(row =>
        {
            row.RelativeItem().Text("Sous-total HT :").FontSize(8);
            // The subtotal shown is the gross amount before the discount, not sousTotalNetRemise.
            row.RelativeItem().AlignRight().Text($"{sousTotalBrut:N0} {devise}").FontSize(8);
        });

        // The discount row is omitted when the discount is zero.
        if (montantRemise > 0)
        {
            col.Item().Row(row =>
            {
                // The percentage appears in the label only when remisePourcent is positive; "0.##"
                // prints 10 as "10" and 7.5 as "7.5".
                string labelRemise = remisePourcent > 0 ? $"Remise ({remisePourcent:0.##}%) :" : "Remise :";
                row.RelativeItem().Text(labelRemise).FontSize(8);
                row.RelativeItem().AlignRight().Text($"- {montantRemise:N0} {devise}").FontSize(8).FontColor(Colors.Red.Medium);
            });
        }

        if (p.TVAActive)
        {
            col.Item().Row(row =>
            {
                // TauxTVA is stored as a fraction, so 0.18 is shown as "18%".
                row.RelativeItem().Text($"TVA ({p.TauxTVA * 100:0.##}%) :").FontSize(8);
                row.RelativeItem().AlignRight().Text($"{tva:N0} {devise}").FontSize(8);
            });
        }

        col.Item().PaddingVertical(3).LineHorizontal(1f).LineColor(Colors.Black);
        // The total label follows TVAActive, so a receipt with VAT disabled reads TOTAL HT.
        string libelleTotal = p.TVAActive ? "TOTAL TTC :" : "TOTAL HT :";
        col.Item().Row(row =>
        {
            row.RelativeItem().Text(libelleTotal).Bold().FontSize(11);
            row.RelativeItem().AlignRight().Text($"{totalFinal:N0} {devise}").Bold().FontSize(11);
        });

        col.Item().PaddingTop(4).Row(row =>
        {
            row.RelativeItem().Text("Mode de paiement :").FontSize(8);
            row.RelativeItem().AlignRight().Text(FormatModePaiement(modePaiement)).Bold().FontSize(8);
        });
    }

    private static void BuildPaiementPartiel(
        ColumnDescriptor col, string devise,
        decimal totalFinal, decimal? montantPaye, decimal? resteAPayer,
        decimal? monnaieRendue, ModePaiement modePaiement)
    {
        // A null montantPaye means the caller used an overload without payment amounts, and the
        // whole section is skipped.
        if (montantPaye == null)
            return;

        col.Item().PaddingVertical(5).LineHorizontal(1f).LineColor(Colors.Grey.Medium);

        col.Item().Row(row =>
        {
            row.RelativeItem().Text("Montant recu :").Bold().FontSize(9);
            row.RelativeItem().AlignRight().Text($"{montantPaye.Value:N0} {devise}").Bold().FontSize(9).FontColor(Colors.Green.Darken2);
        });

        // Change is listed only when it is positive; null or zero prints nothing.
        if (monnaieRendue != null && monnaieRendue.Value > 0)
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Text("Monnaie rendue :").FontSize(8);
                row.RelativeItem().AlignRight().Text($"{monnaieRendue.Value:N0} {devise}").FontSize(8).FontColor(Colors.Green.Darken2);
            });
        }

        // A null or zero remaining balance falls into the else branch and prints the paid-in-full
        // stamp.
        if (resteAPayer != null && resteAPayer.Value > 0)
        {
            col.Item().PaddingVertical(4);
            col.Item().Border(1.5f).BorderColor(Colors.Red.Darken1).Background(Colors.Red.Lighten5)
                .Padding(6).Column(inner =>
                {
                    inner.Item().AlignCenter().Text("PAIEMENT PARTIEL").Bold().FontSize(10).FontColor(Colors.Red.Darken2);
                    inner.Item().PaddingTop(3).Row(row =>
                    {
                        row.RelativeItem().AlignCenter()
                           .Text($"RESTE A PAYER : {resteAPayer.Value:N0} {devise}")
                           .Bold().FontSize(12).FontColor(Colors.Red.Darken2);
                    });
                    inner.Item().PaddingTop(2).AlignCenter()
                        .Text($"Le client doit encore {resteAPayer.Value:N0} {devise}")
                        .FontSize(7).FontColor(Colors.Red.Darken1);
                });
        }
        else
        {
            col.Item().PaddingTop(3)
                .Background(Colors.Green.Lighten5).Border(0.5f).BorderColor(Colors.Green.Darken1)
                .Padding(4).AlignCenter()
                .Text("PAYE INTEGRALEMENT")
                .Bold().FontSize(8).FontColor(Colors.Green.Darken2);
        }
    }

    private static void BuildPiedDePage(ColumnDescriptor col, ParametresBoutique p)
    {
        // Le pied de page vient de la DB, sinon fallback
        string pied = string.IsNullOrWhiteSpace(p.PiedDePageRecu)
            ? "Merci pour votre achat !"
            : p.PiedDePageRecu;

        col.Item().AlignCenter().Text(pied).Bold().FontSize(9);
        // The 48-hour exchange line is fixed text and prints on every receipt, whatever the
        // settings.
        col.Item().AlignCenter().Text("Echange sous 48h avec le recu.").FontSize(7);

        if (!string.IsNullOrWhiteSpace(p.MentionsLegales))
        {
            col.Item().PaddingTop(4).AlignCenter().Text(p.MentionsLegales)
                .FontSize(6).FontColor(Colors.Grey.Medium);
        }

        col.Item().AlignCenter().PaddingTop(5).Text("*** FIN DU RECU ***").FontSize(7);
    }

    /// <summary>
    /// Any payment mode not listed here prints as its enum member name.
    /// </summary>
    private static string FormatModePaiement(ModePaiement mode) => mode switch
    {
        ModePaiement.Especes       => "Especes",
        ModePaiement.OrangeMoney   => "Orange Money",
        ModePaiement.Wave          => "Wave",
        ModePaiement.MtnMoney      => "MTN Money",
        ModePaiement.CarteBancaire => "Carte bancaire",
        ModePaiement.Credit        => "Credit client",
        _                          => mode.ToString()
    };
}
