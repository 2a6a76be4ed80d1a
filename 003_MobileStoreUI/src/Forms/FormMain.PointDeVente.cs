/*
 * Builds the point-of-sale screen inside panelContent each time it is shown, after reloading the
 * POS settings, emptying the cart and restarting the phone scanner. The left side holds barcode
 * entry, article search, a results grid and the editable cart grid. The right side holds the sale
 * summary: client, scanner status, subtotal, TVA, discount, total, payment mode, amount received
 * and the action buttons. The shared list _panier is the cart: the grid handlers and buttons
 * change it, then call RefreshPanier or compute totals through GetPosTvaAmount and
 * GetPosRemiseAmount. The settings must be loaded first because _posDevise, _posTvaActive and
 * _posRemiseMax shape the headers, labels and limits. Clients and articles are loaded only after
 * the layout is built, and any failure there leaves those lists empty.
 */
using MobileStore.Core.Enums;
using MobileStore.UI.Helpers;
using MobileStore.Core.Entities;
using MobileStore.Business.Services;


namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{

    // ================================================================
    // POINT DE VENTE
    // ================================================================
    private async Task LoadPOS()
    {
        // Recharger les parametres depuis la base (devise, TVA, remise)
        await ChargerParametresPosAsync();
        // Every visit to this screen starts a new sale, so any unfinished cart is discarded here.
        _panier.Clear();

        // Restart scanner service with the current config
        // Unhook and stop the previous phone scanner before replacing it, so that a second visit
        // to this screen neither delivers each scan twice nor leaves the old listener holding the
        // port.
        if (_phoneScannerService != null) { _phoneScannerService.OnCodeScanned -= PhoneScanner_OnCodeScanned; _phoneScannerService.Stop(); _phoneScannerService = null; }
        // Port et adresse du poste : réglages ScannerPort et ScannerAdresse du fichier de configuration.
        var reglages = System.Configuration.ConfigurationManager.AppSettings;
        // A failure to create (certificate) or start the scanner is ignored here and only shows up
        // through IsRunning, which drives the red or green indicator below.
        try { _phoneScannerService = new ScannerService(int.TryParse(reglages["ScannerPort"], out var port) ? port : 5555, reglages["ScannerAdresse"]); _phoneScannerService.Start(); } catch { }
        // Removing the handler before adding it keeps the subscription to exactly one. When
        // construction failed the service is null, and both lines do nothing.
        _phoneScannerService?.OnCodeScanned -= PhoneScanner_OnCodeScanned;
        _phoneScannerService?.OnCodeScanned += PhoneScanner_OnCodeScanned;
        // The URL and running state are read only once, so the indicator below shows the state at
        // load time and does not change if the scanner stops later.
        string scanUrl = _phoneScannerService?.ScanUrl ?? "";
        bool scannerOk = _phoneScannerService?.IsRunning == true;

        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = 2, BackColor = ContentBg, Orientation = Orientation.Vertical };
        // The left side gets 68% of the width and the summary column gets the rest.
        split.SplitterDistance = (int)(panelContent.ClientSize.Width * 0.68);
        // This keeps the 68% split when the window is resized, e.g. 1000 px gives 680.
        // SplitterDistance throws when it falls outside the allowed range, such as while the panel
        // is very small, so that case is ignored. The handler sits on the docked split, which
        // resizes with panelContent, so it goes away with the screen.
        split.Resize += (s, e) => { try { split.SplitterDistance = (int)(panelContent.ClientSize.Width * 0.68); } catch { } };

        // Panel1 is the working area: scanning, searching and the cart.
        split.Panel1.BackColor = Color.White; split.Panel1.Padding = new Padding(18, 12, 18, 12);

        var pScan = new Panel { Dock = DockStyle.Top, Height = 58 };
        var lblS = new Label { Text = "SCAN CODE-BARRES / QR", Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = GreenColor, Dock = DockStyle.Top, Height = 18 };
        var txtBarcode = new BarcodeTextBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 14, FontStyle.Bold) };
        // Docked controls lay out from the last added to the first, so the label added second
        // takes the top 18 px and the text box fills what remains.
        pScan.Controls.Add(txtBarcode); pScan.Controls.Add(lblS);
        var pSearch = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(0, 6, 0, 0) };
        var lblQ = new Label { Text = "RECHERCHE ARTICLE", Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = TextSecondary, Dock = DockStyle.Top, Height = 18 };
        var txtSearch = new TextBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12), PlaceholderText = "Nom, reference ou code-barres... (Entree pour chercher)", BackColor = UIHelper.InputBg, BorderStyle = BorderStyle.FixedSingle };
        pSearch.Controls.Add(txtSearch); pSearch.Controls.Add(lblQ);
        // The column order (Id, Ref, Nom, CB, Prix, Stk) must match the Rows.Add calls in the
        // search handler and the initial load. The button column shows "+Ajouter" on every row
        // through UseColumnTextForButtonValue.
        var dgvRes = UIHelper.MakeDataGrid(); dgvRes.Dock = DockStyle.Top; dgvRes.Height = 180; dgvRes.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgvRes.Columns.AddRange(new DataGridViewColumn[] {
            new DataGridViewTextBoxColumn { Name="Id", Visible=false },
            new DataGridViewTextBoxColumn { Name="Ref", HeaderText="Reference", FillWeight=12 },
            new DataGridViewTextBoxColumn { Name="Nom", HeaderText="Designation", FillWeight=28 },
            new DataGridViewTextBoxColumn { Name="CB", HeaderText="Code-barres", FillWeight=16 },
            new DataGridViewTextBoxColumn { Name="Prix", HeaderText=$"Prix Vente ({_posDevise})", FillWeight=14 },
            new DataGridViewTextBoxColumn { Name="Stk", HeaderText="Stock", FillWeight=8 },
            new DataGridViewButtonColumn { Name="Add", HeaderText="", Text="+Ajouter", FillWeight=11, UseColumnTextForButtonValue=true }
        });
        var lblP = new Label { Text = "PANIER  (cliquez sur P.U. ou Qte pour modifier)", Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = TextPrimary, Padding = new Padding(0, 10, 0, 0) };
        // The field is replaced on every visit. The Del and CellEndEdit handlers treat a grid row
        // index as the index of the same item in _panier.
        _dgvPanier = UIHelper.MakeDataGrid(); _dgvPanier.Dock = DockStyle.Fill; _dgvPanier.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _dgvPanier.Columns.AddRange(new DataGridViewColumn[] {
            new DataGridViewTextBoxColumn { Name="AId", Visible=false },
            new DataGridViewTextBoxColumn { Name="Art", HeaderText="Article", FillWeight=35 },
            new DataGridViewTextBoxColumn { Name="PU", HeaderText=$"P.U. ({_posDevise})", FillWeight=20 },
            new DataGridViewTextBoxColumn { Name="Qte", HeaderText="Qte", FillWeight=10 },
            new DataGridViewTextBoxColumn { Name="Tot", HeaderText=$"Total ({_posDevise})", FillWeight=20 },
            new DataGridViewButtonColumn { Name="Del", HeaderText="", Text="Retirer", FillWeight=10, UseColumnTextForButtonValue=true }
        });
        // With EditOnEnter, clicking a PU or Qte cell starts editing at once. Only those two
        // columns are left writable below.
        _dgvPanier.ReadOnly = false;
        _dgvPanier.EditMode = DataGridViewEditMode.EditOnEnter;
        // Marquer AId et Art comme non editables
        _dgvPanier.Columns["AId"].ReadOnly = true;
        _dgvPanier.Columns["Art"].ReadOnly = true;
        _dgvPanier.Columns["PU"].ReadOnly = false;
        _dgvPanier.Columns["Qte"].ReadOnly = false;
        _dgvPanier.Columns["Tot"].ReadOnly = true;
        split.Panel1.Controls.Add(_dgvPanier);
        // Because docking runs in reverse order of addition, pScan ends up at the very top,
        // followed by pSearch, dgvRes and lblP. _dgvPanier fills the remaining height.
        split.Panel1.Controls.Add(lblP); split.Panel1.Controls.Add(dgvRes); split.Panel1.Controls.Add(pSearch); split.Panel1.Controls.Add(pScan);

        split.Panel2.BackColor = Color.White; split.Panel2.Padding = new Padding(18, 12, 18, 12);
        split.Panel2.AutoScroll = true;
        // y is the running vertical offset for the absolutely positioned summary controls. Each
        // block adds its own height plus spacing.
        int y = 0;
        split.Panel2.Controls.Add(new Label { Text = "RESUME DE LA VENTE", Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = TextPrimary, Location = new Point(0, y), AutoSize = true }); y += 34;
        split.Panel2.Controls.Add(new Label { Text = "CLIENT", Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = TextSecondary, Location = new Point(0, y), AutoSize = true }); y += 20;
        _cmbClientPOS = UIHelper.MakeCombo(0, y, 280);
        split.Panel2.Controls.Add(_cmbClientPOS); y += 40;

        // Phone scanner indicator
        var pPhone = new Panel { Location = new Point(0, y), Size = new Size(280, 50), BackColor = scannerOk ? Color.FromArgb(240, 253, 244) : Color.FromArgb(254, 242, 242) };
        // The rectangle uses Width - 1 and Height - 1 so that its right and bottom edges fall
        // inside the panel.
        pPhone.Paint += (s, e) => { using var p = new Pen(scannerOk ? Color.FromArgb(187, 247, 208) : Color.FromArgb(254, 202, 202)); e.Graphics.DrawRectangle(p, 0, 0, pPhone.Width - 1, pPhone.Height - 1); };
        pPhone.Controls.Add(new Label { Text = scannerOk ? "SCANNER TEL.  Actif" : "SCANNER TEL.  Erreur", Font = new Font("Segoe UI", 7, FontStyle.Bold), ForeColor = scannerOk ? GreenColor : RedColor, Location = new Point(6, 4), AutoSize = true });
        var lblUrl = new Label { Text = scannerOk ? scanUrl : "Non demarre", Font = new Font("Consolas", 9, FontStyle.Bold), ForeColor = scannerOk ? SidebarActive : Color.Gray, Location = new Point(6, 22), AutoSize = true, Cursor = scannerOk ? Cursors.Hand : Cursors.Default };
        // Clicking copies the URL, shows a confirmation for 1500 ms, then restores the text. The
        // continuation runs off the UI thread, which is why the restore goes through BeginInvoke.
        if (scannerOk) lblUrl.Click += (s, e) => { Clipboard.SetText(scanUrl); lblUrl.Text = "Copie !"; lblUrl.ForeColor = GreenColor; Task.Delay(1500).ContinueWith(_ => BeginInvoke(() => { lblUrl.Text = scanUrl; lblUrl.ForeColor = SidebarActive; })); };
        pPhone.Controls.Add(lblUrl); split.Panel2.Controls.Add(pPhone);
        y += 58;

        split.Panel2.Controls.Add(new Label { Text = "Sous-total HT", Font = new Font("Segoe UI", 10), ForeColor = TextSecondary, Location = new Point(0, y), AutoSize = true });
        _lblSousTotal = new Label { Text = $"0 {_posDevise}", Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = TextPrimary, Location = new Point(170, y), AutoSize = true };
        split.Panel2.Controls.Add(_lblSousTotal); y += 28;
        // The TVA row is always created but hidden when TVA is off. In that case y does not
        // advance, so the discount row moves up by 28 px.
        _lblTvaCaption = new Label { Text = $"TVA ({GetPosTvaPercent():0.##}%)", Font = new Font("Segoe UI", 10), ForeColor = TextSecondary, Location = new Point(0, y), AutoSize = true, Visible = _posTvaActive };
        _lblTVA = new Label { Text = $"0 {_posDevise}", Font = new Font("Segoe UI", 10), ForeColor = TextSecondary, Location = new Point(170, y), AutoSize = true, Visible = _posTvaActive };
        split.Panel2.Controls.Add(_lblTvaCaption);
        split.Panel2.Controls.Add(_lblTVA);
        y += _posTvaActive ? 28 : 0;

        split.Panel2.Controls.Add(new Label { Text = "Remise", Font = new Font("Segoe UI", 10), ForeColor = TextSecondary, Location = new Point(0, y + 2), AutoSize = true });
        // The discount is reset to 0 on each visit, and its upper bound comes from the
        // _posRemiseMax setting.
        _numRemisePOS = UIHelper.MakeNumeric(65, y, 70, 0, _posRemiseMax, 0); _numRemisePOS.Value = 0;
        split.Panel2.Controls.Add(_numRemisePOS);
        split.Panel2.Controls.Add(new Label { Text = "%", Font = new Font("Segoe UI", 9), ForeColor = TextSecondary, Location = new Point(140, y + 3), AutoSize = true });
        // When the allowed maximum is below 100%, the hint is drawn in the accent colour.
        split.Panel2.Controls.Add(new Label { Text = $"max {_posRemiseMax:0}%", Font = new Font("Segoe UI", 8), ForeColor = _posRemiseMax < 100 ? AccentColor : TextSecondary, Location = new Point(158, y + 5), AutoSize = true });
        // Changing the discount recomputes the summary labels right away.
        _numRemisePOS.ValueChanged += (s, e) => CalculerTotauxPOS();
        y += 34;
        split.Panel2.Controls.Add(new Panel { Location = new Point(0, y), Size = new Size(280, 1), BackColor = CardBorder }); y += 12;
        // The total caption follows the TVA setting, so it reads TTC only when tax is added.
        _lblTotalCaption = new Label { Text = _posTvaActive ? "TOTAL TTC" : "TOTAL HT", Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = SidebarActive, Location = new Point(0, y), AutoSize = true };
        _lblTotal = new Label { Text = $"0 {_posDevise}", Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = SidebarActive, Location = new Point(136, y), AutoSize = true };
        split.Panel2.Controls.Add(_lblTotalCaption);
        split.Panel2.Controls.Add(_lblTotal); y += 44;

        split.Panel2.Controls.Add(new Label { Text = "MODE DE PAIEMENT", Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = TextSecondary, Location = new Point(0, y), AutoSize = true }); y += 22;
        var cmbModePaiement = new ComboBox { Location = new Point(0, y), Size = new Size(280, 28), Font = new Font("Segoe UI", 10), DropDownStyle = ComboBoxStyle.DropDownList };
        // The order of the modes sets the list order. Index 0, Especes, is selected by default on
        // the next line.
        cmbModePaiement.Items.AddRange(new object[] { new ModePaiementComboItem(ModePaiement.Especes, "Especes"), new ModePaiementComboItem(ModePaiement.OrangeMoney, "Orange Money"), new ModePaiementComboItem(ModePaiement.Wave, "Wave"), new ModePaiementComboItem(ModePaiement.MtnMoney, "MTN Money"), new ModePaiementComboItem(ModePaiement.CarteBancaire, "Carte bancaire"), new ModePaiementComboItem(ModePaiement.Credit, "Credit client") });
        cmbModePaiement.SelectedIndex = 0; split.Panel2.Controls.Add(cmbModePaiement); y += 38;

        split.Panel2.Controls.Add(new Label { Text = "MONTANT RECU", Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = TextSecondary, Location = new Point(0, y), AutoSize = true }); y += 20;
        var txtMontantRecu = new TextBox
        {
            Location = new Point(0, y), Size = new Size(180, 34),
            Font = new Font("Consolas", 14, FontStyle.Bold), ForeColor = SidebarActive,
            BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle,
            TextAlign = HorizontalAlignment.Right, Text = "0"
        };
        split.Panel2.Controls.Add(txtMontantRecu);
        var btnCompterExact = UIHelper.MakeOutlineButton("= Total", 188, y, 92, GreenColor);
        btnCompterExact.Height = 34;
        btnCompterExact.Click += (s, e) => {
            // The total is computed the same way as in the TextChanged handler below: the sum of
            // line totals, plus TVA on that subtotal, then the discount taken from the amount
            // including TVA. For example, with a subtotal of 10000, if TVA returns 1800 and the
            // discount returns 590, the result is 11210.
            decimal sousTotal = _panier.Sum(p => p.Total);
            decimal tvaAmount = GetPosTvaAmount(sousTotal);
            decimal remisePercent = _numRemisePOS?.Value ?? 0;
            decimal totalBrut = sousTotal + tvaAmount;
            decimal remiseAmt = GetPosRemiseAmount(totalBrut, remisePercent);
            decimal total = totalBrut - remiseAmt;
            // The "0" format writes the total with no group separators, so the TextChanged handler
            // can parse it back directly.
            txtMontantRecu.Text = $"{total:0}";
        };
        split.Panel2.Controls.Add(btnCompterExact);
        y += 42;

        var lblMonnaieCaption = new Label
        {
            Text = "", Font = new Font("Segoe UI", 9, FontStyle.Regular), ForeColor = TextSecondary,
            Location = new Point(0, y), AutoSize = true
        };
        split.Panel2.Controls.Add(lblMonnaieCaption);
        var lblMonnaieValeur = new Label
        {
            Text = "", Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = GreenColor,
            Location = new Point(140, y - 4), AutoSize = true
        };
        split.Panel2.Controls.Add(lblMonnaieValeur);

        txtMontantRecu.TextChanged += (s, e) =>
        {
            // This must stay identical to the "= Total" formula above, or the change shown would
            // disagree with the exact amount the button fills in. It runs only when this text
            // changes, not when the cart or discount changes.
            decimal sousTotal = _panier.Sum(p => p.Total);
            decimal tvaAmount = GetPosTvaAmount(sousTotal);
            decimal remisePercent = _numRemisePOS?.Value ?? 0;
            decimal totalBrut = sousTotal + tvaAmount;
            decimal remiseAmount = GetPosRemiseAmount(totalBrut, remisePercent);
            decimal total = totalBrut - remiseAmount;
            // Spaces and commas are stripped before parsing, so "12 000" and "12,000" both read as
            // 12000. Unparsable text counts as 0.
            if (!decimal.TryParse(txtMontantRecu.Text.Replace(" ","").Replace(",",""), out decimal recu)) recu = 0;
            // With a total of 11210, entering 15000 shows 3790 in green as change, and entering
            // 10000 shows 1210 in red as still owed. An empty cart or a received amount of 0
            // clears both labels.
            if (recu >= total && total > 0)
            {
                decimal monnaie = recu - total;
                lblMonnaieCaption.Text = "Monnaie a rendre :";
                lblMonnaieValeur.Text = $"{monnaie:N0} {_posDevise}";
                lblMonnaieValeur.ForeColor = GreenColor;
            }
            else if (total > 0 && recu > 0 && recu < total)
            {
                decimal manquant = total - recu;
                lblMonnaieCaption.Text = "Reste a payer :";
                lblMonnaieValeur.Text = $"{manquant:N0} {_posDevise}";
                lblMonnaieValeur.ForeColor = RedColor;
            }
            else { lblMonnaieCaption.Text = ""; lblMonnaieValeur.Text = ""; }
        };
        y += 38;

        var btnV = new Button { Text="VALIDER LA VENTE", Location=new Point(0,y), Size=new Size(280,48), Font=new Font("Segoe UI",12,FontStyle.Bold), FlatStyle=FlatStyle.Flat, BackColor=GreenColor, ForeColor=Color.White, Cursor=Cursors.Hand };
        btnV.FlatAppearance.BorderSize=0;
        // Nothing happens when no payment mode is selected. An unparsable amount shows an error
        // and stops. The received-amount fields are reset only after ValiderVentePOS returns
        // without throwing.
        btnV.Click += async (s,e) => { if (cmbModePaiement.SelectedItem is not ModePaiementComboItem modeItem) return; decimal montantRecuV; if (!decimal.TryParse(txtMontantRecu.Text.Replace(" ","").Replace(",",""), out montantRecuV)) { UIHelper.ShowError(this,"Montant recu invalide."); return; } await ValiderVentePOS(modeItem.Value ?? ModePaiement.Especes, montantRecuV); txtMontantRecu.Text = "0"; lblMonnaieCaption.Text = ""; lblMonnaieValeur.Text = ""; };
        split.Panel2.Controls.Add(btnV); y += 56;
        var btnVec = UIHelper.MakeOutlineButton("Vider le panier", 0, y, 280, RedColor); btnVec.Size = new Size(280, 36);
        // Confirmation is asked only when the cart has items. The amount and change fields are
        // reset together with the cart.
        btnVec.Click += (s,e) => { if (_panier.Count>0 && UIHelper.Confirm("Vider le panier ?","Confirmation")) { _panier.Clear(); RefreshPanier(); txtMontantRecu.Text = "0"; lblMonnaieCaption.Text = ""; lblMonnaieValeur.Text = ""; } };
        split.Panel2.Controls.Add(btnVec);
        panelContent.Controls.Add(split);
        // Once docked the split has its real width: the 68 % set above, before docking, is applied again.
        split.SplitterDistance = (int)(panelContent.ClientSize.Width * 0.68);

        // Evenements
        txtBarcode.CodeValidated += async (s, args) => await AjouterAuPanierParCode(args.Code);

        // ENTREE dans recherche = lance la recherche
        txtSearch.KeyDown += async (s, e) => { if (e.KeyCode != Keys.Enter) return; dgvRes.Rows.Clear();
            // An empty search box lists every article. On an error the grid stays empty, because
            // it was cleared before the query.
            try { var arts = string.IsNullOrWhiteSpace(txtSearch.Text) ? await _articleService.GetAllAsync() : await _articleService.SearchAsync(txtSearch.Text);
                foreach (var a in arts) dgvRes.Rows.Add(a.Id, a.Reference, a.Designation, a.CodeBarres ?? "", $"{a.PrixVenteHT:N0}", a.StockActuel);
            } catch { } };

        // Clic +Ajouter : ajoute l'article de la ligne au panier
        dgvRes.CellClick += (s, e) => {
            // Clicks outside the button column, and on the header row (index -1), are ignored.
            if (e.ColumnIndex != dgvRes.Columns["Add"]!.Index || e.RowIndex < 0) return;
            var row = dgvRes.Rows[e.RowIndex];
            int artId = Convert.ToInt32(row.Cells["Id"].Value);
            string nom = row.Cells["Nom"].Value?.ToString() ?? "";
            // The price is parsed back from the displayed N0 text after removing separators, for
            // example "1,500" becomes 1500. The cart therefore receives the price as shown,
            // without decimals.
            decimal prix = decimal.Parse(row.Cells["Prix"].Value?.ToString()?.Replace(" ","").Replace(",","") ?? "0");
            int stkVal = Convert.ToInt32(row.Cells["Stk"].Value);
            // The stock used here is the value shown in the grid when it was filled, not a fresh
            // reading.
            if (stkVal <= 0) { UIHelper.ShowError(this, "Stock insuffisant !"); return; }
            var existing = _panier.FirstOrDefault(p => p.ArticleId == artId);
            // Adding an article already in the cart raises its quantity by 1, up to the displayed
            // stock. A new article enters with quantity 1.
            if (existing != null) { if (existing.Quantite >= stkVal) UIHelper.ShowError(this, "Stock max atteint."); else existing.Quantite++; }
            else _panier.Add(new PanierItem { ArticleId = artId, Designation = nom, PrixUnitaire = prix, Quantite = 1 });
            RefreshPanier();
        };

        // Click Del
        _dgvPanier.CellClick += (s, e) => { if (e.ColumnIndex == _dgvPanier.Columns["Del"]!.Index && e.RowIndex >= 0) { _panier.RemoveAt(e.RowIndex); RefreshPanier(); } };

        // Editer P.U. et Qte directement dans le panier + mise a jour en temps reel du prix en DB
        _dgvPanier.CellEndEdit += (s, e) => {
            // Edits on rows that have no matching cart item are ignored.
            if (e.RowIndex < 0 || e.RowIndex >= _panier.Count) return;
            string col = _dgvPanier.Columns[e.ColumnIndex].Name;
            if (col == "PU")
            {
                // Only a strictly positive parsed price is kept. Otherwise the refresh below puts
                // the previous value back in the cell.
                if (decimal.TryParse(_dgvPanier.Rows[e.RowIndex].Cells["PU"].Value?.ToString()?.Replace(" ","").Replace(",",""), out decimal newPrix) && newPrix > 0)
                {
                    _panier[e.RowIndex].PrixUnitaire = newPrix;
                    // Mettre a jour le prix en DB en temps reel (sans attendre la validation)
                    int artId = _panier[e.RowIndex].ArticleId;
                    // The new selling price is saved to the article in the background without
                    // being awaited, and any error is discarded. The cart already holds the edited
                    // price whether or not the write succeeds.
                    _ = Task.Run(async () => {
                        try {
                            var art = await _uow.Articles.GetByIdAsync(artId);
                            if (art != null) { art.PrixVenteHT = newPrix; await _uow.Articles.UpdateAsync(art); await _uow.SaveChangesAsync(); }
                        } catch { }
                    });
                }
                // The refresh is queued with BeginInvoke so the rows are rebuilt after CellEndEdit
                // returns. DataGridView rejects changes to the current cell made from inside its
                // own edit events, because they become reentrant calls.
                BeginInvoke(new Action(RefreshPanier));
            }
            else if (col == "Qte")
            {
                // Only a positive integer is accepted. This path does not check it against stock,
                // unlike the "+Ajouter" button.
                if (int.TryParse(_dgvPanier.Rows[e.RowIndex].Cells["Qte"].Value?.ToString(), out int newQ) && newQ > 0) _panier[e.RowIndex].Quantite = newQ;
                BeginInvoke(new Action(RefreshPanier));
            }
        };

        // Highlight visuel des colonnes editables
        _dgvPanier.CellFormatting += (s, e) => {
            // The header row is skipped. PU and Qte cells are highlighted so that it is clear they
            // can be edited.
            if (e.RowIndex < 0) return;
            string col = _dgvPanier.Columns[e.ColumnIndex].Name;
            if (col == "PU" || col == "Qte")
            {
                e.CellStyle.BackColor = Color.FromArgb(255, 251, 235);
                e.CellStyle.ForeColor = Color.FromArgb(146, 64, 14);
                e.CellStyle.Font      = new Font("Segoe UI", 10, FontStyle.Bold);
            }
        };

        // Load clients
        split.Panel1.PerformLayout(); txtBarcode.Focus();
        // Entry 0, "(Client anonyme)" with id 0, is selected by default. If loading fails partway,
        // the clients already added remain in the list.
        try { _cmbClientPOS.Items.Clear(); _cmbClientPOS.Items.Add(new ComboItem(0, "(Client anonyme)"));
            foreach (var c in await _clientService.GetAllAsync()) _cmbClientPOS.Items.Add(new ComboItem(c.Id, $"{c.Nom} {c.Prenom}"));
            _cmbClientPOS.SelectedIndex = 0;
        } catch { }

        // Load all articles in search table
        try { dgvRes.Rows.Clear(); foreach (var a in await _articleService.GetAllAsync()) dgvRes.Rows.Add(a.Id, a.Reference, a.Designation, a.CodeBarres ?? "", $"{a.PrixVenteHT:N0}", a.StockActuel); } catch { }
        // Called last so the summary labels reflect the empty cart and the 0% discount of a new
        // sale.
        CalculerTotauxPOS();
    }
}
