namespace MobileStore.UI.Helpers;

/// <summary>
/// Périodes des boutons de l'écran Rapports.
/// </summary>
public static class PeriodeHelper
{
    /// <summary>
    /// Dates à afficher dans les sélecteurs Du / Au pour un bouton de période ; la fin est le
    /// dernier jour inclus. Un tag inconnu donne aujourd'hui.
    /// </summary>
    public static (DateTime debut, DateTime fin) Period(string tag)
    {
        var aujourdhui = DateTime.Today;
        // La semaine commence le lundi : dimanche (0) compte pour 6 jours depuis lundi.
        int joursDepuisLundi = ((int)aujourdhui.DayOfWeek + 6) % 7;
        var debutMois = new DateTime(aujourdhui.Year, aujourdhui.Month, 1);
        return tag switch
        {
            "Hier" => (aujourdhui.AddDays(-1), aujourdhui.AddDays(-1)),
            "Semaine" => (aujourdhui.AddDays(-joursDepuisLundi), aujourdhui),
            "SemDerniere" => (aujourdhui.AddDays(-joursDepuisLundi - 7), aujourdhui.AddDays(-joursDepuisLundi - 1)),
            "Mois" => (debutMois, aujourdhui),
            "MoisDernier" => (debutMois.AddMonths(-1), debutMois.AddDays(-1)),
            "Trimestre" => (new DateTime(aujourdhui.Year, (aujourdhui.Month - 1) / 3 * 3 + 1, 1), aujourdhui),
            "Annee" => (new DateTime(aujourdhui.Year, 1, 1), aujourdhui),
            "Tout" => (new DateTime(2020, 1, 1), aujourdhui),
            _ => (aujourdhui, aujourdhui),
        };
    }

    /// <summary>
    /// Période des sélecteurs pour les générateurs : du premier jour à minuit jusqu'au lendemain
    /// du dernier jour à minuit (fin exclue), pour que toute la journée du dernier jour compte.
    /// </summary>
    public static (DateTime debut, DateTime fin) Period(DateTime du, DateTime au) => (du.Date, au.Date.AddDays(1));
}
