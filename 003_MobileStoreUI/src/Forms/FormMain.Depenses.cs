/*
 * Builds the expenses screen inside panelContent: a toolbar, a filter strip, four stat cards and a
 * grid, joined by local functions that share the captured controls, the currency and the expense
 * cache. It first reads the shop settings for the currency. It then lays out the controls with
 * layout suspended and ends by calling ChargerDepenses, which fills the day, month and year totals
 * and then runs the filter. Filtering resolves the period, queries the service, rebuilds the grid
 * with each expense in its row Tag, and stores the period in a field. The report button, built
 * before the filter exists, reads that field. Edit and delete hand ChargerDepenses on as the
 * reload step; a new expense hands on LoadDepenses.
 */
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.UI.Helpers;
using System.Windows.Forms;

namespace MobileStore.UI.Forms;

public partial class FormMain
{
    // ================================================================
    //  DÉPENSES
    // ================================================================
    private async Task LoadDepenses()
    {
        var deviseBoutique = await _parametreService.ChargerParametresBoutiqueAsync();
        // A null, empty or blank currency falls back to "FCFA". The value is captured by the
        // Montant header, every amount label and the delete prompt, so it stays fixed until the
        // screen is rebuilt.
        var devise = string.IsNullOrWhiteSpace(deviseBoutique.Devise) ? "FCFA" : deviseBoutique.Devise;
        // Layout stays suspended while the controls are added and is resumed before the awaited
        // data load.
        panelContent.SuspendLayout();
        // Clearing is needed because "Actualiser" calls LoadDepenses again to rebuild the whole
        // screen; without it a second toolbar, filter and grid would stack on the first. The
        // removed controls are disposed, so their handles and fonts do not pile up.
        ClearContent();
        // With no connected user, the id 1 is used; it is only passed on to the edit form.
        int uid = _authService.UtilisateurConnecte?.Id ?? 1;

        // ── Toolbar ──
        var toolbar = MakeToolbar(
            ("+ Nouvelle depense", AccentColor,  async () => await ShowNouvelleDepenseDialog()),
            ("Actualiser",          Color.FromArgb(100,116,139), async () => await LoadDepenses()),
            ("Rapport PDF",         VioletColor, async() => await GenererRapportPdfDepensesFiltre())
        );
        panelContent.Controls.Add(toolbar);

        // ── Filtre ──
        var filtrePanel = new Panel
        {
            Location  = new Point(0, 50),
            Size      = new Size(panelContent.ClientSize.Width - 56, 76),
            Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = Color.White
        };
        filtrePanel.Paint += (_, e) =>
        {
            var r = new Rectangle(0, 0, filtrePanel.Width - 1, filtrePanel.Height - 1);
            UIHelper.DrawRoundedRect(e.Graphics, r, 10, Color.White, Color.FromArgb(219, 229, 240), 1f);
        };

        var cmbPeriode = new ComboBox { Location = new Point(12, 30), Size = new Size(120, 28), Font = new Font("Segoe UI", 9f), DropDownStyle = ComboBoxStyle.DropDownList };
        cmbPeriode.Items.AddRange(new object[] { "Tout", "Jour", "Mois", "Année", "Personnalisee" });
        // Index 2 is "Mois". It is set before the SelectedIndexChanged handler is attached, so
        // ToggleDatesDepense does not run here. The pickers keep their first-of-month-to-today
        // values and stay disabled.
        cmbPeriode.SelectedIndex = 2;

        var dtDu = new DateTimePicker { Location = new Point(145, 30), Size = new Size(130, 28), Format = DateTimePickerFormat.Short, Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), Enabled = false };
        var dtAu = new DateTimePicker { Location = new Point(287, 30), Size = new Size(130, 28), Format = DateTimePickerFormat.Short, Value = DateTime.Today, Enabled = false };

