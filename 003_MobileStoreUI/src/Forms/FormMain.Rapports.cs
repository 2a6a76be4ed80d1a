using QuestPDF.Fluent;
using QuestPDF.Helpers;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms;

/// <summary>
/// Cartes de l'écran Rapports : chacune appelle son générateur de RapportPdfService avec la
/// période de l'écran (debut inclus, fin exclue, voir PeriodeHelper.Period(du, au)).
/// </summary>
public partial class FormMain
{
    /// <summary>Dates du bandeau de période de l'écran Rapports.</summary>
    private DateTimePicker dtDu = null!, dtAu = null!;

    private Task<string> GenererRapportVentes(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportVentesJour(debut);
    private Task<string> GenererRapportVentesMensuel(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportVentesMensuelles(debut);
    private Task<string> GenererHistoriqueVentes(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportHistoriqueVentes(debut, fin, null, null);
    private Task<string> GenererRapportDepenses(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportDepenses(debut, fin);
    private Task<string> GenererRapportMeilleuresVentes(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportMeilleuresVentes(debut, fin);
    private Task<string> GenererRapportHistoriqueMouvements(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportJournalMouvements(debut, fin);
    private Task<string> GenererRapportReparations(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportReparationsSav();

    // Rapports d'état actuel : les dates reçues ne servent pas.
    private Task<string> GenererRapportEtatStock(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportStock();
    private Task<string> GenererRapportRupture(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportRuptures();
    private Task<string> GenererRapportDormants(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportStockDormant(90);
    private Task<string> GenererRapportInventaireAutomatique(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportInventaireAuto();
    private Task<string> GenererRapportCreancesClients(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportCreancesAsync();
    private Task<string> GenererRapportFournisseurs(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportFournisseurs();
    private Task<string> GenererRapportValeurStock(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportValorisation();
    private Task<string> GenererRapportMargesProduit(DateTime debut, DateTime fin) => _rapportPdfService.GenererRapportMarges();

    /// <summary>
    /// Écrit le rapport en PDF dans Documents\MobileStore\Rapports (le dossier des autres
    /// rapports) : titre, sous-titre, puis un tableau dont les colonnes sont les propriétés des
    /// lignes. Les montants sont arrondis à l'unité.
    /// </summary>
    private string GenerateFinancialReport(ReportService.ReportData<dynamic> report, string fileName, DateTime debut, DateTime fin)
    {
        var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MobileStore", "Rapports");
        Directory.CreateDirectory(dossier);
        var chemin = Path.Combine(dossier, fileName);
        var lignes = report.Data.Cast<object>().ToList();
        var proprietes = lignes.Count > 0 ? lignes[0].GetType().GetProperties() : Array.Empty<System.Reflection.PropertyInfo>();

        Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(30);
            page.Header().Column(col =>
            {
                col.Item().Text(report.Title).FontSize(16).Bold();
                col.Item().Text(report.Subtitle).FontSize(10).FontColor(Colors.Grey.Darken1);
                col.Item().PaddingVertical(5).LineHorizontal(1);
            });
            page.Content().PaddingTop(10).Table(table =>
            {
                table.ColumnsDefinition(c => { foreach (var _ in proprietes) c.RelativeColumn(); });
                table.Header(h => { foreach (var p in proprietes) h.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text(p.Name).Bold(); });
                foreach (var ligne in lignes)
                    foreach (var p in proprietes)
                    {
                        var valeur = p.GetValue(ligne);
                        var cellule = table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).Padding(4);
                        if (valeur is decimal montant) cellule.AlignRight().Text($"{montant:N0}");
                        else cellule.Text(valeur?.ToString());
                    }
            });
            page.Footer().AlignCenter().Text($"Généré le {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(7);
        })).GeneratePdf(chemin);
        return chemin;
    }
}
