/*
 * Builds the articles page inside panelContent: a toolbar, a search bar and a grid of articles
 * from the article service. It then wires events for searching, for editing on double-click and
 * for deleting through a button column. A local refresh delegate clears and refills the grid, and
 * each action that changes data calls it again with the current search text. The toolbar's reload
 * paths clear panelContent before calling LoadArticles again, because this method only adds
 * controls and never removes them.
 */
using MobileStore.UI.Helpers;
using System.Drawing;

namespace MobileStore.UI.Forms
{
    public partial class FormMain : Form
    {
        // ════════════════════════════════════════════════════════════════════
        //  PAGE ARTICLES
        // ════════════════════════════════════════════════════════════════════
        private async Task LoadArticles()
        {
            var panelToolbar = MakeToolbar(
                ("+ Nouvel article", SidebarActive, async () =>
                {
                    var f = new Articles.FormArticle(_articleService, _uow);
                    f.ShowDialog(this);
                    // After a new article is saved, the whole page is rebuilt; clearing first
                    // keeps a second toolbar and grid from being stacked on top of the old ones.
                    if (f.Saved) { panelContent.Controls.Clear(); await LoadArticles(); }
                }),
                ("Categories", AccentColor, async () =>
                {
                    ShowFormCategories();
                }),
                ("Actualiser", Color.FromArgb(100, 116, 139), async () =>
                {
                    panelContent!.Controls.Clear();
                    await LoadArticles();
                })
            );
            panelContent.Controls.Add(panelToolbar);

            var panelSearch = new Panel
            {
                Location = new Point(0, 50),
                Size = new Size(panelContent.ClientSize.Width - 56, 38)
            };
            var txtS = new TextBox { Size = new(350, 34), Location = new(0, 2), Font = new Font("Segoe UI", 11f), PlaceholderText = "Rechercher…" };
            var btnS = UIHelper.MakeButton("Rechercher", 358, 0, 120, SidebarActive);
            panelSearch.Controls.Add(txtS);
            panelSearch.Controls.Add(btnS);
            panelContent.Controls.Add(panelSearch);

            var dgv = UIHelper.MakeDataGrid();
            dgv.Location = new Point(0, 94);
            // The grid gets the same width as the search panel; anchoring it on all four sides
            // lets it resize with panelContent after this first sizing.
            dgv.Size = new Size(panelContent.ClientSize.Width - 56, panelContent.ClientSize.Height - 170);
            dgv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // The hidden Id column holds the key that the double-click and delete handlers read
            // back, and the short column names are the keys used for every cell lookup below.
            dgv.Columns.AddRange(
                new DataGridViewTextBoxColumn { Name = "Id", Visible = false },
                new DataGridViewTextBoxColumn { Name = "Ref", HeaderText = "Référence", Width = 100 },
                new DataGridViewTextBoxColumn { Name = "Des", HeaderText = "Désignation", Width = 220 },
                new DataGridViewTextBoxColumn { Name = "Cat", HeaderText = "Catégorie", Width = 120 },
                new DataGridViewTextBoxColumn { Name = "Mar", HeaderText = "Marque", Width = 100 },
                new DataGridViewTextBoxColumn { Name = "PA", HeaderText = "Prix Achat", Width = 110 },
                new DataGridViewTextBoxColumn { Name = "PV", HeaderText = "Prix Vente", Width = 110 },
                new DataGridViewTextBoxColumn { Name = "Stk", HeaderText = "Stock", Width = 70 },
                new DataGridViewTextBoxColumn { Name = "Sta", HeaderText = "Statut", Width = 80 },
                new DataGridViewButtonColumn { Name = "BtnDel", HeaderText = "", Text = "Supprimer", Width = 90, UseColumnTextForButtonValue = true }
            );

            // Blank or whitespace text loads every article; any other text goes to SearchAsync.
            // Rows are cleared before the fetch, so if it fails the grid stays empty and the error
            // is shown rather than thrown.
            Func<string?, Task> refresh = async s =>
            {
                dgv.Rows.Clear();
                try
                {
                    var articles = string.IsNullOrWhiteSpace(s)
                        ? await _articleService.GetAllAsync()
                        : await _articleService.SearchAsync(s);
                    foreach (var a in articles)
                    {
                        // Prices are shown with the N0 format, which has no decimals, while stock
                        // goes in as a raw number so the delete handler can convert it back with
                        // Convert.ToInt32.
                        int r = dgv.Rows.Add(a.Id, a.Reference, a.Designation,
                            a.Categorie?.Nom ?? "", a.Marque?.Nom ?? "",
                            $"{a.PrixAchatHT:N0}", $"{a.PrixVenteHT:N0}", a.StockActuel, a.Statut.ToString());
                        var row = dgv.Rows[r];
                        // Stock that is zero or less is shown in bold red; stock above zero but at
                        // or below StockMinimum is shown in bold accent colour. For example, with
                        // a minimum of 5, stock 0 is red, 3 is accent and 6 uses the default
                        // style.
                        if (a.StockActuel <= 0) { row.Cells["Stk"].Style.ForeColor = RedColor; row.Cells["Stk"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold); }
                        else if (a.StockActuel <= a.StockMinimum) { row.Cells["Stk"].Style.ForeColor = AccentColor; row.Cells["Stk"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold); }
                        row.Cells["BtnDel"].Style.ForeColor = RedColor;
                        row.Cells["BtnDel"].Style.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
                    }
                }
                catch (Exception ex) { UIHelper.ShowError(this, "Erreur chargement articles : " + ex.Message); }
            };

            // The first load shows every article.
            await refresh(null);

            btnS.Click += async (s, e) => await refresh(txtS.Text);
            // Pressing Enter in the search box runs the same search as the button.
            txtS.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Enter) await refresh(txtS.Text); };

