/*
 * Renders an inventory sheet as a landscape A4 PDF in a MobileStore\Inventaires folder under the
 * user's Documents, then returns the file path. GenererInventairePdf reads the rows once and
 * derives the three header counts from them. It then describes the header, an eight-column table
 * and a page footer with QuestPDF's fluent API. The static helpers style the cards and cells and
 * map gap and status text to colours. Rows arrive as preformatted strings, so every count and
 * colour comes from inspecting text rather than numbers.
 */
using QuestPDF.Elements.Table;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MobileStore.Business.Services;

public class InventairePdfService
{
    /// <summary>
    /// Shared palette as hex strings; blue marks surpluses and primary elements, red shortages,
    /// green conformity, orange any unknown status.
    /// </summary>
    private const string BleuPrimaire = "#1D4ED8";
    private const string GrisTexte    = "#475569";
    private const string GrisBordure  = "#E2E8F0";
    private const string FondClair    = "#F8FAFC";
    private const string Vert         = "#16A34A";
    private const string Rouge        = "#DC2626";
    private const string Orange       = "#EA580C";

    /// <summary>
    /// Génère le PDF de la feuille d'inventaire.
    /// </summary>
    public string GenererInventairePdf(
        string numeroInventaire,
        IEnumerable<InventairePdfLigneDto> lignes,
        string nomBoutique     = "MOBILE STORE",
        string utilisateur     = "Administrateur",
        string devise          = "FCFA")
    {
        // QuestPDF refuses to generate documents until a license type is set, so it is assigned on
        // every call before Document.Create.
        QuestPDF.Settings.License = LicenseType.Community;

        // Materialized once because the rows are enumerated by the three counts and again by the
        // table loop.
        var liste = lignes.ToList();

        var dossier = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "MobileStore", "Inventaires");

        // Creates the whole folder path when missing and does nothing when it already exists.
        Directory.CreateDirectory(dossier);

