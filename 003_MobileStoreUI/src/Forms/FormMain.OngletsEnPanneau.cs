/*
 * Builds part of the main window's tab content in code: clickable report cards that call a PDF
 * generator, a lazy tab loader, a backup and restore tab, and a shop settings tab. Each builder
 * stacks its controls vertically by advancing a running y offset, and wires its event handlers as
 * closures over the controls it made. Backup actions resolve BackupService from a new
 * dependency-injection scope for each action, while settings are read through _parametreService.
 * Data loading for the two tabs is passed to OnTabReady as callbacks instead of running while the
 * controls are built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MobileStore.Business.Services;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Crée une carte rapport PDF avec un clic sur toute la carte.
        /// </summary>
        private void AddReportCard(Panel parent, int y, Color color, string title, string desc,
                                   bool usePeriode, Func<DateTime, DateTime, Task<string>>? cardGen)
        {
            // The card is a plain panel with no child controls, and all of its content is drawn in
            // Paint. A click anywhere on it therefore reaches the single Click handler below. A
            // width of 584 at x 16 matches the other full-width blocks of these tabs.
            var card = new Panel
            {
                BackColor = Color.White,
                Location = new Point(16, y),
                Size = new Size(584, 74),
                Cursor = Cursors.Hand
            };

            // Each repaint creates every pen, brush and font again and disposes them through the
            // using declarations. The layout is fixed: a border, a 4 px colour strip from y 10 to
            // 66 inside the 74 px height, the title at (14,12), the description at (14,34) and a
            // badge in the bottom-right corner.
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // Width and height minus one keep the right and bottom edges of the rectangle
                // inside the client area. A full-size rectangle would lose those edges by one
                // pixel.
                using var borderPen = new Pen(CardBorder);
                g.DrawRectangle(borderPen, 0, 0, card.Width - 1, card.Height - 1);

                using var colorBrush = new SolidBrush(color);
                g.FillRectangle(colorBrush, 0, 10, 4, 56);

                using var fTitle = new Font("Segoe UI", 10f, FontStyle.Bold);
                using var fDesc  = new Font("Segoe UI", 8f);
                using var brTitle = new SolidBrush(TextPrimary);
                using var brDesc = new SolidBrush(Color.Gray);
                g.DrawString(title, fTitle, brTitle, 14, 12);
                g.DrawString(desc, fDesc, brDesc, 14, 34);

                // Badge période
                string periodeLabel = usePeriode ? "PERIODE" : "ACTUEL";
                // usePeriode only changes this badge and the message shown after generation; the
                // generator always receives both dates.
                Color periodeColor = usePeriode ? SidebarActive : AccentColor;
                using var fBadge = new Font("Segoe UI", 6.5f, FontStyle.Bold);
                // An alpha of 20 out of 255 gives a faint tint of the badge colour behind the
                // text, which is drawn opaque in the same colour.
                using var brBadgeBg = new SolidBrush(Color.FromArgb(20, periodeColor));
                using var brBadgeFg = new SolidBrush(periodeColor);
                var szBadge = g.MeasureString(periodeLabel, fBadge);
                // The badge is right-aligned by measuring its text. For a label 40 px wide, badgeX
                // = 584 - 40 - 14 = 530, and the background then spans 526 to 574, with 4 px of
                // padding on each side.
                float badgeX = card.Width - szBadge.Width - 14;
                g.FillRectangle(brBadgeBg, badgeX - 4, 55, szBadge.Width + 8, 16);
                g.DrawString(periodeLabel, fBadge, brBadgeFg, badgeX, 56);
            };

            // génère en lisant les dates directement depuis le bandeau de période au moment du clic
            card.Click += async (s, ev) =>
            {
                // A card built with a null generator still shows its hand cursor and badge, but a
                // click does nothing.
                if (cardGen == null) return;

                // Lire les dates depuis le bandeau de période
                DateTime debut = dtDu.Value.Date;
                // .Date drops the time of day from both pickers, so the generator receives
                // midnight boundaries read at click time, not at card creation.
                DateTime fin = dtAu.Value.Date;

                // Only this card's cursor changes. Both the success and error paths set it back to
                // the hand before any message box appears.
                card.Cursor = Cursors.WaitCursor;
                try
                {
                    // Exceptions from the generator and from opening the file below both land in
                    // the catch and are reported as a generation error.
                    string chemin = await cardGen(debut, fin);
                    card.Cursor = Cursors.Hand;

                    string periodeInfo = usePeriode ? $"\nPeriode : {debut:dd/MM/yyyy} au {fin:dd/MM/yyyy}" : "\n(Etat actuel du stock)";
                    var res = MessageBox.Show(
                        $"Rapport \"{title}\" genere !{periodeInfo}\n\n{Path.GetFileName(chemin)}\n\nOuvrir le PDF ?",
                        "Rapport PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    // UseShellExecute set to true lets the shell open the PDF with the application
                    // associated with its extension.
                    if (res == DialogResult.Yes)
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = chemin, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    card.Cursor = Cursors.Hand;
                    UIHelper.ShowError(this, "Erreur generation : " + ex.Message);
                }
            };

            parent.Controls.Add(card);
        }

        // ── Chargement des onglets à la première ouverture ────────────────────
        private void ActiverChargementDiffere(TabControl tabs, Func<Task>[] loaders)
        {
            // Holds the indices of tabs already handled. It lives in this call's closure, so each
            // call gets its own set.
            var loaded = new HashSet<int>();

            async Task ChargerOnglet(int index)
            {
                if (loaded.Contains(index)) return;
                // The index is marked before the loader is awaited, so selecting the same tab
                // again during a load does not start a second one. A loader that throws is never
                // retried, because its index stays in the set.
                loaded.Add(index);
                // A null entry lets a tab opt out of lazy loading; its index is still marked as
                // handled.
                if (loaders[index] == null) return;
                try
                {
                    await loaders[index]();
                }
                catch (Exception ex)
                {
                    // The error is shown in a plain MessageBox, and other tabs can still load
                    // afterwards.
                    MessageBox.Show("Erreur chargement de l'onglet : " + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // The loader is picked from the array by tabs.SelectedIndex, so the array order must
            // match the tab order.
            tabs.SelectedIndexChanged += async (s, e) => await ChargerOnglet(tabs.SelectedIndex);
        }

        // ── Onglet Backup ─────────────────────────────────────────────────────
        private Panel BuildBackupTab()
        {
            var panel = MakeTabPanel();
            // Each block is placed at y, and y is then advanced by the block's height plus a gap.
            // Helpers that take ref y advance it themselves.
            int y = 0;

            AddSectionHeader(panel, "SAUVEGARDE & RESTAURATION", ref y);

            // ── Panneau statut automatique ──
            var autoBackup = Program.ServiceProvider?.GetService<AutoBackupService>();

            // Hauteur agrandie : 110px pour 3 lignes de texte sans chevauchement
            var pAutoStatus = new Panel
            {
                Location = new Point(16, y),
                Size = new Size(584, 110),
                BackColor = Color.FromArgb(240, 253, 244)
            };
            pAutoStatus.Paint += (s, e) =>
            {
                using var pen = new Pen(CardBorder);
                e.Graphics.DrawRectangle(pen, 0, 0, pAutoStatus.Width - 1, pAutoStatus.Height - 1);
            };

            // GetService returns null when AutoBackupService is not registered. The
            // null-conditional access then leaves the two date parts of this text empty instead of
            // throwing.
            var lblAutoStatus = new Label
            {
                Text = $"●  Sauvegarde automatique : Actif\n" +
                       $"Derniere  : {autoBackup?.DerniereSauvegarde:dd/MM/yyyy HH:mm}\n" +
                       $"Prochaine : {autoBackup?.ProchaineSauvegarde:dd/MM/yyyy HH:mm}",
                Location = new Point(16, 12),
                Size = new Size(440, 88),
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(22, 101, 52),
                BackColor = Color.Transparent
            };

            var btnForcer = new Button
            {
                Text = "Forcer maintenant",
                Location = new Point(460, 35),
                Size = new Size(112, 38),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(34, 197, 94),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnForcer.FlatAppearance.BorderSize = 0;

            pAutoStatus.Controls.Add(lblAutoStatus);
            pAutoStatus.Controls.Add(btnForcer);
            panel.Controls.Add(pAutoStatus);
            // 118 is the 110 px status panel plus an 8 px gap.
            y += 118;

            // ── Grille des sauvegardes ──
            AddSubHeader(panel, "SAUVEGARDES DISPONIBLES", ref y);

            // The grid is read-only and selects whole rows. Rows are only added by refreshGrid.
            var dgv = new DataGridView
            {
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 8.5f),
                Location = new Point(16, y),
                Size = new Size(584, 260),
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = DarkColor, ForeColor = Color.White, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Alignment = DataGridViewContentAlignment.MiddleCenter }
            };
            // Path is hidden but holds the full file path that the restore and delete actions read
            // back. Name shows only the file name.
            dgv.Columns.Add("Path", "Chemin"); dgv.Columns["Path"].Visible = false;
            dgv.Columns.Add("Name", "Fichier"); dgv.Columns["Name"].Width = 180;
            dgv.Columns.Add("Date", "Date"); dgv.Columns["Date"].Width = 120;
            dgv.Columns.Add("Size", "Taille (Mo)"); dgv.Columns["Size"].Width = 80;
            dgv.Columns.Add("Desc", "Description"); dgv.Columns["Desc"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // refreshGrid fills only the first five columns. The click handler tells the two
            // action columns apart by index, so their names must stay as declared here. They are
            // button columns, so a click anywhere in the cell raises CellContentClick.
            dgv.Columns.Add(new DataGridViewButtonColumn { Name = "BtnRestore", HeaderText = "", Text = "Restaurer", UseColumnTextForButtonValue = true }); dgv.Columns["BtnRestore"].Width = 110; dgv.Columns["BtnRestore"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgv.Columns.Add(new DataGridViewButtonColumn { Name = "BtnDelete", HeaderText = "", Text = "✕", UseColumnTextForButtonValue = true }); dgv.Columns["BtnDelete"].Width = 50; dgv.Columns["BtnDelete"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            panel.Controls.Add(dgv);
            // 270 is the 260 px grid height plus a 10 px gap.
            y += 270;

            void refreshGrid()
            {
                // Clearing first keeps repeated refreshes from duplicating rows. A listing error
                // leaves the grid empty and is shown.
                dgv.Rows.Clear();
                try
                {
                    // A new scope is created for each refresh and disposed at the end of the try,
                    // so the BackupService instance lasts for one listing only.
                    using var scope = Program.ServiceProvider.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<BackupService>();
                    foreach (var b in svc.ListerSauvegardes())
                    {
                        // Cells are passed in column order, so the values must follow Path, Name,
                        // Date, Size, Desc. Size uses N2 in the current culture, so 12.345 shows
                        // as 12.35 with the local separators.
                        var idx = dgv.Rows.Add(b.CheminFichier, b.NomFichier, b.DateCreation.ToString("dd/MM/yyyy HH:mm"), $"{b.TailleMo:N2}", b.Description);
                        // Mettre en évidence les sauvegardes récentes (< 24h)
                        if (b.DateCreation > DateTime.Now.AddHours(-24))
                        {
                            // The cutoff is relative to DateTime.Now at refresh time. A backup
                            // made 23 hours ago is tinted and one made 25 hours ago is not. The
                            // tint only changes at the next refresh.
                            dgv.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(240, 255, 240);
                        }
                    }
                }
                catch (Exception ex) { UIHelper.ShowError(this, "Erreur liste des sauvegardes : " + ex.Message); }
            }

            btnForcer.Click += async (s, e) =>
            {
                // Without an AutoBackupService the button stays enabled, and clicking it does
                // nothing.
                if (autoBackup == null) return;
                // The button stays disabled for the whole operation, which blocks a second forced
                // backup while one is awaited.
                btnForcer.Enabled = false;
                btnForcer.Text = "Sauvegarde...";
                try
                {
                    await autoBackup.ForcerSauvegardeAsync();
                    btnForcer.Text = "OK !";
                    // After a forced backup the label switches to a single-line layout with the
                    // updated dates, replacing the three-line text set at creation.
                    lblAutoStatus.Text = $"Actif  |  Derniere : {autoBackup.DerniereSauvegarde:dd/MM/yyyy HH:mm}  |  Prochaine : {autoBackup.ProchaineSauvegarde:dd/MM/yyyy HH:mm}";
                    refreshGrid();
                    // Keeps "OK !" visible for 1.5 s before the text is reset. The button stays
                    // disabled during that time.
                    await Task.Delay(1500);
                }
                catch (Exception ex)
                {
                    UIHelper.ShowError(this, "Erreur : " + ex.Message);
                }
                // These two lines run after both success and failure, because the catch does not
                // return.
                btnForcer.Enabled = true;
                btnForcer.Text = "Forcer maintenant";
            };

            // ── Panneau de boutons avec feedback visuel ──
            var pButtons = new Panel { Location = new Point(16, y), Size = new Size(584, 60), BackColor = Color.Transparent };

            // FlatAppearance = { BorderSize = 0 } in the initializer sets a property on the
            // existing FlatAppearance object rather than assigning a new one.
            var btnSave = new Button
            {
                Text = "+ Sauvegarder",
                Location = new Point(0, 5), Size = new Size(180, 50),
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                BackColor = GreenColor, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
            btnSave.Click += async (s, e) =>
            {
                // Demander une description à l'utilisateur
                string description = "Sauvegarde manuelle";
                // The description dialog is built for each click and disposed when the handler
                // leaves its scope.
                using var inputForm = new Form
                {
                    Text = "Nouvelle sauvegarde",
                    ClientSize = new Size(420, 150),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false, MinimizeBox = false,
                    BackColor = ContentBg
                };
                inputForm.Controls.Add(new Label
                {
                    Text = "Description (optionnel) :",
                    Font = new Font("Segoe UI", 10f),
                    ForeColor = TextPrimary,
                    Location = new Point(20, 12),
                    AutoSize = true
                });
                var txtDescription = new TextBox
                {
                    Text = description,
                    Font = new Font("Segoe UI", 11f),
                    Location = new Point(20, 38),
                    Size = new Size(380, 30),
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White
                };

                // Boutons alignés : Annuler à gauche (x=130), Sauvegarder à droite (x=240 → fin à 400)
                var btnYes = new Button
                {
                    Text = "Sauvegarder", DialogResult = DialogResult.OK,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    Size = new Size(160, 40), Location = new Point(240, 85),
                    BackColor = GreenColor, ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
                };
                btnYes.FlatAppearance.BorderSize = 0;
                var btnNo = new Button
                {
                    Text = "Annuler", DialogResult = DialogResult.Cancel,
                    Font = new Font("Segoe UI", 10f),
                    Size = new Size(100, 40), Location = new Point(130, 85),
                    BackColor = Color.White,
                    ForeColor = TextSecondary,
                    FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
                };
                btnNo.FlatAppearance.BorderSize = 1;
                btnNo.FlatAppearance.BorderColor = Color.FromArgb(200, 210, 220);

                inputForm.Controls.Add(txtDescription);
                inputForm.Controls.Add(btnYes);
                inputForm.Controls.Add(btnNo);
                // AcceptButton and CancelButton make Enter confirm and Escape cancel. The buttons'
                // DialogResult values close the modal dialog and become the ShowDialog result.
                inputForm.AcceptButton = btnYes;
                inputForm.CancelButton = btnNo;
                // Selecting the default text lets the user type a replacement without clearing it
                // first.
                txtDescription.SelectAll();

                // Cancel, Escape or the window's close box return something other than OK, and no
                // backup is made.
                if (inputForm.ShowDialog(this) != DialogResult.OK) return;
                // An empty or whitespace-only entry falls back to the default description, so the
                // service never receives a blank one.
                description = string.IsNullOrWhiteSpace(txtDescription.Text) ? "Sauvegarde manuelle" : txtDescription.Text;

                // Feedback visuel : désactiver + changer le texte du bouton
                btnSave.Enabled = false;
                // The original caption is saved so that both the success and error paths can
                // restore it.
                var oldText = btnSave.Text;
                btnSave.Text = "Sauvegarde en cours...";
                btnSave.BackColor = Color.FromArgb(100, 116, 139);
                this.Cursor = Cursors.WaitCursor;

                try
                {
                    // The scope stays alive until the end of the try block. The same service
                    // instance can therefore still be used for OuvrirDossier after the user
                    // answers.
                    using var scope = Program.ServiceProvider.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<BackupService>();
                    var chemin = await svc.SauvegarderAsync(description);

                    // UI state is restored before the message box, so the form looks idle while
                    // the dialog waits for an answer.
                    this.Cursor = Cursors.Default;
                    btnSave.Enabled = true;
                    btnSave.Text = oldText;
                    btnSave.BackColor = GreenColor;

                    // Bytes are divided by 1024 twice to get megabytes, so 5,242,880 bytes shows
                    // as 5.00 Mo. If the file cannot be read here, the exception goes to the catch
                    // and is reported as a backup error.
                    var fileSize = new FileInfo(chemin).Length;
                    var result = MessageBox.Show(
                        $"Sauvegarde reussie !\n\n" +
                        $"Fichier : {new FileInfo(chemin).Name}\n" +
                        $"Taille : {fileSize / 1024.0 / 1024.0:N2} Mo\n" +
                        $"Emplacement : {new FileInfo(chemin).DirectoryName}\n\n" +
                        $"Ouvrir le dossier ?",
                        "Sauvegarde terminee",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);

                    if (result == DialogResult.Yes)
                        svc.OuvrirDossier();

                    // The grid is refreshed only after the message box closes, so the new backup
                    // appears at that point.
                    refreshGrid();
                }
                catch (Exception ex)
                {
                    this.Cursor = Cursors.Default;
                    btnSave.Enabled = true;
                    btnSave.Text = oldText;
                    btnSave.BackColor = GreenColor;
                    UIHelper.ShowError(this, "Erreur lors de la sauvegarde :\n" + ex.Message);
                }
            };

            // Bouton Restaurer depuis fichier externe
            var btnRestoreExt = new Button
            {
                Text = "📂 Restaurer depuis un fichier .bak",
                Location = new Point(190, 5), Size = new Size(320, 50),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = AmberColor, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
            btnRestoreExt.Click += async (s, e) =>
            {
                // Ouvrir le dossier des sauvegardes par défaut
                var backupDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "MobileStore", "Sauvegardes");

                // The dialog opens in Documents\MobileStore\Sauvegardes when that folder exists,
                // and in Documents otherwise. The filter lists .bak files first, with an all-files
                // option.
                using var openDlg = new OpenFileDialog
                {
                    Title = "Choisir un fichier de sauvegarde (.bak)",
                    Filter = "Sauvegardes SQL Server (*.bak)|*.bak|Tous les fichiers (*.*)|*.*",
                    InitialDirectory = Directory.Exists(backupDir) ? backupDir : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };
                // A chosen file goes through the same RestaurerDepuisFichier as the grid's restore
                // button.
                if (openDlg.ShowDialog() != DialogResult.OK) return;

                await RestaurerDepuisFichier(openDlg.FileName);
            };

            var btnRefresh = new Button
            {
                Text = "Actualiser", Location = new Point(80, 0), Size = new Size(15, 15),
                Visible = false // caché — raccourci clavier si besoin
            };

            var btnOpenFolder = new Button
            {
                Text = "Ouvrir dossier",
                Location = new Point(490, 5), Size = new Size(94, 46),
                Font = new Font("Segoe UI", 9.5f),
                BackColor = DarkColor, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
            btnOpenFolder.Click += (s, e) =>
            {
                // Resolves its own short-lived scope, like the other backup actions.
                using var scope = Program.ServiceProvider.CreateScope();
                scope.ServiceProvider.GetRequiredService<BackupService>().OuvrirDossier();
            };

            pButtons.Controls.Add(btnSave);
            pButtons.Controls.Add(btnRestoreExt);
            pButtons.Controls.Add(btnRefresh);
            pButtons.Controls.Add(btnOpenFolder);
            panel.Controls.Add(pButtons);
            // 66 is the 60 px button panel plus a 6 px gap.
            y += 66;

            AddInfoLabel(panel, "⚠  Les sauvegardes automatiques sont activées au démarrage et tous les matins à 02h00. Seules les 30 dernières sont conservées.", 16, ref y);

            dgv.CellContentClick += async (s, e) =>
            {
                // RowIndex is -1 for header clicks, which have no row behind them.
                if (e.RowIndex < 0) return;
                var path = dgv.Rows[e.RowIndex].Cells["Path"].Value?.ToString() ?? "";
                // A row with no path in the hidden column is ignored, so neither action runs on
                // it.
                if (string.IsNullOrWhiteSpace(path)) return;

                // Clicks on the data columns match neither index and fall through both branches.
                if (e.ColumnIndex == dgv.Columns["BtnRestore"].Index)
                {
                    await RestaurerDepuisFichier(path);
                }
                else if (e.ColumnIndex == dgv.Columns["BtnDelete"].Index)
                {
                    var fileName = Path.GetFileName(path);
                    // Deletion asks for confirmation here, while restore hands the path straight
                    // to RestaurerDepuisFichier.
                    if (!UIHelper.Confirm($"Supprimer la sauvegarde :\n{fileName} ?", "Confirmation")) return;
                    try
                    {
                        using var scope = Program.ServiceProvider.CreateScope();
                        scope.ServiceProvider.GetRequiredService<BackupService>().SupprimerSauvegarde(path);
                        // The refresh runs only after a successful delete, so the grid is left
                        // unchanged when the service throws.
                        refreshGrid();
                    }
                    catch (Exception ex) { UIHelper.ShowError(this, "Erreur suppression : " + ex.Message); }
                }
            };

            // Rafraîchir au chargement de l'onglet (pas seulement à la création)
            OnTabReady(() =>
            {
                // refreshGrid is synchronous, so the callback returns an already completed task to
                // fit the Func<Task> shape.
                refreshGrid();
                return Task.CompletedTask;
            });
            return panel;
        }

        // ── Onglet Paramètres ─────────────────────────────────────────────────
        private Panel BuildParametresTab()
        {
            var scroll = MakeTabPanel();
            int y = 0;
            // w is the row width and rh the row height. lw is both the label width and the x of
            // each input, and fw is the input width. With these values an input spans x 220 to 560
            // inside a 584 px row.
            int w = 584, rh = 44, lw = 220, fw = 340;

            TextBox MakeTextBox(string value = "")
            {
                return new TextBox
                {
                    Text = value,
                    Font = new Font("Segoe UI", 10f),
                    Size = new Size(fw, 28),
                    BackColor = Color.FromArgb(248, 250, 252),
                    BorderStyle = BorderStyle.FixedSingle,
                    ForeColor = TextPrimary
                };
            }

            ComboBox MakeCombo(params string[] items)
            {
                var cmb = new ComboBox
                {
                    Font = new Font("Segoe UI", 10f),
                    Size = new Size(fw, 28),
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    BackColor = Color.White
                };
                cmb.Items.AddRange(items);
                // Selecting the first item keeps a combo from showing a blank value before the
                // settings load.
                if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
                return cmb;
            }

            // The local function captures y, while the header helpers take it by ref, so both
            // advance the same offset. Rows and headers are therefore laid out in exactly the
            // order these calls are made, each row adding rh.
            Panel AddRow(string label, Control input)
            {
                var row = MakeRow(0, y, w, rh);
                AddLabel(row, label, lw);
                input.Location = new Point(lw, 8);
                row.Controls.Add(input);
                scroll.Controls.Add(row);
                y += rh;
                return row;
            }

            AddSectionHeader(scroll, "PARAMETRES DE LA BOUTIQUE", ref y);

            // ── Fiscalité ──
            AddSubHeader(scroll, "FISCALITE", ref y);

            var chkTVA = new CheckBox { Text = "Appliquer la TVA", Font = new Font("Segoe UI", 10f), AutoSize = true };
            var rowTVA = AddRow("TVA :", chkTVA);

            // The status badge sits at x 400 (lw + 180), to the right of the checkbox. It is 120
            // px wide, so it ends at 520 inside the row.
            var pTVAStatus = new Panel { Location = new Point(lw + 180, 8), Size = new Size(120, 26) };
            var lblTVAStatus = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            pTVAStatus.Controls.Add(lblTVAStatus);
            // The border colour is read from chkTVA on every paint: a green shade when checked, a
            // red shade otherwise.
            pTVAStatus.Paint += (s, e) =>
            {
                using var pen = new Pen(chkTVA.Checked ? Color.FromArgb(187, 247, 208) : Color.FromArgb(254, 202, 202));
                e.Graphics.DrawRectangle(pen, 0, 0, pTVAStatus.Width - 1, pTVAStatus.Height - 1);
            };
            rowTVA.Controls.Add(pTVAStatus);

            void MajStatutTVA()
            {
                bool actif = chkTVA.Checked;
                lblTVAStatus.Text = actif ? "● Activée" : "○ Désactivée";
                lblTVAStatus.ForeColor = actif ? GreenColor : RedColor;
                pTVAStatus.BackColor = actif ? Color.FromArgb(240, 253, 244) : Color.FromArgb(254, 242, 242);
                // Invalidate requests a repaint, so the Paint handler above redraws the border in
                // the colour that matches the new state.
                pTVAStatus.Invalidate();
            }
            // CheckedChanged fires only when the value actually changes. That is why loading also
            // calls MajStatutTVA at the end; loading false into an unchecked box would otherwise
            // leave the status label empty.
            chkTVA.CheckedChanged += (s, e) => MajStatutTVA();

            var txtTVA = MakeTextBox();
            AddRow("Taux de TVA (%) :", txtTVA);
            var txtRegime = MakeTextBox();
            AddRow("Régime fiscal :", txtRegime);
            var txtNINEA = MakeTextBox();
            AddRow("NINEA :", txtNINEA);

            // ── Stock ──
            AddSubHeader(scroll, "STOCK", ref y);

            var cmbMeth = MakeCombo("CUMP", "PUMP");
            AddRow("Méthode de valorisation :", cmbMeth);
            // "5" and "90" show until loading replaces them, and they match the defaults passed to
            // GetIntAsync.
            var txtSeuil = MakeTextBox("5");
            AddRow("Seuil d'alerte stock bas :", txtSeuil);
            var txtDormant = MakeTextBox("90");
            AddRow("Jours avant stock dormant :", txtDormant);

            // ── Vente ──
            AddSubHeader(scroll, "VENTE", ref y);

            var cmbDevise = MakeCombo("FCFA", "EUR", "USD");
            AddRow("Devise :", cmbDevise);
            var txtRemMax = MakeTextBox();
            AddRow("Remise maximale :", txtRemMax);
            var chkAutoRecu = new CheckBox { Text = "Imprimer le reçu automatiquement", Font = new Font("Segoe UI", 10f), AutoSize = true };
            AddRow("Reçu :", chkAutoRecu);
            var txtFooter = MakeTextBox();
            AddRow("Pied de page du reçu :", txtFooter);

            // ── Export ──
            AddSubHeader(scroll, "EXPORT", ref y);

            var txtPdfDir = MakeTextBox();
            // The box is 40 px shorter, so it ends at 520. The 36 px browse button at x 524 (220 +
            // 340 - 36) then fits after it with a 4 px gap.
            txtPdfDir.Width = fw - 40;
            var rowPdf = AddRow("Dossier export PDF :", txtPdfDir);
            var btnBrowse = new Button
            {
                Text = "...",
                Location = new Point(lw + fw - 36, 8), Size = new Size(36, 28),
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
            };
            btnBrowse.Click += (s, e) =>
            {
                // A cancelled folder dialog leaves the current path unchanged.
                using var dlg = new FolderBrowserDialog();
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtPdfDir.Text = dlg.SelectedPath;
            };
            rowPdf.Controls.Add(btnBrowse);

            async Task ChargerParametresAsync()
            {
                try
                {
                    var p = await _parametreService.ChargerParametresBoutiqueAsync();
                    chkTVA.Checked = p.TVAActive;
                    // The rate is stored as a fraction and shown as a percentage: 0.18 becomes
                    // "18" and 0.155 becomes "15.5". The invariant culture keeps a dot as the
                    // separator whatever the system locale.
                    txtTVA.Text = (p.TauxTVA * 100m).ToString("0.##", CultureInfo.InvariantCulture);
                    txtRegime.Text = p.RegimeFiscal;
                    txtNINEA.Text = p.NINEA ?? "";

                    // A stored value that is not in the list leaves SelectedIndex at -1, and the
                    // next line then selects the first item.
                    cmbMeth.SelectedItem = await _parametreService.GetAsync("MethodeValorisation", "CUMP");
                    if (cmbMeth.SelectedIndex < 0) cmbMeth.SelectedIndex = 0;

                    txtSeuil.Text = (await _parametreService.GetIntAsync("SeuilAlerteBas", 5)).ToString();
                    txtDormant.Text = (await _parametreService.GetIntAsync("JoursStockDormant", 90)).ToString();

                    cmbDevise.SelectedItem = p.Devise;
                    // The same fallback applies to the currency: an unknown stored value selects
                    // FCFA, the first item.
                    if (cmbDevise.SelectedIndex < 0) cmbDevise.SelectedIndex = 0;

                    txtRemMax.Text = p.RemiseMax.ToString("0.##", CultureInfo.InvariantCulture);
                    // The setting is off when the key is missing.
                    chkAutoRecu.Checked = await _parametreService.GetBoolAsync("ImpressionAutoRecu", false);
                    txtPdfDir.Text = p.DossierExportPDF;
                    // A null footer shows the default thank-you text.
                    txtFooter.Text = p.PiedDePageRecu ?? "Merci pour votre achat !";
                    MajStatutTVA();
                }
                catch (Exception ex)
                {
                    // After a failure partway through, fields already assigned keep their loaded
                    // values and the rest keep their initial ones.
                    MessageBox.Show("Impossible de charger les paramètres : " + ex.Message, "Paramètres", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            // Loading is registered through OnTabReady instead of running now, so the fields show
            // their initial defaults until it runs.
            OnTabReady(ChargerParametresAsync);
            return scroll;
        }
    }
}
