namespace MobileStore.Business.Services;

/// <summary>
/// Conteneur de services du programme, pour le code métier qui résout ses services lui-même
/// (RapportPdfService.GenererBilanFinancier). Le programme y met son conteneur au démarrage.
/// </summary>
public static class App
{
    public static IServiceProvider Services { get; set; } = null!;
}
