namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
    /// <summary>Libellé d'un filtre, au-dessus de son contrôle.</summary>
    private Control MakeLabel(string texte, int x) => new EcranInventaire { form = this }.CreerLabelFiltre(texte, x);

    /// <summary>Carte de statistique ; la valeur est rendue par <paramref name="lblValeur"/>.</summary>
    private Panel MakeBigStatCard(string titre, Color accent, out Label lblValeur)
        => new EcranInventaire { form = this }.CreerCarteStat(titre, accent, out lblValeur);
}
