/*
 * Builds two administration screens of FormMain, shop settings and user accounts, each as a hidden
 * panel added to contentPanel. Each builder lays out its controls, wires their events through
 * closures over local variables, and returns an async loader as Func<Task> that fills the screen
 * from storage. On the settings screen, Save checks the two percentage fields, writes every field
 * as a string under a fixed key through _parametreService, then runs the loader so the controls
 * show what was stored. On the users screen, the loader lists non-deleted accounts from
 * _uow.Utilisateurs, filtered by the role combo, and grid buttons open dialogs or flip an
 * account's active state before reloading.
 */
using MobileStore.Core.Entities;
using MobileStore.Data.Repositories;
using MobileStore.Business.Services;
using MobileStore.UI.Forms;
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MobileStore.Core.Enums;

namespace MobileStore.UI.Forms
{
    public partial class FormMain : Form
    {
        // ════════════════════════════════════════════════════════════
        // PARAMÈTRES BOUTIQUE
        // ════════════════════════════════════════════════════════════

        private Func<Task> PanelParametres_Panel()
        {
            // The settings screen is one white card centred in a scrolling panel. Fields are
            // placed top to bottom with the running curY cursor, and the card height is fitted to
            // the last control. The panel starts hidden, and Dock Fill makes it cover the whole
            // content area once shown.
            var panel = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = BackgroundColor,
                Visible   = false,
                AutoScroll = true
            };
            contentPanel.Controls.Add(panel);

            // ── Carte centrée ────────────────────────────────────────
            var cardW = 780;
            // The 880 height is only a starting value: layout ends with card.Height = curY + 30,
            // which works out to 722 with the rows below.
            var card  = new Panel
            {
                BackColor = Color.White,
                Size      = new Size(cardW, 880),
            };
            // Draws a rounded rectangle with a 14 px corner radius, each corner a quarter of a 28
            // px circle, going clockwise from the top-left. Width and height are reduced by one so
            // the right and bottom border lines fall inside the client area.
            card.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var p = new System.Drawing.Drawing2D.GraphicsPath();
                var r = 14; var rc = card.ClientRectangle;
                rc.Width--; rc.Height--;
                p.AddArc(rc.X, rc.Y, r*2, r*2, 180, 90);
                p.AddArc(rc.Right-r*2, rc.Y, r*2, r*2, 270, 90);
                p.AddArc(rc.Right-r*2, rc.Bottom-r*2, r*2, r*2, 0, 90);
                p.AddArc(rc.X, rc.Bottom-r*2, r*2, r*2, 90, 90);
                p.CloseFigure();
                e.Graphics.FillPath(new SolidBrush(Color.White), p);
                e.Graphics.DrawPath(new Pen(BorderColor), p);
            };
            panel.Controls.Add(card);

            // Keeps the card horizontally centred and 20 px from the top. Math.Max stops a
            // negative X when the panel is narrower than the card: a 700 px panel gives (700 -
            // 780) / 2 = -40, clamped to 0, and AutoScroll lets the user reach the rest.
            panel.Resize += (s, e) =>
            {
                card.Location = new Point(
                    Math.Max(0, (panel.ClientSize.Width - card.Width) / 2), 20);
            };

            // ── Header de la carte ───────────────────────────────────
            var cardHeader = new Panel
            {
                Location  = new Point(0, 0),
                Size      = new Size(cardW, 70),
                BackColor = SidebarBg
            };
            cardHeader.Paint += (s, e) =>
            {
                using var pen = new Pen(BorderColor);
                e.Graphics.DrawLine(pen, 0, 70, cardW, 70);
            };
            card.Controls.Add(cardHeader);

            var lblCardTitle = new Label
            {
                Text = "Paramètres de la Boutique",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true, BackColor = Color.Transparent,
                Location = new Point(20, 10)
            };
            cardHeader.Controls.Add(lblCardTitle);

            var lblCardSub = new Label
            {
                Text = "Configurez les paramètres généraux de votre boutique",
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(160, 160, 160),
                AutoSize = true, BackColor = Color.Transparent,
                Location = new Point(21, 40)
            };
            cardHeader.Controls.Add(lblCardSub);

            // ── Séparateur latéral + label section ──────────────────
            int curY = 90; // après le header

            // Adds a bold section title and moves curY down by 38 in total, 10 before the title
            // and 28 after it, so the next row starts below the title. Starting from 90, the first
            // title sits at y 100 and its rows begin at 128.
            void AddSectionLabel(string titre)
            {
                curY += 10;
                var lbl = new Label
                {
                    Text      = titre,
                    Font      = new Font("Segoe UI", 9, FontStyle.Bold),
                    ForeColor = PrimaryColor,
                    Location  = new Point(38, curY),
                    AutoSize  = true,
                    BackColor = Color.Transparent
                };
                card.Controls.Add(lbl);
                curY += 28;
            }