           dgv.CellDoubleClick += async (s, e) => {
                if (e.RowIndex < 0) return;
                // A double-click on the delete button column is ignored, so that click never opens
                // the editor.
                if (e.ColumnIndex == dgv.Columns["BtnDel"]!.Index) return;
                int id = Convert.ToInt32(dgv.Rows[e.RowIndex].Cells["Id"].Value);
                var f = new Articles.FormArticle(_articleService, _uow, id);
                f.ShowDialog(this);
                // The reload keeps the current search filter.
                if (f.Saved) await refresh(txtS.Text);
            };

            // ══ SUPPRESSION SÉCURISÉE ════════════════════════════════════════
            dgv.CellClick += async (s, e) =>
            {
                if (e.RowIndex < 0) return;
                // Only clicks in the button column act here; header clicks, which have a row index
                // of -1, were already dropped.
                if (e.ColumnIndex != dgv.Columns["BtnDel"]!.Index) return;

                int id = Convert.ToInt32(dgv.Rows[e.RowIndex].Cells["Id"].Value);
                string nom = dgv.Rows[e.RowIndex].Cells["Des"].Value?.ToString() ?? "";
                // Stock is read from the grid as it was at the last refresh, not fetched again.
                int stock = Convert.ToInt32(dgv.Rows[e.RowIndex].Cells["Stk"].Value);

                // Vérification du stock avant toute action
                if (stock > 0)
                {
                    UIHelper.ShowError(this,
                        $"Impossible de supprimer \"{nom}\" : stock actuel = {stock}.\n\n" +
                        $"Videz le stock avant de supprimer.");
                    return;
                }

                if (!UIHelper.Confirm($"Supprimer l'article \"{nom}\" ?\n\nCette action est irréversible.", "Confirmation"))
                    return;

                try
                {
                    // The grid is refreshed only after both the soft delete and the save succeed;
                    // on failure, the message is shown and the rows are left as they were.
                    await _uow.Articles.SoftDeleteAsync(id);
                    await _uow.SaveChangesAsync();
                    await refresh(txtS.Text);
                }
                catch (Exception ex) { UIHelper.ShowError(this, "Erreur suppression : " + ex.Message); }
            };

            // The grid is added to the page after all of its handlers are attached.
            panelContent.Controls.Add(dgv);
        }
    }
}
