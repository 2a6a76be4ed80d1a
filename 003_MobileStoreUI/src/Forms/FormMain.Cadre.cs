/*
 * The main window's frame: it resolves the business services, lays out a sidebar, a page header
 * and a scrolling content area, and switches screens. Each sidebar entry pairs a title, a
 * permission module and a screen builder. A click checks read permission, marks the button active,
 * and calls AfficherAsync, which disposes the point-of-sale scanner, empties the content area,
 * sets the title and awaits the builder. Reports and Administration also require an active licence
 * on each click. The remaining members are shared control builders (toolbar, grid, rounded cards,
 * dashboard tiles) that every screen uses.
 */
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Interfaces;
using MobileStore.UI.Forms.Auth;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms;

/// <summary>
/// Cadre de la fenêtre principale : services, palette, barre latérale, en-tête de page et
/// zone de contenu où chaque écran (Load…) se construit.
/// </summary>
public partial class FormMain : Form
{
    /// <summary>
    /// Fixed width of the left sidebar, in pixels.
    /// </summary>
    private const int SIDEBAR_WIDTH = 230;

    // Palette
    private readonly Color SidebarBg = Color.FromArgb(15, 23, 42);
    /// <summary>
    /// Several palette entries share a value (SidebarActive and PrimaryColor, ContentBg and
    /// BackgroundColor, CardBorder and BorderColor, AmberColor and Warning). Changing one of them
    /// does not change its twin.
    /// </summary>
    private readonly Color SidebarActive = Color.FromArgb(37, 99, 235);
    private readonly Color ContentBg = Color.FromArgb(245, 247, 250);
    private readonly Color BackgroundColor = Color.FromArgb(245, 247, 250);
    private readonly Color CardBorder = Color.FromArgb(226, 232, 240);
    private readonly Color BorderColor = Color.FromArgb(226, 232, 240);
    private readonly Color TextPrimary = Color.FromArgb(15, 23, 42);
    private readonly Color TextSecondary = Color.FromArgb(100, 116, 139);
    private readonly Color DarkColor = Color.FromArgb(30, 41, 59);
    private readonly Color PrimaryColor = Color.FromArgb(37, 99, 235);
    private readonly Color AccentColor = Color.FromArgb(249, 115, 22);
    private readonly Color GreenColor = Color.FromArgb(22, 163, 74);
    private readonly Color RedColor = Color.FromArgb(220, 38, 38);
    private readonly Color VioletColor = Color.FromArgb(124, 58, 237);
    private readonly Color TealColor = Color.FromArgb(13, 148, 136);
    private readonly Color YellowColor = Color.FromArgb(202, 138, 4);
    private readonly Color AmberColor = Color.FromArgb(245, 158, 11);
    private readonly Color Warning = Color.FromArgb(245, 158, 11);

    // Services
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// The AuthService comes from the constructor argument, so the window shares the instance that
    /// holds the logged-in user. The other services are resolved from the root provider.
    /// </summary>
    private readonly AuthService _authService;
    private readonly ArticleService _articleService;
    private readonly ClientService _clientService;
    private readonly VenteService _venteService;
    private readonly ReparationService _reparationService;
    private readonly InventaireService _inventaireService;
    private readonly FournisseurService _fournisseurService;
    private readonly DepenseService _depenseService;
    private readonly ParametreService _parametreService;
    private readonly DashboardService _dashboardService;
    private readonly RecuPdfService _recuPdfService;
    private readonly RapportPdfService _rapportPdfService;

    // Point de vente
    private List<PanierItem> _panier = new();
    private DataGridView _dgvPanier = null!;
    private ComboBox _cmbClientPOS = null!;
    private NumericUpDown _numRemisePOS = null!;
    private Label _lblSousTotal = null!, _lblTVA = null!, _lblTotal = null!, _lblTotalCaption = null!, _lblTvaCaption = null!;
    private string _posDevise = "FCFA";
    private bool _posTvaActive;
    private decimal _posTauxTVA;
    private decimal _posRemiseMax = 100m;
    /// <summary>
    /// Phone scanner of the point of sale. It is disposed and cleared on every screen change and
    /// when the form closes.
    /// </summary>
    private ScannerService? _phoneScannerService;