        // The timestamp is precise to the second, and the inventory number is first passed through
        // SanitizeFileName so it can form part of a file name.
        var cheminFichier = Path.Combine(
            dossier,
            $"Inventaire_{SanitizeFileName(numeroInventaire)}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

        var totalArticles = liste.Count;
        // A row counts as counted when its physical stock text is not blank.
        var totalComptes  = liste.Count(x => !string.IsNullOrWhiteSpace(x.StockPhysique));
        // A row counts as a gap unless its text is blank or exactly "0" or "="; any other text,
        // such as "-2" or "+1", is counted.
        var totalEcarts   = liste.Count(x =>
            !string.IsNullOrWhiteSpace(x.Ecart) &&
            x.Ecart != "0" &&
            x.Ecart != "=");

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(24);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text(nomBoutique).FontSize(18).Bold().FontColor(BleuPrimaire);
                            c.Item().Text("FEUILLE D'INVENTAIRE").FontSize(12).SemiBold().FontColor(GrisTexte);
                        });

                        row.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().Text("Inventaire : " + numeroInventaire).FontSize(10).Bold();
                            c.Item().Text($"Date : {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(9).FontColor(GrisTexte);
                            c.Item().Text("Utilisateur : " + utilisateur).FontSize(9).FontColor(GrisTexte);
                        });
                    });

                    col.Item().PaddingTop(10).LineHorizontal(1).LineColor(GrisBordure);

                    // Three equal-width cards separated by fixed 10-point spacers.
                    col.Item().PaddingTop(12).Row(row =>
                    {
                        row.RelativeItem().Element(e => BuildKpiCard(e, "Articles", totalArticles.ToString(), BleuPrimaire));
                        row.ConstantItem(10);
                        row.RelativeItem().Element(e => BuildKpiCard(e, "Comptés", totalComptes.ToString(), Vert));
                        row.ConstantItem(10);
                        row.RelativeItem().Element(e => BuildKpiCard(e, "Écarts", totalEcarts.ToString(), Rouge));
                    });
                });

                page.Content().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Eight relative widths; the table fills cells left to right, so this
                        // order must match the eight header cells and the eight BodyCell calls per
                        // row.
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(3f);
                        columns.RelativeColumn(1.6f);
                        columns.RelativeColumn(1f);
                        columns.RelativeColumn(1f);
                        columns.RelativeColumn(0.9f);
                        columns.RelativeColumn(1.3f);
                        columns.RelativeColumn(1.1f);
                    });

                    // A table header is repeated by QuestPDF at the top of every page the table
                    // spans.
                    table.Header(header =>
                    {
                        HeaderCell(header.Cell(), "Référence");
                        HeaderCell(header.Cell(), "Désignation");
                        HeaderCell(header.Cell(), "Catégorie");
                        HeaderCell(header.Cell(), "Théorique");
                        HeaderCell(header.Cell(), "Physique");
                        HeaderCell(header.Cell(), "Écart");
                        HeaderCell(header.Cell(), "Valeur écart");
                        HeaderCell(header.Cell(), "Statut");
                    });

                    var index = 0;

                    foreach (var ligne in liste)
                    {
                        // Zebra striping: rows 0, 2, 4… are white and odd rows light grey.
                        string bg = index % 2 == 0 ? Colors.White : Colors.Grey.Lighten5;
                        index++;

                        BodyCell(table.Cell(), ligne.Reference, bg);
                        BodyCell(table.Cell(), ligne.Designation, bg);
                        BodyCell(table.Cell(), ligne.Categorie, bg);
                        BodyCell(table.Cell(), ligne.StockTheorique, bg, true);
                        BodyCell(table.Cell(), ligne.StockPhysique, bg, true);
                        // Both gap columns take their colour from the Ecart text, so the value
                        // column follows the sign of the quantity gap.
                        BodyCell(table.Cell(), ligne.Ecart, bg, true, GetEcartColor(ligne.Ecart));
                        BodyCell(table.Cell(), ligne.ValeurEcart, bg, true, GetEcartColor(ligne.Ecart));
                        // Status is the only left-aligned coloured column and the only bold one.
                        BodyCell(table.Cell(), ligne.Statut, bg, false, GetStatutColor(ligne.Statut), true);
                    }
                });

                page.Footer()
                    .AlignCenter()
                    .Text(text =>
                    {
                        text.Span("Page ").FontSize(8).FontColor(GrisTexte);
                        text.CurrentPageNumber().FontSize(8).FontColor(GrisTexte);
                        text.Span(" / ").FontSize(8).FontColor(GrisTexte);
                        text.TotalPages().FontSize(8).FontColor(GrisTexte);
                    });
            });
        })
        .GeneratePdf(cheminFichier);

        // The caller receives the full path of the written file.
        return cheminFichier;
    }

    /// <summary>
    /// Card with a small grey title above a large bold value drawn in the given colour.
    /// </summary>
    private static void BuildKpiCard(IContainer container, string titre, string valeur, string color)
    {
        container
            .Background(FondClair)
            .Border(1)
            .BorderColor(GrisBordure)
            .Padding(10)
            .Column(col =>
            {
                col.Item().Text(titre).FontSize(8).FontColor(GrisTexte);

                col.Item()
                    .PaddingTop(4)
                    .Text(valeur)
                    .FontSize(16)
                    .Bold()
                    .FontColor(color);
            });
    }

    /// <summary>
    /// Blue cell with white bold text; its white border visually separates the header columns.
    /// </summary>
    private static void HeaderCell(ITableCellContainer cell, string text)
    {
        cell
            .Background(BleuPrimaire)
            .Border(1)
            .BorderColor(Colors.White)
            .PaddingVertical(6)
            .PaddingHorizontal(5)
            .AlignMiddle()
            .Text(text)
            .FontSize(8)
            .Bold()
            .FontColor(Colors.White);
    }

    /// <summary>
    /// Numeric columns pass alignRight true; null text is rendered as an empty string, and a blank
    /// colour keeps the page's default text colour.
    /// </summary>
    private static void BodyCell(
        ITableCellContainer cell,
        string? text,
        string bg,
        bool alignRight = false,
        string? color = null,
        bool bold = false)
    {
        var container = cell
            .Background(bg)
            .BorderBottom(1)
            .BorderColor(GrisBordure)
            .PaddingVertical(5)
            .PaddingHorizontal(5)
            .AlignMiddle();

        if (alignRight)
        {
            container = container.AlignRight();
        }

        var textBlock = container
            .Text(text ?? "")
            .FontSize(8);

        if (!string.IsNullOrWhiteSpace(color))
        {
            textBlock = textBlock.FontColor(color);
        }

        if (bold)
        {
            textBlock = textBlock.Bold();
        }
    }

    /// <summary>
    /// Only text parsed as an integer gets a sign colour: "5" gives blue, "-3" gives red, while
    /// "0", blank or "2.5" fall through to grey.
    /// </summary>
    private static string GetEcartColor(string? ecart)
    {
        if (int.TryParse(ecart, out var value))
        {
            if (value > 0)
            {
                return BleuPrimaire;
            }

            if (value < 0)
            {
                return Rouge;
            }
        }

        return GrisTexte;
    }

    /// <summary>
    /// Exact, case-sensitive match; null or any other spelling yields orange.
    /// </summary>
    private static string GetStatutColor(string? statut)
    {
        return statut switch
        {
            "Conforme"  => Vert,
            "Excédent"  => BleuPrimaire,
            "Manquant"  => Rouge,
            _           => Orange
        };
    }

    /// <summary>
    /// Every character invalid in a file name, then every space, becomes an underscore, e.g.
    /// "INV/01 A" gives "INV_01_A".
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(c, '_');
        }

        return fileName.Replace(" ", "_");
    }
}