        var cmbCategorie = new ComboBox { Location = new Point(430, 30), Size = new Size(160, 28), Font = new Font("Segoe UI", 9f), DropDownStyle = ComboBoxStyle.DropDownList };
        // "Toutes" is a plain string, so the cast in FiltrerDepenses yields null and the search
        // gets no category.
        cmbCategorie.Items.Add("Toutes");
        foreach (CategorieDepense categorie in Enum.GetValues(typeof(CategorieDepense)))
        {
            cmbCategorie.Items.Add(new DepenseCategorieComboItem(categorie));
        }
        cmbCategorie.SelectedIndex = 0;

        var txtRecherche = new TextBox { Location = new Point(605, 30), Size = new Size(220, 28), Font = new Font("Segoe UI", 9f), PlaceholderText = "N° depense, description, beneficiaire..." };
        var btnFiltrer = UIHelper.MakeButton("Filtrer", 840, 28, 100, SidebarActive);
        // These labels sit at y 8, above the inputs at y 30. Local functions can be called before
        // their declaration further down.
        LabelSmall("Periode", 12);
        LabelSmall("Du", 145);
        LabelSmall("Au", 287);
        LabelSmall("Categorie", 430);
        LabelSmall("Recherche", 605);
        filtrePanel.Controls.AddRange(new Control[] { cmbPeriode, dtDu, dtAu, cmbCategorie, txtRecherche, btnFiltrer });
        panelContent.Controls.Add(filtrePanel);

        // ── Stats ──
        var statsPanel = new Panel
        {
            Location  = new Point(0, 134),
            Size      = new Size(panelContent.ClientSize.Width - 56, 72),
            Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = Color.Transparent
        };
        panelContent.Controls.Add(statsPanel);
        // The out labels are captured by ChargerDepenses and FiltrerDepenses, which later write
        // the totals into them.
        StatMini("Depenses du jour", 0, RedColor,   out Label lblJour);
        StatMini("Depenses du mois", 230, AccentColor, out Label lblMois);
        StatMini("Depenses de l'annee", 460, VioletColor, out Label lblAnnee);
        StatMini("Total filtre", 690, SidebarActive, out Label lblFiltre);

