namespace MobileStore.UI.Helpers;

/// <summary>
/// Rapport tabulaire construit par l'écran (bilan financier) avant sa mise en PDF.
/// </summary>
public static class ReportService
{
    public class ReportData<T>
    {
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public List<T> Data { get; } = new();
    }
}
