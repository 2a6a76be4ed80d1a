/*
 * Builds PDF reports for the shop with QuestPDF, writes them to disk and returns the file path.
 * Each public generator first gets shop settings from ResolveParamsAsync, which uses the optional
 * ParametreService or a default ParametresBoutique. It then picks the output folder with
 * GetDossierRapports, loads its data from ArticleService or VenteService, and composes the
 * document in one Document.Create call that is rendered straight to the file. The stock report
 * lists every article with its value and a low-stock alert. The daily sales report lists one day's
 * sales with a count and a revenue total.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MobileStore.Business.Services;

public partial class RapportPdfService
{
    private readonly IUnitOfWork _uow;
    private readonly ArticleService _articleService;
    private readonly VenteService _venteService;
    /// <summary>
    /// May be null when the three-argument constructor is used; ResolveParamsAsync checks it before
    /// each report.
    /// </summary>
    private readonly ParametreService _parametreService;

    /// <summary>
    /// Chains to the four-argument constructor with no ParametreService, so every report from an
    /// instance built this way uses the default settings object, and "FCFA" whenever its Devise is
    /// blank.
    /// </summary>
    public RapportPdfService(
        IUnitOfWork uow,
        ArticleService articleService,
        VenteService venteService)
        : this(uow, articleService, venteService, null) { }

    // Couleurs
    private const string BleuPrimaire = "#1B2A4A";
    /// <summary>
    /// Hex colours shared by both reports: Gris and GrisClair serve captions, footers and
    /// alternating row backgrounds, while Rouge and Vert mark stock alerts and OK statuses.
    /// </summary>
    private const string BleuAccent = "#2E75B6";
    private const string Gris = "#6B7280";
    private const string GrisClair = "#F3F4F6";
    private const string Rouge = "#DC2626";
    private const string Vert = "#16A34A";
    private const string Orange = "#F59E0B";
    private const string OrangeFonce = "#EA580C";
    private const string Indigo = "#4F46E5";
    private const string Teal = "#0F766E";
    private const string BleuSAV = "#2563EB";
    private const string Brun = "#795548";

    // Fallback si aucun ParametreService
    private readonly ParametresBoutique _fallbackParams = new ParametresBoutique();

    /// <summary>
    /// Stores the dependencies without checks; of the four, only parametreService is declared
    /// nullable.
    /// </summary>
    public RapportPdfService(
        IUnitOfWork uow,
        ArticleService articleService,
        VenteService venteService,
        ParametreService? parametreService)
    {
        _uow = uow;
        _articleService = articleService;
        _venteService = venteService;
        _parametreService = parametreService;
    }

    /// <summary>
    /// With a ParametreService, settings are loaded again for every report, so a change takes
    /// effect on the next report; without one, the same ParametresBoutique instance created with
    /// the service is returned each time.
    /// </summary>
    private async Task<ParametresBoutique> ResolveParamsAsync()
    {
        if (_parametreService != null)
            return await _parametreService.ChargerParametresBoutiqueAsync();
        return _fallbackParams;
    }

    /// <summary>
    /// Derives the Rapports folder from the configured PDF export folder by taking its parent and
    /// appending "Rapports", so "D:\Shop\PDF" gives "D:\Shop\Rapports" and "D:\Shop\Rapports" gives
    /// itself. A blank setting, or a path with no parent such as a drive root, falls back to
    /// MobileStore\Rapports under the user's Documents folder.
    /// </summary>
    private string GetDossierRapports(ParametresBoutique p)
    {
        string baseDir;
        if (!string.IsNullOrWhiteSpace(p.DossierExportPDF))
        {
            // DossierExportPDF = dossier/Rapports → remonter au dossier parent
            baseDir = Directory.GetParent(p.DossierExportPDF)?.FullName
                      ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MobileStore");
        }
        else
        {
            baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MobileStore");
        }
        string dir = Path.Combine(baseDir, "Rapports");
        // Creates the folder and any missing parents and leaves an existing folder as it is, so it
        // can run before every report.
        Directory.CreateDirectory(dir);
        return dir;
    }

    #region Méthodes utilitaires

    /// <summary>
    /// Renders "Page n / total" in small grey text; QuestPDF fills in the total after layout, so
    /// every page shows the final page count.
    /// </summary>
    private static void BuildFooter(IContainer container)
    {
        container.AlignCenter().Text(txt =>
        {
            txt.Span("Page ").FontSize(7).FontColor(Gris);
            txt.CurrentPageNumber().FontSize(7).FontColor(Gris);
            txt.Span(" / ").FontSize(7).FontColor(Gris);
            txt.TotalPages().FontSize(7).FontColor(Gris);
        });
    }

    #endregion

    #region Rapport de stock

    /// <summary>
    /// Writes a landscape A4 stock report covering every article returned by ArticleService and
    /// returns the full file path.
    /// </summary>
    public async Task<string> GenererRapportStock()
    {
        var p = await ResolveParamsAsync();
        // A blank currency setting falls back to "FCFA" for the amounts printed in the header.
        string devise = string.IsNullOrWhiteSpace(p.Devise) ? "FCFA" : p.Devise;
        var articles = (await _articleService.GetAllAsync()).ToList();
        // The name follows Rapport_Stock_yyyyMMdd_HHmmss.pdf, so runs made in different seconds
        // get different files.
        string cheminFichier = Path.Combine(
            GetDossierRapports(p),
            $"Rapport_Stock_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

        // Stock value is measured at purchase price: an article with PrixAchatHT 1500 and
        // StockActuel 3 adds 4500 to the total.
        decimal valeurTotale = articles.Sum(a => a.PrixAchatHT * a.StockActuel);
        int totalRefs = articles.Count;
        int totalPieces = articles.Sum(a => a.StockActuel);

        // Builds the whole document and renders it synchronously into cheminFichier. The header
        // and footer are drawn on every page, while the table flows across as many pages as it
        // needs.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text(p.NomBoutique).FontSize(16).Bold().FontColor(BleuPrimaire);
                            c.Item().Text("ETAT DU STOCK").FontSize(12).FontColor(BleuAccent);
                        });
                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().Text($"Date: {DateTime.Now:dd/MM/yyyy HH:mm}").FontColor(Gris);
                            c.Item().Text($"Références: {totalRefs} | Pièces: {totalPieces:N0}")
                                .FontColor(Gris);
                            c.Item().Text($"Valeur totale: {valeurTotale:N0} {devise}").Bold()
                                .FontColor(BleuPrimaire);
                        });
                    });

                    col.Item().PaddingVertical(8).LineHorizontal(1).LineColor(BleuAccent);
                });

                // Ten columns with relative widths. The header and each data row add exactly ten
                // cells in the same order, because QuestPDF fills cells left to right and an extra
                // or missing cell would shift every following row.
                page.Content().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(0.7f);
                        columns.RelativeColumn(0.7f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(0.8f);
                    });

                    // Table header cells repeat at the top of each page the table spans.
                    table.Header(header =>
                    {
                        var style = TextStyle.Default.FontSize(7).Bold()
                            .FontColor(Colors.White);
                        foreach (var col in new[]
                        {
                            "Ref", "Désignation", "Catégorie", "Marque",
                            "P. Achat", "P. Vente", "Stock", "Min", "Valeur", "Statut"
                        })
                            header.Cell().Background(BleuPrimaire).Padding(4).Text(col).Style(style);
                    });

                    int rowIndex = 0;
                    // An article without a category has a null sort key, which sorts before any
                    // named category. Within a category, rows run alphabetically by Designation.
                    foreach (var art in articles
                        .OrderBy(a => a.Categorie?.Nom)
                        .ThenBy(a => a.Designation))
                    {
                        // Even rows are white and odd rows light grey. The index counts rows after
                        // sorting, so the stripes alternate down the printed table.
                        string bg = rowIndex % 2 == 0 ? Colors.White : GrisClair;
                        // Stock equal to the minimum already counts as an alert: StockActuel 2
                        // with StockMinimum 2 prints in red with "ALERTE", while 3 prints "OK" in
                        // green.
                        bool alerte = art.StockActuel <= art.StockMinimum;
                        string stockColor = alerte ? Rouge : Colors.Black;

                        table.Cell().Background(bg).Padding(3).Text(art.Reference).FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(art.Designation).FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(art.Categorie?.Nom ?? "").FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(art.Marque?.Nom ?? "").FontSize(7);
                        // Amounts use N0, which means no decimals and the current culture's group
                        // separators.
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{art.PrixAchatHT:N0}").FontSize(7);
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{art.PrixVenteHT:N0}").FontSize(7);
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{art.StockActuel}")
                            .FontSize(7).FontColor(stockColor);
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{art.StockMinimum}").FontSize(7);
                        // The row value uses the same product as valeurTotale, so this column adds
                        // up to the header total, apart from the rounding N0 applies to each
                        // printed figure.
                        table.Cell().Background(bg).Padding(3).AlignRight().Text($"{art.PrixAchatHT * art.StockActuel:N0}").FontSize(7);
                        table.Cell().Background(bg).Padding(3).Text(alerte ? "ALERTE" : "OK")
                            .FontSize(7).FontColor(alerte ? Rouge : Vert);

                        rowIndex++;
                    }
                });

                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(cheminFichier);

        return cheminFichier;
    }

    #endregion

    #region Rapport de ventes (journée)

    /// <summary>
    /// Writes a portrait A4 report of the sales for the given calendar day and returns the file
    /// path.
    /// </summary>
    public async Task<string> GenererRapportVentesJour(DateTime date)
    {
        var p = await ResolveParamsAsync();
        string devise = string.IsNullOrWhiteSpace(p.Devise) ? "FCFA" : p.Devise;
        bool afficherTva = p.TVAActive;
        // Passes page 1, page size int.MaxValue and the range from the date's midnight to the next
        // midnight. Any time of day carried by date is dropped before the range is built.
        var ventes = (await _venteService.GetPagedAsync(1, int.MaxValue, date.Date, date.Date.AddDays(1))).ToList();
        // The name holds only the date, so every report for the same day uses the same file name.
        string cheminFichier = Path.Combine(GetDossierRapports(p), $"Ventes_{date:yyyyMMdd}.pdf");

        // The revenue total and the count include every fetched sale, whatever its Statut.
        decimal caTotal = ventes.Sum(v => v.MontantTTC);
        int nbVentes = ventes.Count;

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(40);

                // There is no page header here: the title and the summary boxes are part of the
                // content, so they appear only on the first page, while the table continues on
                // later pages with its repeated header row.
                page.Content().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text(p.NomBoutique).FontSize(18).Bold().FontColor(BleuPrimaire);
                            c.Item().Text("RAPPORT DE VENTES JOURNALIER").FontSize(12).FontColor(BleuAccent);
                        });
                        row.RelativeItem().AlignRight().Text($"Date: {date:dd/MM/yyyy}").FontSize(14).Bold();
                    });

                    col.Item().PaddingVertical(10).LineHorizontal(2).LineColor(BleuAccent);

                    col.Item().PaddingVertical(10).Row(row =>
                    {
                        row.RelativeItem().Padding(10).Background(GrisClair).Column(c =>
                        {
                            c.Item().Text("Nombre de ventes").FontSize(10).FontColor(Gris);
                            c.Item().Text($"{nbVentes}").FontSize(18).Bold();
                        });
                        row.RelativeItem().Padding(10).Background(GrisClair).Column(c =>
                        {
                            c.Item().Text("Chiffre d'affaires").FontSize(10).FontColor(Gris);
                            c.Item().Text($"{caTotal:N0} {devise}").FontSize(18).Bold().FontColor(Vert);
                        });
                    });

                    col.Item().PaddingVertical(10).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(2.5f);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(1.5f);
                            columns.RelativeColumn(1.5f);
                        });

                        var headerStyle = TextStyle.Default.FontSize(9).Bold()
                            .FontColor(Colors.White);
                        table.Header(header =>
                        {
                            foreach (var col in new[] { "N° Ticket", "Heure", "Client", "Total TTC", "Statut" })
                                header.Cell().Background(BleuPrimaire).Padding(5).Text(col).Style(headerStyle);
                        });

                        int r = 0;
                        // Newest sales come first, and each row shows only the hour and minute of
                        // the sale.
                        foreach (var v in ventes.OrderByDescending(v => v.DateVente))
                        {
                            string bg = r % 2 == 0 ? Colors.White : GrisClair;
                            table.Cell().Background(bg).Padding(4).Text(v.NumeroFacture).FontSize(9);
                            table.Cell().Background(bg).Padding(4).Text($"{v.DateVente:HH:mm}").FontSize(9);
                            // A sale without a client is labelled "Comptant".
                            table.Cell().Background(bg).Padding(4)
                                .Text(v.Client?.NomComplet ?? "Comptant").FontSize(9);
                            table.Cell().Background(bg).Padding(4).AlignRight()
                                .Text($"{v.MontantTTC:N0}").FontSize(9);
                            // The status is printed with ToString, so its text is whatever the
                            // Statut type produces.
                            table.Cell().Background(bg).Padding(4).Text(v.Statut.ToString()).FontSize(9);
                            r++;
                        }
                    });
                });

                // Same "Page n / total" layout as BuildFooter, but at font size 8.
                page.Footer().AlignCenter().Text(txt =>
                {
                    txt.Span("Page ").FontSize(8).FontColor(Gris);
                    txt.CurrentPageNumber().FontSize(8).FontColor(Gris);
                    txt.Span(" / ").FontSize(8).FontColor(Gris);
                    txt.TotalPages().FontSize(8).FontColor(Gris);
                });
            });
        }).GeneratePdf(cheminFichier);

        return cheminFichier;
    }

    #endregion
}