        // ── DataGridView ──
        var dgv = UIHelper.MakeDataGrid();
        dgv.Location              = new Point(0, 214);
        dgv.Size                  = new Size(panelContent.ClientSize.Width - 56, panelContent.ClientSize.Height - 300);
        dgv.Anchor                = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        dgv.AutoSizeColumnsMode   = DataGridViewAutoSizeColumnsMode.Fill;
        dgv.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "Id", Visible = false },
            new DataGridViewTextBoxColumn { Name = "Numero",      HeaderText = "N° Depense",      FillWeight = 14 },
            new DataGridViewTextBoxColumn { Name = "Date",        HeaderText = "Date",            FillWeight = 12 },
            new DataGridViewTextBoxColumn { Name = "Categorie",   HeaderText = "Categorie",       FillWeight = 14 },
            new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "Description",     FillWeight = 22 },
            new DataGridViewTextBoxColumn { Name = "Beneficiaire",HeaderText = "Beneficiaire",    FillWeight = 14 },
            new DataGridViewTextBoxColumn { Name = "Montant",     HeaderText = $"Montant ({devise})", FillWeight = 12 },
            new DataGridViewTextBoxColumn { Name = "Mode",        HeaderText = "Mode paiement",   FillWeight = 12 },
            new DataGridViewButtonColumn  { Name = "BtnEdit",     HeaderText = "",                FillWeight = 8,  Text = "Modifier", UseColumnTextForButtonValue = true },
            new DataGridViewButtonColumn  { Name = "BtnDel",      HeaderText = "",                FillWeight = 8,  Text = "Supprimer", UseColumnTextForButtonValue = true }
        );
        panelContent.Controls.Add(dgv);

        // Replaced by each filter run; it holds the list the grid and the filtered total come
        // from.
        var cache = new List<Depense>();
        cmbPeriode.SelectedIndexChanged += (_, _) => ToggleDatesDepense();
        btnFiltrer.Click  += async (_, _) => await FiltrerDepenses();
        // Enter in the search box runs the same filter as the button.
        txtRecherche.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) await FiltrerDepenses(); };

        dgv.CellClick += async (_, e) =>
        {
            // Header clicks come with RowIndex -1 and are ignored.
            if (e.RowIndex < 0) return;
            // The expense comes from the clicked row's Tag, set when the grid is filled, not from
            // the hidden Id column.
            if (dgv.Columns[e.ColumnIndex].Name == "BtnEdit" && dgv.CurrentRow?.Tag is Depense dep)
                await ShowModifierDepenseDialog(dep);
            if (dgv.Columns[e.ColumnIndex].Name == "BtnDel" && dgv.CurrentRow?.Tag is Depense delDep)
                await SupprimerDepense(delDep);
        };

        dgv.CellDoubleClick += async (_, e) =>
        {
            if (e.RowIndex >= 0 && dgv.CurrentRow?.Tag is Depense dep)
                await ShowModifierDepenseDialog(dep);
        };

        panelContent.ResumeLayout();
        // This runs after layout resumes, so the screen is on view while the stats and list load.
        await ChargerDepenses();

        void LabelSmall(string texte, int x) => filtrePanel.Controls.Add(new Label
        {
            Text = texte, Location = new Point(x, 8), AutoSize = true,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = TextSecondary
        });

        void StatMini(string titre, int x, Color couleur, out Label lblValeur)
        {
            var carte = new Panel { Location = new Point(x, 0), Size = new Size(220, 64), BackColor = Color.White };
            carte.Paint += (_, e) =>
            {
                UIHelper.DrawRoundedRect(e.Graphics, new Rectangle(0, 0, carte.Width - 1, carte.Height - 1), 10, Color.White, Color.FromArgb(219, 229, 240), 1f);
                using var b = new SolidBrush(couleur);
                e.Graphics.FillRectangle(b, 0, 8, 4, carte.Height - 16);
            };
            carte.Controls.Add(new Label { Text = titre, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = TextSecondary, Location = new Point(12, 10), AutoSize = true, BackColor = Color.Transparent });
            lblValeur = new Label { Text = $"0 {devise}", Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = couleur, Location = new Point(12, 28), AutoSize = true, BackColor = Color.Transparent };
            carte.Controls.Add(lblValeur);
            statsPanel.Controls.Add(carte);
        }

        // "Personnalisee" takes the pickers, "Au" included whole; the other periods are half-open.
        (DateTime? debut, DateTime? fin) PeriodeDepense()
        {
            // A missing selection is treated as "Tout".
            var periode = cmbPeriode.SelectedItem?.ToString() ?? "Tout";
            // For example, Du on day D and Au on day D+2 give the range D to D+3, so all of day
            // D+2 is included.
            return periode == "Personnalisee" ? (dtDu.Value.Date, dtAu.Value.Date.AddDays(1)) : ResoudrePeriodeAchat(periode);
        }

        void ToggleDatesDepense()
        {
            bool perso = cmbPeriode.SelectedItem?.ToString() == "Personnalisee";
            dtDu.Enabled = dtAu.Enabled = perso;
            var (debut, fin) = PeriodeDepense();
            // For a fixed period the pickers display its range. One day is taken off the exclusive
            // end, so Au shows the last day included. A period with no start leaves the pickers
            // unchanged.
            if (!perso && debut.HasValue) { dtDu.Value = debut.Value; dtAu.Value = fin!.Value.AddDays(-1); }
        }

        async Task FiltrerDepenses()
        {
            // The period is both unpacked and stored in _periodeDepenses, which the PDF report
            // reads.
            var (debut, fin) = _periodeDepenses = PeriodeDepense();
            var categorie = (cmbCategorie.SelectedItem as DepenseCategorieComboItem)?.Value;
            cache = await _depenseService.RechercherAsync(debut, fin, categorie, null, txtRecherche.Text);
            // Rows are cleared first, so repeated filtering never duplicates entries.
            dgv.Rows.Clear();
            foreach (var d in cache)
            {
                // Values follow the column order, the first going to the hidden Id column. Amounts
                // use N0, so no decimals are shown.
                int i = dgv.Rows.Add(d.Id, d.NumeroDepense, d.DateDepense.ToString("dd/MM/yyyy HH:mm"),
                    DepenseService.GetCategorieLabel(d.Categorie), d.Description, d.Beneficiaire ?? "",
                    $"{d.Montant:N0}", DepenseService.GetModePaiementLabel(d.ModePaiement));
                dgv.Rows[i].Tag = d;
            }
            // The total covers exactly the rows now listed.
            lblFiltre.Text = $"{cache.Sum(d => d.Montant):N0} {devise}";
        }

        async Task ChargerDepenses()
        {
            // These totals come from the service apart from the filter, so they do not change with
            // the chosen period or category.
            var stats = await _depenseService.GetStatsAsync();
            lblJour.Text = $"{stats.DepensesJour:N0} {devise}";
            lblMois.Text = $"{stats.DepensesMois:N0} {devise}";
            lblAnnee.Text = $"{stats.DepensesAnnee:N0} {devise}";
            await FiltrerDepenses();
        }

        Task ShowModifierDepenseDialog(Depense dep)
        {
            // ChargerDepenses is passed as the reload step, so after editing the totals and list
            // refresh while the filters are kept. The call is synchronous, hence the completed
            // task.
            ShowFormDepense(dep.Id, uid, ChargerDepenses);
            return Task.CompletedTask;
        }

        async Task SupprimerDepense(Depense dep)
        {
            // Declining the prompt returns with nothing changed.
            if (!UIHelper.Confirm($"Supprimer la depense {dep.NumeroDepense} ({dep.Montant:N0} {devise}) ?")) return;
            // The soft delete is persisted by SaveChangesAsync and then the totals and list are
            // reloaded.
            await _uow.Depenses.SoftDeleteAsync(dep.Id);
            await _uow.SaveChangesAsync();
            await ChargerDepenses();
        }
    }

    // The toolbar is built before the filter, so its buttons reach the screen through members:
    // the report takes the period the list last showed.
    private (DateTime? debut, DateTime? fin) _periodeDepenses;

    /// <summary>
    /// LoadDepenses rebuilds the whole screen, so after a new expense the filters return to their
    /// defaults.
    /// </summary>
    private Task ShowNouvelleDepenseDialog() => ShowFormDepenseAsync(LoadDepenses);

    private async Task GenererRapportPdfDepensesFiltre()
    {
        // Before any filter has run, the field holds its default of two nulls.
        var (debut, fin) = _periodeDepenses;
        if (debut == null || fin == null)
        {
            // "Tout" : de la plus ancienne à la plus récente dépense (le rapport prendrait sinon le mois).
            var dates = (await _depenseService.GetAllAsync()).Select(d => d.DateDepense.Date).DefaultIfEmpty(DateTime.Today).ToList();
            // If the earliest expense is on day D1 and the latest on day D2, the report covers D1
            // to D2+1, exclusive. With no expenses, DefaultIfEmpty gives today to tomorrow.
            debut ??= dates.Min();
            // Only a missing bound is filled; a bound that is already set is kept.
            fin ??= dates.Max().AddDays(1);
        }
        // The service returns the path of the generated file, which is shown and can be opened.
        var chemin = await _rapportPdfService.GenererRapportDepenses(debut, fin);
        // Opening uses shell execute, so the system's default PDF viewer handles the file.
        if (MessageBox.Show($"Rapport genere :\n{Path.GetFileName(chemin)}\n\nOuvrir le PDF ?", "Rapport depenses",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = chemin, UseShellExecute = true });
    }
}
