/*
 * Builds two management screens in the main window: a modal dialog for product categories and a
 * supplier grid shown in the content panel. The category dialog defines a reload closure that
 * refills both the grid and the parent combo from the unit of work. The add, edit and delete
 * handlers each write through the repository, save, then call that closure again, so the grid and
 * combo match the store. Editing uses a small text prompt that returns null on cancel. The
 * supplier view rebuilds itself by clearing the content panel and calling its loader again.
 */
using MobileStore.Business.Services;
using MobileStore.UI.Forms.Clients;
using MobileStore.UI.Forms.Articles;
using MobileStore.UI.Forms.Fournisseurs;
using MobileStore.UI.Forms.Ventes;
using MobileStore.UI.Helpers;
using MobileStore.Core.Interfaces;
using MobileStore.Core.Enums;
namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
    // ==================== CATEGORIES ====================

    private void ShowFormCategories()
    {
        // The dialog and its controls are locals captured by the handlers below, so they exist
        // only for the duration of this call.
        var dlg = new Form
        {
            Text = "Gestion des categories",
            Size = new Size(600, 550),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 10)
        };

        dlg.Controls.Add(new Label { Text = "Categories de produits", Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = TextPrimary, Location = new Point(20, 12), AutoSize = true });
        dlg.Controls.Add(new Panel { Location = new Point(20, 44), Size = new Size(540, 1), BackColor = CardBorder });

        // Formulaire ajout
        var txtNom = new TextBox { Location = new Point(20, 56), Size = new Size(250, 30), Font = new Font("Segoe UI", 11), PlaceholderText = "Nom de la categorie...", BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle };
        dlg.Controls.Add(txtNom);

        // Index 0 is a plain string meaning no parent, followed by ComboItem entries for root
        // categories only, so a new category can only be placed directly under a root.
        var cmbParent = new ComboBox { Location = new Point(280, 56), Size = new Size(160, 30), Font = new Font("Segoe UI", 9), DropDownStyle = ComboBoxStyle.DropDownList };
        cmbParent.Items.Add("(Aucun parent)");
        cmbParent.SelectedIndex = 0;
        dlg.Controls.Add(cmbParent);

        var btnAdd = MakePrimaryButton("+ Ajouter", 450, 54, 110, GreenColor);
        dlg.Controls.Add(btnAdd);

        // Liste
        var dgv = UIHelper.MakeDataGrid();
        dgv.Location = new Point(20, 96);
        dgv.Size = new Size(540, 340);
        dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column is read back by the click handler, and the Nom cell carries the
        // indent prefix added at load.
        dgv.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "Id", Visible = false },
            new DataGridViewTextBoxColumn { Name = "Nom", HeaderText = "Categorie", FillWeight = 30 },
            new DataGridViewTextBoxColumn { Name = "Parent", HeaderText = "Parent", FillWeight = 20 },
            new DataGridViewTextBoxColumn { Name = "Ordre", HeaderText = "Ordre", FillWeight = 10 },
            new DataGridViewTextBoxColumn { Name = "NbArticles", HeaderText = "Articles", FillWeight = 10 },
            new DataGridViewButtonColumn { Name = "BtnEdit", HeaderText = "", Text = "Modifier", UseColumnTextForButtonValue = true, FillWeight = 12 },
            new DataGridViewButtonColumn { Name = "BtnDel", HeaderText = "", Text = "Supprimer", UseColumnTextForButtonValue = true, FillWeight = 12 }
        );
        dlg.Controls.Add(dgv);

        // Shows validation and exception messages, and each operation clears it first.
        var lblErr = new Label { Text = "", ForeColor = RedColor, Font = new Font("Segoe UI", 9), Location = new Point(20, 445), AutoSize = true };
        dlg.Controls.Add(lblErr);

        // Bouton Fermer
        var btnClose = new Button { Text = "Fermer", Location = new Point(460, 465), Size = new Size(100, 36), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = TextSecondary, Cursor = Cursors.Hand };
        btnClose.FlatAppearance.BorderColor = CardBorder;
        btnClose.Click += (s, e) => dlg.Close();
        dlg.Controls.Add(btnClose);

        // Chargement
        Func<Task> charger = async () =>
        {
            dgv.Rows.Clear();
            // The combo is rebuilt with the no-parent string first, so index 0 keeps that meaning
            // after every reload.
            cmbParent.Items.Clear();
            cmbParent.Items.Add("(Aucun parent)");
            lblErr.Text = "";
            try
            {
                // ParentId ?? 0 puts roots first, then children grouped by parent id, each group
                // sorted by Ordre then name; a child is not placed directly under its parent's
                // row.
                var categories = (await _uow.Categories.GetAllActiveAsync()).OrderBy(c => c.ParentId ?? 0).ThenBy(c => c.Ordre).ThenBy(c => c.Nom).ToList();
                // Counts active articles per CategorieId; a category with no articles has no key
                // in the dictionary.
                var articlesParCat = (await _uow.Articles.GetAllActiveAsync()).ToList().GroupBy(a => a.CategorieId).ToDictionary(g => g.Key, g => g.Count());

                foreach (var c in categories)
                {
                    string parent = "";
                    // The parent name is looked up only among the active categories just loaded;
                    // if it isn't there, the cell stays empty.
                    if (c.ParentId.HasValue) parent = categories.FirstOrDefault(p => p.Id == c.ParentId.Value)?.Nom ?? "";
                    // When the key is absent, TryGetValue leaves nbArt at 0, which the delete
                    // check relies on.
                    articlesParCat.TryGetValue(c.Id, out var nbArt);
                    // The prefix marks subcategories, and the click handler trims it off again
                    // before using the name.
                    string indent = c.ParentId.HasValue ? "  └ " : "";

                    dgv.Rows.Add(c.Id, indent + c.Nom, parent, c.Ordre, nbArt);
                    if (!c.ParentId.HasValue) cmbParent.Items.Add(new ComboItem(c.Id, c.Nom));
                }
                cmbParent.SelectedIndex = 0;
            }
            catch (Exception ex) { lblErr.Text = "Erreur : " + ex.Message; }
        };

        // Ajouter
        btnAdd.Click += async (s, e) =>
        {
            lblErr.Text = "";
            var nom = txtNom.Text.Trim();
            if (string.IsNullOrWhiteSpace(nom)) { lblErr.Text = "Le nom est obligatoire."; return; }

            // An existing category with the same name blocks the add.
            var existe = await _uow.Categories.FirstOrDefaultAsync(c => c.Nom == nom);
            if (existe != null) { lblErr.Text = "Cette categorie existe deja."; return; }

            int? parentId = null;
            // The no-parent entry is a string, not a ComboItem, so choosing it leaves parentId
            // null.
            if (cmbParent.SelectedItem is ComboItem item && item.Id > 0) parentId = item.Id;

            // Takes the highest Ordre among active siblings with the same parent, or 0 if there
            // are none. For example, siblings at 1 and 3 give the new category 4. A null parentId
            // matches other roots because null equals null here.
            var ordre = (await _uow.Categories.GetAllActiveAsync()).Where(c => c.ParentId == parentId).Select(c => c.Ordre).DefaultIfEmpty(0).Max();

            var categorie = new MobileStore.Core.Entities.Categorie { Nom = nom, ParentId = parentId, Ordre = ordre + 1 };
            try
            {
                await _uow.Categories.AddAsync(categorie);
                await _uow.SaveChangesAsync();
                txtNom.Clear();
                txtNom.Focus();
                // Reloading shows the new row and, for a root, also adds it to the parent combo.
                await charger();
            }
            catch (Exception ex) { lblErr.Text = ex.Message; }
        };

        // Modifier / Supprimer
        dgv.CellClick += async (s, e) =>
        {
            // A click on the header row gives RowIndex -1.
            if (e.RowIndex < 0) return;
            int catId = Convert.ToInt32(dgv.Rows[e.RowIndex].Cells["Id"].Value);
            // Strips leading spaces, dashes and └ from the displayed name, so "  └ Coques" becomes
            // "Coques" as the edit default.
            string catNom = dgv.Rows[e.RowIndex].Cells["Nom"].Value?.ToString()?.TrimStart(' ', '-', '└', ' ') ?? "";

            if (e.ColumnIndex == dgv.Columns["BtnEdit"].Index)
            {
                var newNom = ShowInputDialog("Modifier la categorie", "Nom :", catNom);
                // Cancel returns null and blank text aborts, so the category is left unchanged.
                if (newNom == null || string.IsNullOrWhiteSpace(newNom)) return;
                try
                {
                    var c = await _uow.Categories.GetByIdAsync(catId);
                    // The category may have vanished since the grid loaded, in which case nothing
                    // happens.
                    if (c == null) return;
                    c.Nom = newNom.Trim();
                    await _uow.Categories.UpdateAsync(c);
                    await _uow.SaveChangesAsync();
                    await charger();
                }
                catch (Exception ex) { lblErr.Text = ex.Message; }
            }
            else if (e.ColumnIndex == dgv.Columns["BtnDel"].Index)
            {
                // The article count comes from the grid as last loaded, not from a fresh query.
                int nbArt = Convert.ToInt32(dgv.Rows[e.RowIndex].Cells["NbArticles"].Value);
                if (nbArt > 0) { UIHelper.ShowError(dlg, $"Impossible de supprimer : {nbArt} article(s) dans cette categorie."); return; }

                // Subcategories are checked against the store, ignoring ones flagged EstSupprime.
                var enfants = await _uow.Categories.FindAsync(c => c.ParentId == catId && !c.EstSupprime);
                if (enfants.Any()) { UIHelper.ShowError(dlg, "Impossible de supprimer : cette categorie contient des sous-categories."); return; }

                if (!UIHelper.Confirm($"Supprimer la categorie \"{catNom}\" ?", "Confirmation")) return;
                try
                {
                    await _uow.Categories.SoftDeleteAsync(catId);
                    await _uow.SaveChangesAsync();
                    await charger();
                }
                catch (Exception ex) { lblErr.Text = ex.Message; }
            }
        };

        // The first load runs on Load so the dialog exists before filling, and ShowDialog blocks
        // until the dialog is closed.
        dlg.Load += async (s, e) => await charger();
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Returns the text as typed, untrimmed, on OK; it returns null on Cancel, Esc or closing the
    /// window, and callers trim it themselves.
    /// </summary>
    private string? ShowInputDialog(string title, string label, string defaultValue = "")
    {
        using var dlg = new Form { Text = title, Size = new Size(400, 160), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
        dlg.Controls.Add(new Label { Text = label, Font = new Font("Segoe UI", 10), Location = new Point(16, 14), AutoSize = true });
        var txt = new TextBox { Text = defaultValue, Font = new Font("Segoe UI", 11), Location = new Point(16, 38), Size = new Size(350, 30), BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle };
        dlg.Controls.Add(txt);
        var btnOk = MakePrimaryButton("OK", 220, 80, 80, SidebarActive);
        btnOk.DialogResult = DialogResult.OK;
        dlg.Controls.Add(btnOk);
        var btnCancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, Location = new Point(310, 80), Size = new Size(80, 36), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = TextSecondary };
        btnCancel.FlatAppearance.BorderColor = CardBorder;
        dlg.Controls.Add(btnCancel);
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;
        // Selecting all means typing replaces the default value.
        txt.SelectAll();
        // The text is read before the using declaration disposes the dialog at the end of the
        // method.
        return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text : null;
    }

    // ==================== FOURNISSEURS ====================

    private async Task LoadFournisseurs()
    {
        // Expects panelContent to be empty, since each reload path clears it before calling again;
        // New reloads only when the form reports Saved, and Refresh always reloads.
        var toolbar = MakeToolbar(
            ("+ Nouveau", SidebarActive, async () =>
            {
                var f = new FormFournisseur(_fournisseurService);
                f.ShowDialog(this);
                if (f.Saved) { panelContent.Controls.Clear(); await LoadFournisseurs(); }
            }),
            ("Actualiser", Color.FromArgb(100, 116, 139), async () =>
                { panelContent.Controls.Clear(); await LoadFournisseurs(); })
        );

        panelContent.Controls.Add(toolbar);
        var dgv = UIHelper.MakeDataGrid();
        dgv.Location = new Point(0, 50);
        // Sets the starting size inside the panel margins, and Anchor then stretches the grid as
        // the panel resizes.
        dgv.Size = new Size(panelContent.ClientSize.Width - 56, panelContent.ClientSize.Height - 140);
        dgv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        // Only the hidden column is named, because the double-click handler reads it as
        // Cells["Id"].
        dgv.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "Id",      Visible = false },
            new DataGridViewTextBoxColumn { HeaderText = "Raison sociale", Width = 200 },
            new DataGridViewTextBoxColumn { HeaderText = "Téléphone",      Width = 130 },
            new DataGridViewTextBoxColumn { HeaderText = "Email",          Width = 180 },
            new DataGridViewTextBoxColumn { HeaderText = "Ville",          Width = 120 },
            new DataGridViewTextBoxColumn { HeaderText = "Délai (j)",      Width = 80  },
            new DataGridViewTextBoxColumn { HeaderText = "Solde FCFA",          Width = 130 }
        );
        try
        {
            // On a load error the message box is shown, but the grid is still added, empty.
            var frs = await _fournisseurService.GetAllAsync();
            // Missing optional fields show as empty, and Solde uses N0: thousands separators and
            // no decimals in the current culture, e.g. 1250000 gives "1,250,000" under en-US.
            foreach (var f in frs)
                dgv.Rows.Add(f.Id, f.RaisonSociale, f.Telephone ?? "", f.Email ?? "",
                    f.Ville ?? "", f.DelaiLivraisonJours, $"{f.Solde:N0}");
        }
        catch (Exception ex) { UIHelper.ShowError(this, "Erreur chargement fournisseurs : " + ex.Message); }

        // La ligne ci-dessous ouvre le détail/modification
        dgv.CellDoubleClick += async (s, e) =>
        {
            if (e.RowIndex < 0) return;
            int id = Convert.ToInt32(dgv.Rows[e.RowIndex].Cells["Id"].Value);
            // Passing the id opens the existing supplier instead of a new one.
            var f  = new FormFournisseur(_fournisseurService, id);
            f.ShowDialog(this);
            if (f.Saved) { panelContent.Controls.Clear(); await LoadFournisseurs(); }
        };

        // The grid is added after its handler is attached and rows are filled.
        panelContent.Controls.Add(dgv);
    }
}