    private readonly Panel panelContent;
    private readonly Label lblTitrePage;
    private readonly Panel panelSidebar;
    /// <summary>
    /// Sidebar button currently highlighted; it is null until SetBoutonActif first runs.
    /// </summary>
    private Button? _boutonActif;

    /// <summary>Largeur et hauteur utiles de la zone de contenu.</summary>
    private int W => panelContent.ClientSize.Width - 40;
    private int H => panelContent.ClientSize.Height - 20;

    /// <summary>Vrai quand l'utilisateur a choisi Déconnexion (le programme revient à la connexion).</summary>
    public bool Deconnecte { get; private set; }

    public FormMain(AuthService authService)
    {
        var sp = Program.ServiceProvider;
        _authService = authService;
        _uow = sp.GetRequiredService<IUnitOfWork>();
        _articleService = sp.GetRequiredService<ArticleService>();
        _clientService = sp.GetRequiredService<ClientService>();
        _venteService = sp.GetRequiredService<VenteService>();
        _reparationService = sp.GetRequiredService<ReparationService>();
        _inventaireService = sp.GetRequiredService<InventaireService>();
        _fournisseurService = sp.GetRequiredService<FournisseurService>();
        _depenseService = sp.GetRequiredService<DepenseService>();
        _parametreService = sp.GetRequiredService<ParametreService>();
        _dashboardService = sp.GetRequiredService<DashboardService>();
        _recuPdfService = sp.GetRequiredService<RecuPdfService>();
        _rapportPdfService = sp.GetRequiredService<RapportPdfService>();

        Text = "Mobile Store";
        Size = new Size(1400, 860);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BackColor = ContentBg;
        Font = new Font("Segoe UI", 9.5f);

        // panelContent sits inside marge, so its 16 px padding surrounds every screen.
        panelContent = new Panel { Dock = DockStyle.Fill, BackColor = ContentBg, AutoScroll = true };
        var marge = new Panel { Dock = DockStyle.Fill, BackColor = ContentBg, Padding = new Padding(16) };
        marge.Controls.Add(panelContent);
        var entete = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
        lblTitrePage = new Label
        {
            Text = "Tableau de bord", Font = new Font("Segoe UI", 15f, FontStyle.Bold), ForeColor = TextPrimary,
            AutoSize = true, Location = new Point(20, 14)
        };
        entete.Controls.Add(lblTitrePage);
        panelSidebar = new Panel { Dock = DockStyle.Left, Width = SIDEBAR_WIDTH, BackColor = SidebarBg };
        // WinForms docks children from the last one added to the first. The sidebar therefore
        // takes the full left height, the header takes the top of the remaining width, and marge
        // fills what is left.
        Controls.Add(marge);
        Controls.Add(entete);
        Controls.Add(panelSidebar);
        ConstruireSidebar();

        // The scanner is disposed on close so that it does not outlive the window.
        FormClosed += (_, _) => _phoneScannerService?.Dispose();
        // The dashboard is loaded on Shown rather than in the constructor, so it is built once the
        // window exists and panelContent has its final size.
        Shown += async (_, _) => await AfficherAsync("Tableau de bord", LoadDashboard);
    }

