/*
 * Builds two screens inside panelContent: an IMEI lookup and a five-tab administration area, with
 * the backup tab built here in full. LoadAdmin gets one loader delegate from each tab builder and
 * runs a loader only the first time its tab is selected. The backup tab resolves a new
 * BackupService from a fresh DI scope for each action. Saving, deleting and forcing a backup each
 * call the shared refreshGrid closure afterwards. Restores from the toolbar or from a grid row
 * both go through RestaurerDepuisFichier, which asks twice, restores, then relaunches the
 * executable and exits.
 */
using MobileStore.Business.Services;
using MobileStore.UI.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
    /// <summary>
    /// Adds a search box, a button and a bordered panel. The lookup result appears in a message
    /// box, not in the panel, which only ever holds the hint label.
    /// </summary>
    private void LoadIMEI()
    {
        var txt = new TextBox
        {
            Size = new Size(400, 34),
            Location = new Point(0, 0),
            Font = new Font("Segoe UI", 13F),
            PlaceholderText = "Entrez le numéro IMEI…"
        };
        // x = 410 is the text box width of 400 plus a 10-pixel gap.
        var btn = UIHelper.MakeButton("Rechercher", 410, 0, 140, SidebarActive);
        btn.Click += async (s, e) =>
        {
            // Empty or whitespace input sends no query.
            if (string.IsNullOrWhiteSpace(txt.Text)) return;
            try
            {
                // Only the input is trimmed and the match is exact, so a stored number that
                // differs in spacing or format is reported as not found.
                var r = await _uow.IMEIs.FirstOrDefaultAsync(i => i.NumeroIMEI == txt.Text.Trim());
                // A hit shows number, status and article id; a miss shows a warning instead of an
                // error.
                if (r != null) MessageBox.Show($"IMEI : {r.NumeroIMEI}\nStatut : {r.Statut}\nArticle ID : {r.ArticleId}"); else MessageBox.Show("IMEI non trouvé.", "Recherche", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex) { UIHelper.ShowError(this, ex.Message); }
        };
        panelContent.Controls.AddRange(new Control[] { txt, btn });

        // The size comes from panelContent's client size at build time minus fixed margins (56
        // wide, 130 high). The four-side anchor then keeps those margins when the window is
        // resized. y = 50 leaves room below the 34-pixel search row.
        var res = new Panel { Location = new Point(0, 50), Size = new Size(panelContent.ClientSize.Width - 56, panelContent.ClientSize.Height - 130), BackColor = Color.White, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        // The border is drawn at Width-1 and Height-1 because a one-pixel rectangle of full size
        // would put its right and bottom edges just outside the panel.
        res.Paint += (s, e) => { using var pen = new Pen(CardBorder); e.Graphics.DrawRectangle(pen, 0, 0, res.Width - 1, res.Height - 1); };
        res.Controls.Add(new Label { Text = "Entrez un IMEI pour voir l'historique complet", Font = new Font("Segoe UI", 11F), ForeColor = TextSecondary, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        panelContent.Controls.Add(res);
    }

    // ════════════════════════════════════════════════════════════
    // ADMINISTRATION
    // ════════════════════════════════════════════════════════════
    private void LoadAdmin()
    {
        // Construit les 5 onglets + TabControl puis declenche le chargement du 1er onglet.
        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10F),
            Padding = new Point(14, 6)
        };
        // The order of these pages must match both the loaders array and the AddRange call,
        // because SelectedIndex is used directly as the loader index.
        var tabParam = new TabPage("Parametres") { BackColor = ContentBg };
        var tabUsers = new TabPage("Utilisateurs") { BackColor = ContentBg };
        var tabInfo = new TabPage("Info boutique") { BackColor = ContentBg };
        var tabAudit = new TabPage("Journal d'audit") { BackColor = ContentBg };
        var tabBackup = new TabPage("Sauvegardes") { BackColor = ContentBg };

        // Chaque method Build... retourne un Func<Task> qui charge les donnees de l'onglet (lazy-load au 1er select).
        var loaders = new Func<Task>[5];
        // Each builder creates its controls now; only the data loading waits in the returned
        // delegate.
        loaders[0] = BuildTabParametres(tabParam);
        loaders[1] = BuildTabUtilisateurs(tabUsers);
        loaders[2] = BuildTabInfoBoutique(tabInfo);
        loaders[3] = BuildTabAudit(tabAudit);
        loaders[4] = BuildTabSauvegardes(tabBackup);

        // Indices 0 to 4 here line up with loaders[0] to loaders[4].
        tabs.TabPages.AddRange(new[] { tabParam, tabUsers, tabInfo, tabAudit, tabBackup });
        panelContent.Controls.Add(tabs);

        // Indices whose loader has started. The set is never cleared, so coming back to a tab does
        // not reload it.
        var loaded = new HashSet<int>();

        async Task ChargerOnglet(int idx)
        {
            // SelectedIndex is -1 when no tab is selected, which would otherwise index outside the
            // array.
            if (idx >= 0 && !loaded.Contains(idx))
            {
                // The index is marked before awaiting, so a second selection during a slow load
                // does not start it twice. A loader that throws is therefore never retried.
                loaded.Add(idx);
                await loaders[idx]();
            }
        }

        // The handler is an async void lambda, so an exception from a loader is not caught here.
        tabs.SelectedIndexChanged += async (s, e) => await ChargerOnglet(tabs.SelectedIndex);

        // Loads the first tab, which is shown when the control appears. The loaded set stops a
        // later selection event for index 0 from loading it again.
        _ = ChargerOnglet(0);
    }

    // ════════════════════════════════════════════════════════════
    // SAUVEGARDES
    // ════════════════════════════════════════════════════════════

    private Func<Task> BuildTabSauvegardes(TabPage tab)
    {
        // Declared early so the Forcer handler can capture it. It is assigned further down, before
        // any click handler can run, because handlers only fire after this method returns.
        Action refreshGrid = null!;

        // Boutons d'action
        var pBtns = new Panel { Dock = DockStyle.Top, Height = 55, Padding = new Padding(5) };
        // The x positions 5, 245 and 485 each equal the previous x plus its width plus 10.
        var btnSave = UIHelper.MakeButton("Sauvegarder maintenant", 5, 8, 230, GreenColor);
        pBtns.Controls.Add(btnSave);
        var btnRestore = UIHelper.MakeButton("Restaurer depuis fichier", 245, 8, 230, SidebarActive);
        pBtns.Controls.Add(btnRestore);
        var btnDossier = UIHelper.MakeOutlineButton("Ouvrir le dossier", 485, 8, 180, Color.FromArgb(100, 116, 139));
        pBtns.Controls.Add(btnDossier);

        // Info
        var lblInfo = new Label
        {
            Text = $"Emplacement : {DossierSauvegardes()}     Format : .bak (SQL Server natif, compresse)",
            Font = new Font("Segoe UI", 9F),
            ForeColor = Color.FromArgb(120, 130, 140),
            Dock = DockStyle.Top,
            Height = 28,
            Padding = new Padding(5, 6, 0, 0)
        };

        // Auto-backup status
        var pAutoStatus = new Panel { Dock = DockStyle.Top, Height = 65, Padding = new Padding(5) };
        pAutoStatus.Paint += (s, e) => { using var pen = new Pen(CardBorder); e.Graphics.DrawRectangle(pen, 0, 0, pAutoStatus.Width - 1, pAutoStatus.Height - 1); };
        pAutoStatus.Controls.Add(new Label
        {
            Text = "SAUVEGARDE AUTOMATIQUE",
            Font = new Font("Segoe UI", 8F, FontStyle.Bold),
            ForeColor = TextSecondary,
            Location = new Point(10, 6),
            AutoSize = true
        });

        AutoBackupService? autoBackup = null;
        // If the service cannot be resolved, autoBackup stays null. The panel then shows "Inactif"
        // and the Forcer button does nothing.
        try { autoBackup = Program.ServiceProvider.GetRequiredService<AutoBackupService>(); } catch { }
        // == true maps a null service to false.
        bool autoActif = autoBackup?.EstActif == true;
        // The text is computed once; only a successful Forcer run updates it afterwards.
        var lblAutoStatus = new Label
        {
            Text = autoActif
                ? $"Actif  |  Derniere : {autoBackup?.DerniereSauvegarde?.ToString("dd/MM/yyyy HH:mm") ?? "Aucune"}  |  Prochaine : {autoBackup?.ProchaineSauvegarde?.ToString("dd/MM/yyyy HH:mm") ?? "..."}"
                : "Inactif",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = autoActif ? GreenColor : RedColor,
            Location = new Point(10, 26),
            AutoSize = true
        };
        pAutoStatus.Controls.Add(lblAutoStatus);

        var btnForcer = UIHelper.MakeButton("Forcer maintenant", 500, 16, 170, SidebarActive);
        btnForcer.Click += async (s, e) =>
        {
            if (autoBackup == null) return;
            // Disabling the button prevents overlapping forced backups while one is running.
            btnForcer.Enabled = false; btnForcer.Text = "Sauvegarde...";
            try
            {
                await autoBackup.ForcerSauvegardeAsync();
                // The service keeps its error instead of throwing it, so it is raised here for the
                // error box below.
                if (autoBackup.DerniereErreur != null) throw new InvalidOperationException(autoBackup.DerniereErreur);
                btnForcer.Text = "OK !";
                // A null date formats as an empty string here, not "Aucune" as in the initial
                // text.
                lblAutoStatus.Text = $"Actif  |  Derniere : {autoBackup.DerniereSauvegarde:dd/MM/yyyy HH:mm}  |  Prochaine : {autoBackup.ProchaineSauvegarde:dd/MM/yyyy HH:mm}";
                refreshGrid();
                // Leaves "OK !" visible for 1.5 s before the reset below.
                await Task.Delay(1500);
            }
            catch (Exception ex) { UIHelper.ShowError(this, $"Erreur : {ex.Message}"); }
            // Runs after both success and failure, because the catch does not rethrow.
            btnForcer.Enabled = true; btnForcer.Text = "Forcer maintenant";
        };
        pAutoStatus.Controls.Add(btnForcer);

        // Liste des sauvegardes
        var dgv = UIHelper.MakeDataGrid();
        dgv.Dock = DockStyle.Fill;
        // The hidden Path column holds the full file path read by the cell-click handler. Values
        // are added in this column order.
        dgv.Columns.AddRange(new DataGridViewColumn[]
        {
            new DataGridViewTextBoxColumn { Name = "Path", Visible = false },
            new DataGridViewTextBoxColumn { Name = "Fichier", HeaderText = "Fichier", Width = 280 },
            new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date de creation", Width = 160 },
            new DataGridViewTextBoxColumn { Name = "Taille", HeaderText = "Taille (Mo)", Width = 100 },
            new DataGridViewTextBoxColumn { Name = "Desc", HeaderText = "Description", Width = 250 },
            new DataGridViewButtonColumn { Name = "BtnRestore", HeaderText = "", Text = "Restaurer", Width = 90, UseColumnTextForButtonValue = true },
            new DataGridViewButtonColumn { Name = "BtnDelete", HeaderText = "", Text = "Supprimer", Width = 90, UseColumnTextForButtonValue = true }
        });

        // The Fill grid is added first and pBtns last. WinForms docks the last-added control
        // first, so the stack from top reads: buttons, info line, auto status, then the grid
        // filling the rest.
        tab.Controls.Add(dgv);
        tab.Controls.Add(pAutoStatus);
        tab.Controls.Add(lblInfo);
        tab.Controls.Add(pBtns);

        // Refresh grid
        refreshGrid = () =>
        {
            // The grid is cleared before listing. If listing throws, the grid stays empty and the
            // error is shown.
            dgv.Rows.Clear();
            try
            {
                // Each refresh gets its own scope, disposed when the lambda ends.
                using var scope = Program.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<BackupService>();
                var sauvegardes = svc.ListerSauvegardes();
                foreach (var sauvegarde in sauvegardes)
                {
                    // Rows.Add returns the new row's index, used next for styling.
                    int idx = dgv.Rows.Add(sauvegarde.CheminFichier, sauvegarde.NomFichier, sauvegarde.DateCreation.ToString("dd/MM/yyyy HH:mm"), $"{sauvegarde.TailleMo:N2}", sauvegarde.Description);
                    // Backups from the last 24 hours are tinted green. At 10:00, one made
                    // yesterday at 11:00 is tinted; one made at 09:00 is not.
                    if (sauvegarde.DateCreation > DateTime.Now.AddHours(-24)) dgv.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(240, 255, 240);
                }
            }
            catch (Exception ex) { UIHelper.ShowError(this, "Erreur liste des sauvegardes : " + ex.Message); }
        };

        // ── Sauvegarder ────────────────
        btnSave.Click += async (s, e) =>
        {
            // Demander description
            string description = "Sauvegarde manuelle";
            // A modal prompt built in code, prefilled with the default description.
            using var inputForm = new Form
            {
                Text = "Nouvelle sauvegarde",
                ClientSize = new Size(420, 150),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                BackColor = ContentBg
            };
            inputForm.Controls.Add(new Label { Text = "Description (optionnel) :", Font = new Font("Segoe UI", 10F), ForeColor = TextPrimary, Location = new Point(20, 12), AutoSize = true });
            var txtDesc = new TextBox { Text = description, Font = new Font("Segoe UI", 11F), Location = new Point(20, 38), Size = new Size(380, 30), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            inputForm.Controls.Add(txtDesc);
            var btnOk = new Button { Text = "Sauvegarder", DialogResult = DialogResult.OK, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Size = new Size(160, 40), Location = new Point(240, 85), BackColor = GreenColor, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnOk.FlatAppearance.BorderSize = 0;
            inputForm.Controls.Add(btnOk);
            var btnCancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, Font = new Font("Segoe UI", 10F), Size = new Size(100, 40), Location = new Point(130, 85), BackColor = Color.White, ForeColor = Color.FromArgb(100, 116, 139), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnCancel.FlatAppearance.BorderSize = 1; btnCancel.FlatAppearance.BorderColor = Color.FromArgb(200, 210, 220);
            inputForm.Controls.Add(btnCancel);
            // Enter confirms and Escape cancels.
            inputForm.AcceptButton = btnOk;
            inputForm.CancelButton = btnCancel;
            // Selecting the text lets typing replace the default at once.
            txtDesc.SelectAll();

            // Any result other than OK, including closing the window, cancels the backup.
            if (inputForm.ShowDialog(this) != DialogResult.OK) return;
            // A blank description falls back to the default.
            description = string.IsNullOrWhiteSpace(txtDesc.Text) ? "Sauvegarde manuelle" : txtDesc.Text;

            // Lancer sauvegarde
            btnSave.Enabled = false;
            // The original text is kept so both the success and error paths can restore it.
            var oldText = btnSave.Text; btnSave.Text = "Sauvegarde en cours..."; btnSave.BackColor = Color.FromArgb(100, 116, 139);
            Cursor = Cursors.WaitCursor;
            try
            {
                using var scope = Program.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<BackupService>();
                var cheminFichier = await svc.SauvegarderAsync(description);
                // The button and cursor are restored before the modal result box, which blocks
                // until answered.
                Cursor = Cursors.Default;
                btnSave.Enabled = true; btnSave.Text = oldText; btnSave.BackColor = GreenColor;

                // The size is read from the file on disk: 5 242 880 bytes / 1024 / 1024 gives 5.00
                // Mo.
                var fi = new FileInfo(cheminFichier);
                var r = MessageBox.Show(
                    $"Sauvegarde reussie !\n\n" +
                    $"Fichier : {fi.Name}\n" +
                    $"Taille : {fi.Length / 1024.0 / 1024.0:N2} Mo\n" +
                    $"Emplacement : {fi.DirectoryName}\n\n" +
                    $"Ouvrir le dossier ?",
                    "Sauvegarde terminee", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes) svc.OuvrirDossier();
                refreshGrid();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                btnSave.Enabled = true; btnSave.Text = oldText; btnSave.BackColor = GreenColor;
                UIHelper.ShowError(this, $"Erreur lors de la sauvegarde :\n{ex.Message}");
            }
        };

        // ── Restaurer depuis fichier ────────────────
        btnRestore.Click += async (s, e) =>
        {
            // Opens in the backup folder when it exists, otherwise in Documents.
            var dossier = DossierSauvegardes();
            using var ofd = new OpenFileDialog
            {
                Title = "Choisir un fichier de sauvegarde (.bak)",
                Filter = "Sauvegardes SQL Server (*.bak)|*.bak|Tous les fichiers (*.*)|*.*",
                InitialDirectory = Directory.Exists(dossier) ? dossier : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            // Cancelling the file dialog leaves everything unchanged.
            if (ofd.ShowDialog() != DialogResult.OK) return;
            await RestaurerDepuisFichier(ofd.FileName);
        };

        // ── Ouvrir dossier ────────────────
        btnDossier.Click += (s, e) =>
        {
            try
            {
                using var scope = Program.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<BackupService>();
                svc.OuvrirDossier();
            }
            catch { }
        };

        // ── Cell click (Restaurer/Supprimer) ────────────────
        dgv.CellClick += async (s, e) =>
        {
            // Row index -1 is the header row.
            if (e.RowIndex < 0) return;
            // A row without a path is ignored.
            string path = dgv.Rows[e.RowIndex].Cells["Path"].Value?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(path)) return;

            // The named columns are turned into indices; clicks on any other column do nothing.
            if (e.ColumnIndex == dgv.Columns["BtnRestore"].Index)
                await RestaurerDepuisFichier(path);
            else if (e.ColumnIndex == dgv.Columns["BtnDelete"].Index)
            {
                string fn = Path.GetFileName(path);
                // Deletion requires confirmation; declining returns without touching the file.
                if (!UIHelper.Confirm($"Supprimer la sauvegarde :\n{fn} ?", "Confirmation")) return;
                try
                {
                    using var scope = Program.ServiceProvider.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<BackupService>();
                    svc.SupprimerSauvegarde(path);
                    refreshGrid();
                }
                catch (Exception ex) { UIHelper.ShowError(this, $"Erreur suppression : {ex.Message}"); }
            }
        };

        // The loader only refreshes the list. It wraps that synchronous work in a completed task
        // to fit the Func<Task> signature.
        return () => { refreshGrid(); return Task.CompletedTask; };
    }

    /// <summary>
    /// Shared by the file-picker button and the grid's Restaurer buttons. Nothing is restored
    /// unless the file exists and both prompts are answered Yes.
    /// </summary>
    private async Task RestaurerDepuisFichier(string fichierBak)
    {
        if (!File.Exists(fichierBak)) { UIHelper.ShowError(this, "Le fichier de sauvegarde est introuvable."); return; }

        string nom = Path.GetFileName(fichierBak);
        // The date shown is the file system's creation time, which can differ from the date listed
        // in the grid.
        var fi = new FileInfo(fichierBak);

        var confirm = MessageBox.Show(
            $"ATTENTION - RESTAURATION DE LA BASE DE DONNEES\n\n" +
            $"Fichier : {nom}\n" +
            $"Date : {fi.CreationTime:dd/MM/yyyy HH:mm}\n" +
            $"Taille : {fi.Length / 1024.0 / 1024.0:N2} Mo\n\n" +
            $"TOUTES les donnees actuelles seront REMPLACEES :\n" +
            $"  - Articles, stocks, prix\n" +
            $"  - Ventes, factures, paiements\n" +
            $"  - Clients, fournisseurs\n" +
            $"  - Reparations, mouvements, inventaires\n" +
            $"  - Parametres et utilisateurs\n\n" +
            $"Cette action est IRREVERSIBLE.\n\n" +
            $"Voulez-vous continuer ?",
            "Restauration", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes) return;

        // A second prompt; answering No at either prompt leaves the database untouched.
        var confirmFinale = MessageBox.Show(
            $"DERNIERE CONFIRMATION\n\n" +
            $"Toutes les donnees actuelles vont etre perdues.\n" +
            $"L'application va redemarrer apres la restauration.\n\n" +
            $"Il est recommande de faire une sauvegarde AVANT de restaurer.\n\n" +
            $"Etes-vous absolument sur ?",
            "Confirmer la restauration", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirmFinale != DialogResult.Yes) return;

        Cursor = Cursors.WaitCursor;
        try
        {
            using var scope = Program.ServiceProvider.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<BackupService>();
            // The scope and service live only for the restore call.
            await svc.RestaurerAsync(fichierBak);

            Cursor = Cursors.Default;
            MessageBox.Show("Restauration reussie !\n\nL'application va redemarrer pour prendre en compte\nles nouvelles donnees.", "Restauration terminee", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // A new instance is started before this one exits, so the app reopens on the restored
            // data without keeping anything loaded from before the restore.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                UseShellExecute = true
            });
            Application.Exit();
        }
        catch (Exception ex)
        {
            // On failure the application keeps running and is not restarted.
            Cursor = Cursors.Default;
            UIHelper.ShowError(this, $"Erreur lors de la restauration :\n\n{ex.Message}");
        }
    }
}