            // Helper pour créer label+textbox sur deux colonnes (toujours 2/ligne)
            Panel AddRow2(string lbl1, Control ctrl1, string lbl2, Control ctrl2)
            {
                // The column geometry is derived from the card width. For the 780 px card: totalW
                // is 684, colW is (684 - 20) / 2 = 332, and the field width is 332 - 160 - 6 =
                // 166. The first control then sits at x 212, the second label at x 400 and its
                // control at x 564. If the field width comes out as zero, 100 is used instead.
                int totalW  = card.Width - 96;   // 48px marge de chaque côté
                int colW    = (totalW - 20) / 2; // 20px d'espace entre colonnes
                int lblW    = 160;
                int txtW    = Math.Max(0, colW - lblW - 6);
                // Both columns share this Y, and curY then advances by 38, so one call fills a
                // single row. The helper moves and resizes both controls, replacing any Location
                // or Size the caller set.
                int curYInner = curY;

                // Colonne 1
                card.Controls.Add(new Label
                {
                    Text      = lbl1 + " :",
                    Font      = new Font("Segoe UI", 9f),
                    ForeColor = TextPrimary,
                    Location  = new Point(48, curYInner + 5),
                    Size      = new Size(lblW, 22),
                    TextAlign = ContentAlignment.MiddleLeft,
                    BackColor = Color.Transparent
                });
                ctrl1.Location = new Point(48 + lblW + 4, curYInner);
                ctrl1.Size     = new Size(txtW > 0 ? txtW : 100, 28);
                card.Controls.Add(ctrl1);

                // Colonne 2
                int col2X = 48 + colW + 20;
                card.Controls.Add(new Label
                {
                    Text      = lbl2 + " :",
                    Font      = new Font("Segoe UI", 9f),
                    ForeColor = TextPrimary,
                    Location  = new Point(col2X, curYInner + 5),
                    Size      = new Size(lblW, 22),
                    TextAlign = ContentAlignment.MiddleLeft,
                    BackColor = Color.Transparent
                });
                ctrl2.Location = new Point(col2X + lblW + 4, curYInner);
                ctrl2.Size     = new Size(txtW > 0 ? txtW : 100, 28);
                card.Controls.Add(ctrl2);

                curY = curYInner + 38;
                // The result is null, and the calls in this method ignore it.
                return null!;
            }

            // Ligne pleine largeur : libellé puis contrôle, dans la carte, puis y descend de 38 px
            // comme pour AddRow2.
            void AddRow(string lbl, Control ctrl, ref int y)
            {
                // Unlike AddRow2, this helper changes only the width, and only downward. A control
                // keeps its own width unless it would pass the card's right margin, here 780 - 48
                // - 212 = 520. So txtFooter (532) and txtPdfDir (600) are cut to 520, while the
                // 200 px fields stay as they are. Every call passes curY by reference, so the 38
                // px step updates the shared cursor.
                card.Controls.Add(new Label
                {
                    Text      = lbl + " :",
                    Font      = new Font("Segoe UI", 9f),
                    ForeColor = TextPrimary,
                    Location  = new Point(48, y + 5),
                    Size      = new Size(160, 22),
                    TextAlign = ContentAlignment.MiddleLeft,
                    BackColor = Color.Transparent
                });
                ctrl.Location = new Point(48 + 160 + 4, y);
                ctrl.Width    = Math.Min(ctrl.Width, card.Width - 48 - ctrl.Left);
                card.Controls.Add(ctrl);
                y += 38;
            }

            // ══ SECTION GÉNÉRAL ════════════════════════════════════
            AddSectionLabel("Général");

            // Devise (ComboBox)
            var cmbDevise = new ComboBox
            {
                Font          = new Font(FontFamily.GenericSansSerif, 9f),
                Location = new Point(48 + 160 + 4, curY),
                Size          = new Size(200, 28),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle     = FlatStyle.Flat
            };
            // These strings are the values saved under Devise and matched again when loading.
            // Index 0 makes FCFA the initial choice.
            cmbDevise.Items.AddRange(new object[] { "FCFA", "EURO", "USD" });
            cmbDevise.SelectedIndex = 0;

