/*
 * Builds the stock movements screen inside panelContent: a header, an action toolbar, a filter
 * bar, five stat cards and two tabs (movement history and quick stock adjustment), stacked top to
 * bottom. Every control created here is handed to an EcranMouvements instance, whose members do
 * the loading, counting and stock changes; the local functions at the end of LoadMouvements only
 * forward to it. Toolbar buttons open modal stock dialogs and refresh on OK, the filter bar
 * reloads the history, and the quick-adjust tab loads its article list on first opening or on a
 * search. Editing a movement from the history rebuilds the whole screen.
 */
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Data;
using MobileStore.Data.Repositories;
using MobileStore.UI.Helpers;
using MobileStore.UI.Services;
using MobileStore.UI.Forms.Stock;
using System.Drawing;

namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
    /// <summary>
    /// Each call creates a new EcranMouvements and new controls, so filter choices, the selected
    /// tab and the lazy-load flag of the stock tab all start over on every rebuild.
    /// </summary>
    private async Task LoadMouvements()
    {
        var parametres = await _parametreService.ChargerParametresBoutiqueAsync();
        var devise = string.IsNullOrWhiteSpace(parametres.Devise) ? "FCFA" : parametres.Devise;
        // When no user is connected the id 1 is used; it travels to EcranMouvements along with a
        // reference to this form.
        var userId = _authService.UtilisateurConnecte?.Id ?? 1;
        var mv = new EcranMouvements { form = this, userId = userId };
        // Layout is suspended while every section is rebuilt from scratch, and resumed once they
        // are all added. The previous screen's controls are disposed, not only removed.
        panelContent.SuspendLayout();
        ClearContent();

        // Largeur "zen" : garde-fous et contenu lisible sur écran large
        var zen = Math.Max(980, panelContent.ClientSize.Width - 56);
        // Running vertical offset: each section is placed at y, then y grows by that section's
        // height plus a gap.
        int y = 0;

        // ═══════════════════════════════════════════════════════════════
        //  EN-TÊTE
        // ═══════════════════════════════════════════════════════════════
        var hero = new Panel { Location = new Point(0, y), Size = new Size(zen, 80), BackColor = Color.White };
        // Draws a one-pixel separator along the bottom edge of the header.
        hero.Paint += (s, e) => {
            using (var pen = new Pen(Color.FromArgb(236, 241, 249), 1))
                e.Graphics.DrawLine(pen, 0, hero.Height - 1, hero.Width, hero.Height - 1);
        };
        hero.Controls.Add(new Label { Text = "Mouvements de stock", Font = new Font("Segoe UI", 16f, FontStyle.Bold), ForeColor = TextPrimary, AutoSize = true, Location = new Point(20, 12) });
        hero.Controls.Add(new Label { Text = "Consultez, filtrez et gérez les entrées, sorties et ajustements de stock. Modifiez le stock directement depuis la liste des articles.", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary, AutoSize = true, Location = new Point(22, 44) });
        panelContent.Controls.Add(hero);
        // The header is 80 high plus a 10 gap, so the toolbar starts at y = 90.
        y += hero.Height + 10;

        // ═══════════════════════════════════════════════════════════════
        //  BARRE D'ACTIONS
        // ═══════════════════════════════════════════════════════════════
        var toolbarPanel = new Panel { Location = new Point(0, y), Size = new Size(zen, 48), BackColor = Color.Transparent };

        // Running x offset shared with MakeBtn; with widths 165, 165, 165, 165, 155 and 8-pixel
        // gaps the buttons start at 0, 173, 346, 519, 692 and 855.
        int tx = 0;
        var btnEntree  = MakeBtn("+ Entrée stock",  GreenColor,                   165);
        var btnSortie  = MakeBtn("+ Sortie stock",  AccentColor,                  165);
        var btnAjuste  = MakeBtn("+ Ajustement +",  TealColor,                    165);
        var btnPerte   = MakeBtn("+ Perte / Vol",   RedColor,                     165);
        var btnModif   = MakeBtn("Modifier stock",  SidebarActive,                155);
        var btnRefresh = MakeBtn("Actualiser",       Color.FromArgb(100,116,139),  120);

        // The panel is added only after the buttons because MakeBtn has already put each button
        // into it.
        panelContent.Controls.Add(toolbarPanel);
        y += toolbarPanel.Height + 8;

        // ═══════════════════════════════════════════════════════════════
        //  PANEL FILTRES
        // ═══════════════════════════════════════════════════════════════
        var filtrePanel = new Panel {
            Location = new Point(0, y), Size = new Size(zen, 76),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Color.White
        };
        filtrePanel.Paint += (s, e) => {
            using var borderPen = new Pen(Color.FromArgb(236, 241, 249), 1);
            // Width and height minus 1 keep the right and bottom border lines inside the client
            // area.
            e.Graphics.DrawRectangle(borderPen, 0, 0, filtrePanel.Width - 1, filtrePanel.Height - 1);
        };

        // Ligne labels
        void AddLabel(string text, int x) =>
            filtrePanel.Controls.Add(new Label { Text = text, Font = new Font("Segoe UI", 8.5f), ForeColor = TextSecondary, Location = new Point(x, 8), AutoSize = true });

        var cmbPeriode = new ComboBox { Location = new Point(12, 30), Size = new Size(120, 28), Font = new Font("Segoe UI", 9f), DropDownStyle = ComboBoxStyle.DropDownList };
        cmbPeriode.Items.AddRange(new object[] { "Tout", "Jour", "Mois", "Année", "Personnalisée" });
        // Index 0 ("Tout") is selected before the SelectedIndexChanged handler is attached, so the
        // date pickers stay disabled at start.
        cmbPeriode.SelectedIndex = 0;

        // "Du" defaults to the first day of the current month and "Au" to today; both remain
        // disabled until "Personnalisée" is chosen.
        var dtDu = new DateTimePicker { Location = new Point(145, 30), Size = new Size(125, 28), Format = DateTimePickerFormat.Short, Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), Enabled = false };
        var dtAu = new DateTimePicker { Location = new Point(282, 30), Size = new Size(125, 28), Format = DateTimePickerFormat.Short, Value = DateTime.Today, Enabled = false };

        var cmbType = new ComboBox { Location = new Point(420, 30), Size = new Size(155, 28), Font = new Font("Segoe UI", 9f), DropDownStyle = ComboBoxStyle.DropDownList };
        // Index 0 is a plain string for all types; every later item is a MouvementTypeComboItem,
        // one per TypeMouvement value in enum order.
        cmbType.Items.Add("Tous les types");
        foreach (var t in Enum.GetValues<TypeMouvement>())
            cmbType.Items.Add(new MouvementTypeComboItem(t));
        cmbType.SelectedIndex = 0;

        var txtRecherche = new TextBox { Location = new Point(590, 30), Size = new Size(230, 28), Font = new Font("Segoe UI", 9f), PlaceholderText = "Article, motif, référence..." };

        var btnFiltrer = UIHelper.MakeButton("Filtrer", 835, 28, 100, SidebarActive);

        // Each label shares the x of the control under it, labels at y 8 and controls at y 30.
        AddLabel("Période", 12); AddLabel("Du", 145); AddLabel("Au", 282); AddLabel("Type", 420); AddLabel("Recherche", 590);
        filtrePanel.Controls.AddRange(new Control[] { cmbPeriode, dtDu, dtAu, cmbType, txtRecherche, btnFiltrer });
        panelContent.Controls.Add(filtrePanel);
        y += filtrePanel.Height + 10;

        // ═══════════════════════════════════════════════════════════════
        //  STATS
        // ═══════════════════════════════════════════════════════════════
        var statsPanel = new Panel {
            Location = new Point(0, y), Size = new Size(zen, 72),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Color.Transparent
        };
        mv.statsPanel = statsPanel;
        // Stat cards sit 195 pixels apart (x = 0, 195, 390, 585, 780); the value label of each
        // card comes back through out and is stored on mv further down.
        AddStatMouv("Entrées (période)", 0,    GreenColor,  out var lblStatEntrees);
        AddStatMouv("Sorties (période)", 195,  RedColor,    out var lblStatSorties);
        AddStatMouv("Ajustements",       390,  TealColor,   out var lblStatAjustements);
        AddStatMouv("Pertes / Vols",     585,  AccentColor, out var lblStatPertes);
        AddStatMouv("Total mvts",        780,  SidebarActive, out var lblStatTotal);
        panelContent.Controls.Add(statsPanel);
        y += statsPanel.Height + 10;

        // ═══════════════════════════════════════════════════════════════
        //  ONGLETS
        // ═══════════════════════════════════════════════════════════════
        var tabs = new TabControl {
            Location = new Point(0, y), Size = new Size(zen, panelContent.ClientSize.Height - y - 10),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom,
            Font = new Font("Segoe UI", 10f),
            Padding = new Point(12, 4)
        };

        var tabHistorique = new TabPage("Historique des mouvements") { BackColor = Color.White };
        var tabStockRapide = new TabPage("Ajustement rapide du stock") { BackColor = Color.White };
        // History is the first tab and so the one shown at start; the quick-adjust tab is filled
        // only when first selected.
        tabs.TabPages.AddRange(new[] { tabHistorique, tabStockRapide });
        panelContent.Controls.Add(tabs);

        // ── Tab Historique ────────────────────────────────────────────
        var dgvHisto = UIHelper.MakeDataGrid();
        // The hidden Id column holds the movement id that the double-click handler reads.
        dgvHisto.Dock = DockStyle.Fill;
        dgvHisto.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvHisto.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "Id", Visible = false },
            new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", FillWeight = 14 },
            new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "Type", FillWeight = 12 },
            new DataGridViewTextBoxColumn { Name = "Art", HeaderText = "Article", FillWeight = 22 },
            new DataGridViewTextBoxColumn { Name = "Qte", HeaderText = "Quantité", FillWeight = 8 },
            new DataGridViewTextBoxColumn { Name = "Av", HeaderText = "Stock avant", FillWeight = 9 },
            new DataGridViewTextBoxColumn { Name = "Ap", HeaderText = "Stock après", FillWeight = 9 },
            new DataGridViewTextBoxColumn { Name = "Ecart", HeaderText = "Écart", FillWeight = 8 },
            new DataGridViewTextBoxColumn { Name = "Motif", HeaderText = "Motif", FillWeight = 16 },
            new DataGridViewTextBoxColumn { Name = "Ref", HeaderText = "Réf. document", FillWeight = 12 }
        );
        tabHistorique.Controls.Add(dgvHisto);

        // ── Tab Stock Rapide : gestion des articles ──────────────────
        var stockPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };

        // Barre de recherche gestion des articles
        var searchPanel = new Panel { Dock = DockStyle.Top, Height = 50 };
        var lblSearchTitle = new Label { Text = "RECHERCHER UN ARTICLE", Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = TextSecondary, Dock = DockStyle.Top, Height = 18 };
        var txtSearchStock = new TextBox {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 12f),
            PlaceholderText = "Tapez un nom, une référence ou un code-barres puis Entrée...",
            BackColor = Color.FromArgb(248, 250, 252),
            BorderStyle = BorderStyle.FixedSingle
        };
        searchPanel.Controls.Add(txtSearchStock);
        // In WinForms the control added last docks first, so the title label takes the top 18
        // pixels and the text box fills what remains.
        searchPanel.Controls.Add(lblSearchTitle);

        var dgvStock = UIHelper.MakeDataGrid();
        dgvStock.Dock = DockStyle.Fill;
        dgvStock.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The grid is editable, but every column is read-only except the quantity and motif
        // inputs; the three button columns react to clicks.
        dgvStock.ReadOnly = false;
        dgvStock.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        dgvStock.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "ArtId", Visible = false },
            new DataGridViewTextBoxColumn { Name = "Ref", HeaderText = "Référence", FillWeight = 12, ReadOnly = true },
            new DataGridViewTextBoxColumn { Name = "Design", HeaderText = "Désignation", FillWeight = 24, ReadOnly = true },
            new DataGridViewTextBoxColumn { Name = "Cat", HeaderText = "Catégorie", FillWeight = 12, ReadOnly = true },
            new DataGridViewTextBoxColumn { Name = "StockAct", HeaderText = "Stock actuel", FillWeight = 9, ReadOnly = true },
            new DataGridViewTextBoxColumn { Name = "StockMin", HeaderText = "Stock min", FillWeight = 8, ReadOnly = true },
            new DataGridViewTextBoxColumn { Name = "NvQte", HeaderText = "Quantité (+/-)", FillWeight = 10, ReadOnly = false },
            new DataGridViewTextBoxColumn { Name = "Motif", HeaderText = "Motif", FillWeight = 14, ReadOnly = false },
            new DataGridViewButtonColumn { Name = "BtnPlus", HeaderText = "", Text = "+1", FillWeight = 5, UseColumnTextForButtonValue = true },
            new DataGridViewButtonColumn { Name = "BtnMoins", HeaderText = "", Text = "-1", FillWeight = 5, UseColumnTextForButtonValue = true },
            new DataGridViewButtonColumn { Name = "BtnSet", HeaderText = "", Text = "Appliquer", FillWeight = 8, UseColumnTextForButtonValue = true }
        );
        dgvStock.CellFormatting += (s, e) =>
        {
            // Only cells of the current-stock column that hold an int are restyled; all other
            // cells keep the grid's default style.
            if (e.RowIndex < 0 || e.ColumnIndex != dgvStock.Columns["StockAct"].Index) return;
            if (!(e.Value is int stockAct)) return;
            var row = dgvStock.Rows[e.RowIndex];
            var minCell = row.Cells["StockMin"];
            // A minimum that is missing or not an int counts as 0.
            int stockMin = minCell.Value is int m ? m : 0;
            // Red when stock is zero or at or below its minimum; with a minimum of 10, a stock of
            // 10 is red, 15 is amber (15 <= 15.0) and 16 is green.
            if (stockAct == 0 || stockAct <= stockMin)
            {
                // États stock lisibles (rouge opaque, alerte, sain).
                e.CellStyle.ForeColor = Color.White;
                e.CellStyle.BackColor = Color.FromArgb(215, 25, 40);
                e.CellStyle.Font      = new Font("Segoe UI", 10F, FontStyle.Bold);
                e.CellStyle.SelectionForeColor = Color.White;
                // A darker red is kept for selected cells so the alert stays visible on the
                // selected row.
                e.CellStyle.SelectionBackColor = Color.FromArgb(170, 20, 30);
            }
            else if (stockMin > 0 && stockAct <= stockMin * 1.5m)
            {
                // Amber band: only for articles with a positive minimum, from just above the
                // minimum up to 1.5 times it.
                e.CellStyle.ForeColor = Color.FromArgb(170, 95, 0);
                e.CellStyle.BackColor = Color.FromArgb(255, 240, 195);
                e.CellStyle.Font      = new Font("Segoe UI", 10F, FontStyle.Bold);
            }
            else
            {
                // Green for every other case, including any positive stock when the minimum is 0.
                e.CellStyle.ForeColor = Color.FromArgb(8, 120, 75);
                e.CellStyle.BackColor = Color.FromArgb(223, 248, 236);
                e.CellStyle.Font      = new Font("Segoe UI", 10F, FontStyle.Bold);
            }
        };
        stockPanel.Controls.Add(dgvStock);
        // Same docking rule as above: the search panel, added last, claims the top and the grid
        // fills the rest.
        stockPanel.Controls.Add(searchPanel);
        tabStockRapide.Controls.Add(stockPanel);

        // Empty dictionary handed to mv with the controls; this method only creates it.
        var articleNoms = new Dictionary<int, string>();
        // All references are stored on mv before any handler is attached and before the first
        // load, because every handler below goes through mv.
        mv.filtrePanel = filtrePanel; mv.dgvHisto = dgvHisto; mv.dgvStock = dgvStock; mv.articleNoms = articleNoms;
        mv.cmbPeriode = cmbPeriode; mv.cmbType = cmbType; mv.dtDu = dtDu; mv.dtAu = dtAu; mv.txtRecherche = txtRecherche; mv.txtSearchStock = txtSearchStock;
        mv.lblStatEntrees = lblStatEntrees; mv.lblStatSorties = lblStatSorties; mv.lblStatAjustements = lblStatAjustements; mv.lblStatPertes = lblStatPertes; mv.lblStatTotal = lblStatTotal;
        mv.tabs = tabs; mv.tabStockRapide = tabStockRapide;

        // ── Events ───────────────────────────────────────────────────
        cmbPeriode.SelectedIndexChanged += (_, _) =>
        {
            // The pickers are enabled only for the custom period; every other choice disables them
            // without resetting their dates.
            bool p = (string?)cmbPeriode.SelectedItem == "Personnalisée";
            dtDu.Enabled = p; dtAu.Enabled = p;
        };
        // LoadStock forwards to mv.LoadMouvementsAsync, so filtering reloads the movement history,
        // not the article list.
        btnFiltrer.Click += async (_, _) => await LoadStock();
        txtRecherche.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) await LoadStock(); };
        // Each dialog is disposed once closed; the screen refreshes only on OK, so a cancelled
        // dialog leaves it unchanged.
        btnEntree.Click += async (_, _) => { using var f = new FormEntreeStock(_authService, _parametreService); if (f.ShowDialog() == DialogResult.OK) await RefreshAll(); };
        btnSortie.Click += async (_, _) => { using var f = new FormSortieStock(_authService, _parametreService); if (f.ShowDialog() == DialogResult.OK) await RefreshAll(); };
        btnAjuste.Click += async (_, _) => { using var f = new FormAjustementStock(_authService, _parametreService, Services.ReferenceOutilsNavigationService.Instance); if (f.ShowDialog() == DialogResult.OK) await RefreshAll(); };
        btnPerte.Click += async (_, _) => { using var f = new FormPerteVol(_authService, _parametreService); if (f.ShowDialog() == DialogResult.OK) await RefreshAll(); };
        btnModif.Click += async (_, _) => { using var f = new FormModifierStock(); if (f.ShowDialog() == DialogResult.OK) await RefreshAll(); };
        btnRefresh.Click += async (_, _) => await RefreshAll();

        // ── Recherche articles dans gestion des articles ─────────────
        txtSearchStock.KeyDown += async (_, e) => {
            // SuppressKeyPress stops the Enter key from going on to the text box once the search
            // has run.
            if (e.KeyCode == Keys.Enter) { await LoadStockRapide(txtSearchStock.Text.Trim()); e.SuppressKeyPress = true; }
        };
        // ── Gestion des articles – dispatch cellule ──────────────────
        dgvStock.CellClick += async (_, e) =>
        {
            // Clicks on the header row are ignored; the apply column reads the typed quantity,
            // +1 and -1 go through the dispatch of EcranMouvements.
            if (e.RowIndex < 0) return;
            // Both branches end in mv.DgvStock_CellContentClick; the apply path rebuilds the event
            // arguments with the BtnSet column index for the clicked row.
            if (e.ColumnIndex == dgvStock.Columns["BtnSet"].Index)
                await AppliquerStockInputAsync(e.RowIndex);
            else await mv.DgvStock_CellContentClick(dgvStock, e);
        };

        // Double-clic sur historique → modifier mouvement
        dgvHisto.CellDoubleClick += async (_, e) =>
        {
            // The id comes from the hidden Id column; on OK the whole screen is rebuilt through
            // LoadMouvements rather than only refreshed, which resets filters and tabs.
            if (e.RowIndex >= 0) { using var f = new FormModifierMouvement(Convert.ToInt32(dgvHisto.Rows[e.RowIndex].Cells["Id"].Value)); if (f.ShowDialog() == DialogResult.OK) await LoadMouvements(); }
        };

        // Flag : ne charger le stock rapide qu'à la PREMIÈRE ouverture de l'onglet
        bool stockRapideCharge = false;
        tabs.SelectedIndexChanged += async (_, _) =>
        {
            // The flag is captured by the lambda and lives as long as this build of the screen.
            if (!stockRapideCharge && tabs.SelectedTab == tabStockRapide)
            {
                // Set before the await, so switching tabs again while the first load runs does not
                // start a second one; after that, only the search box reloads the list.
                stockRapideCharge = true;
                await LoadStockRapide();
            }
        };

        panelContent.ResumeLayout();
        // The first history load runs after layout is resumed, so the grid is filled at its final
        // size.
        await LoadStock();

        // ── Pièces de l'écran : les membres d'EcranMouvements travaillent sur ses contrôles ──
        Button MakeBtn(string texte, Color couleur, int largeur)
        {
            // Buttons are placed at y 6 inside the 48-high toolbar, at the current tx.
            var b = UIHelper.MakeButton(texte, tx, 6, largeur, couleur);
            // Moves the next button past this one plus an 8-pixel gap.
            tx += largeur + 8;
            toolbarPanel.Controls.Add(b);
            return b;
        }
        // Forwards to mv.AddStatCard with the same title, position, colour and out label.
        void AddStatMouv(string titre, int x, Color couleur, out Label lblValeur) => mv.AddStatCard(titre, x, couleur, out lblValeur);
        Task LoadStock() => mv.LoadMouvementsAsync();
        // Refreshing goes through mv's own refresh handler, called with this form as sender.
        Task RefreshAll() => mv.BtnActualiser_Click(this, EventArgs.Empty);
        // A null search loads the list without a filter; the search box passes its trimmed text.
        Task LoadStockRapide(string? recherche = null) => mv.LoadStockRapideAsync(recherche);
        // Le bouton Appliquer passe par l'analyse d'EcranMouvements (+n, -n, =n, nombre seul).
        Task AppliquerStockInputAsync(int ligne) => mv.DgvStock_CellContentClick(dgvStock, new DataGridViewCellEventArgs(dgvStock.Columns["BtnSet"].Index, ligne));
    }
}