    /// <summary>
    /// The sidebar is filled from an ordered entry table, and a reversed pass keeps that table's
    /// order on screen; see the existing comment for why.
    /// </summary>
    private void ConstruireSidebar()
    {
        // Les entrées sont ajoutées de bas en haut (Dock = Top) : on les empile à l'envers.
        var entrees = new (string Titre, string Module, Func<Task> Ecran)[]
        {
            ("Tableau de bord", "", LoadDashboard),
            ("Point de vente", "Ventes", LoadPOS),
            ("Ventes", "Ventes", LoadVentesHistorique),
            ("Articles", "Articles", LoadArticles),
            ("Mouvements de stock", "Stock", LoadMouvements),
            ("Inventaire", "Inventaire", LoadInventaire),
            ("Clients", "Clients", LoadClients),
            ("Réparations", "Reparations", LoadReparations),
            ("Fournisseurs", "Fournisseurs", LoadFournisseurs),
            ("Dépenses", "", LoadDepenses),
            ("IMEI", "", () => { LoadIMEI(); return Task.CompletedTask; }),
            ("Rapports", "Rapports", () => { OuvrirModuleSousLicence("Rapports", LoadRapports); return Task.CompletedTask; }),
            ("Administration", "Administration", () => { OuvrirModuleSousLicence("Administration", LoadAdmin); return Task.CompletedTask; }),
        };

        // Déconnexion is docked to the bottom, so it stays pinned below the stack of entries.
        var deconnexion = MakeSidebarButton("Déconnexion");
        deconnexion.Dock = DockStyle.Bottom;
        deconnexion.Click += (_, _) =>
        {
            _authService.Deconnexion();
            // Deconnecte is set before Close, so whoever waits on the window can read it once the
            // window closes.
            Deconnecte = true;
            Close();
        };
        panelSidebar.Controls.Add(deconnexion);

        foreach (var (titre, module, ecran) in entrees.Reverse())
        {
            var bouton = MakeSidebarButton(titre);
            bouton.Click += async (_, _) =>
            {
                // An empty module means no permission check. On refusal, the active button and the
                // current screen stay unchanged.
                if (module != "" && !_authService.APermission(module, "Lire"))
                {
                    UIHelper.ShowError(this, $"Vous n'avez pas accès au module \"{titre}\".");
                    return;
                }
                SetBoutonActif(bouton);
                await AfficherAsync(titre, ecran);
            };
            panelSidebar.Controls.Add(bouton);
            // The dashboard button is highlighted as soon as it is created, to match the screen
            // that Shown loads.
            if (titre == "Tableau de bord") SetBoutonActif(bouton);
        }

        var utilisateur = new Label
        {
            Text = $"MOBILE STORE\n{_authService.UtilisateurConnecte?.NomComplet}", Dock = DockStyle.Top, Height = 76,
            ForeColor = Color.White, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };
        // The user label is added last, so it docks above every entry. It stays in place for the
        // life of the window, so a later change of user does not update it.
        panelSidebar.Controls.Add(utilisateur);
    }

