/*
 * Builds the sales list and expenses screens inside the main form's content panel, along with the
 * modal dialogs they open for confirmation, payment history and extra payments. Each screen method
 * clears the content area and builds a filter bar, stat cards and a grid. It then defines a local
 * ChargerAsync that queries the unit of work or a service, fills a local cache list and rebuilds
 * the grid rows from it. Handlers attached afterwards call ChargerAsync again, and grid clicks
 * read the cache entry at the clicked row index. The payment dialogs record payments through the
 * sale service and call back a refresh delegate once the dialog has closed.
 */
using System.Diagnostics;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
    /// <summary>
    /// Dialog d'une seule colonne YES/NO (sans le bouton "No" redondant
    /// qu'affiche MessageBox.Show en WinForms). Utilise pour toutes les
    /// confirmations "R U sur de supprimer / voulez vous /" pour eviter
    /// "No" + "Annuler" qui disent la meme chose.
    /// </summary>
    private static DialogResult ShowConfirmYesNo(string message, string title)
    {
        // The dialog is disposed when the method returns, after ShowDialog has produced its
        // result. Closing it with the title-bar close box returns Cancel, which every caller here
        // treats like No because they compare against Yes.
        using var dlg = new Form
        {
            Text            = title,
            StartPosition   = FormStartPosition.CenterParent,
            Size            = new Size(400, 170),
            MinimumSize     = new Size(360, 150),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox     = false,
            MinimizeBox     = false,
            ShowIcon        = true,
            ShowInTaskbar   = false,
            BackColor       = Color.White,
        };

        // Fixed bounds are used rather than AutoSize, so the message wraps inside the 352 by 60
        // area of a dialog whose size and border are fixed.
        var lbl = new Label
        {
            Text      = message,
            Bounds    = new Rectangle(24, 22, 352, 60),
            Font      = new Font("Segoe UI", 11f),
            ForeColor = Color.FromArgb(15, 23, 42),
        };

        // "Non" sits to the right of "Oui". Setting DialogResult on each button makes a click
        // close the modal dialog with that value, with no click handler needed.
        var btnNo = new Button
        {
            Text         = "Non",
            Bounds       = new Rectangle(268, 92, 108, 40),
            DialogResult = DialogResult.No,
            BackColor    = Color.FromArgb(100, 116, 139),
            ForeColor    = Color.White,
            FlatStyle    = FlatStyle.Flat,
        };
        btnNo.FlatAppearance.BorderSize = 0;

        var btnYes = new Button
        {
            Text         = "Oui",
            Bounds       = new Rectangle(152, 92, 108, 40),
            DialogResult = DialogResult.Yes,
            BackColor    = Color.FromArgb(37, 99, 235),
            ForeColor    = Color.White,
            FlatStyle    = FlatStyle.Flat,
        };
        btnYes.FlatAppearance.BorderSize = 0;

        dlg.Controls.Add(lbl);
        dlg.Controls.Add(btnNo);
        dlg.Controls.Add(btnYes);
        // Both Enter (AcceptButton) and Escape (CancelButton) answer No, so a deletion or an
        // e-mail send only goes ahead on an explicit click on "Oui".
        dlg.AcceptButton = btnNo;
        dlg.CancelButton = btnNo;

        return dlg.ShowDialog();
    }
    /// <summary>
    /// A single EmailService instance is created with the form and used for every receipt e-mail
    /// sent from the sales grid.
    /// </summary>
    private readonly EmailService _emailService = new();

    /// <summary>
    /// The method is async because it reads the client list and the currency setting before the
    /// grid is first filled. The filters, cards, grid, cache and all handlers are locals captured
    /// by closures, so each call builds a fresh, independent screen.
    /// </summary>
    private async Task ShowVentesListeAsync()
    {
        // Empties the shared content panel first, so controls from the previous screen do not stay
        // underneath the new ones.
        ClearContent();

        // ── Panel filtres (design aere) ──
        var filtrePanel = new Panel
        {
            Location = new Point(0, 0),
            Size     = new Size(W, 60),
            BackColor = Color.FromArgb(246, 248, 252)
        };
        // Paints a one-pixel border just inside the panel. Subtracting 1 keeps the right and
        // bottom edges within the client area.
        filtrePanel.Paint += (s, e) =>
        {
            using var p = new Pen(CardBorder);
            e.Graphics.DrawRectangle(p, 0, 0, filtrePanel.Width - 1, filtrePanel.Height - 1);
        };

        // Local helper that places a caption above a filter control at the given x. Captions sit
        // at y 9 and the controls at y 26.
        void AddLabel(string t, int x) => filtrePanel.Controls.Add(new Label
        {
            Text = t,
            Location = new Point(x, 9),
            AutoSize = true,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = TextSecondary,
        });

        AddLabel("Periode", 10);
        // DropDownList prevents typing, so SelectedItem is always one of the six strings added
        // below.
        var cmbPeriode = new ComboBox
        {
            Location = new Point(10, 26),
            Size = new Size(180, 32),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 9f),
            BackColor = Color.White,
            ForeColor = TextPrimary,
            FlatStyle = FlatStyle.Flat,
        };
        // The order matters because SelectedIndex 4 selects "Toutes les ventes". ChargerAsync and
        // the period handler also compare these texts literally, so "Personnalisee" must keep this
        // exact spelling.
        cmbPeriode.Items.AddRange(new object[]
        {
            "Aujourd'hui",
            "7 derniers jours",
            "Ce mois",
            "Cette annee",
            "Toutes les ventes",
            "Personnalisee",
        });
        // Set before the SelectedIndexChanged handler is attached further down, so this default
        // selection does not trigger a load. The first load is the explicit call at the end of the
        // method.
        cmbPeriode.SelectedIndex = 4;
        filtrePanel.Controls.Add(cmbPeriode);

        AddLabel("Du", 205);
        // The date pickers stay disabled until "Personnalisee" is chosen. For the other periods
        // the handler only copies the resolved bounds into them.
        var dtDu = new DateTimePicker
        {
            Location = new Point(205, 26),
            Size = new Size(140, 32),
            Format = DateTimePickerFormat.Short,
            Enabled = false,
            Font = new Font("Segoe UI", 9f),
            CalendarMonthBackground = Color.White,
            CalendarForeColor = TextPrimary,
        };
        filtrePanel.Controls.Add(dtDu);

        AddLabel("Au", 360);
        var dtAu = new DateTimePicker
        {
            Location = new Point(360, 26),
            Size = new Size(140, 32),
            Format = DateTimePickerFormat.Short,
            Enabled = false,
            Font = new Font("Segoe UI", 9f),
            CalendarMonthBackground = Color.White,
            CalendarForeColor = TextPrimary,
        };
        filtrePanel.Controls.Add(dtAu);

        AddLabel("Recherche", 510);
        var txtSearch = new TextBox
        {
            Location = new Point(510, 26),
            Size = new Size(300, 32),
            Font = new Font("Segoe UI", 9f),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            PlaceholderText = "Numero facture, client...",
        };
        filtrePanel.Controls.Add(txtSearch);

        AddLabel("Client", 820);
        // Also a DropDownList, so the selection is either one of the two fixed strings or a client
        // ComboItem.
        var cmbClient = new ComboBox
        {
            Location = new Point(820, 26),
            Size = new Size(200, 32),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 9f),
            BackColor = Color.White,
            ForeColor = TextPrimary,
            FlatStyle = FlatStyle.Flat,
        };
        // Items 0 and 1 are plain strings and every later item is a ComboItem. ChargerAsync tells
        // the three cases apart by type, so "Tous les clients" applies no client filter.
        cmbClient.Items.Add("Tous les clients");
        cmbClient.Items.Add("Comptoir");
        try
        {
            // Loads only non-deleted clients, sorted by display name. If the query throws, the
            // empty catch leaves just the two fixed entries and the screen still opens.
            var clients = await _uow.Clients.FindAsync(c => !c.EstSupprime);
            foreach (var cl in clients.OrderBy(c => c.NomComplet))
            {
                cmbClient.Items.Add(new ComboItem(cl.Id, cl.NomComplet));
            }
        }
        catch { }
        // Set after the try, so "Tous les clients" is selected whether or not the clients loaded.
        cmbClient.SelectedIndex = 0;
        filtrePanel.Controls.Add(cmbClient);

        // Has no logic of its own; it only re-runs ChargerAsync with the current filter values.
        var btnAppliquer = new Button
        {
            Text = "Appliquer",
            Location = new Point(1030, 26),
            Size = new Size(130, 32),
            BackColor = AccentColor,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        btnAppliquer.FlatAppearance.BorderSize = 0;
        filtrePanel.Controls.Add(btnAppliquer);

        // W - 200 places the 180-pixel button 20 pixels from the right edge of the content area.
        var btnAjouter = new Button
        {
            Text = "+ Nouvelle vente",
            Location = new Point(W - 200, 26),
            Size = new Size(180, 32),
            BackColor = GreenColor,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        btnAjouter.FlatAppearance.BorderSize = 0;
        filtrePanel.Controls.Add(btnAjouter);

        panelContent.Controls.Add(filtrePanel);

        // Falls back to user id 1 when nobody is connected. The id is passed to the sale deletion.
        int userId = _authService.UtilisateurConnecte?.Id ?? 1;
        // Read once per screen build, with "FC" passed as the default. Every amount label and row
        // text uses this value, so a currency change only shows after the screen is rebuilt.
        string devise = await _parametreService.GetAsync(ClesParametre.Devise, "FC");

        // ── Barre statistiques (3 cartes) ──
        var statsPanel = new Panel { Location = new Point(0, 66), Size = new Size(W, 64), BackColor = Color.White };
        // The cards sit at y 66, below the 60-pixel filter bar, and the grid starts at y 140,
        // below the 64-pixel cards.
        panelContent.Controls.Add(statsPanel);

        // Builds one card with a 4-pixel accent strip on the left and returns its value label. The
        // returned label and the out label are the same object, and only the out variables are
        // used later.
        Label MkStat(string title, int x, Color accent, out Label lblValue)
        {
            var card = new Panel { Location = new Point(x, 0), Size = new Size(220, 64), BackColor = Color.White };
            card.Paint += (s, e) =>
            {
                using var p = new Pen(CardBorder);
                e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
                using var ab = new SolidBrush(accent);
                e.Graphics.FillRectangle(ab, 0, 0, 4, card.Height);
            };
            card.Controls.Add(new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = TextSecondary,
                Location = new Point(12, 10),
                AutoSize = true,
            });
            lblValue = new Label
            {
                Text = "0 " + devise,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = TextPrimary,
                Location = new Point(12, 28),
                AutoSize = true,
            };
            card.Controls.Add(lblValue);
            statsPanel.Controls.Add(card);
            return lblValue;
        }
        // Cards are 220 pixels wide and placed 240 apart, which leaves a 20-pixel gap between
        // them.
        var lblStatTotalCA   = MkStat("CA periode",   0,   AccentColor, out var lblStatTotalCAVal);
        var lblStatSolde     = MkStat("Solde du",    240,  YellowColor, out var lblStatSoldeVal);
        var lblStatVentesCount = MkStat("Ventes",    480,  GreenColor,  out var lblStatVentesCountVal);

        // ── DataGridView ──
        var dgv = CreateModernGrid(W, H - 140);
        // A height of H - 140 fills the rest of the content area below the cards.
        dgv.Location = new Point(0, 140);
        // Id is hidden but must stay the first column, because the positional Rows.Add in
        // ChargerAsync puts the sale id there.
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "Id", FillWeight = 50, Visible = false });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "Numero facture", FillWeight = 110 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "DateVente", HeaderText = "Date", FillWeight = 95 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Client", HeaderText = "Client", FillWeight = 130 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Articles", HeaderText = "Art.", FillWeight = 40 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "MontantHT", HeaderText = "HT", FillWeight = 85 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "MontantTVA", HeaderText = "TVA", FillWeight = 70 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "MontantTTC", HeaderText = "TTC", FillWeight = 95 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "MontantPaye", HeaderText = "Paye", FillWeight = 90 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "ResteAPayer", HeaderText = "Reste", FillWeight = 90 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Statut", HeaderText = "Statut", FillWeight = 75 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Paiement", HeaderText = "Payé/Reste", FillWeight = 85 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Echeance", HeaderText = "Échéance", FillWeight = 85 });
        // Action columns, after the 13 value columns; the cell-click handler keys on their names.
        dgv.Columns.Add(new DataGridViewButtonColumn { Name = "Payer", HeaderText = "", Text = "Payer", FillWeight = 55, UseColumnTextForButtonValue = true });
        dgv.Columns.Add(new DataGridViewButtonColumn { Name = "Imprimer", HeaderText = "", Text = "Imprimer", FillWeight = 60, UseColumnTextForButtonValue = true });
        dgv.Columns.Add(new DataGridViewButtonColumn { Name = "Email", HeaderText = "", Text = "Email", FillWeight = 55, UseColumnTextForButtonValue = true });
        dgv.Columns.Add(new DataGridViewButtonColumn { Name = "Supprimer", HeaderText = "", Text = "Supprimer", FillWeight = 65, UseColumnTextForButtonValue = true });
        panelContent.Controls.Add(dgv);

        // Holds one entry per displayed row, in row order. The grid handlers use e.RowIndex
        // directly as an index into this list, so rows must be added in the same order as cache.
        List<VenteListeItem> cache = new();
        // Client de chaque vente chargée (plafond, délai de paiement, e-mail).
        var clientsVente = new Dictionary<int, Client?>();

        // Rebuilds cache and the grid from the database. It resolves the period into optional
        // bounds and queries non-deleted sales in that range. It builds one list item per sale
        // with its payment status, applies the client and text filters in memory, then redraws the
        // rows and cards. It is also passed to the payment dialog as its refresh callback.
        async Task ChargerAsync()
        {
            // The bounds come back as nullable dates whose end is exclusive. When either one is
            // null, the query below loads all non-deleted sales.
            var (dateDebut, dateFin) = ResoudrePeriodeAchat(cmbPeriode.SelectedItem?.ToString() ?? "Toutes les ventes");
            // For a custom period the pickers take over. Adding one day to the end makes the
            // chosen last day inclusive. Example: Du 01/03 and Au 05/03 give DateVente >= 01/03
            // 00:00 and < 06/03 00:00.
            if (cmbPeriode.SelectedItem?.ToString() == "Personnalisee")
            {
                dateDebut = dtDu.Value.Date;
                dateFin = dtAu.Value.Date.AddDays(1);
            }

            IEnumerable<Vente> ventes;
            // The pattern match unwraps both nullables and requires both bounds. A single open
            // bound falls through to the unfiltered query.
            if (dateDebut is DateTime debut && dateFin is DateTime fin)
            {
                ventes = await _uow.Ventes.FindAsync(v => !v.EstSupprime && v.DateVente >= debut && v.DateVente < fin);
            }
            else
            {
                ventes = await _uow.Ventes.FindAsync(v => !v.EstSupprime);
            }

            // Cleared before refilling. The filters below assign a new list to cache, and the
            // handlers see it because they capture the variable rather than the list.
            cache.Clear();
            foreach (var v in ventes)
            {
                // Counter sales have no ClientId, so they get a null client here and show as
                // "Comptoir".
                var client = v.ClientId.HasValue ? await _uow.Clients.GetByIdAsync(v.ClientId.Value) : null;
                var lignes = await _uow.LignesVente.FindAsync(l => l.VenteId == v.Id);
                // Only non-deleted Encaissement payments count towards the amount paid.
                var paiements = await _uow.Paiements.FindAsync(p => !p.EstSupprime && p.VenteId == v.Id && p.TypePaiement == TypePaiement.Encaissement);
                decimal montantPaye = paiements.Sum(p => p.Montant);
                // Clamped at zero, so an overpayment never shows a negative balance. Example: TTC
                // 100 000 with 40 000 paid gives reste 60 000 and "Partiel". With 120 000 paid,
                // reste is 0 and the status is "Paye". With nothing paid it is "Non paye".
                decimal resteAPayer = Math.Max(0, v.MontantTTC - montantPaye);
                string statut = resteAPayer <= 0 ? "Paye" : montantPaye > 0 ? "Partiel" : "Non paye";

                cache.Add(new VenteListeItem
                {
                    Id = v.Id,
                    NumeroFacture = v.NumeroFacture,
                    DateVente = v.DateVente,
                    Client = client?.NomComplet ?? "Comptoir",
                    NbArticles = lignes.Sum(l => (int)l.Quantite),
                    MontantHT = v.MontantHT,
                    MontantTVA = v.MontantTVA,
                    MontantTTC = v.MontantTTC,
                    MontantPaye = montantPaye,
                    ResteAPayer = resteAPayer,
                    StatutPaiement = statut,
                });
                // Stored by sale id, including null for counter sales, because the client filter,
                // the due date and the Email button all look clients up here. The dictionary
                // indexer throws for a missing key, so every cached item needs an entry.
                clientsVente[v.Id] = client;
            }

            // Filtre client (select)
            if (cmbClient.SelectedItem is ComboItem ci)
                cache = cache.Where(r => string.Equals(r.Client, ci.Label, StringComparison.OrdinalIgnoreCase)).ToList();
            else if (cmbClient.SelectedItem is string cs && cs == "Comptoir")
                cache = cache.Where(r => clientsVente[r.Id] == null).ToList();

            // Recherche texte
            string rech = txtSearch.Text.Trim();
            // The client filter just above compares the selected ComboItem's label with the
            // display name, ignoring case, and "Comptoir" keeps sales with no client. This text
            // filter then matches the invoice number or the client name, also ignoring case, over
            // the period already loaded.
            if (!string.IsNullOrWhiteSpace(rech))
                cache = cache.Where(v =>
                    v.NumeroFacture.Contains(rech, StringComparison.OrdinalIgnoreCase) ||
                    v.Client.Contains(rech, StringComparison.OrdinalIgnoreCase)).ToList();

            // Rows are rebuilt from scratch, so row index i always corresponds to cache[i].
            dgv.Rows.Clear();
            foreach (var r in cache)
            {
                // A due date only appears for clients with both a positive credit limit and a
                // positive payment delay; otherwise the cell shows a dash. Example: a sale on
                // 10/03 with 30 days gives 09/04.
                string? dateEcheance = null;
                var clientVente = clientsVente[r.Id];
                if (clientVente?.PlafondCredit > 0 && clientVente.NombreJoursPaiement > 0)
                    dateEcheance = r.DateVente.Date.AddDays(clientVente.NombreJoursPaiement).ToString("dd/MM/yyyy");

                // The fully paid form leaves out the currency while the partial form appends it.
                // Both use N0, so amounts are rounded to whole units for display.
                string montantPaiement = r.ResteAPayer <= 0
                    ? $"PAYE ({r.MontantPaye:N0})"
                    : $"Reste: {r.ResteAPayer:N0} / Paye: {r.MontantPaye:N0} {devise}";

                // These values are positional and must follow the column order added above: 13
                // values for the 13 value columns, with Id first and Echeance last; the button
                // columns after them take their text from the column.
                int rowIdx = dgv.Rows.Add(
                    r.Id, r.NumeroFacture, r.DateVente.ToString("dd/MM/yyyy HH:mm"), r.Client, r.NbArticles,
                    $"{r.MontantHT:N0}", $"{r.MontantTVA:N0}", $"{r.MontantTTC:N0}",
                    $"{r.MontantPaye:N0}", $"{r.ResteAPayer:N0}", r.StatutPaiement,
                    montantPaiement, dateEcheance ?? "—");

                // Applies bold coloured styling by status, touching only the four payment cells.
                // Fully paid rows are all green. Partial rows show the paid amount in green, the
                // remainder in red, and the status and summary in yellow. Unpaid rows are all red.
                var row = dgv.Rows[rowIdx];
                if (r.ResteAPayer <= 0)
                {
                    row.Cells["MontantPaye"].Style.ForeColor = GreenColor;
                    row.Cells["MontantPaye"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    row.Cells["ResteAPayer"].Style.ForeColor = GreenColor;
                    row.Cells["ResteAPayer"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    row.Cells["Paiement"].Style.ForeColor = GreenColor;
                    row.Cells["Paiement"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    row.Cells["Statut"].Style.ForeColor = GreenColor;
                    row.Cells["Statut"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                }
                else if (r.StatutPaiement == "Partiel")
                {
                    row.Cells["MontantPaye"].Style.ForeColor = GreenColor;
                    row.Cells["MontantPaye"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    row.Cells["ResteAPayer"].Style.ForeColor = RedColor;
                    row.Cells["ResteAPayer"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    row.Cells["Paiement"].Style.ForeColor = YellowColor;
                    row.Cells["Paiement"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    row.Cells["Statut"].Style.ForeColor = YellowColor;
                    row.Cells["Statut"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                }
                else
                {
                    row.Cells["MontantPaye"].Style.ForeColor = RedColor;
                    row.Cells["MontantPaye"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    row.Cells["ResteAPayer"].Style.ForeColor = RedColor;
                    row.Cells["ResteAPayer"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    row.Cells["Paiement"].Style.ForeColor = RedColor;
                    row.Cells["Paiement"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                    row.Cells["Statut"].Style.ForeColor = RedColor;
                    row.Cells["Statut"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                }
            }

            try
            {
                // The three cards are computed from cache, so they also reflect the client and
                // text filters. Any failure leaves the previous card values in place.
                lblStatTotalCAVal.Text      = $"{cache.Sum(x => x.MontantTTC):N0} {devise}";
                lblStatSoldeVal.Text        = $"{cache.Sum(x => Math.Max(0, x.MontantTTC - x.MontantPaye)):N0} {devise}";
                lblStatVentesCountVal.Text  = $"{cache.Count()} vente(s)";
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ShowVentesListeAsync.ChargerStats] {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Enables the pickers only for "Personnalisee". For other periods it copies the resolved
        // bounds into the pickers, moving the exclusive end back one day so "Au" shows the last
        // included day, then reloads. A null bound, as with "Toutes les ventes", leaves that
        // picker unchanged.
        cmbPeriode.SelectedIndexChanged += async (s, e) =>
        {
            bool custom = cmbPeriode.SelectedItem?.ToString() == "Personnalisee";
            dtDu.Enabled = custom;
            dtAu.Enabled = custom;
            if (!custom)
            {
                var (debut, fin) = ResoudrePeriodeAchat(cmbPeriode.SelectedItem?.ToString() ?? "Toutes les ventes");
                if (debut.HasValue) dtDu.Value = debut.Value;
                if (fin.HasValue) dtAu.Value = fin.Value.AddDays(-1);
            }
            await ChargerAsync();
        };

        // Only the Apply button and Enter in the search box reload; typing alone does not.
        btnAppliquer.Click += async (s, e) => await ChargerAsync();
        txtSearch.KeyDown += async (s, e) =>
        {
            if (e.KeyCode == Keys.Enter) await ChargerAsync();
        };

        // Double-clic sur une ligne = ouvrir le dialog de paiement directement
        // (pratique : caissier qui clique "payer" pour un client sans repasser par le bouton d'ajout).
        dgv.CellDoubleClick += async (s, e) =>
        {
            // Ignores the header row (index -1) and any index beyond cache.
            if (e.RowIndex < 0 || e.RowIndex >= cache.Count) return;
            var it = cache[e.RowIndex];
            // A fully paid sale has nothing left to collect, so the double click opens a receipt
            // PDF instead of the payment form.
            if (it.ResteAPayer <= 0)
            {
                // Deja paye : on ouvre le recu en fallback utile.
                try
                {
                    var vente = await _uow.Ventes.GetByIdAsync(it.Id);
                    if (vente == null) return;
                    var lignes = (await _uow.LignesVente.FindAsync(l => l.VenteId == it.Id)).ToList();
                    var paiements = (await _uow.Paiements.FindAsync(p => !p.EstSupprime && p.VenteId == it.Id && p.TypePaiement == TypePaiement.Encaissement)).ToList();
                    // Takes the mode of the last payment the query returned, or cash when there
                    // are no payments.
                    var modePaiement = paiements.LastOrDefault()?.ModePaiement ?? ModePaiement.Especes;
                    var path = await _recuPdfService.GenererRecuAsync(vente, lignes, it.Client,
                        modePaiement,
                        _authService.UtilisateurConnecte?.NomComplet ?? "Caissier",
                        0, it.MontantPaye, it.ResteAPayer, 0);
                    // UseShellExecute lets the shell open the PDF with its associated application.
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                }
                catch (Exception ex) { UIHelper.ShowError(this, "Erreur recu : " + ex.Message); }
                return;
            }
            // ChargerAsync is passed as onSaved, so the list and cards refresh after a payment is
            // recorded.
            await ShowFormPaiementComplementaire(it.Id, it.NumeroFacture, it.ResteAPayer, devise, ChargerAsync);
        };

        btnAjouter.Click += async (s, e) =>
        {
            // Une vente se crée au point de vente.
            await AfficherAsync("Point de vente", LoadPOS);
        };

        // Content click fires for the button cells. The handler dispatches on the clicked column's
        // name, so a click on a text cell falls through every branch and does nothing.
        dgv.CellContentClick += async (s, e) =>
        {
            if (e.RowIndex < 0 || e.RowIndex >= cache.Count) return;
            var v = cache[e.RowIndex];
            var col = dgv.Columns[e.ColumnIndex].Name;

            if (col == "Supprimer")
            {
                // Any answer other than Yes, including Escape or closing the box, cancels the
                // deletion.
                var confirm = ShowConfirmYesNo($"Supprimer la vente {v.NumeroFacture} ?", "Suppression");
                if (confirm != DialogResult.Yes) return;

                // The restored stock is saved by SupprimerAsync together with the deletion. If the
                // deletion throws, the pending quantities are dropped and nothing is committed.
                try
                {
                    // Restaurer le stock pour chaque ligne, sauf si l'annulation l'a déjà remis ou
                    // si la vente, restée brouillon, ne l'a jamais sorti
                    var statut = (await _uow.Ventes.GetByIdAsync(v.Id))?.Statut;
                    // The status is re-read from the database rather than taken from the cached
                    // row. A missing sale gives a null status, which matches neither case, so its
                    // lines are restored.
                    var lignes = statut is StatutVente.Annulee or StatutVente.BROUILLON
                        ? Enumerable.Empty<LigneVente>()
                        : await _uow.LignesVente.FindAsync(l => l.VenteId == v.Id);
                    foreach (var l in lignes)
                    {
                        // Deleted articles are skipped, so their stock is not restored. Each
                        // line's quantity is cast to int before being added back.
                        var arts = await _uow.Articles.FindAsync(a => !a.EstSupprime && a.Id == l.ArticleId);
                        var article = arts.FirstOrDefault();
                        if (article != null)
                        {
                            article.StockActuel += (int)l.Quantite;
                            await _uow.Articles.UpdateAsync(article);
                        }
                    }
                    // The deletion is recorded against userId. Once it succeeds the list reloads,
                    // so the deleted sale disappears from the grid and the cards.
                    await _venteService.SupprimerAsync(v.Id, userId);
                    await ChargerAsync();
                }
                catch (Exception ex)
                {
                    // Discards the stock changes tracked by the unit of work before the error is
                    // shown.
                    _uow.AnnulerModifications();
                    UIHelper.ShowError(this, "Erreur suppression : " + ex.Message);
                }
                return;
            }

            if (col == "Imprimer")
            {
                try
                {
                    // The sale and its lines are reloaded from the database. The paid and
                    // remaining amounts passed to the receipt, however, come from the cached row
                    // as of the last load.
                    var vente = await _uow.Ventes.GetByIdAsync(v.Id);
                    if (vente == null) return;
                    var lignes = (await _uow.LignesVente.FindAsync(l => l.VenteId == v.Id)).ToList();
                    var paiements = (await _uow.Paiements.FindAsync(p => !p.EstSupprime && p.VenteId == v.Id && p.TypePaiement == TypePaiement.Encaissement)).ToList();
                    var modePaiement = paiements.LastOrDefault()?.ModePaiement ?? ModePaiement.Especes;
                    string resteStr = v.ResteAPayer > 0 ? $" | Reste: {v.ResteAPayer:N0} {devise}" : "";
                    var path = await _recuPdfService.GenererRecuAsync(
                        vente, lignes, v.Client,
                        modePaiement,
                        _authService.UtilisateurConnecte?.NomComplet ?? "Caissier",
                        0, v.MontantPaye, v.ResteAPayer, 0);
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    UIHelper.ShowError(this, "Erreur PDF : " + ex.Message);
                }
                return;
            }

            if (col == "Email")
            {
                // Counter sales map to null here, so they always take the error branch below.
                var clientVente = clientsVente[v.Id];
                if (clientVente == null || string.IsNullOrWhiteSpace(clientVente.Email))
                {
                    UIHelper.ShowError(this, $"Le client {v.Client} n'a pas d'adresse email enregistrée. Ajoutez-la dans la fiche client d'abord.");
                    return;
                }

                // The confirmation shows the target address before any PDF is generated.
                var confirm = ShowConfirmYesNo($"Envoyer le reçu {v.NumeroFacture} à {clientVente.Email} ?", "Envoi email");
                if (confirm != DialogResult.Yes) return;

                try
                {
                    var vente   = await _uow.Ventes.GetByIdAsync(v.Id);
                    if (vente == null) return;
                    var lignes = (await _uow.LignesVente.FindAsync(l => l.VenteId == v.Id)).ToList();
                    var paiements = (await _uow.Paiements.FindAsync(p => !p.EstSupprime && p.VenteId == v.Id && p.TypePaiement == TypePaiement.Encaissement)).ToList();
                    var modePaiement = paiements.LastOrDefault()?.ModePaiement ?? ModePaiement.Especes;

                    // Generates the same receipt PDF as the Imprimer button, then hands its path
                    // to the e-mail service as the attachment.
                    var pdfPath = await _recuPdfService.GenererRecuAsync(
                        vente, lignes, v.Client,
                        modePaiement,
                        _authService.UtilisateurConnecte?.NomComplet ?? "Caissier",
                        0, v.MontantPaye, v.ResteAPayer, 0);

                    // Envoyer par email avec le PDF joint
                    var resultat = await _emailService.EnvoyerRecuVenteReelAsync(vente, clientVente, lignes, pdfPath, null);
                    // The e-mail service reports failure through its result object. Only
                    // exceptions reach the catch below.
                    if (resultat.Succes)
                    {
                        UIHelper.ShowInfo(this, $"Reçu envoyé avec succès à {clientVente.Email}");
                    }
                    else
                    {
                        UIHelper.ShowError(this, $"Échec d'envoi : {resultat.Message}");
                    }
                }
                catch (Exception ex)
                {
                    UIHelper.ShowError(this, "Erreur PDF : " + ex.Message);
                }
                return;
            }

            if (col == "Payer")
            {
                // The Payer button appears on every row, paid or not, so the guard is repeated
                // here.
                if (v.ResteAPayer <= 0)
                {
                    UIHelper.ShowInfo(this, "Cette vente est deja entierement payee.");
                    return;
                }

                await ShowFormPaiementComplementaire(v.Id, v.NumeroFacture, v.ResteAPayer, devise, ChargerAsync);
            }
        };

        // The first load runs after all handlers are attached. The method completes once this load
        // finishes.
        await ChargerAsync();
    }

    // ════════════════════════════════════════════════════════════════════
    // DIALOG : HISTORIQUE DES PAIEMENTS D'UNE VENTE
    // ════════════════════════════════════════════════════════════════════

    private void ShowHistoriquePaiementsVente(VenteListeItem item, string devise)
    {
        // Modal payment history for one sale. It loads the sale's encaissements when shown,
        // displays totals and a status badge, and offers payment and receipt buttons.
        var dlg = new Form
        {
            Text = $"Paiements — {item.NumeroFacture}",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(680, 460),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.White,
        };

        // White text on a background colour that is set after loading. The spaces added around the
        // text make the coloured badge wider than the word.
        var lblStatut = new Label
        {
            Location = new Point(20, 15),
            AutoSize = true,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.White,
        };
        dlg.Controls.Add(lblStatut);

        var dgvPaiements = new DataGridView
        {
            Location = new Point(0, 50),
            Size = new Size(664, 260),
            BorderStyle = BorderStyle.None,
            BackgroundColor = Color.White,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ColumnHeadersHeight = 32,
            Font = new Font("Segoe UI", 8.5f),
            GridColor = CardBorder,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
        };
        // Six columns, matching the six values added per payment in chargerPaiements, including
        // the error row.
        dgvPaiements.Columns.Add(new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "N" });
        dgvPaiements.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date/Heure" });
        dgvPaiements.Columns.Add(new DataGridViewTextBoxColumn { Name = "Montant", HeaderText = "Montant" });
        dgvPaiements.Columns.Add(new DataGridViewTextBoxColumn { Name = "Mode", HeaderText = "Mode" });
        dgvPaiements.Columns.Add(new DataGridViewTextBoxColumn { Name = "Reference", HeaderText = "Reference" });
        dgvPaiements.Columns.Add(new DataGridViewTextBoxColumn { Name = "Observations", HeaderText = "Observations" });
        dlg.Controls.Add(dgvPaiements);

        var lblTotalPaiements = new Label
        {
            Location = new Point(20, 320),
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = GreenColor,
        };
        dlg.Controls.Add(lblTotalPaiements);

        var lblResteLabel = new Label
        {
            Location = new Point(340, 320),
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        };
        dlg.Controls.Add(lblResteLabel);

        // Charger l'historique
        Func<Task> chargerPaiements = async () =>
        {
            // Clears the rows first, so a reload after a payment does not duplicate lines.
            // Payments are sorted oldest first and summed while the rows are added.
            dgvPaiements.Rows.Clear();
            try
            {
                var paiements = (await _uow.Paiements.FindAsync(
                    p => !p.EstSupprime && p.VenteId == item.Id && p.TypePaiement == TypePaiement.Encaissement))
                    .OrderBy(p => p.DatePaiement)
                    .ToList();

                decimal total = 0;

                foreach (var p in paiements)
                {
                    dgvPaiements.Rows.Add(
                        p.NumeroPaiement,
                        p.DatePaiement.ToString("dd/MM/yyyy HH:mm"),
                        $"{p.Montant:N0}",
                        FormatModePaiementLabel(p.ModePaiement),
                        p.ReferenceExterne ?? "",
                        p.Observations ?? "");
                    total += p.Montant;
                }

                // The remainder is computed against the item's TTC and clamped at zero. Example:
                // TTC 80 000 with payments of 30 000 and 20 000 gives a total of 50 000 and "Reste
                // : 30 000".
                decimal reste = Math.Max(0, item.MontantTTC - total);
                lblTotalPaiements.Text = $"Total paye : {total:N0} {devise}";
                lblResteLabel.Text = reste > 0 ? $"Reste : {reste:N0} {devise}" : "Solde : 0 — Paye";
                lblResteLabel.ForeColor = reste > 0 ? RedColor : GreenColor;

                // Writes the fresh totals back into item, so the Payer button below uses the
                // current remainder rather than the value from when the dialog opened.
                item.MontantPaye = total;
                item.ResteAPayer = reste;
                item.StatutPaiement = reste <= 0 ? "Paye" : total > 0 ? "Partiel" : "Non paye";
                bool estPaye = reste <= 0;
                lblStatut.Text = estPaye ? " PAYE " : " " + item.StatutPaiement.ToUpperInvariant() + " ";
                // Badge colour is green when paid, accent for partial, and red otherwise.
                lblStatut.BackColor = estPaye ? GreenColor : item.StatutPaiement == "Partiel" ? AccentColor : RedColor;
            }
            catch (Exception ex)
            {
                // On failure the error is shown as a row in the grid itself, and the totals and
                // badge keep their previous text.
                dgvPaiements.Rows.Add("Erreur", ex.Message, "", "", "", "");
            }
        };

        var pBtn = new Panel { Location = new Point(0, 360), Size = new Size(664, 55), BackColor = Color.FromArgb(248, 250, 252) };
        dlg.Controls.Add(pBtn);

        var btnPayer = new Button
        {
            Text = "Payer",
            Location = new Point(20, 5),
            Size = new Size(140, 45),
            BackColor = GreenColor,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        btnPayer.FlatAppearance.BorderSize = 0;
        btnPayer.Click += async (s, e) =>
        {
            // Reads item.ResteAPayer, which chargerPaiements keeps current. Before the first load
            // completes, it is the value the caller passed in.
            decimal reste = item.ResteAPayer;
            if (reste <= 0)
            {
                MessageBox.Show("Cette vente est deja entierement payee.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // chargerPaiements is the refresh callback, so the history and totals reload after the
            // payment dialog records a payment.
            await ShowFormPaiementComplementaire(item.Id, item.NumeroFacture, reste, devise, async () => await chargerPaiements());
        };
        pBtn.Controls.Add(btnPayer);

        var btnRecu = new Button
        {
            Text = "PDF Reçu",
            Location = new Point(180, 5),
            Size = new Size(140, 45),
            BackColor = AccentColor,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        btnRecu.FlatAppearance.BorderSize = 0;
        btnRecu.Click += async (s, e) =>
        {
            try
            {
                // Unlike the Payer button, the receipt amounts here are recomputed from the
                // database rather than taken from item.
                var vente = await _uow.Ventes.GetByIdAsync(item.Id);
                if (vente == null) return;

                var lignes = (await _uow.LignesVente.FindAsync(l => l.VenteId == item.Id)).ToList();
                var paiements = (await _uow.Paiements.FindAsync(p => !p.EstSupprime && p.VenteId == item.Id && p.TypePaiement == TypePaiement.Encaissement)).ToList();
                decimal totalVerse = paiements.Sum(p => p.Montant);
                decimal resteRestant = Math.Max(0, vente.MontantTTC - totalVerse);
                var modePaiement = paiements.LastOrDefault()?.ModePaiement ?? ModePaiement.Especes;

                var path = await _recuPdfService.GenererRecuAsync(
                    vente, lignes, item.Client,
                    modePaiement,
                    _authService.UtilisateurConnecte?.NomComplet ?? "Caissier",
                    0, totalVerse, resteRestant, 0);

                // The PDF is always generated; the Yes answer only decides whether the shell opens
                // it.
                var r = MessageBox.Show("Recu genere. Ouvrir ?", "Recu", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex) { UIHelper.ShowError(dlg, "Erreur recu : " + ex.Message); }
        };
        pBtn.Controls.Add(btnRecu);

        var btnFermer = new Button
        {
            Text = "Fermer",
            Location = new Point(500, 5),
            Size = new Size(140, 45),
            BackColor = Color.FromArgb(100, 116, 139),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        btnFermer.FlatAppearance.BorderSize = 0;
        btnFermer.Click += (s, e) => dlg.Close();
        pBtn.Controls.Add(btnFermer);

        // Loading starts once the dialog is shown, so the modal window is already visible while
        // the data arrives.
        dlg.Shown += async (s, e) => await chargerPaiements();

        // Blocks until the dialog closes. The async handlers run inside the dialog's message loop.
        dlg.ShowDialog(this);
    }

    // ════════════════════════════════════════════════════════════════════
    // DIALOG : PAIEMENT COMPLEMENTAIRE
    // ════════════════════════════════════════════════════════════════════

    private async Task ShowFormPaiementComplementaire(int venteId, string numeroFacture, decimal resteAPayer, string devise, Func<Task> onSaved)
    {
        // Collects an amount, mode, reference and notes for a new encashment on one sale, with the
        // amount capped at resteAPayer. On success the payment is recorded through the sale
        // service and the optional reference and notes are written onto the newest payment. The
        // dialog then closes and onSaved runs.
        var dlg = new Form
        {
            Text = $"Paiement — {numeroFacture}",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(680, 500),
            MinimumSize = new Size(580, 430),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.White,
        };

        // Bandeau montant
        var pInfo = new Panel { Location = new Point(0, 0), Size = new Size(668, 80), BackColor = Color.FromArgb(240, 249, 255) };
        // Draws a one-pixel border around the amount banner.
        pInfo.Paint += (s, e) =>
        {
            using var p = new Pen(Color.FromArgb(254, 202, 202));
            e.Graphics.DrawRectangle(p, 0, 0, pInfo.Width - 1, pInfo.Height - 1);
        };

        pInfo.Controls.Add(new Label
        {
            Text = "Montant a percevoir :",
            Location = new Point(20, 12),
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = TextSecondary,
        });

        var txtMontant = new TextBox
        {
            Location = new Point(20, 32),
            Size = new Size(220, 30),
            Font = new Font("Segoe UI", 16f, FontStyle.Bold),
            ForeColor = RedColor,
            TextAlign = HorizontalAlignment.Right,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        // The "0" format writes the remainder rounded to a whole number with no group separators,
        // so the default text parses back cleanly in the confirm handler.
        txtMontant.Text = $"{resteAPayer:0}";
        pInfo.Controls.Add(txtMontant);

        // Both this label and the editable amount start from resteAPayer, the amount still due.
        pInfo.Controls.Add(new Label
        {
            Text = $"Total facture : {resteAPayer:N0} {devise}",
            Location = new Point(260, 12),
            AutoSize = true,
            Font = new Font("Segoe UI", 19f, FontStyle.Bold),
            ForeColor = TextPrimary,
        });

        // Bouton "Max" pour remettre le montant à jour
        var btnMax = new Button
        {
            Text = "Max",
            Location = new Point(20, 68),
            Size = new Size(70, 28),
            BackColor = Color.FromArgb(99, 102, 241),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        };
        // Clicking Max restores the full remaining amount, for example after a partial amount has
        // been typed.
        btnMax.FlatAppearance.BorderSize = 0;
        btnMax.Click += (s, e) => txtMontant.Text = $"{resteAPayer:0}";
        pInfo.Controls.Add(btnMax);

        // Validation and save errors are shown in this label rather than in message boxes, so the
        // dialog stays open for correction.
        var lblErr = new Label
        {
            Location = new Point(160, 68),
            AutoSize = true,
            ForeColor = RedColor,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        };
        pInfo.Controls.Add(lblErr);
        dlg.Controls.Add(pInfo);

        var tabs = new TabControl
        {
            Location = new Point(0, 80),
            Size = new Size(668, 284),
            Font = new Font("Segoe UI", 9f),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
        };

        // ── Onglet 1 : Nouveau paiement ──
        var tabSaisie = new TabPage { Text = "  Nouveau paiement  " };

        // Each item carries a ModePaiement value and its display text, and the first entry, cash,
        // is preselected.
        var cmbMode = new ComboBox
        {
            Location = new Point(20, 25),
            Size = new Size(660, 32),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 10f),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        cmbMode.Items.Add(new ModePaiementComboItem(ModePaiement.Especes, "Especes"));
        cmbMode.Items.Add(new ModePaiementComboItem(ModePaiement.OrangeMoney, "Mobile Money (M-Pesa / Airtel)"));
        cmbMode.Items.Add(new ModePaiementComboItem(ModePaiement.CarteBancaire, "Carte bancaire"));
        cmbMode.Items.Add(new ModePaiementComboItem(ModePaiement.Virement, "Virement bancaire"));
        cmbMode.Items.Add(new ModePaiementComboItem(ModePaiement.Cheque, "Cheque"));
        cmbMode.SelectedIndex = 0;
        tabSaisie.Controls.Add(new Label { Text = "Mode de paiement :", Location = new Point(20, 10), AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary });
        tabSaisie.Controls.Add(cmbMode);

        var txtRef = new TextBox
        {
            Location = new Point(20, 75),
            Size = new Size(660, 28),
            Font = new Font("Segoe UI", 10f),
            PlaceholderText = "Reference de transaction (M-Pesa, Airtel, virement...)",
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        tabSaisie.Controls.Add(new Label { Text = "Reference transaction :", Location = new Point(20, 60), AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary });
        tabSaisie.Controls.Add(txtRef);

        var txtObs = new TextBox
        {
            Multiline = true,
            Location = new Point(20, 140),
            Size = new Size(660, 95),
            Font = new Font("Segoe UI", 9.5f),
            PlaceholderText = "Observations sur ce paiement...",
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        tabSaisie.Controls.Add(new Label { Text = "Observations :", Location = new Point(20, 125), AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary });
        tabSaisie.Controls.Add(txtObs);
        tabs.TabPages.Add(tabSaisie);

        dlg.Controls.Add(tabs);

        // Boutons (en dehors des onglets)
        var pBtn = new Panel { Location = new Point(0, 368), Size = new Size(668, 55), BackColor = Color.FromArgb(248, 250, 252) };
        // Bottom anchoring keeps the buttons at the foot of the dialog when its size changes.
        pBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        dlg.Controls.Add(pBtn);

        var btnOk = new Button
        {
            Text = "Confirmer le paiement",
            Location = new Point(230, 8),
            Size = new Size(210, 45),
            BackColor = GreenColor,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
        };
        btnOk.FlatAppearance.BorderSize = 0;
        pBtn.Controls.Add(btnOk);

        var btnAnnuler = new Button
        {
            Text = "Annuler",
            Location = new Point(460, 8),
            Size = new Size(140, 45),
            BackColor = Color.FromArgb(100, 116, 139),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
        };
        btnAnnuler.FlatAppearance.BorderSize = 0;
        // Closing without saving never calls onSaved.
        btnAnnuler.Click += (s, e) => dlg.Close();
        pBtn.Controls.Add(btnAnnuler);

        // Checks run in a fixed order: amount, then limit, then mode, then a confirmation. Each
        // failure writes to lblErr and stops.
        btnOk.Click += async (s, e) =>
        {
            lblErr.Text = "";
            // Spaces and commas are stripped before parsing with the current culture, so "1 500"
            // and "1,500" both give 1500. Zero, negative or unparsable input is rejected.
            if (!decimal.TryParse(txtMontant.Text.Replace(" ", "").Replace(",", ""), out decimal montantPaye) || montantPaye <= 0)
            { lblErr.Text = "Montant invalide."; return; }
            // Rejects amounts above the remainder. Example: with 60 000 remaining, 60 000 is
            // accepted and 60 001 is refused.
            if (montantPaye > resteAPayer)
            { lblErr.Text = $"Le montant ({montantPaye:N0}) depasse le reste ({resteAPayer:N0})."; return; }
            var modeItem = cmbMode.SelectedItem as ModePaiementComboItem;
            // Value is nullable, so both a missing selection and an item without a mode are
            // rejected.
            if (modeItem?.Value == null)
            { lblErr.Text = "Selectionnez un mode de paiement."; return; }
            if (!UIHelper.Confirm($"Enregistrer un paiement de {montantPaye:N0} {devise} par {modeItem} ?", "Confirmation")) return;

            try
            {
                // Uses the same fallback to user id 1 as the list screens.
                int userId = _authService.UtilisateurConnecte?.Id ?? 1;
                var paiement = await _venteService.EnregistrerPaiementAsync(
                    venteId, montantPaye, modeItem.Value.Value, userId);

                // Mettre a jour la reference si renseignee
                if (!string.IsNullOrWhiteSpace(txtRef.Text) || !string.IsNullOrWhiteSpace(txtObs.Text))
                {
                    // The reference and notes go onto the newest non-deleted payment of the sale
                    // by DatePaiement, which is taken to be the one just recorded. This update is
                    // saved separately from the payment itself.
                    var lastPaiement = (await _uow.Paiements.FindAsync(
                        p => !p.EstSupprime && p.VenteId == venteId))
                        .OrderByDescending(p => p.DatePaiement).FirstOrDefault();
                    if (lastPaiement != null)
                    {
                        if (!string.IsNullOrWhiteSpace(txtRef.Text))
                            lastPaiement.ReferenceExterne = txtRef.Text.Trim();
                        if (!string.IsNullOrWhiteSpace(txtObs.Text))
                            lastPaiement.Observations = txtObs.Text.Trim();
                        await _uow.Paiements.UpdateAsync(lastPaiement);
                        await _uow.SaveChangesAsync();
                    }
                }

                // The dialog closes before onSaved runs, so the caller refreshes with the dialog
                // already gone. Any exception leaves the dialog open and shows the message in
                // lblErr.
                MessageBox.Show($"Paiement de {montantPaye:N0} {devise} enregistre avec succes.",
                    "Paiement enregistre", MessageBoxButtons.OK, MessageBoxIcon.Information);
                dlg.Close();
                await onSaved();
            }
            catch (Exception ex) { lblErr.Text = $"Erreur : {ex.Message}"; }
        };

        // ShowDialog blocks until the dialog is closed, and the task returned by this method
        // completes after that.
        dlg.ShowDialog(this);
    }

    // ════════════════════════════════════════════════════════════════════
    // MODULE : DEPENSES
    // ════════════════════════════════════════════════════════════════════

    private async Task ShowDepensesAsync()
    {
        // Follows the same layout pattern as the sales screen, with a 50-pixel filter bar, a
        // category filter and a fourth card for the filtered total. The data comes from the
        // expense service.
        ClearContent();
        // Falls back to user id 1 when nobody is connected; the id is passed on to the expense
        // form.
        int userId = _authService.UtilisateurConnecte?.Id ?? 1;
        // Read once per screen build, with "FC" passed as the default, and used by the cards and
        // the detail box.
        string devise = await _parametreService.GetAsync(ClesParametre.Devise, "FC");

        // Panel filtres
        var filtrePanel = new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(W, 50),
            BackColor = Color.FromArgb(246, 248, 252)
        };
        filtrePanel.Paint += (s, e) =>
        {
            using var p = new Pen(CardBorder);
            e.Graphics.DrawRectangle(p, 0, 0, filtrePanel.Width - 1, filtrePanel.Height - 1);
        };
        void AddLabel(string t, int x) => filtrePanel.Controls.Add(new Label
        {
            Text = t, Location = new Point(x, 10), AutoSize = true,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = TextSecondary,
        });

        AddLabel("Période", 10);
        var cmbPeriode = new ComboBox
        {
            Location = new Point(10, 25), Size = new Size(130, 28),
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f),
            BackColor = Color.White, ForeColor = TextPrimary, FlatStyle = FlatStyle.Flat
        };
        // "Tout" is the default, and the texts are compared literally as in the sales screen.
        // "Personnalisee" enables the pickers.
        cmbPeriode.Items.AddRange(new object[] { "Tout", "Aujourd'hui", "7 derniers jours", "Ce mois", "Personnalisee" });
        cmbPeriode.SelectedIndex = 0;
        filtrePanel.Controls.Add(cmbPeriode);

        AddLabel("Du", 155);
        var dtDu = new DateTimePicker { Location = new Point(155, 25), Size = new Size(120, 28), Format = DateTimePickerFormat.Short, Enabled = false, Font = new Font("Segoe UI", 9f) };
        filtrePanel.Controls.Add(dtDu);
        AddLabel("Au", 285);
        var dtAu = new DateTimePicker { Location = new Point(285, 25), Size = new Size(120, 28), Format = DateTimePickerFormat.Short, Enabled = false, Font = new Font("Segoe UI", 9f) };
        filtrePanel.Controls.Add(dtAu);

        AddLabel("Catégorie", 430);
        var cmbCat = new ComboBox
        {
            Location = new Point(430, 25), Size = new Size(130, 28),
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f),
            BackColor = Color.White, ForeColor = TextPrimary, FlatStyle = FlatStyle.Flat
        };
        // Index 0 is a plain string meaning no category filter, and each enum value follows as a
        // DepenseCategorieComboItem.
        cmbCat.Items.Add("Toutes");
        foreach (CategorieDepense cat in Enum.GetValues(typeof(CategorieDepense)))
        {
            cmbCat.Items.Add(new DepenseCategorieComboItem(cat));
        }
        cmbCat.SelectedIndex = 0;
        filtrePanel.Controls.Add(cmbCat);

        AddLabel("Recherche", 575);
        var txtRecherche = new TextBox
        {
            Location = new Point(575, 25), Size = new Size(180, 28),
            Font = new Font("Segoe UI", 9f), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
            PlaceholderText = "Rechercher..."
        };
        filtrePanel.Controls.Add(txtRecherche);

        var btnAppliquer = new Button
        {
            Text = "Filtrer", Location = new Point(765, 25), Size = new Size(80, 28),
            BackColor = AccentColor, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand
        };
        btnAppliquer.FlatAppearance.BorderSize = 0;
        filtrePanel.Controls.Add(btnAppliquer);

        var btnAjouter = new Button
        {
            Text = "+ Nouvelle depense", Location = new Point(W - 210, 25), Size = new Size(200, 28),
            BackColor = GreenColor, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand
        };
        btnAjouter.FlatAppearance.BorderSize = 0;
        filtrePanel.Controls.Add(btnAjouter);

        panelContent.Controls.Add(filtrePanel);

        // Stats cards en haut
        var statsPanel = new Panel { Location = new Point(0, 55), Size = new Size(W, 80), BackColor = Color.White };

        // Same card builder as the sales screen: a 4-pixel accent strip, a title, and a value
        // label returned both directly and through out.
        Label MkStatCard(string title, int x, Color accent, out Label lblValue)
        {
            var card = new Panel { Location = new Point(x, 0), Size = new Size(220, 64), BackColor = Color.White };
            card.Paint += (s, e) =>
            {
                using var p = new Pen(CardBorder);
                e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
                using var ab = new SolidBrush(accent);
                e.Graphics.FillRectangle(ab, 0, 0, 4, card.Height);
            };
            card.Controls.Add(new Label
            {
                Text = title, Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = TextSecondary, Location = new Point(12, 10), AutoSize = true
            });
            lblValue = new Label
            {
                Text = $"0 {devise}", Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = TextPrimary, Location = new Point(12, 28), AutoSize = true
            };
            card.Controls.Add(lblValue);
            statsPanel.Controls.Add(card);
            return lblValue;
        }

        // The first three cards show service totals that ignore the filters, while the fourth sums
        // the filtered cache.
        var lblJour = MkStatCard("Aujourd'hui", 0, Warning, out var lblJourVal);
        var lblMois = MkStatCard("Ce mois", 240, AccentColor, out var lblMoisVal);
        var lblAnnee = MkStatCard("Cette annee", 480, RedColor, out var lblAnneeVal);
        var lblFiltre = MkStatCard("Sur la période", 720, GreenColor, out var lblFiltreVal);

        panelContent.Controls.Add(statsPanel);

        // DataGridView
        var dgv = CreateModernGrid(W, H - 150);
        // The grid starts at y 143, below the 55 + 80 stats area, and has a height of H - 150.
        dgv.Location = new Point(0, 143);
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "Id", FillWeight = 40, Visible = false });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "N°", FillWeight = 80 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", FillWeight = 110 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Categorie", HeaderText = "Categorie", FillWeight = 100 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "Description", FillWeight = 180 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Beneficiaire", HeaderText = "Bénéficiaire", FillWeight = 120 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Montant", HeaderText = "Montant", FillWeight = 110 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "ModePaiement", HeaderText = "Mode", FillWeight = 110 });
        panelContent.Controls.Add(dgv);

        // Holds the service result as is. Rows are added in this order, and the double click maps
        // the row index back to this list.
        List<Depense> cache = new();

        // Resolves the period and category, asks the expense service for matching expenses,
        // rebuilds the rows, then refreshes the cards.
        async Task ChargerAsync()
        {
            string periode = cmbPeriode.SelectedItem?.ToString() ?? "Tout";
            DateTime? dateDebut, dateFin;

            // As for sales, the custom end gets one day added so the "Au" date is included.
            if (periode == "Personnalisee")
            {
                dateDebut = dtDu.Value.Date;
                dateFin = dtAu.Value.Date.AddDays(1);
            }
            else
            {
                (dateDebut, dateFin) = ResoudrePeriodeAchat(periode);
            }

            // Stays null when "Toutes" is selected, because that item is a string and the as cast
            // fails.
            CategorieDepense? cat = null;
            var catItem = cmbCat.SelectedItem as DepenseCategorieComboItem;
            if (catItem != null) cat = catItem.Value;

            // The fourth argument is passed as null and the search text is passed untrimmed.
            cache = await _depenseService.RechercherAsync(dateDebut, dateFin, cat, null, txtRecherche.Text);

            // Rows are rebuilt from scratch, which keeps row index i aligned with cache[i].
            dgv.Rows.Clear();
            foreach (var d in cache)
            {
                // The positional values follow the eight-column order, with the hidden Id first. A
                // null beneficiary becomes an empty string.
                int rowIdx = dgv.Rows.Add(
                    d.Id, d.NumeroDepense, d.DateDepense.ToString("dd/MM/yyyy HH:mm"),
                    DepenseService.GetCategorieLabel(d.Categorie), d.Description,
                    d.Beneficiaire ?? "",
                    $"{d.Montant:N0}",
                    DepenseService.GetModePaiementLabel(d.ModePaiement));

                var row = dgv.Rows[rowIdx];
                // Every row shows the amount in bold red and the category in bold accent.
                row.Cells["Montant"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                row.Cells["Montant"].Style.ForeColor = RedColor;
                row.Cells["Categorie"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                row.Cells["Categorie"].Style.ForeColor = AccentColor;
            }

            // Mettre a jour les stats
            try
            {
                // Called with null bounds, so the day, month and year totals do not depend on the
                // chosen filters.
                var stats = await _depenseService.GetStatsAsync(null, null);
                lblJourVal.Text = $"{stats.DepensesJour:N0} {devise}";
                lblMoisVal.Text = $"{stats.DepensesMois:N0} {devise}";
                lblAnneeVal.Text = $"{stats.DepensesAnnee:N0} {devise}";
                // Example: three filtered expenses of 5 000, 12 000 and 3 000 give 20 000.
                lblFiltreVal.Text = $"{cache.Sum(d => d.Montant):N0} {devise}";
            }
            catch { /* stats best-effort : si KPI echoue on garde les valeurs precedentes */ }
        }

        // Same logic as the sales handler: the pickers are enabled only for "Personnalisee".
        // Otherwise they are set from the resolved bounds, with the exclusive end moved back one
        // day, and the list reloads.
        cmbPeriode.SelectedIndexChanged += async (s, e) =>
        {
            bool custom = cmbPeriode.SelectedItem?.ToString() == "Personnalisee";
            dtDu.Enabled = custom;
            dtAu.Enabled = custom;
            if (!custom)
            {
                var (debut, fin) = ResoudrePeriodeAchat(cmbPeriode.SelectedItem?.ToString() ?? "Tout");
                if (debut.HasValue) dtDu.Value = debut.Value;
                if (fin.HasValue) dtAu.Value = fin.Value.AddDays(-1);
            }
            await ChargerAsync();
        };
        btnAppliquer.Click += async (s, e) => await ChargerAsync();
        // Enter in the search box reloads, like the Filtrer button.
        txtRecherche.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Enter) await ChargerAsync(); };

        // Shows a read-only detail box, where a missing beneficiary, reference or notes appear as
        // a dash.
        dgv.CellDoubleClick += (s, e) =>
        {
            if (e.RowIndex < 0 || e.RowIndex >= cache.Count) return;
            var d = cache[e.RowIndex];
            MessageBox.Show(
                $"Depense : {d.NumeroDepense}\n" +
                $"Date : {d.DateDepense:dd/MM/yyyy HH:mm}\n" +
                $"Categorie : {DepenseService.GetCategorieLabel(d.Categorie)}\n" +
                $"Description : {d.Description}\n\n" +
                $"Montant : {d.Montant:N0} {devise}\n" +
                $"Mode : {DepenseService.GetModePaiementLabel(d.ModePaiement)}\n" +
                $"Beneficiaire : {d.Beneficiaire ?? "—"}\n" +
                $"Reference : {d.ReferenceDocument ?? "—"}\n" +
                $"Observations : {d.Observations ?? "—"}",
                "Detail depense", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };

        btnAjouter.Click += async (s, e) =>
        {
            // The callback starts a reload and returns its task, so the list refreshes after an
            // expense is saved.
            await ShowFormDepenseAsync(() => _ = ChargerAsync());
        };

        // The initial load runs after all handlers are attached.
        await ChargerAsync();
    }

    /// <summary>
    /// Wraps the synchronous ShowFormDepense in a Task-returning call. It passes null as the first
    /// argument and the connected user id (or 1), and returns an already completed task once
    /// ShowFormDepense returns.
    /// </summary>
    private Task ShowFormDepenseAsync(Func<Task> onSaved)
    {
        ShowFormDepense(null, _authService.UtilisateurConnecte?.Id ?? 1, onSaved);
        return Task.CompletedTask;
    }
}