            // Remise max
            var txtRemMax = new TextBox
            {
                Font        = new Font(FontFamily.GenericSansSerif, 9f),
                Location = new Point(48 + 160 + 4, curY),
                Size        = new Size(200, 28),
                BorderStyle = BorderStyle.FixedSingle,
                Text        = "100"
            };
            // Affichage ligne Devise + Remise max côte à côte
            AddRow2("Devise", cmbDevise, "Remise maximale autorisée (%)", txtRemMax);

            // Filigrane / légende PDF (pleine largeur)
            var txtFooter = new TextBox
            {
                Font        = new Font(FontFamily.GenericSansSerif, 9f),
                Size        = new Size(card.Width - 200 - 48, 28),
                BorderStyle = BorderStyle.FixedSingle
            };
            AddRow("Filigrane / Legende du Recu PDF", txtFooter, ref curY);

            // ══ SECTION FISCALE ════════════════════════════════════
            AddSectionLabel("Fiscal");

            // Checkboxes are placed directly instead of through a row helper, so curY is advanced
            // by hand after each one.
            var chkTVA = new CheckBox
            {
                Text      = "Appliquer la TVA sur les ventes",
                Font      = new Font("Segoe UI", 9f),
                ForeColor = TextPrimary,
                Location  = new Point(48, curY),
                Size      = new Size(600, 30),
                BackColor = Color.Transparent
            };
            card.Controls.Add(chkTVA);
            curY += 36;

            var txtTVA = new TextBox
            {
                Font        = new Font(FontFamily.GenericSansSerif, 9f),
                Size        = new Size(200, 28),
                BorderStyle = BorderStyle.FixedSingle,
                Text        = "18"
            };
            var txtRegime = new TextBox
            {
                Font        = new Font(FontFamily.GenericSansSerif, 9f),
                Size        = new Size(200, 28),
                BorderStyle = BorderStyle.FixedSingle
            };
            AddRow2("Taux de TVA (%)", txtTVA, "Régime fiscal", txtRegime);

            var txtNINEA = new TextBox
            {
                Font        = new Font(FontFamily.GenericSansSerif, 9f),
                Size        = new Size(200, 28),
                BorderStyle = BorderStyle.FixedSingle
            };
            AddRow("NINEA", txtNINEA, ref curY);

            // ══ SECTION INVENTAIRE ══════════════════════════════════
            AddSectionLabel("Inventaire");

            var cmbMeth = new ComboBox
            {
                Font          = new Font(FontFamily.GenericSansSerif, 9f),
                Location = new Point(48 + 160 + 4, curY),
                Size          = new Size(200, 28),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle     = FlatStyle.Flat
            };
            // CUMP is both the first entry and the fallback used when saving and loading
            // MethodeValorisation.
            cmbMeth.Items.AddRange(new object[] { "CUMP", "FIFO" });
            cmbMeth.SelectedIndex = 0;

            var txtSeuil = new TextBox
            {
                Font        = new Font(FontFamily.GenericSansSerif, 9f),
                Location = new Point(48 + 160 + 4, curY),
                Size        = new Size(200, 28),
                BorderStyle = BorderStyle.FixedSingle,
                Text        = "2"
            };
            AddRow2("Méthode de valorisation", cmbMeth,
                    "Seuil alerte stock bas (unités)", txtSeuil);

            var txtDormant = new TextBox
            {
                Font        = new Font(FontFamily.GenericSansSerif, 9f),
                Size        = new Size(200, 28),
                BorderStyle = BorderStyle.FixedSingle,
                Text        = "30"
            };
            AddRow("Jours avant stock dormant", txtDormant, ref curY);

            // ══ SECTION POS / RECUS ════════════════════════════════
            AddSectionLabel("Reçus & Ventes");

            var chkAutoRecu = new CheckBox
            {
                Text      = "Impression automatique du reçu après vente",
                Font      = new Font("Segoe UI", 9f),
                ForeColor = TextPrimary,
                Location  = new Point(48, curY),
                Size      = new Size(600, 30),
                BackColor = Color.Transparent
            };
            card.Controls.Add(chkAutoRecu);
            curY += 36;

            var chkRecuA5 = new CheckBox
            {
                Text      = "Générer les reçus de vente en format A5",
                Font      = new Font("Segoe UI", 9f),
                ForeColor = TextPrimary,
                Location  = new Point(48, curY),
                Size      = new Size(600, 30),
                BackColor = Color.Transparent,
                Checked   = true
            };
            card.Controls.Add(chkRecuA5);
            // The A5 row advances 44 px instead of 36, leaving extra space before the PDF folder
            // row.
            curY += 44;

