/*
 * Runs a point-of-sale screen: the left side takes articles by scan, search or result-grid click
 * into a cart, and the right side shows client, phone-scanner status, totals, discount and payment
 * buttons. Every entry path changes the shared panier list and then calls RefreshPanier, which
 * rebuilds the cart grid from the list and has CalculerTotaux recompute the labels. Because the
 * grid is rebuilt in list order, a cart row index is also its index in panier, and the delete and
 * edit handlers rely on that. A payment button calls ValiderVente, which recomputes the totals,
 * asks for confirmation and then creates, validates and pays the sale through VenteService,
 * cancelling it if a later step throws. It then tries to generate a PDF receipt and resets the
 * screen. The constructor calls BuildUI before the loaders and InitPhoneScanner, because they read
 * controls that BuildUI creates.
 */
using System.Drawing.Drawing2D;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms.Ventes;

/// <summary>
/// Grids, labels and panels are built in code, and the cart totals are derived from panier on each
/// refresh rather than stored.
/// </summary>
public class FormPOS : Form
{
    // ── Services ──────────────────────────────────────────────────────────────
    private readonly ArticleService    _articleService;
    private readonly VenteService      _venteService;
    private readonly ClientService     _clientService;
    private readonly RecuPdfService    _recuPdfService;
    private readonly IUnitOfWork       _uow;
    /// <summary>
    /// Passed to every VenteService call as the user performing the sale action.
    /// </summary>
    private readonly int               _vendeurId;
    /// <summary>
    /// Shown in the header and passed to the receipt generator.
    /// </summary>
    private readonly string            _nomVendeur;

    // ── Panier ─────────────────────────────────────────────────────────────────
    private readonly List<LignePanier> panier = new();

    // ── Contrôles ─────────────────────────────────────────────────────────────
    private BarcodeTextBox? txtBarcode;
    /// <summary>
    /// Its Enter key and the Chercher button both run SearchArticles on this text.
    /// </summary>
    private TextBox?        txtSearch;
    private DataGridView?   dgvResultats;
    /// <summary>
    /// Its Tag holds the cart-count label so RefreshPanier can update it without a field.
    /// </summary>
    private DataGridView?   dgvPanier;
    private ComboBox?       cmbClient;
    private Label?          lblSousTotal;
    private Label?          lblTVA;
    /// <summary>
    /// Caption of the tax row. CalculerTotaux rewrites it with the current rate.
    /// </summary>
    private Label?          lblTVARow;
    /// <summary>
    /// Wraps the tax caption and amount so the whole row can be hidden when tax is off.
    /// </summary>
    private Panel?          panelTVARow;
    private Label?          lblTotal;
    /// <summary>
    /// Caption next to the grand total, switching between TTC and HT with _tvaActive.
    /// </summary>
    private Label?          lblTotalTTC;
    private NumericUpDown?  numRemise;
    /// <summary>
    /// Shows the discount cap and turns orange when the cap is under 100%.
    /// </summary>
    private Label?          lblRemiseMax;
    /// <summary>
    /// Its Tag carries the (status, url) label pair that InitPhoneScanner fills in.
    /// </summary>
    private Panel?          panelScannerPhone;
    private Panel?          pScanStatus;          // panel coloré autour du champ scan
    private Label?          lblScanStatus;        // label de statut du scan

    // ── Paramètres TVA et Remise ──────────────────────────────────────────────
    private bool    _tvaActive = true;            // Mode TVA (on / off)
    /// <summary>
    /// Stored as a fraction and shown as a percentage through GetTauxTVAPourcentage.
    /// </summary>
    private decimal _tauxTVA   = 0.18m;           // 18% = 0.18
    private decimal _remiseMax = 100m;            // Remise max autorisée (%)

    /// <summary>
    /// Appended to every amount label and grid column header.
    /// </summary>
    private string _devise = "FCFA";

    // ── Couleurs ───────────────────────────────────────────────────────────────
    private static readonly Color Blue=Color.FromArgb(37,99,235), GreenC=Color.FromArgb(22,163,74),
        RedC=Color.FromArgb(220,38,38), Orange=Color.FromArgb(234,88,12), Violet=Color.FromArgb(124,58,237),
        Slate900=Color.FromArgb(15,23,42), Slate500=Color.FromArgb(100,116,139),
        Slate200=Color.FromArgb(226,232,240), Slate100=Color.FromArgb(241,245,249),
        Slate50=Color.FromArgb(248,250,252), White=Color.White;

    /// <summary>
    /// Created and started in InitPhoneScanner and stopped in OnFormClosed.
    /// </summary>
    private ScannerService? _phoneScannerService;

    /// <summary>
    /// Tax, discount cap and currency are fixed for the form's lifetime, and the header badge and
    /// labels are drawn from them once in BuildUI.
    /// </summary>
    public FormPOS(ArticleService articleService, VenteService venteService,
                   ClientService clientService, RecuPdfService recuPdfService,
                   IUnitOfWork uow, int vendeurId, string nomVendeur = "Caissier",
                   bool tvaActive = true, decimal tauxTVA = 0.18m, decimal remiseMax = 100m,
                   string devise = "FCFA")
    {
        _articleService = articleService;
        _venteService   = venteService;
        _clientService  = clientService;
        _recuPdfService = recuPdfService;
        _uow            = uow;
        _vendeurId      = vendeurId;
        _nomVendeur     = nomVendeur;
        _tvaActive      = tvaActive;
        _tauxTVA        = tauxTVA;      // ex: 0.18m pour 18%
        _remiseMax      = remiseMax;    // ex: 100m = 100%, 5m = 5%
        _devise         = devise;
        BuildUI();
        // Both loads are started without awaiting, so the form opens before clients and articles
        // arrive. Each load handles its own errors.
        _ = LoadClientsAsync();
        _ = LoadAllArticlesAsync();
        // Runs after BuildUI because it reads panelScannerPhone.Tag, which BuildRightPanel sets.
        InitPhoneScanner();
    }

    // ══════════════════════════════════════════════════════════════════════════
    // BUILD UI
    // ══════════════════════════════════════════════════════════════════════════
    private void BuildUI()
    {
        Text = "Point de Vente — Mobile Store";
        ClientSize = new Size(1280, 720);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1100, 650);
        BackColor = Slate100;
        Font = new Font("Segoe UI", 10f);
        // Double buffering reduces flicker from the many owner-painted borders below.
        DoubleBuffered = true;

