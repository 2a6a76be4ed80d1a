/*
 * Builds the inventory-history screen inside panelContent and loads its list. LoadInventaire
 * stacks five parts with a running vertical offset: a header card, a row of action buttons, a
 * filter card, four stat cards and a grid. The filter controls, grid, stat labels and an empty
 * list are handed to an EcranInventaire object, and every filter change calls its
 * ChargerInventairesAsync. ChargerListeInventairesAsync reads the inventories and users that are
 * not deleted, turns them into InventaireHistoriqueItem rows with operator and validator names,
 * filters them in memory and sorts them newest first. Creating an inventory or pressing Actualiser
 * rebuilds the whole screen by calling LoadInventaire again.
 */
using System.Drawing;
using System.Windows.Forms;
using MobileStore.Business.Services;
using MobileStore.Core.Interfaces;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.UI.Forms.Inventaire;
using MobileStore.UI.Forms.Stock;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
    private async Task LoadInventaire()
    {
        // When no user is logged in, the id falls back to 1. That id is used for new inventories
        // and is passed to the screen object.
        int userId = _authService.UtilisateurConnecte?.Id ?? 1;

        // Layout is suspended while the whole screen is rebuilt, and resumed before the first data
        // load. Clearing the controls drops the previous screen, including any filter choices, and
        // its controls are disposed.
        panelContent.SuspendLayout();
        ClearContent();

        const int targetWidth = 980;
        // The content is never narrower than 980 px and otherwise leaves 56 px of the panel
        // unused. A panel 1200 px wide gives 1144. A panel 900 px wide still gives 980, so the
        // cards are wider than the panel.
        var width = Math.Max(targetWidth, panelContent.ClientSize.Width - 56);
        // y is the top of the next card. Each card added moves it down by the card's height plus a
        // 14 px gap.
        var y = 0;

        var hero = new Panel
        {
            Location = new Point(0, y),
            Size = new Size(width, 94),
            BackColor = Color.White
        };
        hero.Paint += (s, e) => UIHelper.DrawRoundedCard((Panel)s!, e.Graphics, 16);
        hero.Controls.Add(new Label
        {
            Text = "Historique des inventaires",
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            ForeColor = TextPrimary,
            AutoSize = true,
            Location = new Point(20, 16)
        });
        hero.Controls.Add(new Label
        {
            Text = "Consultez les inventaires passés, filtrez les écarts, imprimez la liste ou générez la fiche PDF d’un inventaire.",
            Font = new Font("Segoe UI", 9),
            ForeColor = TextSecondary,
            AutoSize = true,
            Location = new Point(22, 48)
        });
        panelContent.Controls.Add(hero);
        y += hero.Height + 14;

        var actionCard = new Panel
        {
            Location = new Point(0, y),
            Size = new Size(width, 64),
            BackColor = Color.White
        };
        actionCard.Paint += (s, e) => UIHelper.DrawRoundedCard((Panel)s!, e.Graphics);

        // Each button starts 10 px after the previous one ends: 16+185+10 = 211, 211+130+10 = 351,
        // 351+145+10 = 506, 506+145+10 = 661. The last one ends at 796, inside the 980 px minimum.
        var btnNouveau = UIHelper.MakeButton("+ Nouvel inventaire", 16, 14, 185, SidebarActive);
        var btnRefresh = UIHelper.MakeButton("Actualiser", 211, 14, 130, Color.FromArgb(100, 116, 139));
        var btnPrintList = UIHelper.MakeButton("Imprimer liste", 351, 14, 145, VioletColor);
        var btnPrintPdf = UIHelper.MakeButton("PDF sélection", 506, 14, 145, TealColor);
        var btnDetail = UIHelper.MakeButton("Voir détail", 661, 14, 135, AccentColor);

        actionCard.Controls.Add(btnDetail);
        actionCard.Controls.Add(btnNouveau);
        actionCard.Controls.Add(btnRefresh);
        actionCard.Controls.Add(btnPrintList);
        actionCard.Controls.Add(btnPrintPdf);

        panelContent.Controls.Add(actionCard);
        y += actionCard.Height + 14;

        var filterCard = new Panel
        {
            Location = new Point(0, y),
            Size = new Size(width, 88),
            BackColor = Color.White
        };
        filterCard.Paint += (s, e) => UIHelper.DrawRoundedCard((Panel)s!, e.Graphics);

        var cmbPeriode = new ComboBox
        {
            Location = new Point(16, 34),
            Size = new Size(120, 28),
            Font = new Font("Segoe UI", 9),
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // The period handler below compares the selected text with "Personnalisée", so these
        // strings must stay in step with it.
        cmbPeriode.Items.AddRange(new object[] { "Tout", "Jour", "Mois", "Année", "Personnalisée" });
        // The index is set before SelectedIndexChanged is subscribed further down, so this default
        // does not start a load of its own.
        cmbPeriode.SelectedIndex = 0;

        // Both date pickers stay disabled until "Personnalisée" is chosen. They have no change
        // handler, so a new date takes effect only through Filtrer or through another filter that
        // reloads.
        var dtDu = new DateTimePicker
        {
            Location = new Point(150, 34),
            Size = new Size(125, 28),
            Format = DateTimePickerFormat.Short,
            Enabled = false,
            Value = DateTime.Today
        };

        var dtAu = new DateTimePicker
        {
            Location = new Point(287, 34),
            Size = new Size(125, 28),
            Format = DateTimePickerFormat.Short,
            Enabled = false,
            Value = DateTime.Today
        };

        var cmbStatut = new ComboBox
        {
            Location = new Point(426, 34),
            Size = new Size(130, 28),
            Font = new Font("Segoe UI", 9),
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // These texts match the statut switch in ChargerListeInventairesAsync, where "Tous" means
        // no status filter.
        cmbStatut.Items.AddRange(new object[] { "Tous", "En cours", "Validé" });
        cmbStatut.SelectedIndex = 0;

        var chkEcartsSeulement = new CheckBox
        {
            Text = "Écarts seulement",
            Location = new Point(572, 37),
            AutoSize = true,
            Font = new Font("Segoe UI", 9),
            ForeColor = TextPrimary
        };

        var txtRecherche = new TextBox
        {
            Location = new Point(720, 34),
            Size = new Size(140, 28),
            Font = new Font("Segoe UI", 9),
            PlaceholderText = "N° inventaire, opérateur, validateur..."
        };

        // The button ends at 972, inside a card that is never narrower than 980 px.
        var btnFiltrer = UIHelper.MakeButton("Filtrer", 872, 32, 100, SidebarActive);

        // Each label is given the x of the control it heads, so moving a control means moving its
        // label too.
        filterCard.Controls.Add(MakeLabel("Période", 16));
        filterCard.Controls.Add(MakeLabel("Du", 150));
        filterCard.Controls.Add(MakeLabel("Au", 287));
        filterCard.Controls.Add(MakeLabel("Statut", 426));
        filterCard.Controls.Add(MakeLabel("Recherche", 720));
        filterCard.Controls.Add(cmbPeriode);
        filterCard.Controls.Add(dtDu);
        filterCard.Controls.Add(dtAu);
        filterCard.Controls.Add(cmbStatut);
        filterCard.Controls.Add(chkEcartsSeulement);
        filterCard.Controls.Add(txtRecherche);
        filterCard.Controls.Add(btnFiltrer);

        panelContent.Controls.Add(filterCard);
        y += filterCard.Height + 14;

        var statsRow = new Panel
        {
            Location = new Point(0, y),
            Size = new Size(width, 76),
            BackColor = Color.Transparent
        };

        const int gap = 12;
        // The row is split into four equal cards with three 12 px gaps. At width 980: (980 − 36) /
        // 4 = 236, so the cards start at 0, 248, 496 and 744, and the last one ends at 980.
        var cardW = (width - gap * 3) / 4;

        // Each call returns the card and, through out, the label that will show its figure. These
        // labels go to the screen object.
        var totalCard = MakeBigStatCard("Total inventaires", SidebarActive, out var lblStatTotal);
        var enCoursCard = MakeBigStatCard("En cours", AccentColor, out var lblStatEnCours);
        var validesCard = MakeBigStatCard("Validés", GreenColor, out var lblStatValides);
        var valeurCard = MakeBigStatCard("Valeur écarts", RedColor, out var lblStatValeur);

        totalCard.Location = new Point(0, 0);
        enCoursCard.Location = new Point(cardW + gap, 0);
        validesCard.Location = new Point((cardW + gap) * 2, 0);
        valeurCard.Location = new Point((cardW + gap) * 3, 0);

        // The chained assignment gives all four cards the same size. The height of 68 fits inside
        // the 76 px row.
        totalCard.Size = enCoursCard.Size = validesCard.Size = valeurCard.Size = new Size(cardW, 68);

        statsRow.Controls.Add(totalCard);
        statsRow.Controls.Add(enCoursCard);
        statsRow.Controls.Add(validesCard);
        statsRow.Controls.Add(valeurCard);

        panelContent.Controls.Add(statsRow);
        y += statsRow.Height + 14;

        // At this point y is 378 (94+14, 64+14, 88+14, 76+14 added up). The grid card takes the
        // rest of the panel height minus 8, for example 800 − 378 − 8 = 414. It is anchored on all
        // sides, so it grows with the panel.
        var gridCard = new Panel
        {
            Location = new Point(0, y),
            Size = new Size(width, panelContent.ClientSize.Height - y - 8),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            BackColor = Color.White,
            Padding = new Padding(12)
        };
        gridCard.Paint += (s, e) => UIHelper.DrawRoundedCard((Panel)s!, e.Graphics, 14);

        var dgv = UIHelper.MakeDataGrid();
        dgv.Dock = DockStyle.Fill;
        dgv.AllowUserToAddRows = false;
        dgv.AllowUserToDeleteRows = false;
        dgv.RowHeadersVisible = false;
        dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgv.MultiSelect = false;
        dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);

        // The handlers read the InventaireHistoriqueItem from each row's Tag, not from these
        // cells. The Id column is hidden, and FillWeight sets the relative width of each column.
        dgv.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "Id", Visible = false },
            new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "N° inventaire", FillWeight = 18 },
            new DataGridViewTextBoxColumn { Name = "Ouverture", HeaderText = "Date ouverture", FillWeight = 14 },
            new DataGridViewTextBoxColumn { Name = "Cloture", HeaderText = "Date clôture", FillWeight = 14 },
            new DataGridViewTextBoxColumn { Name = "Statut", HeaderText = "Statut", FillWeight = 10 },
            new DataGridViewTextBoxColumn { Name = "Articles", HeaderText = "Articles", FillWeight = 8 },
            new DataGridViewTextBoxColumn { Name = "Ecarts", HeaderText = "Écarts", FillWeight = 8 },
            new DataGridViewTextBoxColumn { Name = "Valeur", HeaderText = "Valeur écarts", FillWeight = 12 },
            new DataGridViewTextBoxColumn { Name = "Operateur", HeaderText = "Opérateur", FillWeight = 13 },
            new DataGridViewTextBoxColumn { Name = "Validateur", HeaderText = "Validateur", FillWeight = 13 }
        );

        gridCard.Controls.Add(dgv);
        panelContent.Controls.Add(gridCard);

        // A new list is created on each rebuild and shared with the screen object, so nothing
        // carries over from a previous screen.
        var cache = new List<InventaireHistoriqueItem>();
        var ecran = new EcranInventaire
        {
            form = this, cmbPeriode = cmbPeriode, dtDu = dtDu, dtAu = dtAu, dgv = dgv, cmbStatut = cmbStatut,
            txtRecherche = txtRecherche, chkEcartsSeulement = chkEcartsSeulement, cache = cache,
            lblStatTotal = lblStatTotal, lblStatEnCours = lblStatEnCours, lblStatValides = lblStatValides,
            lblStatValeur = lblStatValeur, btnPrintList = btnPrintList, btnPrintPdf = btnPrintPdf, userId = userId
        };
        // Every reload trigger goes through this one local function, so all filters reload the
        // same way.
        Task ChargerListeInventairesDepuisUI() => ecran.ChargerInventairesAsync();
        // The grid has two SelectionChanged handlers: this one and the mouse-only summary handler
        // below. They run in the order they were subscribed.
        dgv.SelectionChanged += ecran.Dgv_SelectionChanged;

        btnNouveau.Click += async (s, e) =>
        {
            // Only a dialog closed with OK rebuilds the screen. The dialog is disposed when the
            // handler ends, after the rebuild.
            using var dlg = new FormInventaire(_inventaireService, _uow, userId);
            if (dlg.ShowDialog(this) == DialogResult.OK)
                await LoadInventaire();
        };

        // Unlike Filtrer, this rebuilds the whole screen rather than only reloading the grid.
        btnRefresh.Click += async (s, e) => await LoadInventaire();
        btnFiltrer.Click += async (s, e) => await ChargerListeInventairesDepuisUI();

        cmbPeriode.SelectedIndexChanged += async (s, e) =>
        {
            // SelectedItem is null-checked so a missing selection counts as not custom.
            var custom = cmbPeriode.SelectedItem?.ToString() == "Personnalisée";
            dtDu.Enabled = custom;
            dtAu.Enabled = custom;
            // Any change of period reloads at once, even before custom dates are picked.
            await ChargerListeInventairesDepuisUI();
        };

        cmbStatut.SelectedIndexChanged += async (s, e) => await ChargerListeInventairesDepuisUI();
        chkEcartsSeulement.CheckedChanged += async (s, e) => await ChargerListeInventairesDepuisUI();
        txtRecherche.KeyDown += async (s, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key stops Enter from reaching the text box once the search has
                // been started.
                e.SuppressKeyPress = true;
                await ChargerListeInventairesDepuisUI();
            }
        };

        // This fires on every change of current row; only a row picked with the mouse opens the
        // summary message box, so moving through the rows with the arrow keys stays free.
        dgv.SelectionChanged += async (s, e) =>
        {
            // Only a row the user picks in the grid: under Mono, clearing the grid or taking it off the
            // screen also reselects the old row, while the list is being reloaded.
            if (!dgv.Focused || Control.MouseButtons == MouseButtons.None)
                return;
            if (dgv.CurrentRow?.Tag is InventaireHistoriqueItem item)
                await AfficherDetailInventaireAsync(item);
        };

        dgv.CellDoubleClick += async (s, e) =>
        {
            // A double-click on the column header gives row index −1, which has no item.
            if (e.RowIndex < 0)
                return;

            if (dgv.Rows[e.RowIndex].Tag is InventaireHistoriqueItem item)
                await OuvrirDetailInventaireAsync(item.Id);
        };

        btnDetail.Click += async (s, e) =>
        {
            if (dgv.CurrentRow?.Tag is InventaireHistoriqueItem item)
                await OuvrirDetailInventaireAsync(item.Id);
            else
                UIHelper.ShowWarning(this, "Sélectionnez un inventaire.");
        };

        // This handler is synchronous. Any exception from printing the list is shown as an error
        // instead of escaping the click.
        btnPrintList.Click += (s, e) =>
        {
            try
            {
                ecran.PrintList_Click(s, e);
            }
            catch (Exception ex)
            {
                UIHelper.ShowError(this, "Erreur impression liste inventaires : " + ex.Message);
            }
        };

        btnPrintPdf.Click += async (s, e) =>
        {
            // The PDF covers the current row only; without a row the user gets a warning and
            // nothing is exported.
            if (dgv.CurrentRow?.Tag is not InventaireHistoriqueItem item)
            {
                UIHelper.ShowWarning(this, "Sélectionnez un inventaire.");
                return;
            }

            await ExporterInventaireSelectionnePdfAsync(item.Id);
        };

        // Layout is resumed before the first load, so the screen is laid out while the grid is
        // filled.
        panelContent.ResumeLayout();
        // The first load uses the default filters: all periods, all statuses, no search text.
        await ChargerListeInventairesDepuisUI();
    }

    private async Task OuvrirDetailInventaireAsync(int inventaireId)
    {
        try
        {
            // The inventory is fetched only to check that it exists. The details form receives
            // just the id and the unit of work.
            var inventaire = await _uow.Inventaires.GetByIdAsync(inventaireId);

            if (inventaire == null)
            {
                UIHelper.ShowError(this, "Inventaire introuvable.");
                return;
            }

            using var frm = new FormInventaireDetails(_uow, inventaireId);
            // The dialog is modal. Errors from the lookup, from creating the form or from the
            // dialog itself all end in the catch below.
            frm.ShowDialog(this);
        }
        catch (Exception ex)
        {
            UIHelper.ShowError(this, "Erreur ouverture détail inventaire : " + ex.Message);
        }
    }

    private async Task<List<InventaireHistoriqueItem>> ChargerListeInventairesAsync(
        DateTime? debut = null,
        DateTime? fin = null,
        string? statut = null,
        string? recherche = null,
        bool ecartsSeulement = false)
    {
        // Deleted inventories are left out here, and the result is turned into a list before all
        // other filtering, which is done in memory.
        var inventairesQuery = await _uow.Inventaires.FindAsync(i => !i.EstSupprime);
        var inventaires = inventairesQuery.ToList();

        // Charger les utilisateurs
        var utilisateursQuery = await _uow.Utilisateurs.FindAsync(u => !u.EstSupprime);
        // Names are stored as "Nom Prenom", trimmed so that an empty part leaves no stray space.
        // Deleted users are left out, so their inventories fall back to the labels below.
        var utilisateurs = utilisateursQuery.ToDictionary(u => u.Id, u => $"{u.Nom} {u.Prenom}".Trim());

        var list = inventaires.Select(i =>
        {
            // An operator with no known name shows by id, for example UtilisateurId 7 gives
            // "Utilisateur #7". A validator with no id or no known name shows "—".
            var operateur = utilisateurs.TryGetValue(i.UtilisateurId, out var op) ? op : $"Utilisateur #{i.UtilisateurId}";
            var validateur = "—";

            if (i.ValidePar.HasValue && utilisateurs.TryGetValue(i.ValidePar.Value, out var val))
            {
                validateur = val;
            }

            // A missing number becomes "INV-" plus the id, for example id 12 gives "INV-12". The
            // opening date comes from DateCreation.
            return new InventaireHistoriqueItem
            {
                Id = i.Id,
                NumeroInventaire = i.NumeroInventaire ?? $"INV-{i.Id}",
                DateOuverture = i.DateCreation,
                DateCloture = i.DateFin,
                Statut = i.Statut,
                TotalArticles = i.TotalArticlesComptes,
                TotalEcarts = i.TotalEcarts,
                ValeurEcarts = i.ValeurEcarts,
                Operateur = operateur,
                Validateur = validateur
            };
        }).ToList();

        // Both bounds apply to the opening date: debut is inclusive and fin is exclusive. Passing
        // midnight of the following day as fin therefore keeps the whole last day.
        if (debut.HasValue)
            list = list.Where(x => x.DateOuverture >= debut.Value).ToList();

        if (fin.HasValue)
            list = list.Where(x => x.DateOuverture < fin.Value).ToList();

        // Any status text other than the two handled cases leaves the list unchanged.
        if (!string.IsNullOrWhiteSpace(statut) && statut != "Tous")
        {
            list = statut switch
            {
                "En cours" => list.Where(x => x.Statut == StatutInventaire.EnCours).ToList(),
                "Validé" => list.Where(x => x.Statut == StatutInventaire.Valide).ToList(),
                _ => list
            };
        }

        // Only rows with TotalEcarts above zero are kept when the box is checked.
        if (ecartsSeulement)
            list = list.Where(x => x.TotalEcarts > 0).ToList();

        if (!string.IsNullOrWhiteSpace(recherche))
        {
            // The search is trimmed and ignores case. It matches text anywhere in the number, the
            // operator or the validator, so "inv-1" finds both INV-12 and INV-105.
            var q = recherche.Trim().ToLowerInvariant();
            list = list.Where(x =>
                x.NumeroInventaire.ToLowerInvariant().Contains(q)
                || x.Operateur.ToLowerInvariant().Contains(q)
                || x.Validateur.ToLowerInvariant().Contains(q)).ToList();
        }

        // Newest openings come first. Rows opened at the same time are ordered by id, highest
        // first.
        return list.OrderByDescending(x => x.DateOuverture).ThenByDescending(x => x.Id).ToList();
    }

    private async Task AfficherDetailInventaireAsync(InventaireHistoriqueItem item)
    {
        // The inventory's non-deleted lines are counted with a new query each time a row is picked
        // with the mouse.
        var lignesQuery = await _uow.LignesInventaire.FindAsync(l => l.InventaireId == item.Id && !l.EstSupprime);
        var nbLignes = lignesQuery.Count();

        // Dates use day/month/year with hours and minutes. A missing closing date shows "En
        // cours", and the discrepancy value is shown without decimals and followed by FCFA.
        MessageBox.Show(
            $"Inventaire : {item.NumeroInventaire}\n" +
            $"Statut : {FormatStatutInventaireLabel(item.Statut)}\n" +
            $"Ouverture : {item.DateOuverture:dd/MM/yyyy HH:mm}\n" +
            $"Clôture : {(item.DateCloture.HasValue ? item.DateCloture.Value.ToString("dd/MM/yyyy HH:mm") : "En cours")}\n\n" +
            $"Articles comptés : {item.TotalArticles}\n" +
            $"Lignes inventaire : {nbLignes}\n" +
            $"Écarts : {item.TotalEcarts}\n" +
            $"Valeur écarts : {item.ValeurEcarts:N0} FCFA\n\n" +
            $"Opérateur : {item.Operateur}\n" +
            $"Validateur : {item.Validateur}",
            "Détail inventaire",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }
}