            // Dossier PDF
            var txtPdfDir = new TextBox
            {
                Font        = new Font(FontFamily.GenericSansSerif, 9f),
                Size        = new Size(600, 28),
                BorderStyle = BorderStyle.FixedSingle,
                Text        = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };
            AddRow("Dossier d'export PDF", txtPdfDir, ref curY);

            // ══ BOUTON SAUVEGARDER ══════════════════════════════════
            curY += 16;
            // With the rows above, curY reaches 624 after the PDF folder row. Adding 16 puts the
            // button at y 640, and the card height becomes 640 + 52 + 30 = 722.
            var btnSave = new Button
            {
                Text      = "  Enregistrer les paramètres",
                Location  = new Point(48, curY),
                Size      = new Size(280, 42),
                BackColor = SidebarActive,
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 10, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;
            // Clips the button to a rounded rectangle with a 10 px radius by replacing its Region
            // on every paint. Drawing and clicks outside the rounded corners are cut off.
            btnSave.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var p = new System.Drawing.Drawing2D.GraphicsPath();
                var r = 10; var rc = btnSave.ClientRectangle;
                rc.Width -= 1; rc.Height -= 1;
                p.AddArc(rc.X, rc.Y, r*2, r*2, 180, 90);
                p.AddArc(rc.Right-r*2, rc.Y, r*2, r*2, 270, 90);
                p.AddArc(rc.Right-r*2, rc.Bottom-r*2, r*2, r*2, 0, 90);
                p.AddArc(rc.X, rc.Bottom-r*2, r*2, r*2, 90, 90);
                p.CloseFigure();
                btnSave.Region = new Region(p);
            };
            card.Controls.Add(btnSave);
            curY += 52;

            // Ajuster la hauteur de la carte au contenu
            card.Height = curY + 30;   // 30px de marge basse

