using System.Globalization;
using MobileStore.Core.Interfaces;
using MobileStore.Data.Context;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

/// <summary>
/// Couleurs et blocs de mise en page que les rapports appellent et qu'aucune autre partie ne
/// déclare, et les deux rapports de l'écran Rapports que PdfService produit.
/// </summary>
public partial class RapportPdfService
{
    private const string MarginLight = "#E5E7EB";
    private const string Ardoise600 = "#475569";
    private const string Ardoise900 = "#0F172A";
    private const string AlerteFond = "#FEF2F2";

    // Lu par GenererRapportCreancesClients ; donné par le conteneur avec ce constructeur.
    private readonly MobileStoreDbContext? _context;

    public RapportPdfService(
        IUnitOfWork uow,
        ArticleService articleService,
        VenteService venteService,
        ParametreService? parametreService,
        MobileStoreDbContext context)
        : this(uow, articleService, venteService, parametreService)
    {
        _context = context;
    }

    /// <summary>Journal des mouvements de la période : page HTML imprimable de PdfService.</summary>
    public async Task<string> GenererRapportJournalMouvements(DateTime? debut = null, DateTime? fin = null)
        => await new PdfService(_uow).GenererRapportMouvementsAsync(GetDossierRapports(await ResolveParamsAsync()), debut, fin);

    /// <summary>Marges par article : page HTML imprimable de PdfService.</summary>
    public async Task<string> GenererRapportMarges()
        => await new PdfService(_uow).GenererRapportMargesAsync(GetDossierRapports(await ResolveParamsAsync()));

    private static void PageStyleA4(PageDescriptor page)
    {
        page.Size(PageSizes.A4);
        page.Margin(28);
        page.DefaultTextStyle(x => StyleTexteParDefaut(x));
    }

    private static TextStyle StyleTexteParDefaut(TextStyle style) => style.FontSize(9).FontFamily("Arial");

    private static void HeaderCell(IContainer c, string texte)
        => c.Background(BleuPrimaire).Padding(5).Text(texte).FontSize(8).Bold().FontColor(Colors.White);

    private static void SectionTitle(IContainer c, string titre)
        => c.PaddingTop(4).Text(titre).FontSize(10).Bold().FontColor(BleuPrimaire);

    /// <summary>Carte sur fond blanc, bordée et chiffrée de la couleur donnée.</summary>
    private static void KpiCard(IContainer c, string label, string valeur, string couleur)
        => KpiCard(c, label, valeur, Colors.White, couleur);

    /// <summary>Une carte par triplet (titre, valeur, couleur), à parts égales.</summary>
    private static void KpiRow(IContainer c, params (string Titre, string Valeur, string Couleur)[] cartes)
        => c.Row(row =>
        {
            foreach (var (titre, valeur, couleur) in cartes)
                KpiCard(row.RelativeItem().PaddingHorizontal(3), titre, valeur, couleur);
        });

    private static string FormatMoney(decimal montant, string devise) => $"{montant:N0} {devise}";

    private static string MoisNom(int mois) => CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(mois);

    /// <summary>
    /// Une ligne par client débiteur de GenererRapportCreancesClients : ses coordonnées, ses
    /// factures et ce qu'il doit.
    /// </summary>
    private static void ComposerContenuCreances(ColumnDescriptor col, IEnumerable<dynamic> creances, string devise)
    {
        col.Item().Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn(2.4f); c.RelativeColumn(1.3f); c.RelativeColumn(1); c.RelativeColumn(0.8f);
                c.RelativeColumn(1.2f); c.RelativeColumn(1.2f); c.RelativeColumn(0.8f); c.RelativeColumn(1.4f);
            });
            table.Header(h =>
            {
                foreach (var titre in new[] { "Client", "Telephone", "Type", "Factures", "Plus grande", "Plus ancienne", "Jours", "Creance" })
                    HeaderCell(h.Cell(), titre);
            });
            int i = 0;
            foreach (var c in creances)
            {
                string bg = i++ % 2 == 0 ? Colors.White : GrisClair;
                table.Cell().Background(bg).Padding(4).Text((string)c.NomClient).FontSize(8);
                table.Cell().Background(bg).Padding(4).Text((string)c.Telephone).FontSize(8);
                table.Cell().Background(bg).Padding(4).Text((string)c.TypeClient).FontSize(8);
                table.Cell().Background(bg).Padding(4).AlignRight().Text($"{c.NbFactures}").FontSize(8);
                table.Cell().Background(bg).Padding(4).AlignRight().Text($"{c.MontantMax:N0}").FontSize(8);
                table.Cell().Background(bg).Padding(4).Text($"{c.DatePlusAncienne:dd/MM/yyyy}").FontSize(8);
                table.Cell().Background(bg).Padding(4).AlignRight().Text($"{c.JoursRetard}").FontSize(8);
                table.Cell().Background(bg).Padding(4).AlignRight().Text($"{c.TotalCreance:N0} {devise}").FontSize(8).Bold().FontColor(Rouge);
            }
        });
    }
}

/// <summary>
/// Cabinet comptable nommé en tête de l'état des créances et du bilan. Aucun réglage ne le
/// renseigne : Find rend null et ces rapports impriment leur texte par défaut.
/// </summary>
public static class CabinetFatProvider
{
    public static CabinetFat? Find() => null;
}

public class CabinetFat
{
    public string? NomCabinet { get; set; }
}
