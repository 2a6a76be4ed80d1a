using MobileStore.Business.Services;
using MobileStore.UI.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
    private Func<Task> BuildTabParametres(TabPage tab)
    {
        // AutoScroll lets the rows scroll when the tab is shorter than the form.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(28, 20, 28, 20) };

        int w = 780, lw = 260, fw = 340;
        int y = 0;
        int rh = 48;

        // The field starts at x = lw, just right of the label column. With lw = 260 and fw = 340,
        // it ends at x = 600.
        TextBox MakeTxt(string valeur) =>
            new TextBox { Text = valeur, Font = new Font("Segoe UI", 10F), Location = new Point(lw, 8), Size = new Size(fw, 28) };

        ComboBox MakeCombo(string[] items)
        {
            var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), Location = new Point(lw, 8), Size = new Size(fw, 28) };
            cmb.Items.AddRange(items);
            // DropDownList allows only the listed items, and index 0 makes the first item the
            // default (CUMP, FCFA).
            cmb.SelectedIndex = 0;
            return cmb;
        }

        // This places the control in a new row at the current y and moves y down by rh, so rows
        // appear in the order the calls are made.
        void AddRow(string label, Control ctrl)
        {
            var row = MakeRow(0, y, w, rh);
            AddLabel(row, label, lw);
            row.Controls.Add(ctrl);
            scroll.Controls.Add(row);
            y += rh;
        }

        // ── Fiscalite ─────────────────────────────────────────────────────────
        y = AddSectionBanner(scroll, "💰  Fiscalité", y, w, SidebarActive);

        var pTVA = MakeRow(0, y, w, rh);
        AddLabel(pTVA, "TVA active", lw);
        var chkTVA = new CheckBox { Text = "Activer la TVA dans les calculs", Checked = true, Font = new Font("Segoe UI", 10F), ForeColor = TextPrimary, Location = new Point(lw, 10), AutoSize = true, Cursor = Cursors.Hand };
        // The badge starts at lw + 280 = 540, to the right of the auto-sized checkbox text.
        var pTVAStatus = new Panel { Location = new Point(lw + 280, 8), Size = new Size(120, 28), BackColor = Color.FromArgb(240, 253, 244) };
        pTVAStatus.Paint += (s, e) => { ControlPaint.DrawBorder(e.Graphics, pTVAStatus.ClientRectangle, GreenColor, ButtonBorderStyle.Solid); };
        var lblTVAStatus = new Label { Text = "● Activée", Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = GreenColor, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        pTVAStatus.Controls.Add(lblTVAStatus);
        // This keeps the badge's text and colours matched to the checkbox. Its initial "Activée"
        // look matches Checked = true.
        chkTVA.CheckedChanged += (s, e) => { lblTVAStatus.Text = chkTVA.Checked ? "● Activée" : "○ Désactivée"; lblTVAStatus.ForeColor = chkTVA.Checked ? GreenColor : Color.FromArgb(239, 68, 68); pTVAStatus.BackColor = chkTVA.Checked ? Color.FromArgb(240, 253, 244) : Color.FromArgb(255, 242, 242); };
        pTVA.Controls.Add(chkTVA); pTVA.Controls.Add(pTVAStatus);
        scroll.Controls.Add(pTVA); y += rh;

        var txtTVA = MakeTxt("18");
        AddRow("Taux TVA (%)", txtTVA);
        var txtRegime = MakeTxt("Normal");
        AddRow("Régime fiscal", txtRegime);
        var txtNINEA = MakeTxt("");
        AddRow("Numéro NINEA", txtNINEA);

        // An 8 px gap goes before the next section banner.
        y += 8;

        // ── Stock ─────────────────────────────────────────────────────────────
        y = AddSectionBanner(scroll, "📦  Gestion du stock", y, w, TealColor);

        var cmbMeth = MakeCombo(new[] { "CUMP", "FIFO", "LIFO" });
        AddRow("Méthode valorisation", cmbMeth);
        var txtSeuil = MakeTxt("5");
        AddRow("Seuil alerte rupture", txtSeuil);
        var txtDormant = MakeTxt("90");
        AddRow("Stock dormant (jours)", txtDormant);

        y += 8;

        // ── POS ───────────────────────────────────────────────────────────────
        y = AddSectionBanner(scroll, "🛒  Point de vente", y, w, AccentColor);

        var cmbDevise = MakeCombo(new[] { "FCFA", "EUR", "USD", "GBP" });
        AddRow("Devise", cmbDevise);
        var txtRemMax = MakeTxt("100");
        AddRow("Remise max autorisée (%)", txtRemMax);

        var pAutoRecu = MakeRow(0, y, w, rh);
        AddLabel(pAutoRecu, "Impression auto reçu", lw);
        var chkAutoRecu = new CheckBox { Text = "Imprimer automatiquement après chaque vente", Checked = false, Font = new Font("Segoe UI", 10F), ForeColor = TextPrimary, Location = new Point(lw, 10), AutoSize = true, Cursor = Cursors.Hand };
        pAutoRecu.Controls.Add(chkAutoRecu);
        scroll.Controls.Add(pAutoRecu); y += rh;

        y += 8;

        // ── PDF ───────────────────────────────────────────────────────────────
        y = AddSectionBanner(scroll, "📄  Documents PDF", y, w, VioletColor);

        var txtPdfDir = MakeTxt(@"C:\MobileStore\PDF");
        // The button sits at lw + fw + 8 = 608, just past the text box, and ends at 644, inside
        // the 780 px row.
        var btnBrowse = new Button { Text = "...", Size = new Size(36, 28), Location = new Point(lw + fw + 8, 8), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(226, 232, 240), Font = new Font("Segoe UI", 9F), Cursor = Cursors.Hand };
        btnBrowse.FlatAppearance.BorderSize = 1;
        btnBrowse.Click += (s, e) =>
        {
            using var fbd = new FolderBrowserDialog
            {
                Description         = "Sélectionner le dossier d'export PDF",
                ShowNewFolderButton = true,
                SelectedPath        = string.IsNullOrWhiteSpace(txtPdfDir.Text)
                                        ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                                        : txtPdfDir.Text,
            };
            if (fbd.ShowDialog() == DialogResult.OK)
                txtPdfDir.Text = fbd.SelectedPath;
        };
        var pPdfRow = MakeRow(0, y, w, rh);
        AddLabel(pPdfRow, "Dossier export PDF", lw);
        txtPdfDir.Location = new Point(lw, 8);
        pPdfRow.Controls.Add(txtPdfDir); pPdfRow.Controls.Add(btnBrowse);
        scroll.Controls.Add(pPdfRow); y += rh;

        var txtFooter = MakeTxt("Merci de votre visite !");
        AddRow("Pied de page reçu", txtFooter);

        // A larger 16 px gap goes above the save button.
        y += 16;

        // ── Save ──────────────────────────────────────────────────────────────
        var btnSave = MakePrimaryButton("  ✔  Enregistrer les paramètres", 0, y, 300, SidebarActive);
        scroll.Controls.Add(btnSave);

        tab.Controls.Add(scroll);

        btnSave.Click += async (s, e) =>
        {
            try
            {
                var parametres = new Dictionary<string, string>
                {
                    ["TVA_Active"] = chkTVA.Checked ? "1" : "0",
                    ["Tva"] = txtTVA.Text,
                    ["Regime"] = txtRegime.Text,
                    ["NINEA"] = txtNINEA.Text,
                };
                await _parametreService.SauvegarderTousAsync(parametres);
                // The cache is cleared only after the save succeeds. If SauvegarderTousAsync
                // throws, the catch block runs and the cache is left as it was.
                _parametreService.InvaliderCache();
                MessageBox.Show("Paramètres enregistrés.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message + (ex.InnerException != null ? $" Détail: {ex.InnerException.Message}" : ""), "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };

        return async () => { await Task.CompletedTask; };
    }

    private Func<Task> BuildTabUtilisateurs(TabPage tab)
    {
        // Any existing controls are removed first so that building the tab again does not stack a
        // second set on top.
        tab.Controls.Clear();

        var pTop = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.Transparent, Padding = new Padding(8, 8, 8, 0) };
        var btnAdd = MakePrimaryButton("+ Nouvel utilisateur", 8, 8, 200, SidebarActive);
        var btnRefresh = MakePrimaryButton("Actualiser", 220, 8, 120, Color.FromArgb(100, 116, 139));
        pTop.Controls.Add(btnAdd); pTop.Controls.Add(btnRefresh);

        var dgv = UIHelper.MakeDataGrid();
        dgv.Dock = DockStyle.Fill;
        dgv.Columns.AddRange(new DataGridViewColumn[]
        {
            new DataGridViewTextBoxColumn{ Name="Id", Visible=false },
            new DataGridViewTextBoxColumn{ Name="Login",       HeaderText="Login",        Width=120 },
            new DataGridViewTextBoxColumn{ Name="NomComplet",  HeaderText="Nom complet",  Width=180 },
            new DataGridViewTextBoxColumn{ Name="Role",        HeaderText="Rôle",         Width=110 },
            new DataGridViewTextBoxColumn{ Name="Email",       HeaderText="Email",        Width=180 },
            new DataGridViewTextBoxColumn{ Name="Telephone",   HeaderText="Téléphone",    Width=120 },
            new DataGridViewTextBoxColumn{ Name="Statut",      HeaderText="Statut",       Width=90  },
            new DataGridViewTextBoxColumn{ Name="DerniereConnexion", HeaderText="Dernière cnx", Width=145 },
            new DataGridViewButtonColumn { Name="BtnEdit",   HeaderText="Modifier",  Text="✏ Modifier",   Width=95, UseColumnTextForButtonValue=true },
            new DataGridViewButtonColumn { Name="BtnPwd",    HeaderText="MDP",       Text="🔑 MDP",        Width=85, UseColumnTextForButtonValue=true },
            new DataGridViewButtonColumn { Name="BtnToggle", HeaderText="Actif",     Text="⛔ Basculer",  Width=90, UseColumnTextForButtonValue=true },
        });

        btnAdd.Click += (s, e) => MessageBox.Show("Fonctionnalité de création à implémenter", "Info");
        btnRefresh.Click += (s, e) => MessageBox.Show("Actualisation à implémenter", "Info");
        dgv.CellClick += (s, e) => MessageBox.Show($"Action {dgv.Columns[e.ColumnIndex].Name} à implémenter", "Info");

        // The Fill grid must be added before the Top panel. WinForms docks the last added control
        // first, so pTop takes the top 50 px and the grid fills the rest.
        tab.Controls.Add(dgv);
        tab.Controls.Add(pTop);

        return async () => { await Task.CompletedTask; };
    }

    private Func<Task> BuildTabInfoBoutique(TabPage tab)
    {
        // Any existing controls are removed first so that building the tab again does not stack a
        // second set on top.
        tab.Controls.Clear();

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(28, 20, 28, 20) };
        int w = 780, lw = 260, fw = 340;
        int y = 0, rh = 48;

        y = AddSectionBanner(scroll, "🏪  Identité de la boutique", y, w, SidebarActive);
        var (pNom, txtNom) = MakeFieldRow("Nom de la boutique", "", 0, y, w, lw, fw); scroll.Controls.Add(pNom); y += rh;
        var (pAdr, txtAdr) = MakeFieldRow("Adresse complète", "", 0, y, w, lw, fw); scroll.Controls.Add(pAdr); y += rh;
        var (pTel, txtTel) = MakeFieldRow("Téléphone", "", 0, y, w, lw, fw); scroll.Controls.Add(pTel); y += rh;
        var (pEmail, txtEmail) = MakeFieldRow("Email", "", 0, y, w, lw, fw); scroll.Controls.Add(pEmail); y += rh;
        // The extra 8 px separates this section from the next banner.
        var (pWeb, txtWeb) = MakeFieldRow("Site web", "", 0, y, w, lw, fw); scroll.Controls.Add(pWeb); y += rh + 8;

        y = AddSectionBanner(scroll, "🧾  Données affichées sur les reçus", y, w, AccentColor);
        var (pSlog, txtSlog) = MakeFieldRow("Slogan", "", 0, y, w, lw, fw); scroll.Controls.Add(pSlog); y += rh;
        var (pRC, txtRC) = MakeFieldRow("RCCM", "", 0, y, w, lw, fw); scroll.Controls.Add(pRC); y += rh;
        var (pNinea, txtNinea) = MakeFieldRow("NINEA", "", 0, y, w, lw, fw); scroll.Controls.Add(pNinea); y += rh;
        var (pMent, txtMent) = MakeFieldRow("Mentions légales", "", 0, y, w, lw, fw); scroll.Controls.Add(pMent); y += rh + 16;

        y = AddSectionBanner(scroll, "🖼  Logo boutique", y, w, GreenColor);
        // The row is 82 px tall to fit the 72 px picture placed 5 px down. The y += 92 below adds
        // another 10 px gap.
        var pLogo = MakeRow(0, y, w, 82);
        AddLabel(pLogo, "Logo (PNG/JPG)", lw);
        var picLogo = new PictureBox { Location = new Point(lw, 5), Size = new Size(72, 72), BorderStyle = BorderStyle.FixedSingle, BackColor = ContentBg, SizeMode = PictureBoxSizeMode.Zoom };
        var btnLogo = new Button { Text = "Choisir un logo...", Location = new Point(lw + 82, 22), Size = new Size(160, 32), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F), BackColor = Color.FromArgb(226, 232, 240), ForeColor = TextPrimary, Cursor = Cursors.Hand };
        btnLogo.FlatAppearance.BorderColor = CardBorder;
        // Image.FromFile keeps the file locked for as long as the Image exists, so the picture is
        // copied into a new Bitmap and the original is disposed, which frees the file. Tag keeps
        // the chosen path, and that path is what gets saved.
        btnLogo.Click += (s, e) => { using var dlg = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" }; if (dlg.ShowDialog() == DialogResult.OK) { picLogo.Tag = dlg.FileName; using var img = Image.FromFile(dlg.FileName); picLogo.Image = new Bitmap(img); } };
        pLogo.Controls.Add(picLogo); pLogo.Controls.Add(btnLogo);
        scroll.Controls.Add(pLogo); y += 92;

        var btnSave = MakePrimaryButton("✔ Enregistrer les informations", 0, y + 10, 300, AccentColor);
        scroll.Controls.Add(btnSave);
        tab.Controls.Add(scroll);

        btnSave.Click += async (s, e) =>
        {
            try
            {
                // Values are trimmed before saving, so stray spaces from typing are never stored.
                var donnees = new Dictionary<string, string>
                {
                    ["NomBoutique"] = txtNom.Text.Trim(),
                    ["AdresseBoutique"] = txtAdr.Text.Trim(),
                    ["TelephoneBoutique"] = txtTel.Text.Trim(),
                    ["EmailBoutique"] = txtEmail.Text.Trim(),
                    ["SiteWeb"] = txtWeb.Text.Trim(),
                    ["Slogan"] = txtSlog.Text.Trim(),
                    ["RCCM"] = txtRC.Text.Trim(),
                    ["NINEA"] = txtNinea.Text.Trim(),
                    ["MentionsLegales"] = txtMent.Text.Trim(),
                    ["CheminLogo"] = picLogo.Tag?.ToString(),
                };
                await _parametreService.SauvegarderTousAsync(donnees);
                _parametreService.InvaliderCache();
                MessageBox.Show("Informations boutique enregistrées avec succès.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur enregistrement : " + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        return async () =>
        {
            try
            {
                var p = await _parametreService.ChargerParametresBoutiqueAsync();
                txtNom.Text = p.NomBoutique; txtAdr.Text = p.Adresse;
                txtTel.Text = p.Telephone; txtEmail.Text = p.Email;
                txtWeb.Text = p.SiteWeb; txtSlog.Text = p.Slogan;
                txtRC.Text = p.RCCM; txtNinea.Text = p.NINEA;
                txtMent.Text = p.MentionsLegales;
                // Tag is set even when the file no longer exists, so saving without choosing a new
                // logo writes the stored path back unchanged.
                picLogo.Tag = p.CheminLogo;
                // Image.FromFile throws on a missing file, so the image is loaded only when the
                // path is present and exists.
                if (!string.IsNullOrWhiteSpace(p.CheminLogo) && File.Exists(p.CheminLogo))
                {
                    using var img = Image.FromFile(p.CheminLogo);
                    picLogo.Image = new Bitmap(img);
                }
            }
            catch (Exception ex) 
            { 
                MessageBox.Show("Erreur chargement info boutique : " + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
    }
}
