namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
	/// <summary>
	/// Contrôles de l'écran Mouvements de stock (LoadMouvements) que les membres d'EcranMouvements lisent et
	/// remplissent.
	/// </summary>
	private sealed partial class EcranMouvements
	{
		public FormMain form = null!;

		public Panel filtrePanel = null!;

		public Panel statsPanel = null!;

		public DataGridView dgvStock = null!;

		public DataGridView dgvHisto = null!;

		public Dictionary<int, string> articleNoms = new();

		public ComboBox cmbPeriode = null!;

		public ComboBox cmbType = null!;

		public DateTimePicker dtDu = null!;

		public DateTimePicker dtAu = null!;

		public TextBox txtRecherche = null!;

		public TextBox txtSearchStock = null!;

		public Label lblStatEntrees = null!;

		public Label lblStatSorties = null!;

		public Label lblStatAjustements = null!;

		public Label lblStatPertes = null!;

		public Label lblStatTotal = null!;

		public TabControl tabs = null!;

		public TabPage tabStockRapide = null!;

		public bool stockRapideCharge;

		public int userId;
	}
}