    private Button MakeSidebarButton(string texte)
    {
        var b = new Button
        {
            Text = "   " + texte, Dock = DockStyle.Top, Height = 42, FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(203, 213, 225), BackColor = SidebarBg, TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10f), Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    private void SetBoutonActif(Button bouton)
    {
        // The previous button gets back the default sidebar colours before the new one is
        // highlighted.
        if (_boutonActif != null) { _boutonActif.BackColor = SidebarBg; _boutonActif.ForeColor = Color.FromArgb(203, 213, 225); }
        _boutonActif = bouton;
        bouton.BackColor = SidebarActive;
        bouton.ForeColor = Color.White;
    }

    /// <summary>Vide la zone de contenu (et arrête le scanner du point de vente), puis construit l'écran.</summary>
    private async Task AfficherAsync(string titre, Func<Task> ecran)
    {
        // The scanner is stopped before the content is cleared, so no point-of-sale hardware stays
        // live on another screen.
        _phoneScannerService?.Dispose();
        _phoneScannerService = null;
        ClearContent();
        lblTitrePage.Text = titre;
        // Errors from any screen builder end up here as an error box, with the content possibly
        // only partly built.
        try { await ecran(); }
        catch (Exception ex) { UIHelper.ShowError(this, ex.Message); }
    }

    /// <summary>Rapports et Administration ne s'ouvrent qu'avec une licence active.</summary>
    private void OuvrirModuleSousLicence(string module, Action charger)
    {
        // A new LicenceService is created on each call, so the licence is checked again on every
        // open.
        if (new LicenceService().VerifierLicence().EstActive) charger();
        else ShowEcranLicence(module);
    }

    /// <summary>Vide le contenu ; les contrôles retirés sont libérés (handles, polices).</summary>
    private void ClearContent()
    {
        // The list copy is needed because disposing a control removes it from its parent's
        // collection, which would break a loop over that collection directly.
        foreach (Control c in panelContent.Controls.Cast<Control>().ToList()) c.Dispose();
        panelContent.Controls.Clear();
        // AutoScroll is set back to true because a screen may have turned it off.
        panelContent.AutoScroll = true;
    }

    // ── Constructeurs de contrôles partagés par les écrans ──

    private Panel MakeToolbar(params (string Texte, Color Couleur, Func<Task> Action)[] boutons)
    {
        var toolbar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = ContentBg };
        int x = 0;
        foreach (var (texte, couleur, action) in boutons)
        {
            var b = new Button
            {
                Text = texte, Location = new Point(x, 4), AutoSize = true, MinimumSize = new Size(120, 36),
                FlatStyle = FlatStyle.Flat, BackColor = couleur, ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += async (_, _) =>
            {
                // Each button catches its own action's errors, so a failing action shows an error
                // box without crashing the async void handler.
                try { await action(); }
                catch (Exception ex) { UIHelper.ShowError(this, ex.Message); }
            };
            toolbar.Controls.Add(b);
            // Each button takes at least 120 px plus an 8 px gap. Example: preferred widths of 100
            // and 150 place the buttons at x 0, 128 and 286.
            x += Math.Max(120, b.PreferredSize.Width) + 8;
        }
        return toolbar;
    }

    private DataGridView CreateModernGrid(int largeur, int hauteur)
    {
        var dgv = UIHelper.MakeDataGrid();
        // The grid is at least 200 px high and placed at y 140, below the toolbar and header area
        // of a screen.
        dgv.Size = new Size(largeur, Math.Max(200, hauteur));
        dgv.Location = new Point(0, 140);
        return dgv;
    }

    private void DrawSoftCard(Graphics g, Rectangle r, int rayon, Color fond, Color bordure)
        => UIHelper.DrawRoundedRect(g, r, rayon, fond, bordure, 1f);

    private Panel CarteArrondie(int x, int y, int largeur, int hauteur)
    {
        // The panel's background is the page colour, so the corners outside the painted rounded
        // rectangle blend in.
        var carte = new Panel { Location = new Point(x, y), Size = new Size(largeur, hauteur), BackColor = ContentBg };
        // The rectangle is one pixel smaller than the panel, so the right and bottom edges of the
        // 1 px border stay inside the client area.
        carte.Paint += (_, e) => DrawSoftCard(e.Graphics, new Rectangle(0, 0, carte.Width - 1, carte.Height - 1), 12, Color.White, CardBorder);
        return carte;
    }

    // ── Tableau de bord ──

    private Panel CreateDashboardHero(DashboardData data, int largeur)
    {
        var hero = new Panel { Size = new Size(largeur, 110), BackColor = SidebarActive };
        hero.Controls.Add(new Label
        {
            Text = $"Bonjour {_authService.UtilisateurConnecte?.Prenom}".Trim(), Font = new Font("Segoe UI", 18f, FontStyle.Bold),
            ForeColor = Color.White, AutoSize = true, Location = new Point(24, 18), BackColor = Color.Transparent
        });
        hero.Controls.Add(new Label
        {
            Text = $"{DateTime.Now:dddd dd MMMM yyyy} — {data.VentesJour} vente(s) aujourd'hui pour {data.CAJour:N0} FCFA",
            Font = new Font("Segoe UI", 10.5f), ForeColor = Color.FromArgb(219, 234, 254), AutoSize = true,
            Location = new Point(26, 62), BackColor = Color.Transparent
        });
        return hero;
    }

    private Panel CreateModernKpiCard(string titre, string valeur, string suffixe, Color badge, int largeur, int hauteur)
    {
        var carte = CarteArrondie(0, 0, largeur, hauteur);
        carte.Controls.Add(new Label { Text = titre, Font = new Font("Segoe UI", 9.5f), ForeColor = TextSecondary, AutoSize = true, Location = new Point(16, 14), BackColor = Color.White });
        // The value label is named "Valeur" so that it can be found by name among the card's
        // controls.
        carte.Controls.Add(new Label { Name = "Valeur", Text = valeur, Font = new Font("Segoe UI", 20f, FontStyle.Bold), ForeColor = TextPrimary, AutoSize = true, Location = new Point(14, 42), BackColor = Color.White });
        // The badge is placed 34 px above the bottom of the card, so it follows the height passed
        // in.
        carte.Controls.Add(new Label { Text = suffixe, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.White, BackColor = badge, AutoSize = true, Padding = new Padding(6, 3, 6, 3), Location = new Point(16, hauteur - 34) });
        return carte;
    }

    private Panel CreateDashboardSectionCard(string titre, string sousTitre, int x, int y, int largeur, int hauteur, Color accent)
    {
        var carte = CarteArrondie(x, y, largeur, hauteur);
        carte.Controls.Add(new Panel { Location = new Point(20, 18), Size = new Size(4, 40), BackColor = accent });
        carte.Controls.Add(new Label { Text = titre, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = TextPrimary, AutoSize = true, Location = new Point(32, 16), BackColor = Color.White });
        carte.Controls.Add(new Label { Text = sousTitre, Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary, AutoSize = true, Location = new Point(33, 44), BackColor = Color.White });
        return carte;
    }

    private Panel CreateDashboardActionTile(string titre, string sousTitre, Color accent, int x, int y, int largeur, int hauteur, EventHandler action)
    {
        var tuile = new Panel { Location = new Point(x, y), Size = new Size(largeur, hauteur), BackColor = Color.White, Cursor = Cursors.Hand };
        var ctx = new TileHoverContext { tile = tuile, owner = this, accent = accent };
        tuile.Paint += ctx.OnTilePaint;
        tuile.MouseEnter += ctx.OnTileMouseEnter;
        tuile.MouseLeave += ctx.OnTileMouseLeave;
        // The action is attached to the tile and to both labels, because a click on a child label
        // does not raise the tile's Click.
        tuile.Click += action;
        var lblTitre = new Label { Text = titre, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = TextPrimary, AutoSize = true, Location = new Point(16, 12), BackColor = Color.Transparent };
        var lblSous = new Label { Text = sousTitre, Font = new Font("Segoe UI", 8.5f), ForeColor = TextSecondary, AutoSize = true, Location = new Point(16, 36), BackColor = Color.Transparent };
        lblTitre.Click += action;
        lblSous.Click += action;
        tuile.Controls.Add(lblTitre);
        tuile.Controls.Add(lblSous);
        return tuile;
    }

    private Panel CreateInfoRow(string libelle, string valeur, int x, int y, int largeur)
    {
        var ligne = new Panel { Location = new Point(x, y), Size = new Size(largeur, 28), BackColor = Color.White };
        ligne.Controls.Add(new Label { Text = libelle, ForeColor = TextSecondary, AutoSize = true, Location = new Point(0, 5) });
        // The value fills the right half of the row and is right-aligned, while the label starts
        // at the left edge.
        ligne.Controls.Add(new Label { Text = valeur, ForeColor = TextPrimary, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), AutoSize = false, Size = new Size(largeur / 2, 20), Location = new Point(largeur / 2, 5), TextAlign = ContentAlignment.MiddleRight });
        return ligne;
    }

    private Panel CreateMiniInsightCard(string titre, string valeur, Color couleur, int x, int y, int largeur, int hauteur)
    {
        var carte = new Panel { Location = new Point(x, y), Size = new Size(largeur, hauteur), BackColor = Color.FromArgb(248, 250, 252) };
        carte.Controls.Add(new Label { Text = titre, ForeColor = TextSecondary, AutoSize = true, Location = new Point(12, 10) });
        carte.Controls.Add(new Label { Text = valeur, ForeColor = couleur, Font = new Font("Segoe UI", 16f, FontStyle.Bold), AutoSize = true, Location = new Point(10, 32) });
        return carte;
    }
}