            // ── Événement Sauvegarder ────────────────────────────────
            btnSave.Click += async (s, e) =>
            {
                // Parsing and both range checks run before anything is written. If a check fails,
                // a warning is shown and the stored settings stay unchanged; for example, a remise
                // of 150 is refused.
                try
                {

                    // Both percentage fields go through ParseDecimalInput, with 18 and 100 as the
                    // second argument. The results are the numbers checked and saved below.
                    decimal tauxTVA = ParseDecimalInput(txtTVA.Text, 18m);
                    decimal remiseMax = ParseDecimalInput(txtRemMax.Text, 100m);

                    // Validation taux TVA
                    if (tauxTVA < 0 || tauxTVA > 100)
                    {
                        MessageBox.Show("Le taux de TVA doit être compris entre 0 et 100.",
                            "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Validation remise max
                    if (remiseMax < 0 || remiseMax > 100)
                    {
                        MessageBox.Show("La remise maximale doit être comprise entre 0 et 100.",
                            "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Every value is stored as a string. Checkboxes become "true" or "false", and
                    // decimals use the invariant culture, so 18.5 is written "18.5" rather than
                    // with a comma under a French locale. The threshold and dormant-day fields are
                    // saved as trimmed text without parsing. The fallbacks after SelectedItem
                    // apply only if no combo entry is selected.
                    var parametres = new Dictionary<string, string>
                    {
                        // TVA
                        ["TVAActive"] = chkTVA.Checked ? "true" : "false",
                        ["TauxTVA"] = tauxTVA.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["RegimeFiscal"] = txtRegime.Text.Trim(),
                        ["NINEA"] = txtNINEA.Text.Trim(),

                        // Inventaire
                        ["MethodeValorisation"] = cmbMeth.SelectedItem?.ToString() ?? "CUMP",
                        ["SeuilAlerteBas"] = txtSeuil.Text.Trim(),
                        ["JoursStockDormant"] = txtDormant.Text.Trim(),

                        // Devise
                        ["Devise"] = cmbDevise.SelectedItem?.ToString() ?? "FCFA",
                        ["RemiseMax"] = remiseMax.ToString(System.Globalization.CultureInfo.InvariantCulture),

                        // POS / Reçus
                        ["ImpressionAutoRecu"] = chkAutoRecu.Checked ? "true" : "false",
                        ["RecuFormatA5"] = chkRecuA5.Checked ? "true" : "false",
                        ["DossierExportPDF"] = txtPdfDir.Text.Trim(),
                        ["PiedDePageRecu"] = txtFooter.Text.Trim()
                    };

                    // All keys go to the service in one call. An exception from the save or from
                    // the reload that follows is caught below and shown as an error.
                    await _parametreService.SauvegarderTousAsync(parametres);

                    // Re-reading refreshes every control from storage, so the screen shows the
                    // values as the service returns them rather than as they were typed.
                    await ChargerParametresAsync();

                    // The rate is formatted with 0.##, so 18.50 shows as "18.5%". When the TVA
                    // checkbox is clear, the message shows "désactivée" instead.
                    MessageBox.Show(
                        "Paramètres enregistrés.\n\n" +
                        "TVA : " + (chkTVA.Checked ? $"{tauxTVA:0.##}%" : "désactivée"),
                        "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur lors de l'enregistrement : " + ex.Message,
                        "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            panel.Resize += (s, e) =>
            {
                card.Location = new Point(
                    Math.Max(0, (panel.ClientSize.Width - card.Width) / 2), 20);
            };

            // Relit les clés que le bouton Enregistrer écrit.
            async Task ChargerParametresAsync()
            {
                // ChargerParametresBoutiqueAsync supplies most fields in one object. The valuation
                // method, the stock threshold, the dormant days and both receipt checkboxes are
                // read key by key through GetAsync and GetBoolAsync.
                var p = await _parametreService.ChargerParametresBoutiqueAsync();
                cmbDevise.SelectedItem = p.Devise;
                // When no entry is selected after assigning the stored currency, this guard
                // selects the first entry, FCFA.
                if (cmbDevise.SelectedIndex < 0) cmbDevise.SelectedIndex = 0;
                txtRemMax.Text = p.RemiseMax.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                txtFooter.Text = p.PiedDePageRecu;
                chkTVA.Checked = p.TVAActive;
                // TauxTVA est lu en fraction (0.18) et affiché en pourcentage (18).
                txtTVA.Text = (p.TauxTVA * 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                txtRegime.Text = p.RegimeFiscal;
                txtNINEA.Text = p.NINEA;
                // cmbMeth gets the same guard as the currency list, with CUMP as the first entry.
                cmbMeth.SelectedItem = await _parametreService.GetAsync("MethodeValorisation", "CUMP");
                if (cmbMeth.SelectedIndex < 0) cmbMeth.SelectedIndex = 0;
                // Each of these two fields passes its own current text as the second argument to
                // GetAsync. On the first load that text is the initial "2" for the threshold and
                // "30" for dormant days.
                txtSeuil.Text = await _parametreService.GetAsync("SeuilAlerteBas", txtSeuil.Text);
                txtDormant.Text = await _parametreService.GetAsync("JoursStockDormant", txtDormant.Text);
                chkAutoRecu.Checked = await _parametreService.GetBoolAsync("ImpressionAutoRecu");
                // The second argument true matches this checkbox's initial Checked state. The
                // automatic-print box above uses the one-argument call instead.
                chkRecuA5.Checked = await _parametreService.GetBoolAsync("RecuFormatA5", true);
                txtPdfDir.Text = p.DossierExportPDF;
            }
            // The loader is returned without being run here. The fields show their built-in
            // defaults until it is invoked or a save succeeds.
            return ChargerParametresAsync;
        }
    }

    // ════════════════════════════════════════════════════════════
    // GESTION DES UTILISATEURS
    // ════════════════════════════════════════════════════════════

    public partial class FormMain
    {
        /// <summary>
        /// Builds the user-management screen. It has a header docked at the top holding three stat
        /// cards and the role filter, and a white card docked at the bottom holding the user grid.
        /// The method returns a loader as Func&lt;Task&gt; that refills the grid, and the grid
        /// stays empty until that loader runs.
        /// </summary>
        private Func<Task> PanelUtilisateurs_Panel()
        {
            var panel = new Panel
            {
                Dock       = DockStyle.Fill,
                BackColor  = BackgroundColor,
                Visible    = false,
                AutoScroll = true
            };
            contentPanel.Controls.Add(panel);

            // ── Header ───────────────────────────────────────────────
            var uHeader = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 72,
                BackColor = SidebarBg
            };
            uHeader.Paint += (s, e) =>
                e.Graphics.DrawLine(new Pen(BorderColor), 0, 71, uHeader.Width, 71);
            panel.Controls.Add(uHeader);

            var lblUTitle = new Label
            {
                Text      = "Gestion des Utilisateurs",
                Font      = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = Color.White,
                Location  = new Point(20, 10), AutoSize = true,
                BackColor = Color.Transparent
            };
            uHeader.Controls.Add(lblUTitle);
            var lblUSub = new Label
            {
                Text      = "Gérez les comptes et les rôles de vos employés",
                Font      = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(160, 160, 160),
                Location  = new Point(21, 40), AutoSize = true,
                BackColor = Color.Transparent
            };
            uHeader.Controls.Add(lblUSub);

            // Bouton Ajouter
            var btnAddUser = new Button
            {
                Text      = "+  Nouvel Utilisateur",
                Size      = new Size(190, 42),
                BackColor = Color.FromArgb(255, 210, 60),
                ForeColor = Color.FromArgb(30, 30, 30),
                Font      = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand
            };
            btnAddUser.FlatAppearance.BorderSize = 0;
            // Same rounded clipping as the settings save button, with a 10 px radius, applied
            // again on every paint.
            btnAddUser.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var p = new System.Drawing.Drawing2D.GraphicsPath();
                var r = 10; var rc = btnAddUser.ClientRectangle;
                rc.Width -= 1; rc.Height -= 1;
                p.AddArc(rc.X, rc.Y, r*2, r*2, 180, 90);
                p.AddArc(rc.Right-r*2, rc.Y, r*2, r*2, 270, 90);
                p.AddArc(rc.Right-r*2, rc.Bottom-r*2, r*2, r*2, 0, 90);
                p.AddArc(rc.X, rc.Bottom-r*2, r*2, r*2, 90, 90);
                p.CloseFigure();
                btnAddUser.Region = new Region(p);
            };
            uHeader.Controls.Add(btnAddUser);

            // Pins the button near the right edge: x = width - 210 with a 190 px button leaves 20
            // px. For example, a 1000 px panel puts the button at x 790, with its right edge at
            // 980. The button is placed only on Resize, so it keeps its default location until the
            // first resize.
            panel.Resize += (s, e) =>
                btnAddUser.Location = new Point(panel.ClientSize.Width - 210, 16);

            // ── Stats rapides (3 cartes) ─────────────────────────────
            var carteTotal  = CreateUserStatCard("👥", "TOTAL UTILISATEURS",  "…", panel, 180, 100, false);
            var carteActifs = CreateUserStatCard("✅", "COMPTES ACTIFS",       "…", panel, 180, 100, false);
            // The count matches the role names offered in the filter list below.
            var carteRoles  = CreateUserStatCard("🔑", "RÔLES DISPONIBLES",    GetUtilisateurRoleNames().Length.ToString(), panel, 180, 100, false);

            // Les panels ont Dock=Top, marge 20px de chaque côté, 3 cartes de 280px
            carteTotal.Height = carteActifs.Height = carteRoles.Height = 100;
            // Recalculer la hauteur du header pour accueillir les 3 cartes
            uHeader.Height = 190;
            // Removing and re-adding uHeader puts it last in panel's control collection. This
            // changes the order in which WinForms applies docking to the header relative to the
            // stat cards created above.
            panel.Controls.Remove(uHeader);
            panel.Controls.Add(uHeader);

            // The local loader below captures these variables. They must be assigned, which happens
            // further down when the filter and the grid are built, before any event can call the
            // loader.
            DataGridView dgvUtilisateurs = null!;
            ComboBox cmbFilterRole = null!;

            // ── Charger les données ──────────────────────────────────
            async Task chargerUtilisateursAsync()
            {
                // The rows are cleared before the query, so if loading fails the grid stays empty
                // and the error is shown.
                dgvUtilisateurs.Rows.Clear();
                try
                {
                    // Only accounts with EstSupprime false are fetched. Sorting by Nom and then
                    // Prenom happens in memory after the await.
                    var utilisateurs = (await _uow.Utilisateurs.FindAsync(u => !u.EstSupprime))
                        .OrderBy(u => u.Nom)
                        .ThenBy(u => u.Prenom)
                        .ToList();

                    foreach (var utilisateur in utilisateurs)
                    {
                        // Trim drops the joining space when one part is empty; for example, a Nom
                        // of "X" with an empty Prenom gives "X".
                        var nomComplet = (utilisateur.Nom + " " + utilisateur.Prenom).Trim();
                        var role       = GetUtilisateurRoleLabel(utilisateur);
                        var statut     = utilisateur.EstActif ? "Actif" : "Inactif";
                        // Index 0 ("Tous les rôles") lists every account; any other entry keeps
                        // only that role.
                        if (cmbFilterRole.SelectedIndex > 0 && role != cmbFilterRole.SelectedItem?.ToString())
                            continue;

                        // The values follow the column order set up below: Id, Login, NomComplet,
                        // Role, Email, Telephone, Statut, DerniereConnexion. The three button
                        // columns take their text from the column itself, and a missing last login
                        // shows "—".
                        int idx = dgvUtilisateurs.Rows.Add(
                            utilisateur.Id,
                            utilisateur.Login,
                            nomComplet,
                            role,
                            utilisateur.Email ?? "",
                            utilisateur.Telephone ?? "",
                            statut,
                            utilisateur.DerniereConnexion?.ToString("dd/MM/yyyy HH:mm") ?? "—");

                        var row = dgvUtilisateurs.Rows[idx];
                        row.Cells["Role"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                        // The colour is chosen from the label text returned by
                        // GetUtilisateurRoleLabel. Any label other than the four listed falls back
                        // to TextPrimary.
                        row.Cells["Role"].Style.ForeColor = role switch
                        {
                            "Admin"      => RedColor,
                            "Vendeur"    => SidebarActive,
                            "Magasinier" => GreenColor,
                            "Comptable"  => VioletColor,
                            _            => TextPrimary
                        };
                        row.Cells["Statut"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                        row.Cells["Statut"].Style.ForeColor = utilisateur.EstActif ? GreenColor : RedColor;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur chargement utilisateurs : " + ex.Message,
                        "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // ── Recherche + filtres ──────────────────────────────────
            cmbFilterRole = new ComboBox
            {
                Size          = new Size(170, 34),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle     = FlatStyle.Flat,
                Font          = new Font("Segoe UI", 10),
                BackColor     = Color.White,
                ForeColor     = TextPrimary,
                Cursor        = Cursors.Hand
            };
            // Index 0 is the "all roles" entry. The others are the role names the grid shows.
            cmbFilterRole.Items.Add("Tous les rôles");
            cmbFilterRole.Items.AddRange(GetUtilisateurRoleNames());
            // SelectedIndex is set before the SelectedIndexChanged handler is attached further
            // down, so this assignment does not trigger a load.
            cmbFilterRole.SelectedIndex = 0;
            // Clips the combo to a rounded rectangle with an 8 px radius and draws its border,
            // replacing the Region on each paint.
            cmbFilterRole.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var p = new System.Drawing.Drawing2D.GraphicsPath();
                var r = 8; var rc = cmbFilterRole.ClientRectangle; rc.Width -= 1; rc.Height -= 1;
                p.AddArc(rc.X, rc.Y, r*2, r*2, 180, 90);
                p.AddArc(rc.Right-r*2, rc.Y, r*2, r*2, 270, 90);
                p.AddArc(rc.Right-r*2, rc.Bottom-r*2, r*2, r*2, 0, 90);
                p.AddArc(rc.X, rc.Bottom-r*2, r*2, r*2, 90, 90);
                p.CloseFigure();
                cmbFilterRole.Region = new Region(p);
                e.Graphics.DrawPath(new Pen(BorderColor), p);
            };
            uHeader.Controls.Add(cmbFilterRole);


            // ── Table DataGridView ───────────────────────────────────
            var cardU = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 500,
                BackColor = Color.White
            };
            // Unlike the settings card, this card sets its Region to the rounded shape, so the
            // corners outside the 14 px arcs are cut away rather than painted.
            cardU.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var p = new System.Drawing.Drawing2D.GraphicsPath();
                var r = 14; var rc = cardU.ClientRectangle;
                rc.Width--; rc.Height--;
                p.AddArc(rc.X, rc.Y, r*2, r*2, 180, 90);
                p.AddArc(rc.Right-r*2, rc.Y, r*2, r*2, 270, 90);
                p.AddArc(rc.Right-r*2, rc.Bottom-r*2, r*2, r*2, 0, 90);
                p.AddArc(rc.X, rc.Bottom-r*2, r*2, r*2, 90, 90);
                p.CloseFigure();
                cardU.Region = new Region(p);
                e.Graphics.DrawPath(new Pen(BorderColor), p);
            };
            panel.Controls.Add(cardU);

            // Titre de la liste
            var lblListTitle = new Label
            {
                Text      = "Liste des Utilisateurs",
                Font      = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = TextPrimary,
                Location  = new Point(20, 18),
                AutoSize  = true,
                BackColor = Color.Transparent
            };
            cardU.Controls.Add(lblListTitle);

            // Grille des utilisateurs
            dgvUtilisateurs = new DataGridView
            {
                Location              = new Point(20, 56),
                Size                  = new Size(Math.Max(100, cardU.Width - 40), cardU.Height - 76),
                Anchor                = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackgroundColor       = Color.White,
                BorderStyle           = BorderStyle.None,
                AllowUserToAddRows    = false,
                AllowUserToDeleteRows = false,
                ReadOnly              = true,
                RowHeadersVisible     = false,
                SelectionMode         = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.Fill,
                Font                  = new Font("Segoe UI", 9f)
            };
            // The Id column is hidden but holds the key that CellClick reads back. Cells are
            // looked up by these column names within this method, so renaming a column means
            // changing each lookup.
            dgvUtilisateurs.Columns.Add("Id", "ID");
            dgvUtilisateurs.Columns["Id"].Visible = false;
            dgvUtilisateurs.Columns.Add("Login", "Login");
            dgvUtilisateurs.Columns.Add("NomComplet", "Nom complet");
            dgvUtilisateurs.Columns.Add("Role", "Rôle");
            dgvUtilisateurs.Columns.Add("Email", "Email");
            dgvUtilisateurs.Columns.Add("Telephone", "Téléphone");
            dgvUtilisateurs.Columns.Add("Statut", "Statut");
            dgvUtilisateurs.Columns.Add("DerniereConnexion", "Dernière connexion");
            // UseColumnTextForButtonValue makes every row's button show the column's Text, so
            // Rows.Add passes no values for these three columns.
            dgvUtilisateurs.Columns.Add(new DataGridViewButtonColumn
            {
                Name = "BtnEdit", HeaderText = "", Text = "Modifier",
                UseColumnTextForButtonValue = true
            });
            dgvUtilisateurs.Columns.Add(new DataGridViewButtonColumn
            {
                Name = "BtnPwd", HeaderText = "", Text = "Mot de passe",
                UseColumnTextForButtonValue = true
            });
            dgvUtilisateurs.Columns.Add(new DataGridViewButtonColumn
            {
                Name = "BtnToggle", HeaderText = "", Text = "Activer/Désactiver",
                UseColumnTextForButtonValue = true
            });
            // The grid's size was computed from cardU before layout, with a 100 px minimum width.
            // The four-sided anchor then keeps the distances to cardU's edges that existed at that
            // point, such as 20 px on the left and 20 px at the bottom (56 + 424 = 480 of 500).
            cardU.Controls.Add(dgvUtilisateurs);


            // ── Événements ───────────────────────────────────────────

            // Ajouter / Modifier fiche
            btnAddUser.Click += (s, e) =>
            {
                // A null id opens the dialog for a new account, and the loader is passed along
                // with it.
                ShowFormUtilisateur(null, chargerUtilisateursAsync);
            };

            // Événements DataGridView
            dgvUtilisateurs.CellClick += async (s, e) =>
            {
                // A negative row index means a header click, which is ignored. Clicks on columns
                // other than the three buttons match none of the branches and do nothing.
                if (e.RowIndex < 0) return;
                // The hidden Id cell identifies the account. The displayed name is passed only to
                // the password dialog.
                var id  = Convert.ToInt32(dgvUtilisateurs.Rows[e.RowIndex].Cells["Id"].Value);
                var nom = dgvUtilisateurs.Rows[e.RowIndex].Cells["NomComplet"].Value?.ToString() ?? "";
                var colName = dgvUtilisateurs.Columns[e.ColumnIndex].Name;

                if (colName == "BtnEdit")
                {
                    // Task.Yield returns to the UI message loop and resumes on the UI thread, so
                    // the dialog opens only after this CellClick handler has returned.
                    await Task.Yield();
                    ShowFormUtilisateur(id, chargerUtilisateursAsync);
                }
                else if (colName == "BtnPwd")
                {
                    await Task.Yield();
                    ShowFormMotDePasse(id, nom, chargerUtilisateursAsync);
                }
                else if (colName == "BtnToggle") // Activer/Désactiver
                {
                    try
                    {
                        // The account is re-read from the store rather than taken from the grid.
                        // If it no longer exists, the click does nothing.
                        var u = await _uow.Utilisateurs.GetByIdAsync(id);
                        if (u == null) return;
                        // Flips the stored state, so an active account becomes inactive and an
                        // inactive one becomes active. It stamps DateModification with local time,
                        // saves, then reloads the grid so the Statut cell and its colour match.
                        u.EstActif = !u.EstActif;
                        u.DateModification = DateTime.Now;
                        await _uow.Utilisateurs.UpdateAsync(u);
                        await _uow.SaveChangesAsync();
                        await chargerUtilisateursAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Erreur mise à jour statut : " + ex.Message,
                            "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };

            // Filtres
            cmbFilterRole.SelectedIndexChanged += async (s, e) =>
                await chargerUtilisateursAsync();
            // Each change of the role filter reruns the whole query, filtering rows by role label.
            // The loader itself is returned without an initial run.
            return chargerUtilisateursAsync;
        }
    }
}
