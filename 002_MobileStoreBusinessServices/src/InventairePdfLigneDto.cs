namespace MobileStore.Business.Services;

/// <summary>Une ligne de la feuille d'inventaire PDF, déjà mise en texte par l'écran.</summary>
public class InventairePdfLigneDto
{
    public string Reference { get; set; } = "";
    public string Designation { get; set; } = "";
    public string Categorie { get; set; } = "";
    public string StockTheorique { get; set; } = "";
    public string StockPhysique { get; set; } = "";
    public string Ecart { get; set; } = "";
    public string ValeurEcart { get; set; } = "";
    public string Statut { get; set; } = "";
}
