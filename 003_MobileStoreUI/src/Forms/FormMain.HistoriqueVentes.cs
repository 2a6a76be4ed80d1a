/*
 * Builds the sales history screen inside panelContent and fills it from the sales service. It has
 * a filter bar for period, payment mode and free text, four total cards, a toolbar and a grid.
 * Every control is created inside LoadVentesHistorique and captured by its local functions, so
 * they only work on this instance of the screen. Periode turns the filter choices into date
 * bounds, and ChargerVentes and ExporterVentesPDF both use those same bounds. ChargerVentes
 * refills the grid and the totals, and it runs on every filter action and once at the end of
 * setup.
 */
using MobileStore.Business.Services;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms
{
    public partial class FormMain : Form
    {
        private async Task LoadVentesHistorique()
        {
            // Shop settings are read before any control is built, because the currency and the VAT
            // flag go into the column headers and the card texts.
            var parametres = await _parametreService.ChargerParametresBoutiqueAsync();
            // If the currency setting is blank or only whitespace, "FCFA" is used so labels never
            // end with an empty unit.
            var devise = string.IsNullOrWhiteSpace(parametres.Devise) ? "FCFA" : parametres.Devise;
            var tvaActive = parametres.TVAActive;

            // Layout is suspended while dozens of controls are added, and it is resumed just
            // before the first data load.
            panelContent.SuspendLayout();
            // Clearing first keeps a rebuild of this screen from stacking a second copy of the
            // controls on top of the first.
            ClearContent();

            // Stocker les références pour les événements
            ComboBox? cmbPeriode = null;
            DateTimePicker? dtDu = null, dtAu = null;
            ComboBox? cmbMode = null;
            TextBox? txtRecherche = null;
            DataGridView? dgv = null;
            var filtrePanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(panelContent.ClientSize.Width - 56, 76),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.White
            };
            filtrePanel.Paint += (s, e) =>
                ControlPaint.DrawBorder(e.Graphics, filtrePanel.ClientRectangle, CardBorder, ButtonBorderStyle.Solid);

            cmbPeriode = new ComboBox { Location = new Point(12, 30), Size = new Size(120, 28), Font = new Font("Segoe UI", 9), DropDownStyle = ComboBoxStyle.DropDownList };
            cmbPeriode.Items.AddRange(new object[] { "Tout", "Jour", "Mois", "Année", "Personnalisée" });
            // This index is set before the SelectedIndexChanged handler is attached, so the
            // handler does not run here. The date pickers stay disabled because they are created
            // with Enabled = false.
            cmbPeriode.SelectedIndex = 1; // Jour par défaut

            dtDu = new DateTimePicker { Location = new Point(145, 30), Size = new Size(130, 28), Format = DateTimePickerFormat.Short, Value = DateTime.Today, Enabled = false };
            dtAu = new DateTimePicker { Location = new Point(287, 30), Size = new Size(130, 28), Format = DateTimePickerFormat.Short, Value = DateTime.Today, Enabled = false };

            cmbMode = new ComboBox { Location = new Point(430, 30), Size = new Size(170, 28), Font = new Font("Segoe UI", 9), DropDownStyle = ComboBoxStyle.DropDownList };
            // The "Tous" item carries a null mode. ChargerVentes and the PDF export pass that null
            // on, so no payment mode filter is applied.
            cmbMode.Items.Add(new ModePaiementComboItem(null, "Tous"));
            cmbMode.Items.Add(new ModePaiementComboItem(Core.Enums.ModePaiement.Especes, "Espèces"));
            cmbMode.Items.Add(new ModePaiementComboItem(Core.Enums.ModePaiement.OrangeMoney, "Orange Money"));
            cmbMode.Items.Add(new ModePaiementComboItem(Core.Enums.ModePaiement.Wave, "Wave"));
            cmbMode.Items.Add(new ModePaiementComboItem(Core.Enums.ModePaiement.MtnMoney, "MTN Money"));
            cmbMode.Items.Add(new ModePaiementComboItem(Core.Enums.ModePaiement.CarteBancaire, "Carte bancaire"));
            cmbMode.Items.Add(new ModePaiementComboItem(Core.Enums.ModePaiement.Credit, "Crédit client"));
            cmbMode.SelectedIndex = 0;

            txtRecherche = new TextBox
            {
                Location = new Point(615, 30),
                Size = new Size(250, 28),
                Font = new Font("Segoe UI", 9),
                PlaceholderText = "N° facture, client, observation...",
            };

            var btnFiltrer = UIHelper.MakeButton("Filtrer", 880, 28, 100, bgColor: SidebarActive);
            var btnReset = UIHelper.MakeButton("Réinitialiser", 990, 28, 120, bgColor: Color.FromArgb(100, 116, 139));

            // Each caption is placed at y = 8, above the control that starts at the same x at y =
            // 30.
            void AddFilterLabel(string text, int x)
            {
                filtrePanel.Controls.Add(new Label
                {
                    Text = text,
                    Location = new Point(x, 8),
                    Size = new Size(120, 20),
                    Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                    ForeColor = TextSecondary
                });
            }

            AddFilterLabel("Période", 12);
            AddFilterLabel("Du", 145);
            AddFilterLabel("Au", 287);
            AddFilterLabel("Mode paiement", 430);
            AddFilterLabel("Recherche", 615);

            filtrePanel.Controls.AddRange(new Control[] { cmbPeriode, dtDu, dtAu, cmbMode, txtRecherche, btnFiltrer, btnReset });
            panelContent.Controls.Add(filtrePanel);

            // Widgets statistiques (4 Widgets) - Ligne 2
            var statsPanel = new Panel
            {
                Location = new Point(0, 136),
                Size = new Size(panelContent.ClientSize.Width - 56, 72),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.Transparent,
            };
            panelContent.Controls.Add(statsPanel);

            // Création des widgets
            AddStat("Montant HT", 0, SidebarActive, out Label lblTotalHt);
            // The cards sit 255 px apart and are 245 px wide, which leaves a 10 px gap between
            // them. AddStat returns each value label through out so ChargerVentes can update it.
            AddStat("Montant TTC", 255, GreenColor, out Label lblTotalTtc);
            AddStat("Encaissé", 510, VioletColor, out Label lblEncaisse);
            AddStat("Reste", 765, RedColor, out Label lblReste);

            // Boutons exports
            var toolbar = MakeToolbar(
                ("Actualiser", Color.FromArgb(100, 116, 139), () => ChargerVentes()),
                ("Exporter PDF", SidebarActive, () => ExporterVentesPDF())
            );
            // Docking is turned off so the toolbar can sit in the fixed slot at y = 84, between
            // the filter panel and the total cards at y = 136.
            toolbar.Dock = DockStyle.None;
            toolbar.Width = filtrePanel.Width;
            toolbar.Location = new Point(0, 84);
            panelContent.Controls.Add(toolbar);

            // DataGridView - Lignes 3+
            dgv = UIHelper.MakeDataGrid();
            dgv.Location = new Point(0, 220);
            // The grid starts at y = 220, just below the cards (136 + 72 = 208). Its height
            // subtracts 300 from the client height, and its anchors keep it growing with the
            // panel.
            dgv.Size = new Size(panelContent.ClientSize.Width - 56, panelContent.ClientSize.Height - 300);
            dgv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            dgv.Columns.AddRange(new DataGridViewColumn[]
            {
                new DataGridViewTextBoxColumn { Name="Id",        Visible=false },
                new DataGridViewTextBoxColumn { Name="Facture",   HeaderText="N° facture",      FillWeight=14 },
                new DataGridViewTextBoxColumn { Name="Date",      HeaderText="Date",            FillWeight=12 },
                new DataGridViewTextBoxColumn { Name="Client",    HeaderText="Client",          FillWeight=18 },
                new DataGridViewTextBoxColumn { Name="Articles",  HeaderText="Articles",        FillWeight=8  },
                new DataGridViewTextBoxColumn { Name="HT",        HeaderText=$"HT ({devise})",          FillWeight=11 },
                new DataGridViewTextBoxColumn { Name="TVA",       HeaderText=$"TVA ({devise})",         FillWeight=10, Visible=tvaActive },
                new DataGridViewTextBoxColumn { Name="TTC",       HeaderText=$"TTC ({devise})",         FillWeight=11 },
                new DataGridViewTextBoxColumn { Name="Paye",      HeaderText=$"Encaissé ({devise})",    FillWeight=11 },
                new DataGridViewTextBoxColumn { Name="Reste",     HeaderText=$"Reste ({devise})",       FillWeight=10 },
                new DataGridViewTextBoxColumn { Name="Mode",      HeaderText="Mode paiement",   FillWeight=12 },
                new DataGridViewTextBoxColumn { Name="Statut",    HeaderText="Statut",          FillWeight=10 },
            });
            panelContent.Controls.Add(dgv);

            // Stocker pour filtrage en mémoire
            var cache = new List<VenteListeItem>();

            // Événements filtres
            cmbPeriode.SelectedIndexChanged += (s, e) =>
            {
                // The item text is compared rather than its index, so this check depends on the
                // exact wording "Personnalisée" used in the items list.
                bool personnalise = cmbPeriode.SelectedItem?.ToString() == "Personnalisée";
                dtDu.Enabled = dtAu.Enabled = personnalise;
            };
            btnFiltrer.Click += async (s, e) => await ChargerVentes();
            btnReset.Click += async (s, e) =>
            {
                // Setting index 0 ("Tout") fires the SelectedIndexChanged handler above, which
                // disables both date pickers again.
                cmbPeriode.SelectedIndex = 0; dtDu.Value = dtAu.Value = DateTime.Today;
                cmbMode.SelectedIndex = 0; txtRecherche.Text = "";
                await ChargerVentes();
            };
            // Pressing Enter in the search box runs the same reload as the Filtrer button.
            txtRecherche.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Enter) await ChargerVentes(); };

            // Double-clic → détail vente
            dgv.CellDoubleClick += (s, e) =>
            {
                // A row index below zero means the header row was double-clicked.
                if (e.RowIndex < 0) return;
                // The sale id is read from the hidden Id column. If that cell is empty or not a
                // number, the double-click is ignored.
                if (!int.TryParse(dgv.Rows[e.RowIndex].Cells["Id"].Value?.ToString(), out int id)) return;
                using var frm = new FormPaiementAchat(id);
                // If the dialog returns OK, the whole screen is rebuilt, not just reloaded. The
                // filters go back to their defaults, and the returned task is discarded.
                if (frm.ShowDialog() == DialogResult.OK)
                    _ = LoadVentesHistorique();
            };

            panelContent.ResumeLayout();
            // Only the first load is awaited here. Later loads run from the event handlers.
            await ChargerVentes();

            // Carte de total : titre, montant en gras, liseré de couleur à gauche.
            void AddStat(string titre, int x, Color couleur, out Label lblValeur)
            {
                var carte = new Panel { Location = new Point(x, 0), Size = new Size(245, 72), BackColor = Color.White };
                // The card draws a 4 px strip in its own colour along its left edge.
                carte.Paint += (s, e) => { using var b = new SolidBrush(couleur); e.Graphics.FillRectangle(b, 0, 0, 4, carte.Height); };
                carte.Controls.Add(new Label { Text = titre, Location = new Point(14, 10), AutoSize = true, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = TextSecondary });
                // The value label starts at zero in the shop currency until ChargerVentes writes
                // the real total.
                lblValeur = new Label { Text = $"0 {devise}", Location = new Point(14, 32), AutoSize = true, Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = couleur };
                carte.Controls.Add(lblValeur);
                statsPanel.Controls.Add(carte);
            }

            // Période choisie, en bornes [début, fin[ ; "Tout" n'en a pas.
            (DateTime? debut, DateTime? fin) Periode()
            {
                // In custom mode the end bound is the day after "Au", so that whole day is
                // included. For example, choosing the same day in both pickers gives a range from
                // that midnight to the next one.
                if (cmbPeriode.SelectedItem?.ToString() == "Personnalisée")
                    return (dtDu.Value.Date, dtAu.Value.Date.AddDays(1));
                // Every other choice is resolved by ResoudrePeriodeAchat. A missing selection is
                // treated as "Tout".
                return ResoudrePeriodeAchat(cmbPeriode.SelectedItem?.ToString() ?? "Tout");
            }

            async Task ChargerVentes()
            {
                var (debut, fin) = Periode();
                // The payment mode comes from the selected combo item. The search text is passed
                // as typed, without trimming.
                var ventes = await ChargerListeVentesAsync(debut, fin, (cmbMode.SelectedItem as ModePaiementComboItem)?.Value, txtRecherche.Text);
                // Old rows are removed only after the new list has arrived, so the previous
                // results stay visible while the query runs.
                dgv.Rows.Clear();
                // Values are added in the same order as the columns. VAT is always filled in, even
                // when its column is hidden because VAT is turned off.
                foreach (var v in ventes)
                    dgv.Rows.Add(v.Id, v.NumeroFacture, v.DateVente.ToString("dd/MM/yyyy HH:mm"), v.Client, v.NbArticles,
                        $"{v.MontantHT:N0}", $"{v.MontantTVA:N0}", $"{v.MontantTTC:N0}", $"{v.MontantPaye:N0}", $"{v.ResteAPayer:N0}",
                        v.ModePaiementLabel, v.StatutPaiement);
                // The totals are summed over the list that was returned, so they follow the
                // current filters. The N0 format rounds them to whole units.
                lblTotalHt.Text = $"{ventes.Sum(v => v.MontantHT):N0} {devise}";
                lblTotalTtc.Text = $"{ventes.Sum(v => v.MontantTTC):N0} {devise}";
                lblEncaisse.Text = $"{ventes.Sum(v => v.MontantPaye):N0} {devise}";
                lblReste.Text = $"{ventes.Sum(v => v.ResteAPayer):N0} {devise}";
            }

            // Le rapport reprend les filtres de l'écran.
            async Task ExporterVentesPDF()
            {
                // The report uses the current filter values, so the PDF matches what the grid
                // shows after the last reload.
                var (debut, fin) = Periode();
                var chemin = await _rapportPdfService.GenererRapportHistoriqueVentes(debut, fin, (cmbMode.SelectedItem as ModePaiementComboItem)?.Value, txtRecherche.Text);
                // UseShellExecute opens the generated file with the default program for its file
                // type.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = chemin, UseShellExecute = true });
            }
        }
    }
}
