/*
 * Fills the shared content panel with one of two list screens, clients or repair files, and both
 * are built the same way: a toolbar with a create button and a refresh button, then a grid filled
 * from a service call. Each record's key rides in a hidden Id column, and a double-click on a row
 * reads it back to open the edit dialog for that record. The loaders only add controls and never
 * clear the panel, so each reload path calls ClearContent before calling its loader again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using MobileStore.UI.Helpers;
using MobileStore.Business.Services;
using MobileStore.UI.Forms.Clients;
using MobileStore.UI.Forms.Reparations;

namespace MobileStore.UI.Forms
{
    public partial class FormMain : Form
    {
        // ── CLIENTS ───────────────────────────────────────────────────────
        private async Task LoadClients()
        {
            var toolbar = MakeToolbar(
                ("+ Nouveau client", SidebarActive, async () => {
                    var f = new FormClient(_clientService, null);
                    // ShowDialog blocks until the dialog closes, so Saved is read only after the
                    // user is done, and the list reloads only when something was saved.
                    f.ShowDialog(this);
                    // LoadClients only adds controls, so the panel is cleared first; otherwise a
                    // second toolbar and grid would stack on the old ones. The old ones are
                    // disposed, or their handles would stay behind on every reload.
                    if (f.Saved) { ClearContent(); await LoadClients(); }
                }),
                ("Actualiser", Color.FromArgb(100, 116, 139), async () => { ClearContent(); await LoadClients(); })
            );
            panelContent.Controls.Add(toolbar);

            var dgv = UIHelper.MakeDataGrid();
            dgv.Location = new Point(0, 50);
            // The grid sits 50 pixels down, below the toolbar, and is inset from the panel's
            // client area: a 1000x700 panel gives a 944x560 grid, and the anchors then keep those
            // margins as the panel resizes.
            dgv.Size = new Size(panelContent.ClientSize.Width - 56, panelContent.ClientSize.Height - 140);
            dgv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Column order must match the argument order of the Rows.Add call below, because
            // values are placed by position; the first value lands in the hidden Id column that
            // the double-click handler reads by name.
            dgv.Columns.AddRange(new DataGridViewColumn[] {
                new DataGridViewTextBoxColumn { Name = "Id", Visible = false },
                new DataGridViewTextBoxColumn { HeaderText = "Nom",      Width = 150 },
                new DataGridViewTextBoxColumn { HeaderText = "Prénom",   Width = 150 },
                new DataGridViewTextBoxColumn { HeaderText = "Téléphone",Width = 130 },
                new DataGridViewTextBoxColumn { HeaderText = "Type",     Width = 100 },
                new DataGridViewTextBoxColumn { HeaderText = "Points",   Width = 90  },
                new DataGridViewTextBoxColumn { HeaderText = "Solde FCFA",Width = 130},
            });

            try
            {
                // Null first names and phones become empty strings so the cells show blank, and N0
                // formats the balance with thousands separators and no decimals in the current
                // culture.
                var clients = await _clientService.GetAllAsync();
                foreach (var c in clients)
                    dgv.Rows.Add(c.Id, c.Nom, c.Prenom ?? "", c.Telephone ?? "",
                        c.TypeClient.ToString(), c.PointsFidelite, $"{c.Solde:N0}");
            }
            catch (Exception ex) { UIHelper.ShowError(this, "Erreur chargement clients : " + ex.Message); }

            dgv.CellDoubleClick += async (s, e) => {
                // A double-click on the header row gives a row index of -1, which has no Id to
                // read.
                if (e.RowIndex < 0) return;
                var id = Convert.ToInt32(dgv.Rows[e.RowIndex].Cells["Id"].Value);
                var f  = new FormClient(_clientService, id);
                f.ShowDialog(this);
                if (f.Saved) { ClearContent(); await LoadClients(); }
            };
            panelContent.Controls.Add(dgv);
        }

        // ── RÉPARATIONS ───────────────────────────────────────────────────
        private async Task LoadReparations()
        {
            var toolbar = MakeToolbar(
                ("+ Nouveau dossier", SidebarActive, async () => {
                    var f = new FormReparation(_reparationService, _clientService, null);
                    f.ShowDialog(this);
                    if (f.Saved) { ClearContent(); await LoadReparations(); }
                }),
                ("Actualiser", Color.FromArgb(100, 116, 139), async () => { ClearContent(); await LoadReparations(); })
            );
            panelContent.Controls.Add(toolbar);

            var dgv = UIHelper.MakeDataGrid();
            dgv.Location = new Point(0, 50);
            dgv.Size = new Size(panelContent.ClientSize.Width - 56, panelContent.ClientSize.Height - 140);
            dgv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dgv.Columns.AddRange(new DataGridViewColumn[] {
                new DataGridViewTextBoxColumn { Name = "Id",          Visible = false },
                new DataGridViewTextBoxColumn { HeaderText = "N° Dossier",  Width = 130 },
                new DataGridViewTextBoxColumn { HeaderText = "Client",     Width = 150 },
                new DataGridViewTextBoxColumn { HeaderText = "IMEI",       Width = 140 },
                new DataGridViewTextBoxColumn { HeaderText = "Panne",      Width = 200 },
                new DataGridViewTextBoxColumn { HeaderText = "Statut",     Width = 120 },
                new DataGridViewTextBoxColumn { HeaderText = "Coût FCFA",  Width = 110 },
                new DataGridViewTextBoxColumn { HeaderText = "Date dépôt", Width = 100 },
            });

            try
            {
                // Only the records returned by GetEnCoursAsync are listed, so a file the service
                // leaves out cannot be opened from this grid.
                var reps = await _reparationService.GetEnCoursAsync();
                foreach (var r in reps)
                    dgv.Rows.Add(r.Id, r.NumeroDossier, r.Client?.NomComplet ?? "",
                        r.NumeroIMEI ?? "", r.DescriptionPanne, r.Statut.ToString(),
                        $"{r.CoutTotal:N0}", r.DateDepot.ToString("dd/MM/yyyy"));
            }
            catch (Exception ex) { UIHelper.ShowError(this, "Erreur chargement reparations : " + ex.Message); }

            // A listed file opens for its status and parts.
            dgv.CellDoubleClick += async (s, e) =>
            {
                if (e.RowIndex < 0) return;
                // The key is read from the hidden Id cell of the clicked row, the same way the
                // clients grid does it.
                var f = new FormReparation(_reparationService, _clientService, Convert.ToInt32(dgv.Rows[e.RowIndex].Cells["Id"].Value));
                f.ShowDialog(this);
                if (f.Saved) { ClearContent(); await LoadReparations(); }
            };
            // The grid is added after the toolbar, so both sit in the panel together until the
            // next ClearContent.
            panelContent.Controls.Add(dgv);
        }
    }
}
