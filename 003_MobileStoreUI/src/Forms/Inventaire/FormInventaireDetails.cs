/*
 * Shows one stock inventory read-only: a header with its number, status, dates and the names of
 * its operator and validator, then a filtered grid of its counted lines with summary cards, plus
 * print preview and PDF export. The form loads once it is shown and again on Actualiser;
 * ChargerAsync fills the header and rebuilds _cache, the unfiltered list of rows. Every filter
 * control then calls ApplyFilters, which reads only _cache, redraws the grid and recomputes the
 * cards. Printing and PDF export both read the rows on screen, so they reflect the current
 * filters, not the whole inventory.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms.Inventaire;

/// <summary>
/// Modal dialog for one inventory. It works only from the id passed in and the unit of work, and
/// reloads from the repositories on demand.
/// </summary>
public class FormInventaireDetails : Form
{
    /// <summary>
    /// Source of the inventory, line, user, article and category repositories that ChargerAsync and
    /// ChargerCategoriesAsync query.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly int _inventaireId;
    private readonly InventairePdfService _inventairePdfService;

    /// <summary>
    /// Stays null until a load finds the inventory. ExporterPdfAsync refuses to run while it is
    /// null, and Imprimer falls back to default titles.
    /// </summary>
    private MobileStore.Core.Entities.Inventaire? _inventaire;

    private Panel panelHeader = null!;
    private Panel panelFilters = null!;
    private Panel panelStats = null!;
    private Panel panelGrid = null!;

    private Label lblNumero = null!;
    private Label lblStatut = null!;
    private Label lblDateOuverture = null!;
    private Label lblDateCloture = null!;
    private Label lblOperateur = null!;
    private Label lblValidateur = null!;

    private ComboBox cmbCategorie = null!;
    private ComboBox cmbEtat = null!;
    private TextBox txtRecherche = null!;
    private CheckBox chkEcartsSeulement = null!;
    private CheckBox chkComptesSeulement = null!;

    private Button btnActualiser = null!;
    private Button btnImprimer = null!;
    private Button btnPdf = null!;
    private Button btnFermer = null!;

    private DataGridView dgv = null!;
    /// <summary>
    /// Every displayable line of the loaded inventory, before filtering. ChargerAsync clears and
    /// refills it; ApplyFilters derives each grid view from it without querying again.
    /// </summary>
    private readonly List<LigneInventaireRow> _cache = [];

    private Label lblTotalLignes = null!;
    private Label lblTotalComptes = null!;
    private Label lblTotalEcarts = null!;
    private Label lblValeurEcarts = null!;

    /// <summary>
    /// Shared palette for the cards, labels and status colours in the grid and statistics.
    /// </summary>
    private readonly Color PageBg = Color.FromArgb(241, 245, 249);
    private readonly Color CardBg = Color.White;
    private readonly Color BorderColor = Color.FromArgb(226, 232, 240);
    private readonly Color TextPrimary = Color.FromArgb(15, 23, 42);
    private readonly Color TextSecondary = Color.FromArgb(100, 116, 139);
    private readonly Color Blue = Color.FromArgb(37, 99, 235);
    private readonly Color Green = Color.FromArgb(22, 163, 74);
    private readonly Color Orange = Color.FromArgb(234, 88, 12);
    private readonly Color Red = Color.FromArgb(220, 38, 38);
    private readonly Color Teal = Color.FromArgb(13, 148, 136);
    private readonly Color Violet = Color.FromArgb(124, 58, 237);

    /// <summary>
    /// BuildUi runs here, before any load, because ChargerAsync and ApplyFilters write to the
    /// controls it creates.
    /// </summary>
    public FormInventaireDetails(IUnitOfWork uow, int inventaireId)
    {
        _uow = uow;
        _inventaireId = inventaireId;
        _inventairePdfService = new InventairePdfService();

        BuildUi();

        // Loading is attached to Shown rather than run in the constructor, so the window is on
        // screen before the queries run and any error box has a visible owner.
        Shown += async (_, _) =>
        {
            await ChargerAsync();
        };
    }

    /// <summary>
    /// Chains to the two-argument constructor, so it builds and loads the form the same way.
    /// </summary>
    public FormInventaireDetails(
        InventaireService inventaireService,
        IUnitOfWork uow,
        int inventaireId)
        : this(uow, inventaireId)
    {
    }

    /// <summary>
    /// Creates the controls in four stacked panels (header, filters, statistics, grid) at fixed
    /// pixel positions, and wires each filter control to ApplyFilters.
    /// </summary>
    private void BuildUi()
    {
        Text = "Détail de l'inventaire";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1380, 860);
        MinimumSize = new Size(1200, 760);
        BackColor = PageBg;
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        DoubleBuffered = true;

        panelHeader = new Panel
        {
            Location = new Point(16, 14),
            Size = new Size(1338, 118),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = CardBg
        };
        // DrawCard draws the thin border that makes the white panel read as a card.
        panelHeader.Paint += DrawCard;

        Label lblTitle = new()
        {
            Text = "Historique détaillé de l'inventaire",
            Font = new Font("Segoe UI", 17F, FontStyle.Bold),
            ForeColor = TextPrimary,
            Location = new Point(18, 12),
            AutoSize = true
        };

        Label lblSubtitle = new()
        {
            Text = "Consultez les lignes comptées, filtrez les écarts, imprimez ou exportez la fiche d'inventaire.",
            Font = new Font("Segoe UI", 9F),
            ForeColor = TextSecondary,
            Location = new Point(20, 44),
            AutoSize = true
        };

        // The number and status labels start with placeholder text and are bold and coloured.
        // ChargerAsync overwrites all six texts and recolours the status label.
        lblNumero = MakeInfoLabel("Inventaire : —", 20, 76, Blue, true);
        lblStatut = MakeInfoLabel("Statut : —", 320, 76, Orange, true);
        lblDateOuverture = MakeInfoLabel("Ouverture : —", 540, 18);
        lblDateCloture = MakeInfoLabel("Clôture : —", 540, 42);
        lblOperateur = MakeInfoLabel("Opérateur : —", 890, 18);
        lblValidateur = MakeInfoLabel("Validateur : —", 890, 42);

        panelHeader.Controls.AddRange(new Control[]
        {
            lblTitle, lblSubtitle,
            lblNumero, lblStatut, lblDateOuverture, lblDateCloture, lblOperateur, lblValidateur
        });
        Controls.Add(panelHeader);

        panelFilters = new Panel
        {
            Location = new Point(16, 144),
            Size = new Size(1338, 94),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = CardBg
        };
        panelFilters.Paint += DrawCard;

        panelFilters.Controls.Add(MakeCaption("Catégorie", 18, 12));
        // DropDownList limits the choice to the items ChargerCategoriesAsync adds, so SelectedItem
        // is always one of its ComboItem entries or null.
        cmbCategorie = new ComboBox { Location = new Point(18, 34), Size = new Size(220, 30), Font = new Font("Segoe UI", 9.5F), DropDownStyle = ComboBoxStyle.DropDownList };
        cmbCategorie.SelectedIndexChanged += (_, _) => ApplyFilters();

        panelFilters.Controls.Add(MakeCaption("État", 252, 12));
        cmbEtat = new ComboBox { Location = new Point(252, 34), Size = new Size(160, 30), Font = new Font("Segoe UI", 9.5F), DropDownStyle = ComboBoxStyle.DropDownList };
        // These texts are compared against LigneInventaireRow.Statut in ApplyFilters. The last
        // three must stay identical to the strings returned by ComputeStatut, or that filter would
        // match nothing.
        cmbEtat.Items.AddRange(new object[] { "Tous", "À compter", "Conforme", "Écart" });
        // Selecting "Tous" before the handler is attached keeps this first assignment from running
        // ApplyFilters on an empty cache.
        cmbEtat.SelectedIndex = 0;
        cmbEtat.SelectedIndexChanged += (_, _) => ApplyFilters();

        panelFilters.Controls.Add(MakeCaption("Recherche", 426, 12));
        txtRecherche = new TextBox { Location = new Point(426, 34), Size = new Size(250, 30), Font = new Font("Segoe UI", 9.5F), PlaceholderText = "Référence ou désignation..." };
        // Filtering runs on every keystroke. This is cheap only because ApplyFilters works on the
        // in-memory cache.
        txtRecherche.TextChanged += (_, _) => ApplyFilters();

        chkEcartsSeulement = new CheckBox
        {
            Text = "Écarts seulement",
            Location = new Point(692, 18),
            AutoSize = true,
            Font = new Font("Segoe UI", 9F),
            ForeColor = TextPrimary
        };
        chkEcartsSeulement.CheckedChanged += (_, _) => ApplyFilters();

        chkComptesSeulement = new CheckBox
        {
            Text = "Lignes comptées seulement",
            Location = new Point(692, 42),
            AutoSize = true,
            Font = new Font("Segoe UI", 9F),
            ForeColor = TextPrimary
        };
        chkComptesSeulement.CheckedChanged += (_, _) => ApplyFilters();

        btnActualiser = UIHelper.MakeButton("Actualiser", 930, 30, 110, Color.FromArgb(100, 116, 139));
        // Reloads both the categories and the lines; ChargerAsync disables this button until the
        // load ends.
        btnActualiser.Click += async (_, _) => await ChargerAsync();

        btnImprimer = UIHelper.MakeButton("Imprimer", 1050, 30, 100, Violet);
        btnImprimer.Click += (_, _) => Imprimer();

        btnPdf = UIHelper.MakeButton("Exporter PDF", 1160, 30, 120, Blue);
        btnPdf.Click += async (_, _) => await ExporterPdfAsync();

        btnFermer = UIHelper.MakeButton("Fermer", 1288, 30, 90, Red);
        btnFermer.Click += (_, _) => Close();

        panelFilters.Controls.AddRange(new Control[]
        {
            cmbCategorie, cmbEtat, txtRecherche, chkEcartsSeulement, chkComptesSeulement,
            btnActualiser, btnImprimer, btnPdf, btnFermer
        });
        Controls.Add(panelFilters);

        panelStats = new Panel
        {
            Location = new Point(16, 250),
            Size = new Size(1338, 76),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = Color.Transparent
        };

        var stat1 = MakeStatCard("Lignes", Blue, out lblTotalLignes);
        var stat2 = MakeStatCard("Comptées", Teal, out lblTotalComptes);
        var stat3 = MakeStatCard("Écarts", Red, out lblTotalEcarts);
        var stat4 = MakeStatCard("Valeur écarts", Orange, out lblValeurEcarts);

        int gap = 12;
        // Four equal cards separated by three gaps, with integer division. Example: width 1338
        // gives (1338 - 36) / 4 = 325, so the cards start at x = 0, 337, 674 and 1011, and the
        // last one ends at 1336.
        int statW = (panelStats.Width - (gap * 3)) / 4;
        stat1.Location = new Point(0, 0);
        stat2.Location = new Point(statW + gap, 0);
        stat3.Location = new Point((statW + gap) * 2, 0);
        stat4.Location = new Point((statW + gap) * 3, 0);
        stat1.Size = stat2.Size = stat3.Size = stat4.Size = new Size(statW, 68);

        // The stats panel is anchored left and right, so its width can change. This repeats the
        // same width and position calculation to keep the four cards filling the row.
        panelStats.Resize += (_, _) =>
        {
            int w = (panelStats.Width - (gap * 3)) / 4;
            stat1.Size = stat2.Size = stat3.Size = stat4.Size = new Size(w, 68);
            stat1.Location = new Point(0, 0);
            stat2.Location = new Point(w + gap, 0);
            stat3.Location = new Point((w + gap) * 2, 0);
            stat4.Location = new Point((w + gap) * 3, 0);
        };

        panelStats.Controls.AddRange(new Control[] { stat1, stat2, stat3, stat4 });
        Controls.Add(panelStats);

        panelGrid = new Panel
        {
            Location = new Point(16, 338),
            Size = new Size(1338, 500),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = CardBg
        };
        panelGrid.Paint += DrawCard;

        dgv = UIHelper.MakeDataGrid();
        dgv.Dock = DockStyle.Fill;
        dgv.ReadOnly = true;
        dgv.AllowUserToAddRows = false;
        dgv.AllowUserToDeleteRows = false;
        dgv.RowHeadersVisible = false;
        dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgv.MultiSelect = false;
        dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);

        // Columns are looked up by Name elsewhere ("Ref", "Ecart", "ValeurEcart", …), and
        // RemplirGrille adds values by position. The hidden LigneId must stay first, and the order
        // here must match the argument order in dgv.Rows.Add.
        dgv.Columns.AddRange(
        [
            new DataGridViewTextBoxColumn { Name = "LigneId", Visible = false },
            new DataGridViewTextBoxColumn { Name = "Ref", HeaderText = "Référence", FillWeight = 12 },
            new DataGridViewTextBoxColumn { Name = "Designation", HeaderText = "Désignation", FillWeight = 24 },
            new DataGridViewTextBoxColumn { Name = "Categorie", HeaderText = "Catégorie", FillWeight = 14 },
            new DataGridViewTextBoxColumn { Name = "Theorique", HeaderText = "Stock théorique", FillWeight = 11 },
            new DataGridViewTextBoxColumn { Name = "Physique", HeaderText = "Stock physique", FillWeight = 11 },
            new DataGridViewTextBoxColumn { Name = "Ecart", HeaderText = "Écart", FillWeight = 10 },
            new DataGridViewTextBoxColumn { Name = "ValeurEcart", HeaderText = "Valeur écart", FillWeight = 12 },
            new DataGridViewTextBoxColumn { Name = "Statut", HeaderText = "Statut", FillWeight = 10 }
        ]);

        panelGrid.Controls.Add(dgv);
        Controls.Add(panelGrid);
    }

    /// <summary>
    /// Fills the header from the inventory and its users, then rebuilds _cache from the inventory's
    /// undeleted lines joined to active articles and categories, and ends with ApplyFilters. Any
    /// failure, including an unknown id, is reported in an error box. In that case the form keeps
    /// whatever it showed before.
    /// </summary>
    private async Task ChargerAsync()
    {
        // Actualiser stays off while a load runs: two loads at once would both fill _cache.
        btnActualiser.Enabled = false;
        try
        {
            // Refilling the category list clears it, which resets the selection to the first item.
            // Setting that index raises SelectedIndexChanged, so ApplyFilters briefly runs on the
            // previous cache before the rebuild below.
            await ChargerCategoriesAsync();

            _inventaire = await _uow.Inventaires.GetByIdAsync(_inventaireId);
            if (_inventaire is null)
                throw new InvalidOperationException("Inventaire introuvable.");

            var inv = _inventaire;

            // Maps user id to "Nom Prenom" trimmed, for undeleted users only. ToDictionary throws
            // on a duplicate id, which lands in the catch below.
            var utilisateurs = (await _uow.Utilisateurs.FindAsync(u => !u.EstSupprime)).ToDictionary(u => u.Id, u => (u.Nom + " " + u.Prenom).Trim());
            // An operator missing from the map, for example a deleted user, is shown by id, e.g.
            // "Utilisateur #7".
            string operateur = utilisateurs.TryGetValue(inv.UtilisateurId, out var op) ? op : $"Utilisateur #{inv.UtilisateurId}";
            string validateur = "—";
            // The validator stays "—" when nobody validated, the user is not in the map, or the
            // name is blank.
            if (inv.ValidePar.HasValue && utilisateurs.TryGetValue(inv.ValidePar.Value, out var val) && !string.IsNullOrWhiteSpace(val))
                validateur = val;

            lblNumero.Text = "Inventaire : " + (inv.NumeroInventaire ?? $"INV-{inv.Id}");
            lblStatut.Text = "Statut : " + FormatStatutInventaire(inv.Statut);
            // Only a validated inventory shows its status in green; every other status is orange.
            lblStatut.ForeColor = inv.Statut == StatutInventaire.Valide ? Green : Orange;
            lblDateOuverture.Text = $"Ouverture : {inv.DateCreation:dd/MM/yyyy HH:mm}";
            // A missing end date means the inventory is still open.
            lblDateCloture.Text = "Clôture : " + (inv.DateFin.HasValue ? inv.DateFin.Value.ToString("dd/MM/yyyy HH:mm") : "En cours");
            lblOperateur.Text = "Opérateur : " + operateur;
            lblValidateur.Text = "Validateur : " + validateur;

            _cache.Clear();

            // Sorting by Id gives the grid, print and PDF a stable order from one load to the
            // next.
            var lignes = (await _uow.LignesInventaire.FindAsync(l => l.InventaireId == _inventaireId && !l.EstSupprime))
                .OrderBy(l => l.Id)
                .ToList();

            var articles = (await _uow.Articles.GetAllActiveAsync()).ToDictionary(a => a.Id);
            var categories = (await _uow.Categories.GetAllActiveAsync()).ToDictionary(c => c.Id);

            foreach (var ligne in lignes)
            {
                // Lines whose article is not returned by GetAllActiveAsync are dropped, so they
                // appear nowhere: not in the grid, the statistics, the print or the PDF.
                if (!articles.TryGetValue(ligne.ArticleId, out var article)) continue;

                // An unknown category or a null name gives an empty string. Such rows only show
                // under "Toutes les catégories".
                string nomCategorie = categories.TryGetValue(article.CategorieId, out var cat) ? (cat.Nom ?? "") : "";
                // Physical minus theoretical, so a shortage is negative. Example: theoretical 10,
                // physical 7 gives -3 and the status "Écart".
                int ecart = ligne.StockPhysique - ligne.StockTheorique;

                _cache.Add(new LigneInventaireRow
                {
                    LigneId = ligne.Id,
                    Reference = article.Reference ?? "",
                    Designation = article.Designation ?? "",
                    Categorie = nomCategorie,
                    StockTheorique = ligne.StockTheorique,
                    StockPhysique = ligne.StockPhysique,
                    Ecart = ecart,
                    ValeurEcart = ligne.ValeurEcart,
                    Statut = ComputeStatut(ligne.StockTheorique, ligne.StockPhysique, ecart)
                });
            }

            ApplyFilters();
        }
        catch (Exception ex)
        {
            UIHelper.ShowError(this, "Erreur chargement inventaire : " + ex.Message);
        }
        finally { btnActualiser.Enabled = true; }
    }

    /// <summary>
    /// Rebuilds the category filter as a "Toutes les catégories" entry followed by the active
    /// categories sorted by name.
    /// </summary>
    private async Task ChargerCategoriesAsync()
    {
        cmbCategorie.Items.Clear();
        // Id 0 marks this entry, but ApplyFilters recognises it by its label text, so that text
        // must match the string compared there.
        cmbCategorie.Items.Add(new ComboItem(0, "Toutes les catégories"));

        var cats = await _uow.Categories.GetAllActiveAsync();
        foreach (var categorie in cats.OrderBy(x => x.Nom))
            cmbCategorie.Items.Add(new ComboItem(categorie.Id, categorie.Nom));

        if (cmbCategorie.Items.Count > 0 && cmbCategorie.SelectedIndex < 0)
            cmbCategorie.SelectedIndex = 0;
    }

    /// <summary>
    /// Narrows _cache by all active filters combined with AND, then sends the same result list to
    /// the grid and to the statistics cards, so both always describe the same rows.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<LigneInventaireRow> q = _cache;

        // Search is a case-insensitive substring match on reference or designation. Example: "sam"
        // matches the designation "Galaxy SAMSUNG". Blank or whitespace-only text disables it.
        string recherche = txtRecherche.Text.Trim().ToLowerInvariant();
        // Category filtering compares names, not ids, ignoring case. Two categories with the same
        // name are treated as one.
        string categorie = (cmbCategorie.SelectedItem as ComboItem)?.Label ?? "Toutes les catégories";
        string etat = cmbEtat.SelectedItem?.ToString() ?? "Tous";

        if (!string.IsNullOrWhiteSpace(recherche))
            q = q.Where(x => x.Reference.ToLowerInvariant().Contains(recherche) || x.Designation.ToLowerInvariant().Contains(recherche));

        if (!string.Equals(categorie, "Toutes les catégories", StringComparison.OrdinalIgnoreCase))
            q = q.Where(x => string.Equals(x.Categorie, categorie, StringComparison.OrdinalIgnoreCase));

        if (!string.Equals(etat, "Tous", StringComparison.OrdinalIgnoreCase))
            q = q.Where(x => string.Equals(x.Statut, etat, StringComparison.OrdinalIgnoreCase));

        if (chkEcartsSeulement.Checked)
            q = q.Where(x => x.Ecart != 0);

        // Keeps rows with a physical count above zero, plus rows whose theoretical stock is zero.
        // Example: theoretical 5 and physical 0 is hidden; theoretical 0 and physical 0 is kept.
        if (chkComptesSeulement.Checked)
            q = q.Where(x => x.StockPhysique > 0 || x.StockTheorique == 0);

        var result = q.ToList();
        RemplirGrille(result);
        MettreAJourStats(result);
    }

    /// <summary>
    /// Replaces every grid row with the given list, then colours the Écart and Statut cells and the
    /// row background by status: green for "Conforme", red for "Écart", amber for everything else
    /// ("À compter").
    /// </summary>
    private void RemplirGrille(List<LigneInventaireRow> lignes)
    {
        dgv.Rows.Clear();

        foreach (var ligne in lignes)
        {
            int idx = dgv.Rows.Add(
                ligne.LigneId,
                ligne.Reference,
                ligne.Designation,
                ligne.Categorie,
                ligne.StockTheorique,
                ligne.StockPhysique,
                ligne.Ecart,
                $"{ligne.ValeurEcart:N0}",
                ligne.Statut);

            var row = dgv.Rows[idx];
            row.Cells["Ecart"].Style.ForeColor = ligne.Statut == "Conforme" ? Green : ligne.Statut == "Écart" ? Red : Orange;
            row.Cells["Ecart"].Style.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            row.Cells["Statut"].Style.ForeColor = ligne.Statut == "Conforme" ? Green : ligne.Statut == "Écart" ? Red : Orange;
            row.Cells["Statut"].Style.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            if (ligne.Statut == "Conforme")
                row.DefaultCellStyle.BackColor = Color.FromArgb(240, 253, 244);
            else if (ligne.Statut == "Écart")
                row.DefaultCellStyle.BackColor = Color.FromArgb(254, 242, 242);
            else
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235);
        }
    }

    /// <summary>
    /// Computes the four card values from the filtered list, so the cards change with the filters.
    /// </summary>
    private void MettreAJourStats(List<LigneInventaireRow> lignes)
    {
        int total = lignes.Count;
        // Uses the same rule as the "Lignes comptées seulement" filter, so with that box checked
        // this count equals the line count.
        int comptees = lignes.Count(x => x.StockPhysique > 0 || x.StockTheorique == 0);
        int ecarts = lignes.Count(x => x.Ecart != 0);
        // Signed sum: a surplus and a shortage of equal value cancel out and give 0, which shows
        // in green.
        decimal valeur = lignes.Sum(x => x.ValeurEcart);

        lblTotalLignes.Text = total.ToString("N0");
        lblTotalComptes.Text = comptees.ToString("N0");
        lblTotalEcarts.Text = ecarts.ToString("N0");
        lblValeurEcarts.Text = $"{valeur:N0} FCFA";

        lblTotalEcarts.ForeColor = ecarts > 0 ? Red : Green;
        lblValeurEcarts.ForeColor = valeur != 0 ? Orange : Green;
    }

    /// <summary>
    /// Builds the PDF from the rows currently in the grid, so the active filters decide its
    /// content. It then offers to open the generated file.
    /// </summary>
    private async Task ExporterPdfAsync()
    {
        if (_inventaire is null)
        {
            UIHelper.ShowError(this, "Inventaire non chargé.");
            return;
        }

        try
        {
            var inv = _inventaire;
            // Every cell is taken as displayed text. Valeur écart gets " FCFA" appended to its
            // already formatted value, and defaults to "0" when empty.
            var lignes = dgv.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow)
                .Select(r => new InventairePdfLigneDto
                {
                    Reference = r.Cells["Ref"].Value?.ToString() ?? "",
                    Designation = r.Cells["Designation"].Value?.ToString() ?? "",
                    Categorie = r.Cells["Categorie"].Value?.ToString() ?? "",
                    StockTheorique = r.Cells["Theorique"].Value?.ToString() ?? "",
                    StockPhysique = r.Cells["Physique"].Value?.ToString() ?? "",
                    Ecart = r.Cells["Ecart"].Value?.ToString() ?? "",
                    ValeurEcart = (r.Cells["ValeurEcart"].Value?.ToString() ?? "0") + " FCFA",
                    Statut = r.Cells["Statut"].Value?.ToString() ?? ""
                })
                .ToList();

            string path = _inventairePdfService.GenererInventairePdf(
                inv.NumeroInventaire ?? $"INV-{inv.Id}",
                lignes,
                "MOBILE STORE",
                lblOperateur.Text.Replace("Opérateur : ", ""),
                "FCFA");

            if (MessageBox.Show(
                "PDF généré avec succès :\n" + Path.GetFileName(path) + "\n\nOuvrir le fichier ?",
                "Inventaire PDF",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // UseShellExecute hands the file path to the shell, which opens it with the
                // application associated with its extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            UIHelper.ShowError(this, "Erreur export PDF : " + ex.Message);
        }
    }

    /// <summary>
    /// Prints the grid's current rows, so filters apply, in landscape through a preview dialog. The
    /// header, column titles and rule are repeated on every page.
    /// </summary>
    private void Imprimer()
    {
        // The rows are captured once, before the preview. Later changes to the grid do not change
        // this print job.
        var rows = dgv.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToList();
        if (rows.Count == 0)
        {
            UIHelper.ShowError(this, "Aucune ligne à imprimer.");
            return;
        }

        // The page handler reads and advances this index across PrintPage calls to resume where
        // the previous page stopped.
        int currentIndex = 0;
        var pd = new PrintDocument
        {
            DocumentName = _inventaire?.NumeroInventaire ?? "Inventaire"
        };
        pd.DefaultPageSettings.Landscape = true;
        // Reset at each print start, because the preview renders the document and printing from
        // the preview renders it again. Without it, the second run would start after the last row
        // and print only headers.
        pd.BeginPrint += (_, _) => currentIndex = 0;

        pd.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            float left = 28;
            float y = 28;

            using var fontTitle = new Font("Segoe UI", 14F, FontStyle.Bold);
            using var fontSmall = new Font("Segoe UI", 8F);
            using var fontBold = new Font("Segoe UI", 8F, FontStyle.Bold);
            using var fontCell = new Font("Segoe UI", 8F);

            g.DrawString("MOBILE STORE — HISTORIQUE D'INVENTAIRE", fontTitle, Brushes.Black, left, y);
            y += 26;
            g.DrawString($"Inventaire : {_inventaire?.NumeroInventaire ?? "—"}    Date : {DateTime.Now:dd/MM/yyyy HH:mm}", fontSmall, Brushes.Gray, left, y);
            y += 20;

            string[] headers = { "Réf.", "Désignation", "Catégorie", "Théorique", "Physique", "Écart", "Valeur", "Statut" };
            // Fixed column widths in print units, matched to headers by index; together they make
            // a 940-unit wide table.
            int[] widths = { 100, 250, 140, 90, 90, 70, 110, 90 };

            float x = left;
            for (int i = 0; i < headers.Length; i++)
            {
                g.DrawString(headers[i], fontBold, Brushes.Black, x, y);
                x += widths[i];
            }

            y += 18;
            g.DrawLine(Pens.Black, left, y, left + widths.Sum(), y);
            y += 6;

            while (currentIndex < rows.Count)
            {
                var row = rows[currentIndex];
                string[] values = {
                    row.Cells["Ref"].Value?.ToString() ?? "",
                    row.Cells["Designation"].Value?.ToString() ?? "",
                    row.Cells["Categorie"].Value?.ToString() ?? "",
                    row.Cells["Theorique"].Value?.ToString() ?? "",
                    row.Cells["Physique"].Value?.ToString() ?? "",
                    row.Cells["Ecart"].Value?.ToString() ?? "",
                    row.Cells["ValeurEcart"].Value?.ToString() ?? "",
                    row.Cells["Statut"].Value?.ToString() ?? ""
                };

                x = left;
                for (int i = 0; i < values.Length; i++)
                {
                    string txt = values[i];
                    // Only the designation column (index 1) is shortened: longer texts keep 30
                    // characters plus "...", so they stay within the 250 width.
                    if (i == 1 && txt.Length > 30) txt = txt[..30] + "...";
                    Brush brush = Brushes.Black;

                    // The Écart column (index 5) turns dark red when its text parses as a non-zero
                    // integer; otherwise it stays black.
                    if (i == 5 && int.TryParse(values[i], out int ecart))
                        brush = ecart == 0 ? Brushes.Black : Brushes.DarkRed;

                    g.DrawString(txt, fontCell, brush, x, y);
                    x += widths[i];
                }

                y += 18;
                currentIndex++;

                // The page-break test runs after a row has been drawn and counted. Every page
                // therefore carries at least one row, and the loop always advances. After the last
                // row there is no page to ask for.
                if (y > e.MarginBounds.Bottom - 30 && currentIndex < rows.Count)
                {
                    e.HasMorePages = true;
                    return;
                }
            }

            e.HasMorePages = false;
        };

        using var preview = new PrintPreviewDialog
        {
            Document = pd,
            Width = 1200,
            Height = 800
        };
        preview.ShowDialog(this);
    }

    /// <summary>
    /// Status order matters. A line with no physical stock but a non-zero theoretical stock is "À
    /// compter" even though its difference is non-zero. Example: theoretical 5 and physical 0 gives
    /// "À compter", not "Écart". Theoretical 0 and physical 0 gives "Conforme".
    /// </summary>
    private static string ComputeStatut(int stockTheorique, int stockPhysique, int ecart)
    {
        if (stockPhysique == 0 && stockTheorique != 0)
            return "À compter";
        if (ecart != 0)
            return "Écart";
        return "Conforme";
    }

    /// <summary>
    /// Statuses not listed here are shown by their enum name.
    /// </summary>
    private static string FormatStatutInventaire(StatutInventaire statut) => statut switch
    {
        StatutInventaire.EnCours => "En cours",
        StatutInventaire.Valide => "Validé",
        _ => statut.ToString()
    };

    /// <summary>
    /// Header label helper: regular grey by default, or bold and coloured when the caller passes
    /// them.
    /// </summary>
    private Label MakeInfoLabel(string text, int x, int y, Color? color = null, bool bold = false)
    {
        return new Label
        {
            Text = text,
            Location = new Point(x, y),
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5F, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color ?? TextSecondary
        };
    }

    private Label MakeCaption(string text, int x, int y)
    {
        return new Label
        {
            Text = text,
            Location = new Point(x, y),
            AutoSize = true,
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            ForeColor = TextSecondary
        };
    }

    /// <summary>
    /// Returns a bordered card with a 4-pixel accent strip on its left edge. Through the out
    /// parameter it also returns the value label, which MettreAJourStats updates later.
    /// </summary>
    private Panel MakeStatCard(string title, Color accent, out Label lblValue)
    {
        var card = new Panel
        {
            BackColor = CardBg
        };
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(BorderColor);
            // Width - 1 and Height - 1 keep the one-pixel border inside the card's client area, so
            // the right and bottom edges are not clipped.
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            using var brush = new SolidBrush(accent);
            e.Graphics.FillRectangle(brush, 0, 0, 4, card.Height);
        };

        var lblTitle = new Label
        {
            Text = title,
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            ForeColor = TextSecondary,
            Location = new Point(12, 10),
            AutoSize = true
        };

        lblValue = new Label
        {
            Text = "0",
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            ForeColor = TextPrimary,
            Location = new Point(12, 30),
            AutoSize = true
        };

        card.Controls.Add(lblTitle);
        card.Controls.Add(lblValue);
        return card;
    }

    /// <summary>
    /// Shared Paint handler for the header, filter and grid panels. It draws a one-pixel border
    /// inside the panel that raised the event.
    /// </summary>
    private void DrawCard(object? sender, PaintEventArgs e)
    {
        if (sender is not Control ctrl) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(BorderColor);
        e.Graphics.DrawRectangle(pen, 0, 0, ctrl.Width - 1, ctrl.Height - 1);
    }

    /// <summary>
    /// Category list entry. ToString supplies the text shown in the combo box, and ApplyFilters
    /// compares that same Label.
    /// </summary>
    private sealed class ComboItem
    {
        public int Id { get; }
        public string Label { get; }

        public ComboItem(int id, string label)
        {
            Id = id;
            Label = label;
        }

        public override string ToString() => Label;
    }

    /// <summary>
    /// One grid row as held in _cache. Ecart and Statut are computed at load time from the two
    /// stock values.
    /// </summary>
    private sealed class LigneInventaireRow
    {
        public int LigneId { get; set; }
        public string Reference { get; set; } = "";
        public string Designation { get; set; } = "";
        public string Categorie { get; set; } = "";
        public int StockTheorique { get; set; }
        public int StockPhysique { get; set; }
        public int Ecart { get; set; }
        public decimal ValeurEcart { get; set; }
        public string Statut { get; set; } = "";
    }
}