        var header = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = White };
        // Draws a one-pixel bottom border on the last pixel row of the 52-pixel header.
        header.Paint += (s,e) => { using var pen = new Pen(Slate200); e.Graphics.DrawLine(pen,0,51,header.Width,51); };
        header.Controls.Add(new Label { Text="⚡  Point de Vente", Font=new Font("Segoe UI",15f,FontStyle.Bold), ForeColor=Slate900, AutoSize=true, Location=new Point(20,12) });

        // Badges TVA et Remise
        var badgeTVA = new Panel { Size=new Size(130,28), BackColor=_tvaActive ? Color.FromArgb(240,253,244) : Color.FromArgb(254,242,242),
            Anchor=AnchorStyles.Top|AnchorStyles.Right };
        badgeTVA.Paint += (s,e) => { using var pen=new Pen(_tvaActive?Color.FromArgb(187,247,208):Color.FromArgb(254,202,202)); e.Graphics.DrawRectangle(pen,0,0,badgeTVA.Width-1,badgeTVA.Height-1); };
        badgeTVA.Controls.Add(new Label { Text = _tvaActive ? $"● TVA {GetTauxTVAPourcentage():0.##}%" : "○ TVA désactivée", Font=new Font("Segoe UI",8f,FontStyle.Bold),
            ForeColor=_tvaActive?GreenC:RedC, Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleCenter });
        // The badge sits 150 pixels from the header's right edge and is repositioned on each
        // header resize.
        header.Resize += (s,e) => badgeTVA.Location = new Point(header.Width-150, 12);
        header.Controls.Add(badgeTVA);

        var lblInfo = new Label { Text = _devise+"  |  "+_nomVendeur, Font=new Font("Segoe UI",9f), ForeColor=Slate500, AutoSize=true, Anchor=AnchorStyles.Top|AnchorStyles.Right };
        // The info label sits further left, at width minus 320, so it stays beside the badge.
        header.Resize += (s,e) => lblInfo.Location = new Point(header.Width-320, 18);
        header.Controls.Add(lblInfo);
        Controls.Add(header);

        // The left side holds scanning and the cart. Both sides have minimum widths, which limits
        // the splitter positions.
        var split = new SplitContainer { Dock=DockStyle.Fill, SplitterWidth=6, BackColor=Slate200, Orientation=Orientation.Vertical, Panel1MinSize=500, Panel2MinSize=320 };
        split.Panel1.BackColor=White; split.Panel2.BackColor=White;
        Controls.Add(split);

        BuildLeftPanel(split.Panel1);
        BuildRightPanel(split.Panel2);

        // The 65% split is applied on Load, once the maximized client size is known, and focus
        // goes to the scan field so a scanner can type at once.
        Load += (s,e) => { split.SplitterDistance=(int)(ClientSize.Width * 0.65); txtBarcode!.Focus(); };
        // Setting SplitterDistance can throw when the computed value doesn't fit the two minimum
        // panel sizes, for instance on a minimized window, so such resizes are ignored.
        Resize += (s,e) => { try { split.SplitterDistance=(int)(ClientSize.Width*0.65); } catch {} };
    }

    /// <summary>
    /// Lays out the left pane with fixed y offsets: scan at 0–66, search at 74–132, results at
    /// 140–330, cart from 338 down to the bottom.
    /// </summary>
    private void BuildLeftPanel(Panel p)
    {
        p.Padding = new Padding(18,14,18,14);

        // ─── Scan avec indicateur visuel ───
        Label lblLecture = MakeSectionLabel("SCAN CODE-BARRES / QR", GreenC);
        // Each section is placed by absolute position, and only the width stretches through
        // Anchor.
        lblLecture.Location=new Point(0,0);
        p.Controls.Add(lblLecture);

        // Panel contenant le champ + indicateur de statut
        var pScanContainer = new Panel {
            Location=new Point(0,22), Height=44, Width=p.ClientSize.Width-36,
            BackColor=Color.Transparent, Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right
        };

        // CodeValidated sends the finished code to the same routine the phone scanner uses.
        txtBarcode = new BarcodeTextBox {
            Font=new Font("Consolas",13f,FontStyle.Bold),
            BackColor=Color.FromArgb(240,253,244), BorderStyle=BorderStyle.FixedSingle,
            ForeColor=GreenC, Dock=DockStyle.Fill,
            PlaceholderText="Scannez ou saisissez un code..."
        };
        // Args.Code is the validated code text.
        txtBarcode.CodeValidated += async (s, args) => { await AjouterParCodeBarres(args.Code); };
        pScanContainer.Controls.Add(txtBarcode);

        // Indicateur de statut du scanner
        pScanStatus = new Panel { Dock=DockStyle.Left, Width=80, BackColor=Color.FromArgb(240,253,244) };
        // Draws a separator line on the status panel's left edge, between it and the text field.
        pScanStatus.Paint += (s,e) => { using var pen=new Pen(Color.FromArgb(187,247,208)); e.Graphics.DrawLine(pen,0,0,0,pScanStatus.Height); };
        lblScanStatus = new Label { Text="PRÊT", Font=new Font("Segoe UI",8f,FontStyle.Bold),
            ForeColor=GreenC, Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleCenter };
        pScanStatus.Controls.Add(lblScanStatus);
        pScanContainer.Controls.Add(pScanStatus);

        p.Controls.Add(pScanContainer);

        // ─── Recherche ───
        Label lblRech = MakeSectionLabel("RECHERCHE ARTICLE", Slate500);
        lblRech.Location=new Point(0,74);
        p.Controls.Add(lblRech);

        var pSearchRow = new Panel { Location=new Point(0,96), Height=36, Width=p.ClientSize.Width-36, BackColor=Color.Transparent, Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right };
        txtSearch = new TextBox { Font=new Font("Segoe UI",11f), BackColor=Slate50, BorderStyle=BorderStyle.FixedSingle, Dock=DockStyle.Fill, PlaceholderText="Nom, référence ou code-barres… (Entrée pour chercher)" };
        // Only Enter starts a search, so typing alone leaves the results grid unchanged.
        txtSearch.KeyDown += async (s,e) => { if(e.KeyCode==Keys.Enter) await SearchArticles(); };
        pSearchRow.Controls.Add(txtSearch);
        var btnChercher = new Button { Text="Chercher", Dock=DockStyle.Right, Width=100, FlatStyle=FlatStyle.Flat, BackColor=Blue, ForeColor=White, Font=new Font("Segoe UI",9f,FontStyle.Bold), Cursor=Cursors.Hand };
        btnChercher.FlatAppearance.BorderSize=0;
        btnChercher.Click += async (s,e) => await SearchArticles();
        pSearchRow.Controls.Add(btnChercher);
        p.Controls.Add(pSearchRow);

        Label lblRes = MakeSectionLabel("RÉSULTATS", Slate500); lblRes.Location=new Point(0,140);
        p.Controls.Add(lblRes);
        dgvResultats = BuildGrid();
        // The results grid has a fixed height of 170, and only its width follows the pane.
        dgvResultats.Location=new Point(0,160); dgvResultats.Size=new Size(p.ClientSize.Width-36,170);
        dgvResultats.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        // Id is hidden but read back by DgvResultats_CellClick. Prix holds N0-formatted text, not
        // a number.
        dgvResultats.Columns.AddRange(new DataGridViewColumn[]{
            new DataGridViewTextBoxColumn{Name="Id",Visible=false},
            new DataGridViewTextBoxColumn{Name="Ref",HeaderText="Référence",Width=100},
            new DataGridViewTextBoxColumn{Name="Nom",HeaderText="Désignation",FillWeight=40,AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill},
            new DataGridViewTextBoxColumn{Name="CB",HeaderText="Code-barres",Width=110},
            new DataGridViewTextBoxColumn{Name="Prix",HeaderText="Prix ("+_devise+")",Width=110},
            new DataGridViewTextBoxColumn{Name="Stock",HeaderText="Stock",Width=60},
            new DataGridViewButtonColumn{Name="Add",HeaderText="",Text="+ Ajouter",UseColumnTextForButtonValue=true,Width=90}
        });
        dgvResultats.CellClick += DgvResultats_CellClick;
        p.Controls.Add(dgvResultats);

        // ─── Panier ───
        Label lblPan = MakeSectionLabel("PANIER  (cliquez sur P.U. ou Qté pour modifier)", Slate900);
        lblPan.Location=new Point(0,338);
        p.Controls.Add(lblPan);

        // This label is also reached through dgvPanier.Tag, so both the delete handler and
        // RefreshPanier update it.
        Label lblPanCount = new() { Text="0 article(s)", Font=new Font("Segoe UI",8f), ForeColor=Slate500, AutoSize=true, Location=new Point(380,338) };
        p.Controls.Add(lblPanCount);

        dgvPanier = BuildGrid();
        // The cart grid takes the remaining height: pane height minus 372, for the 358 offset plus
        // the bottom padding.
        dgvPanier.Location=new Point(0,358); dgvPanier.Size=new Size(p.ClientSize.Width-36,p.ClientSize.Height-372);
        dgvPanier.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom;
        dgvPanier.Columns.AddRange(new DataGridViewColumn[]{
            new DataGridViewTextBoxColumn{Name="ArtId",Visible=false},
            new DataGridViewTextBoxColumn{Name="Designation",HeaderText="Article",FillWeight=40,AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill},
            new DataGridViewTextBoxColumn{Name="PU",HeaderText="P.U. ("+_devise+")",Width=120},
            new DataGridViewTextBoxColumn{Name="Qte",HeaderText="Qté",Width=55},
            new DataGridViewTextBoxColumn{Name="Total",HeaderText="Total ("+_devise+")",Width=120},
            new DataGridViewButtonColumn{Name="Del",HeaderText="",Text="✕",UseColumnTextForButtonValue=true,Width=42}
        });

        // Only PU and Qte can be edited. EditOnEnter opens the editor as soon as such a cell is
        // entered.
        dgvPanier.ReadOnly = false;
        dgvPanier.EditMode = DataGridViewEditMode.EditOnEnter;
        dgvPanier.Columns["ArtId"]!.ReadOnly = true;
        dgvPanier.Columns["Designation"]!.ReadOnly = true;
        dgvPanier.Columns["PU"]!.ReadOnly = false;
        dgvPanier.Columns["Qte"]!.ReadOnly = false;
        dgvPanier.Columns["Total"]!.ReadOnly = true;

        // Mettre en évidence les colonnes éditables
        dgvPanier.CellFormatting += (s,e) => {
            // Negative row indexes are header cells and keep the default style.
            if(e.RowIndex<0) return;
            var col=dgvPanier.Columns[e.ColumnIndex].Name;
            if(col=="Del"){
                e.CellStyle!.BackColor=Color.FromArgb(254,242,242);e.CellStyle.ForeColor=RedC;
                // A new Font is created for every formatted cell.
                e.CellStyle.Font=new Font("Segoe UI",10f,FontStyle.Bold);
                e.CellStyle.SelectionBackColor=Color.FromArgb(254,226,226);
            } else if(col=="PU"||col=="Qte"){
                e.CellStyle!.BackColor=Color.FromArgb(255,251,235);
                e.CellStyle.ForeColor=Color.FromArgb(146,64,14);
                e.CellStyle.Font=new Font("Segoe UI",10f,FontStyle.Bold);
            }
        };

        dgvPanier.CellClick += (s,e) => {
            // The row index is used directly as the panier index, which holds because
            // RefreshPanier adds rows in list order.
            if(e.ColumnIndex==dgvPanier.Columns["Del"]!.Index && e.RowIndex>=0){
                // RefreshPanier also sets the count text, so the next line writes the same value
                // again.
                panier.RemoveAt(e.RowIndex); RefreshPanier();
                lblPanCount.Text=$"{panier.Count} article(s)";
            }
        };

        dgvPanier.CellEndEdit += (s,e) => {
            // Ignores edits on rows that no longer map to a cart line.
            if(e.RowIndex<0||e.RowIndex>=panier.Count) return;
            var col=dgvPanier.Columns[e.ColumnIndex].Name;
            if(col=="PU"){
                // The cell shows N0 text, so spaces and commas are removed before parsing. For
                // example "12,500" becomes 12500. Zero, negative or unparsable input leaves the
                // stored price as it was.
                if(decimal.TryParse(dgvPanier.Rows[e.RowIndex].Cells["PU"].Value?.ToString()?.Replace(" ","").Replace(",","")??"0",out decimal newPrix)&&newPrix>0){
                    panier[e.RowIndex].PrixUnitaire=newPrix;
                    int articleId=panier[e.RowIndex].ArticleId;
                    // The new price is also written to the article's PrixVenteHT in the
                    // background, changing its catalogue price. Errors in that update are ignored.
                    _= Task.Run(async()=>{
                        try{
                            var art=await _uow.Articles.GetByIdAsync(articleId);
                            if(art!=null){art.PrixVenteHT=newPrix;await _uow.Articles.UpdateAsync(art);await _uow.SaveChangesAsync();}
                        } catch{}
                    });
                }
                // The grid rebuild is deferred with BeginInvoke so it runs after the grid finishes
                // its own edit, not inside CellEndEdit. Rejected input is replaced by the stored
                // value.
                BeginInvoke(new Action(RefreshPanier));
            } else if(col=="Qte"){
                // A quantity that isn't a positive integer is discarded. This path doesn't check
                // the quantity against stock.
                if(int.TryParse(dgvPanier.Rows[e.RowIndex].Cells["Qte"].Value?.ToString(),out int newQte)&&newQte>0)
                    panier[e.RowIndex].Quantite=newQte;
                BeginInvoke(new Action(RefreshPanier));
            }
        };

        p.Controls.Add(dgvPanier);
        // RefreshPanier reads this Tag to find the count label.
        dgvPanier.Tag = lblPanCount;
    }

    /// <summary>
    /// Builds the summary column top-down, with a running y offset that each block advances by its
    /// own height.
    /// </summary>
    private void BuildRightPanel(Panel p)
    {
        p.Padding = new Padding(20,14,20,14);
        // AutoScroll lets the column scroll when the window is too short for every block.
        p.AutoScroll = true;
        int y = 0;

        // ─── Titre résumé ───
        var lblResume = new Label { Text="RÉSUMÉ DE LA VENTE", Font=new Font("Segoe UI",12f,FontStyle.Bold), ForeColor=Slate900, AutoSize=true, Location=new Point(0,y) };
        p.Controls.Add(lblResume); y+=38;
        p.Controls.Add(MakeSep(0,y,p)); y+=14;

        // ─── Client ───
        p.Controls.Add(MakeFieldLabel("CLIENT",0,y)); y+=20;
        // UIHelper builds the combo box. Items are ComboItem objects filled by LoadClientsAsync.
        cmbClient = UIHelper.MakeCombo(0,y,300);
        cmbClient.Font=new Font("Segoe UI",10f);
        p.Controls.Add(cmbClient); y+=44;

        // ─── Scanner téléphone ───
        panelScannerPhone = new Panel { Location=new Point(0,y), Size=new Size(300,52), BackColor=Slate50 };
        panelScannerPhone.Paint += (s,e) => { using var pen=new Pen(Slate200); e.Graphics.DrawRectangle(pen,0,0,panelScannerPhone.Width-1,panelScannerPhone.Height-1); };
        // Both texts are placeholders until InitPhoneScanner replaces them with the real status
        // and URL.
        var lblScanStatut = new Label { Text="● Scanner téléphone : initialisation…", Font=new Font("Segoe UI",8f,FontStyle.Bold), ForeColor=Slate500, Location=new Point(10,8), AutoSize=true };
        var lblScanUrl    = new Label { Text="—", Font=new Font("Consolas",8f), ForeColor=Blue, Location=new Point(10,28), AutoSize=true, Cursor=Cursors.Hand };
        panelScannerPhone.Controls.Add(lblScanStatut);
        panelScannerPhone.Controls.Add(lblScanUrl);
        p.Controls.Add(panelScannerPhone);
        y+=62;
        // The tuple lets InitPhoneScanner reach both labels without extra fields.
        panelScannerPhone.Tag = (lblScanStatut, lblScanUrl);

        p.Controls.Add(MakeSep(0,y,p)); y+=12;

        // ─── Totaux ───
        p.Controls.Add(MakeRightRow("Sous-total HT", 0, y, p, out lblSousTotal, Slate900)); y+=32;
        
        // Ligne TVA (affichage conditionnel)
        panelTVARow = new Panel { Location=new Point(0,y), Size=new Size(300,28), BackColor=Color.Transparent, Visible=_tvaActive };
        // The rate shows up to two decimals, so 0.18 appears as "18" and 0.055 as "5.5".
        lblTVARow = new Label { Text=$"TVA ({GetTauxTVAPourcentage():0.##}%)", Font=new Font("Segoe UI",10f), ForeColor=Slate500, AutoSize=true, Location=new Point(0,4) };
        lblTVA = new Label { Text="0 "+_devise, Font=new Font("Segoe UI",10f), ForeColor=Slate500, AutoSize=true };
        panelTVARow.Controls.Add(lblTVARow);
        panelTVARow.Controls.Add(lblTVA);
        // Keeps the tax amount right-aligned whenever the row is resized.
        panelTVARow.Resize += (s,e) => { lblTVA.Location = new Point(panelTVARow.Width - lblTVA.Width, 4); };
        p.Controls.Add(panelTVARow);
        // The y offset advances only when the tax row is visible, so with tax off the discount row
        // takes its place.
        y += _tvaActive ? 32 : 0;

        // Ligne remise
        var pRemRow = new Panel { Location=new Point(0,y), Size=new Size(300,32), BackColor=Color.Transparent };
        pRemRow.Controls.Add(new Label { Text="Remise", Font=new Font("Segoe UI",10f), ForeColor=Slate500, AutoSize=true, Location=new Point(0,6) });
        // Whole percentages only (DecimalPlaces 0), from 0 up to the configured cap.
        numRemise = new NumericUpDown { Location=new Point(90,2), Size=new Size(70,28), Font=new Font("Segoe UI",10f), Minimum=0, Maximum=_remiseMax, DecimalPlaces=0, BackColor=Slate50 };
        pRemRow.Controls.Add(numRemise);
        pRemRow.Controls.Add(new Label { Text="%", Font=new Font("Segoe UI",9f), ForeColor=Slate500, AutoSize=true, Location=new Point(164,6) });
        
        // Afficher la limite max
        lblRemiseMax = new Label { Text=$"(max {_remiseMax:0}%)", Font=new Font("Segoe UI",8f), 
            ForeColor=_remiseMax<100?Orange:Slate500, AutoSize=true, Location=new Point(185,8) };
        pRemRow.Controls.Add(lblRemiseMax);
        
        numRemise.ValueChanged += (s,e) => {
            // Keeps the value within _remiseMax. Every change, typed or arrowed, recomputes the
            // totals at once.
            if(numRemise.Value > _remiseMax) numRemise.Value = _remiseMax;
            CalculerTotaux();
        };
        p.Controls.Add(pRemRow);
        y += 38;

        var pSep2 = new Panel { Location=new Point(0,y), Size=new Size(300,2), BackColor=Slate200 };
        p.Controls.Add(pSep2); y+=10;

        // ─── Total ───
        var pTotalRow = new Panel { Location=new Point(0,y), Height=50, Width=300, BackColor=Color.FromArgb(239,246,255) };
        // Draws a border and fills a four-pixel blue bar on the left edge of the total panel.
        pTotalRow.Paint += (s,e) => { using var pen=new Pen(Color.FromArgb(191,219,254)); e.Graphics.DrawRectangle(pen,0,0,pTotalRow.Width-1,pTotalRow.Height-1); using var brush=new SolidBrush(Blue); e.Graphics.FillRectangle(brush,0,0,4,pTotalRow.Height); };
        lblTotalTTC = new Label { Text=_tvaActive ? "TOTAL TTC" : "TOTAL HT", Font=new Font("Segoe UI",13f,FontStyle.Bold), ForeColor=Blue, AutoSize=true, Location=new Point(12,12) };
        lblTotal = new Label { Text="0 "+_devise, Font=new Font("Segoe UI",15f,FontStyle.Bold), ForeColor=Blue, AutoSize=true };
        pTotalRow.Controls.Add(lblTotalTTC);
        pTotalRow.Controls.Add(lblTotal);
        // The total label has AutoSize on, so it is right-aligned against the panel edge again
        // after each resize.
        pTotalRow.Resize += (s,e) => { lblTotal.Location=new Point(pTotalRow.Width-lblTotal.Width-12,12); };
        p.Controls.Add(pTotalRow); y+=60;

        p.Controls.Add(MakeSep(0,y,p)); y+=8;

        // ─── Mode de paiement ───
        p.Controls.Add(MakeFieldLabel("MODE DE PAIEMENT",0,y)); y+=26;

        // Each tuple gives a button caption, its colour and the mode passed to ValiderVente.
        // ValiderVente maps the mode back to the same caption.
        var payModes = new [] {
            ("Espèces",    GreenC,  ModePaiement.Especes),
            ("Orange Money",Orange, ModePaiement.OrangeMoney),
            ("Wave",       Blue,    ModePaiement.Wave),
            ("MTN Money",  Color.FromArgb(217,119,6), ModePaiement.MoovMoney),
            ("Carte bancaire",Violet, ModePaiement.CarteBancaire),
            ("Crédit client", Color.FromArgb(120,113,108), ModePaiement.Credit),
        };
        // From here y stays at the top of the payment block, and the Resize handler below uses it
        // to lay the buttons out again.
        int col = 0, rowY = y;
        foreach(var (lbl,color,mode) in payModes)
        {
            var btn = MakePayButton(lbl, color, col, rowY, mode);
            p.Controls.Add(btn);
            // Steps half the usable width plus four pixels. With a 400-pixel pane that step is
            // 184, so the third button would start at 368; 368 + 100 exceeds 360, so it wraps to a
            // new row, giving two buttons per row.
            col += (p.ClientSize.Width - 40) / 2 + 4;
            if (col + 100 > p.ClientSize.Width - 40) { col = 0; rowY += 46; }
        }
        // Leaves a gap below the last row of buttons before the action button.
        rowY += 52;

        // ─── Boutons actions ───
        var btnClear = new Button {
            Text="✕  Vider le panier",
            Location=new Point(0,rowY), Size=new Size(300,38),
            FlatStyle=FlatStyle.Flat,
            Font=new Font("Segoe UI",10f),
            BackColor=Color.FromArgb(254,242,242), ForeColor=RedC, Cursor=Cursors.Hand
        };
        btnClear.FlatAppearance.BorderSize=1;
        btnClear.FlatAppearance.BorderColor=Color.FromArgb(254,202,202);
        btnClear.FlatAppearance.MouseOverBackColor=Color.FromArgb(254,226,226);
        // Asks for confirmation only when the cart has lines. The discount value is left as it is.
        btnClear.Click += (s,e) => { if(panier.Count>0&&UIHelper.Confirm("Vider le panier ?","Confirmation")) { panier.Clear(); RefreshPanier(); } };
        p.Controls.Add(btnClear);

        // Resizing stretches the controls to the pane width minus 40 and lays the payment buttons
        // out two per row again. With mw = 360, halfMw is 178, so the buttons sit at x = 0 and x =
        // 182.
        p.Resize += (s,e) => {
            int mw = p.ClientSize.Width - 40;
            int halfMw = mw / 2 - 2;
            cmbClient.Width = mw;
            panelScannerPhone.Width=mw;
            // Sets the spin box maximum back to the configured cap on every resize.
            numRemise.Maximum=_remiseMax;
            btnClear.Width=mw;
            pTotalRow.Width=mw;
            int x=0, ry=y, n=0;
            foreach(Control ct in p.Controls)
                if(ct is Button b && b.Tag is ModePaiement) {
                    b.Width=halfMw; b.Location=new Point(x,ry); x+=halfMw+4;
                    n++;
                    if(n%2==0) { x=0; ry+=46; }
                }
        };
    }

    // ══════════════════════════════════════════════════════════════════════════
    // DATA
    // ══════════════════════════════════════════════════════════════════════════
    private async Task LoadClientsAsync()
    {
        try {
            // The first entry has Id 0. ValiderVente treats only an Id above 0 as a real client,
            // so this entry means an anonymous sale.
            cmbClient!.Items.Clear();
            cmbClient.Items.Add(new ComboItem(0,"(Client anonyme)"));
            var clients = await _clientService.GetAllAsync();
            // Name and first name are joined and trimmed, so a client with no first name shows no
            // trailing space.
            foreach(var client in clients) cmbClient.Items.Add(new ComboItem(client.Id,(client.Nom+" "+client.Prenom).Trim()));
            cmbClient.SelectedIndex=0;
        } catch {}
    }

    private async Task LoadAllArticlesAsync()
    {
        try {
            // Loads the whole catalogue into the results grid, without the stock colouring that
            // SearchArticles applies.
            dgvResultats!.Rows.Clear();
            var articles = await _articleService.GetAllAsync();
            foreach(var article in articles)
                dgvResultats.Rows.Add(article.Id,article.Reference,article.Designation,article.CodeBarres??"",$"{article.PrixVenteHT:N0}",article.StockActuel);
        } catch(Exception ex) { UIHelper.ShowError(this,"Erreur chargement des articles : "+ex.Message); }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // SCANNER TÉLÉPHONE
    // ─────────────────────────────────────────────────────────────────────────
    private void InitPhoneScanner()
    {
        // The listener uses port 5555. A failed Start is ignored, and IsRunning below decides what
        // the panel shows.
        _phoneScannerService = new ScannerService(5555);
        try { _phoneScannerService.Start(); } catch { }

        // Deconstructs the label pair stored by BuildRightPanel. If the Tag isn't that tuple, the
        // status display and the scan callback are both skipped.
        if (panelScannerPhone?.Tag is (Label lblStatut, Label lblUrl))
        {
            bool isRunning = _phoneScannerService.IsRunning;
            // ScanUrl may be null, in which case a dash is shown.
            string url = _phoneScannerService.ScanUrl ?? "—";

            lblStatut.Text = isRunning
                ? "● Scanner téléphone : Actif"
                : "○ Scanner téléphone : Erreur";
            lblStatut.ForeColor = isRunning ? GreenC : RedC;
            panelScannerPhone.BackColor = isRunning ? Color.FromArgb(240, 253, 244) : Color.FromArgb(254, 242, 242);

            lblUrl.Text = isRunning ? url : "Non démarré";
            lblUrl.ForeColor = isRunning ? Blue : Slate500;

            if (isRunning)
            {
                // Clicking copies the URL to the clipboard and shows a confirmation for 1.5
                // seconds before the URL comes back.
                lblUrl.Click += (_, _) => {
                    Clipboard.SetText(url);
                    lblUrl.Text = "✓ Copié !";
                    // ContinueWith runs on a pool thread, so the label is restored through
                    // BeginInvoke, and only while the form still has a live handle.
                    _ = Task.Delay(1500).ContinueWith(_ => {
                        if (!IsDisposed && IsHandleCreated)
                            BeginInvoke(() => lblUrl.Text = url);
                    });
                };
            }

            // Codes may come from the scanner service on another thread. They are marshalled to
            // the UI thread before touching the cart and the controls.
            _phoneScannerService.OnCodeScanned += code =>
            {
                if (InvokeRequired)
                    BeginInvoke(() => _ = AjouterParCodeBarres(code));
                else
                    _ = AjouterParCodeBarres(code);
            };
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // AJOUT PAR CODE-BARRES
    // ─────────────────────────────────────────────────────────────────────────
    private async Task AjouterParCodeBarres(string? code)
    {
        // Blank codes, such as an empty Enter from the scan field, do nothing.
        if(string.IsNullOrWhiteSpace(code)) return;

        try
        {
            // Each result below updates the status panel next to the scan field and returns early
            // on failure.
            SetScanStatus("Recherche…", Slate500, Slate50);

                // Chercher par code-barres exact, puis par référence
                var results = await _articleService.SearchAsync(code);
                // Only an exact barcode or reference match (any case) is added; a code that only
                // appears inside another article's text is reported as not found.
                var article = results.FirstOrDefault(a => string.Equals(a.CodeBarres, code, StringComparison.OrdinalIgnoreCase)
                                                       || string.Equals(a.Reference, code, StringComparison.OrdinalIgnoreCase));

                // Not found means the search returned no exact barcode or reference match.
                if(article==null)
                {
                    SetScanStatus("NON TROUVÉ", RedC, Color.FromArgb(254,242,242));
                    UIHelper.ShowError(this,$"Article non trouvé : {code}");
                    return;
                }

                // An article with stock at zero or below can't enter the cart at all.
                if(article.StockActuel<=0)
                {
                    SetScanStatus("RUPTURE", Orange, Color.FromArgb(255,247,237));
                    UIHelper.ShowError(this,$"Stock insuffisant : {article.Designation}");
                    return;
                }

                // Vérifier si déjà dans le panier
                var existing = panier.FirstOrDefault(p=>p.ArticleId==article.Id);
                // Scanning an article already in the cart adds one to its quantity, up to its
                // current stock. With 3 in the cart and a stock of 3, it stops with "STOCK MAX".
                if(existing!=null)
                {
                    if(existing.Quantite >= article.StockActuel) {
                        SetScanStatus("STOCK MAX", Orange, Color.FromArgb(255,247,237));
                        UIHelper.ShowError(this,"Quantité maximum en stock atteinte.");
                        return;
                    }
                    existing.Quantite++;
                }
                else
                {
                    // A new line copies the catalogue price at scan time. Later catalogue changes
                    // don't alter it.
                    panier.Add(new LignePanier
                    {
                        ArticleId    = article.Id,
                        Designation  = article.Designation,
                        PrixUnitaire = article.PrixVenteHT,
                        Quantite     = 1
                    });
                }

                RefreshPanier();

                // Feedback visuel : flash vert
                var shortName = article.Designation.Length>12 ? article.Designation[..12] : article.Designation;
                SetScanStatus($"✓ {shortName}", GreenC, Color.FromArgb(240,253,244));
                txtBarcode!.BackColor = Color.FromArgb(220,255,230);
                // The green flash lasts 500 ms, then the status stays for 1 more second before
                // returning to "PRÊT". A new scan during that time can overwrite it.
                await Task.Delay(500);
                txtBarcode.BackColor = Color.FromArgb(240,253,244);
                await Task.Delay(1000);
                SetScanStatus("PRÊT", GreenC, Color.FromArgb(240,253,244));
        }
        catch(Exception ex)
        {
            // Errors from the search or the cart update are shown in both the status panel and a
            // message box.
            SetScanStatus("ERREUR", RedC, Color.FromArgb(254,242,242));
            UIHelper.ShowError(this,ex.Message);
        }
    }

    private void SetScanStatus(string text, Color fg, Color bg)
    {
        // Returns early if the scan controls haven't been built yet.
        if(pScanStatus==null || lblScanStatus==null) return;
        lblScanStatus.Text      = text;
        lblScanStatus.ForeColor = fg;
        pScanStatus.BackColor   = bg;
    }

    /// <summary>
    /// An empty search box lists the whole catalogue, and any other text is passed to the service
    /// search.
    /// </summary>
    private async Task SearchArticles()
    {
        // The grid is cleared before the search, so it stays empty if the search fails.
        dgvResultats!.Rows.Clear();
        try
        {
            IEnumerable<Article> articles;
            if(string.IsNullOrWhiteSpace(txtSearch!.Text))
                articles = await _articleService.GetAllAsync();
            else
                articles = await _articleService.SearchAsync(txtSearch.Text);

            foreach(var article in articles)
            {
                int idx = dgvResultats.Rows.Add(article.Id,article.Reference,article.Designation,article.CodeBarres??"",$"{article.PrixVenteHT:N0}",article.StockActuel);
                var row = dgvResultats.Rows[idx];
                // Out-of-stock rows are greyed in red throughout. Rows with 1 to 5 in stock colour
                // only the Stock cell orange.
                if(article.StockActuel<=0)
                {
                    row.DefaultCellStyle.ForeColor=RedC;
                    row.DefaultCellStyle.Font=new Font("Segoe UI",9f);
                }
                else if(article.StockActuel<=5)
                {
                    row.Cells["Stock"].Style.ForeColor=Orange;
                    row.Cells["Stock"].Style.Font=new Font("Segoe UI",9f,FontStyle.Bold);
                }
            }
        }
        catch(Exception ex) { UIHelper.ShowError(this,"Erreur recherche : "+ex.Message); }
    }

    private void DgvResultats_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Reacts only to the "+ Ajouter" button column and ignores the header row.
        if(e.ColumnIndex!=dgvResultats!.Columns["Add"]!.Index || e.RowIndex<0) return;
        var row = dgvResultats.Rows[e.RowIndex];
        int artId = Convert.ToInt32(row.Cells["Id"].Value);
        string nom= row.Cells["Nom"].Value?.ToString()??"";
        // Stock and price are read back from the grid text, so they are the values shown when the
        // grid was last loaded.
        int stock = Convert.ToInt32(row.Cells["Stock"].Value);
        if(stock<=0) { UIHelper.ShowError(this,"Stock insuffisant !"); return; }

        decimal prix=0;
        // Prix holds N0 text, so spaces and commas are removed as in the cart editor. If parsing
        // fails, TryParse leaves prix at 0.
        decimal.TryParse(row.Cells["Prix"].Value?.ToString()?.Replace(" ","").Replace(",","")??"0",out prix);
        var existing = panier.FirstOrDefault(p=>p.ArticleId==artId);
        if(existing!=null)
        {
            // Same stock cap as in the scan path: the quantity can't go past the stock shown in
            // the row.
            if(existing.Quantite>=stock) { UIHelper.ShowError(this,"Stock max atteint."); return; }
            existing.Quantite++;
        }
        else panier.Add(new LignePanier{ArticleId=artId,Designation=nom,PrixUnitaire=prix,Quantite=1});
        RefreshPanier();
    }

    // ── Méthodes utilitaires TVA / Remise ─────────────────────────────────
    private decimal GetTauxTVAPourcentage() => Math.Round(_tauxTVA * 100m, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// With tax on, a subtotal of 10,000 at 0.18 gives 1,800. With tax off the result is always 0.
    /// </summary>
    private decimal GetMontantTVA(decimal sousTotalHT) => _tvaActive ? Math.Round(sousTotalHT * _tauxTVA, 2, MidpointRounding.AwayFromZero) : 0m;
    /// <summary>
    /// The percentage is applied to the amount it is given. For example, 11,800 at 5% gives 590.
    /// </summary>
    private decimal GetMontantRemise(decimal baseCalcul, decimal remisePct) => Math.Round(baseCalcul * (remisePct / 100m), 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Rebuilds every cart row from panier, so grid row order always follows list order.
    /// </summary>
    private void RefreshPanier()
    {
        dgvPanier!.Rows.Clear();
        foreach(var item in panier)
            dgvPanier.Rows.Add(item.ArticleId, item.Designation, $"{item.PrixUnitaire:N0}", item.Quantite, $"{item.Total:N0}");
        if(dgvPanier.Tag is Label lbl) lbl.Text=$"{panier.Count} article(s)";
        CalculerTotaux();
    }

    /// <summary>
    /// The discount applies after tax. For example, 10,000 HT plus 1,800 tax gives 11,800, and a 5%
    /// discount of 590 leaves 11,210. The same formula is repeated in ValiderVente.
    /// </summary>
    private void CalculerTotaux()
    {
        decimal sousTotalHT = panier.Sum(p => p.Total);
        decimal montantTVA = GetMontantTVA(sousTotalHT);
        // The null check lets this run even if the discount control doesn't exist yet.
        decimal remisePct = numRemise?.Value ?? 0;
        decimal totalTTC = sousTotalHT + montantTVA;
        decimal montantRemise = GetMontantRemise(totalTTC, remisePct);
        decimal total = totalTTC - montantRemise;

        if(lblSousTotal!=null) lblSousTotal.Text=$"{sousTotalHT:N0} {_devise}";
        if(lblTVA!=null) lblTVA.Text=$"{montantTVA:N0} {_devise}";
        if(lblTotal!=null) lblTotal.Text=$"{total:N0} {_devise}";
        if(lblTotalTTC!=null) lblTotalTTC.Text=_tvaActive ? "TOTAL TTC" : "TOTAL HT";
        
        // Afficher/masquer la ligne TVA selon l'état
        if(panelTVARow!=null) panelTVARow.Visible=_tvaActive;
        if(lblTVARow!=null) lblTVARow.Text=$"TVA ({GetTauxTVAPourcentage():0.##}%)";
        
        // The total label resizes with its text, so it is right-aligned again against its panel
        // each time.
        var parentPanel = lblTotal?.Parent as Panel;
        if(parentPanel!=null && lblTotal!=null)
            lblTotal.Location=new Point(parentPanel.Width-lblTotal.Width-12,12);
    }

    /// <summary>
    /// Called by each payment button with that button's mode.
    /// </summary>
    private async Task ValiderVente(ModePaiement mode)
    {
        // An empty cart is refused before any dialog or service call.
        if(panier.Count==0) { UIHelper.ShowError(this,"Le panier est vide."); return; }

        // Totals are recomputed from the cart instead of read from the labels, so the amounts paid
        // match the cart at click time.
        decimal sousTotalHT = panier.Sum(p=>p.Total);
        decimal montantTVA = GetMontantTVA(sousTotalHT);
        decimal remisePct = numRemise!.Value;
        decimal totalTTC = sousTotalHT + montantTVA;
        decimal montantRemise = GetMontantRemise(totalTTC, remisePct);
        decimal total = totalTTC - montantRemise;

        string modePaiementLabel = mode switch {
            ModePaiement.Especes       => "Espèces",
            ModePaiement.OrangeMoney   => "Orange Money",
            ModePaiement.Wave          => "Wave",
            ModePaiement.MoovMoney     => "MTN Money",
            ModePaiement.CarteBancaire => "Carte bancaire",
            ModePaiement.Credit        => "Crédit client",
            _                          => mode.ToString()
        };

        // The tax and discount lines appear only when tax is on or a discount is set.
        var dlgMsg = $"Mode : {modePaiementLabel}\n" +
                     $"Sous-total HT : {sousTotalHT:N0} {_devise}\n" +
                     (_tvaActive ? $"TVA ({GetTauxTVAPourcentage():0.##}%) : {montantTVA:N0} {_devise}\n" : "") +
                     (remisePct>0 ? $"Remise ({remisePct:0}%) : -{montantRemise:N0} {_devise}\n" : "") +
                     $"TOTAL : {total:N0} {_devise}";

        if (!UIHelper.Confirm($"Valider la vente ?\n\n" + dlgMsg, "Confirmation")) return;

        try
        {
            int? clientId = null; string nomClient="Client anonyme";
            // The anonymous entry (Id 0), or no selection at all, keeps clientId null and the
            // default name.
            if(cmbClient!.SelectedItem is ComboItem sel && sel.Id>0)
            { clientId=sel.Id; nomClient=sel.Label; }

            // VenteService and the sale lines receive the rate as a percentage (18, not 0.18), or
            // 0 when tax is off.
            decimal tauxTVAPourcent = _tvaActive ? GetTauxTVAPourcentage() : 0m;

            var vente = new Vente { ClientId=clientId };
            // Every line carries the same global discount percentage and tax rate.
            var lignes = panier.Select(p=>new LigneVente
            { ArticleId=p.ArticleId, Quantite=p.Quantite, PrixUnitaire=p.PrixUnitaire,
              Remise=remisePct, TauxTVA=tauxTVAPourcent }).ToList();

            // If creation itself throws, nothing needs cancelling, and the outer catch shows the
            // error.
            var created = await _venteService.CreerVenteAsync(vente, lignes, _vendeurId, _tvaActive, tauxTVAPourcent);
            // If validation or payment throws, the sale just created is cancelled (stock put back
            // if taken), so a retry of the kept cart does not record the same goods twice.
            try
            {
                await _venteService.ValiderVenteAsync(created.Id, _vendeurId);
                // The payment recorded is the discounted grand total computed above.
                await _venteService.EnregistrerPaiementAsync(created.Id, total, mode, _vendeurId);
            }
            catch
            {
                await _venteService.AnnulerVenteAsync(created.Id, _vendeurId);
                // After the cancel, the original exception goes on to the outer catch. The cart is
                // kept for another try.
                throw;
            }

            string? cheminRecu = null;
            // Receipt generation failures are ignored, and the sale stays valid without a receipt.
            try
            {
                cheminRecu = await _recuPdfService.GenererRecuAsync(created, lignes, nomClient, mode, _nomVendeur, remisePct);
            }
            catch(Exception) {}

            var msg = $"✅ Vente {created.NumeroFacture} validée !\n\n" +
                      $"Total encaissé : {total:N0} {_devise}\n" +
                      $"Paiement : {modePaiementLabel}";

            if (cheminRecu != null)
            {
                var rep = MessageBox.Show(msg + "\n\nOuvrir le reçu PDF ?","Vente validée",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                // The sale is recorded: a receipt that cannot be opened is reported, and the reset
                // below still runs.
                if (rep == DialogResult.Yes)
                    try
                    {
                        // UseShellExecute opens the PDF with the system's default handler for that
                        // file type.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        { FileName = cheminRecu, UseShellExecute = true });
                    }
                    catch(Exception ex) { UIHelper.ShowError(this,$"Ouverture du reçu impossible : {ex.Message}\n{cheminRecu}"); }
            }
            else UIHelper.ShowSuccess(this,msg);

            // The reset clears the cart, search text and discount. It reloads the catalogue
            // without awaiting, so the stock shown reflects the sale, and puts focus back on the
            // scan field.
            panier.Clear(); RefreshPanier();
            txtSearch!.Clear();
            numRemise!.Value=0;
            dgvResultats!.Rows.Clear();
            _=LoadAllArticlesAsync();
            txtBarcode!.Focus();
            SetScanStatus("PRÊT", GreenC, Color.FromArgb(240,253,244));
        }
        catch(Exception ex) { UIHelper.ShowError(this,ex.Message); }
    }

    // ══════════════════════════════════════════════════════════════════════════
    // UTILITAIRES UI
    // ══════════════════════════════════════════════════════════════════════════
    private DataGridView BuildGrid()
    {
        var dgv = UIHelper.MakeDataGrid();
        dgv.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
        dgv.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI",8.5f,FontStyle.Bold);
        dgv.ColumnHeadersDefaultCellStyle.BackColor=Slate50;
        dgv.ColumnHeadersDefaultCellStyle.ForeColor=Slate500;
        dgv.RowsDefaultCellStyle.Font=new Font("Segoe UI",9.5f);
        dgv.RowsDefaultCellStyle.SelectionBackColor=Color.FromArgb(219,234,254);
        dgv.RowsDefaultCellStyle.SelectionForeColor=Slate900;
        dgv.AlternatingRowsDefaultCellStyle.BackColor=Slate50;
        return dgv;
    }

    /// <summary>
    /// The Tag holds the payment mode so the pane's Resize handler can find these buttons, and the
    /// click passes the same mode to ValiderVente.
    /// </summary>
    private Button MakePayButton(string text, Color color, int x, int y, ModePaiement mode)
    {
        var btn = new Button {
            Text=text, Location=new Point(x,y), Size=new Size(146,40),
            FlatStyle=FlatStyle.Flat,
            Font=new Font("Segoe UI",9f,FontStyle.Bold),
            BackColor=Color.FromArgb(20,color.R,color.G,color.B),
            ForeColor=color, Cursor=Cursors.Hand, Tag=mode
        };
        btn.FlatAppearance.BorderSize=1;
        btn.FlatAppearance.BorderColor=Color.FromArgb(50,color.R,color.G,color.B);
        btn.FlatAppearance.MouseOverBackColor=Color.FromArgb(40,color.R,color.G,color.B);
        btn.Click += async (s,e) => await ValiderVente(mode);
        return btn;
    }

    private Label MakeSectionLabel(string text, Color color) => new Label {
        Text=text, Font=new Font("Segoe UI",8f,FontStyle.Bold),
        ForeColor=color, AutoSize=true, Padding=new Padding(0,0,0,2)
    };

    /// <summary>
    /// The separator keeps the parent width minus 40 through its own resize handler.
    /// </summary>
    private Panel MakeSep(int x, int y, Panel parent)
    {
        var sep = new Panel { Location=new Point(x,y), Width=parent.ClientSize.Width-40, Height=1, BackColor=Slate200, Anchor=AnchorStyles.Left|AnchorStyles.Top|AnchorStyles.Right };
        parent.Resize += (s,e) => sep.Width=parent.ClientSize.Width-40;
        return sep;
    }

    private Label MakeFieldLabel(string text, int x, int y) => new Label {
        Text=text, Font=new Font("Segoe UI",8f,FontStyle.Bold),
        ForeColor=Slate500, AutoSize=true, Location=new Point(x,y)
    };

    /// <summary>
    /// Returns the right-aligned value label through lblValue so the caller can store it in a
    /// field. The row width follows the parent.
    /// </summary>
    private Panel MakeRightRow(string labelText, int x, int y, Panel parent, out Label lblValue, Color valueColor)
    {
        var row = new Panel { Location=new Point(x,y), Width=parent.ClientSize.Width-40, Height=26, BackColor=Color.Transparent, Anchor=AnchorStyles.Left|AnchorStyles.Top|AnchorStyles.Right };
        parent.Resize += (s,e) => row.Width=parent.ClientSize.Width-40;
        var lblLeft = new Label { Text=labelText, Font=new Font("Segoe UI",10f), ForeColor=Slate500, AutoSize=true, Location=new Point(0,2) };
        var lbl = new Label { Text="0 "+_devise, Font=new Font("Segoe UI",10f,FontStyle.Bold), ForeColor=valueColor, AutoSize=true };
        row.Controls.Add(lblLeft);
        row.Controls.Add(lbl);
        row.Resize += (s,e) => lbl.Location=new Point(row.Width-lbl.Width,2);
        lblValue = lbl;
        return row;
    }

    //══════════════════════════════════════════════════════════════════════════
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops the phone scanner started in InitPhoneScanner when the form closes.
        _phoneScannerService?.Stop();
        base.OnFormClosed(e);
    }

    // ── Structures internes ────────────────────────────────────────────────────
    private class LignePanier { public int ArticleId{get;set;} public string Designation{get;set;}= "";
        /// <summary>
        /// The price can be changed from the cart grid. The quantity changes by scanning, clicking
        /// Ajouter or editing.
        /// </summary>
        public decimal PrixUnitaire{get;set;} public int Quantite{get;set;}
        /// <summary>
        /// Computed each time it is read. For example, 2 × 12,500 gives 25,000.
        /// </summary>
        public decimal Total => PrixUnitaire*Quantite; }
    private class ComboItem { public int Id{get;} public string Label{get;}
        /// <summary>
        /// ToString returns Label, which is the text the combo box displays.
        /// </summary>
        public ComboItem(int id,string label){Id=id;Label=label;} public override string ToString()=>Label; }
}
