/*
 * Builds the admin area's audit-journal tab, a modal dialog for creating or editing a user, and
 * small layout helpers that build styled panels, labels and buttons at pixel positions. The audit
 * tab fills a grid from an in-memory list of sample entries, filtered by a date range and a module
 * chosen in its toolbar, and can print or export the grid as currently shown. The user dialog lays
 * out its controls with a running vertical cursor and starts loading the user before it is shown.
 * On save it validates the fields, calls UtilisateurService to create or modify the user, then
 * closes and awaits the caller's onSaved callback.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Data.Context;
using MobileStore.Business.Services;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
			/// <summary>
			/// Adds a toolbar and a grid to the given tab and fills the grid immediately, so the
			/// returned loader has nothing left to do.
			/// </summary>
			private Func<Task> BuildTabAudit(TabPage tab)
			{
				// ── Toolbar ──
				var toolbar = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.White };
				// Draws a one-pixel bottom border at y = 51, the last pixel row of the
				// 52-pixel-high toolbar.
				toolbar.Paint += (s, e) =>
				{
					using var pen = new Pen(CardBorder);
					e.Graphics.DrawLine(pen, 0, 51, toolbar.Width, 51);
				};

				// Running x cursor: each control is placed at tx, then tx moves past it plus a
				// gap. From 12 it goes to 47 for the first picker, 175, 207, 335, 397, 515 for
				// Filtrer and 603 for Imprimer.
				int tx = 12;
				// Date début
				toolbar.Controls.Add(new Label
				{ Text = "Du :", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary,
					Location = new Point(tx, 17), AutoSize = true });
				tx += 35;
				// Defaults the range to the last 30 days up to today.
				var dtFrom = new DateTimePicker
				{ Location = new Point(tx, 12), Size = new Size(120, 28),
					Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
				tx += 128;
				toolbar.Controls.Add(dtFrom);

				toolbar.Controls.Add(new Label
				{ Text = "au :", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary,
					Location = new Point(tx, 17), AutoSize = true });
				tx += 32;
				var dtTo = new DateTimePicker
				{ Location = new Point(tx, 12), Size = new Size(120, 28),
					Format = DateTimePickerFormat.Short, Value = DateTime.Today };
				tx += 128;
				toolbar.Controls.Add(dtTo);

				// Filtre module
				toolbar.Controls.Add(new Label
				{ Text = "Module :", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary,
					Location = new Point(tx, 17), AutoSize = true });
				tx += 62;
				var cmbMod = new ComboBox
				{ Location = new Point(tx, 12), Size = new Size(110, 28),
					Font = new Font("Segoe UI", 9f), DropDownStyle = ComboBoxStyle.DropDownList };
				// Apart from "Tous", these entries match the module values (Item4) of the sample
				// data; "Tous" disables the module filter.
				cmbMod.Items.AddRange(new object[] { "Tous","Auth","POS","Articles",
					"Mouvements","Admin","Inventaire" });
				cmbMod.SelectedIndex = 0;
				tx += 118;
				toolbar.Controls.Add(cmbMod);

				// At y = 9 the 38-pixel-high button ends at 47, inside the 52-pixel toolbar.
				var btnApply = MakePrimaryButton("Filtrer", tx, 9, 80, SidebarActive);
				tx += 88;
				toolbar.Controls.Add(btnApply);

				var btnPrint = new Button { Text = "🖨  Imprimer", Location = new Point(tx, 9),
					Size = new Size(110, 34), FlatStyle = FlatStyle.Flat,
					Font = new Font("Segoe UI", 9f, FontStyle.Bold),
					BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.White,
					Cursor = Cursors.Hand };
				btnPrint.FlatAppearance.BorderSize = 0;
				toolbar.Controls.Add(btnPrint);

				// Placed at tx + 118 without moving tx, since it is the last toolbar control.
				var btnExport = new Button { Text = "📥  Export CSV", Location = new Point(tx + 118, 9),
					Size = new Size(120, 34), FlatStyle = FlatStyle.Flat,
					Font = new Font("Segoe UI", 9f, FontStyle.Bold),
					BackColor = GreenColor, ForeColor = Color.White,
					Cursor = Cursors.Hand };
				btnExport.FlatAppearance.BorderSize = 0;
				toolbar.Controls.Add(btnExport);

				// Column order matches the tuple fields Item1 to Item5 that RefreshAudit adds in
				// each row.
				var dgv = UIHelper.MakeDataGrid();
				dgv.Dock = DockStyle.Fill;
				dgv.Columns.AddRange(
					new DataGridViewTextBoxColumn { HeaderText = "Date/Heure",   Width = 145 },
					new DataGridViewTextBoxColumn { HeaderText = "Utilisateur",  Width = 120 },
					new DataGridViewTextBoxColumn { HeaderText = "Action",       Width = 180 },
					new DataGridViewTextBoxColumn { HeaderText = "Module",       Width = 110 },
					new DataGridViewTextBoxColumn { HeaderText = "Détail",       Width = 380 }
				);

				// Données démo audit
				var auditData = new[]
				{
					(DateTime.Now.ToString("dd/MM/yyyy HH:mm"), "admin",   "Connexion",              "Auth",        "Connexion réussie depuis 127.0.0.1"),
					(DateTime.Now.AddMinutes(-5).ToString("dd/MM/yyyy HH:mm"), "admin", "Modif. paramètres", "Admin",  "TVA : 18% — Valorisation : CUMP"),
					(DateTime.Now.AddMinutes(-15).ToString("dd/MM/yyyy HH:mm"),"admin", "Création article",  "Articles",  "Référence IPHONE-15-PRO — 485 000 FCFA"),
					(DateTime.Now.AddMinutes(-30).ToString("dd/MM/yyyy HH:mm"),"caisse","Vente validée",        "POS",       "Facture VTE-2026-0042 — 185 000 FCFA — Espèces"),
					(DateTime.Now.AddHours(-1).ToString("dd/MM/yyyy HH:mm"),  "caisse","Vente validée",        "POS",       "Facture VTE-2026-0041 — 75 000 FCFA — Orange Money"),
					(DateTime.Now.AddHours(-2).ToString("dd/MM/yyyy HH:mm"),  "stock", "Entrée stock",          "Mouvements","Samsung A55 x 10 — BL N°2026-021"),
					(DateTime.Now.AddHours(-3).ToString("dd/MM/yyyy HH:mm"),  "stock", "Inventaire lancé",      "Inventaire","INV-2026-003 créé"),
					(DateTime.Now.AddHours(-5).ToString("dd/MM/yyyy HH:mm"),  "admin", "Création utilisateur",  "Admin",     "Login : caisse — Rôle : Vendeur"),
					(DateTime.Now.AddHours(-8).ToString("dd/MM/yyyy HH:mm"),  "caisse","Déconnexion",           "Auth",      "Session terminée"),
					(DateTime.Now.AddDays(-1).ToString("dd/MM/yyyy 08:00"),   "admin", "Sauvegarde auto",       "Admin",     "BKP_20260315_0800.db — 2.4 Mo"),
				};

				// Stocker pour filtrage
				void RefreshAudit(string mod, DateTime from, DateTime to)
				{
					// Clears first so each filter replaces the rows instead of appending to them.
					dgv.Rows.Clear();
					foreach (var row in auditData)
					{
						// The date is read back from the first space-separated part of the stored
						// "dd/MM/yyyy HH:mm" text. Formatting and parsing both use the current
						// culture, so the date separator produced by "/" matches. An entry whose
						// text does not parse is skipped.
						if (!DateTime.TryParseExact(row.Item1.Split(' ')[0],
							"dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out var d))
							continue;
						// Compares dates only and includes both ends, so an entry from earlier
						// today still shows when the end date is today. If the start date is after
						// the end date, no row passes.
						if (d.Date < from.Date || d.Date > to.Date) continue;
						// Module matching ignores case; "Tous" lets every module through.
						if (mod != "Tous" && !row.Item4.Equals(mod, StringComparison.OrdinalIgnoreCase)) continue;
						dgv.Rows.Add(row.Item1, row.Item2, row.Item3, row.Item4, row.Item5);
					}
				}

				// Initial fill uses all modules and the pickers' default 30-day range.
				RefreshAudit("Tous", dtFrom.Value, dtTo.Value);

				// A null selection falls back to "Tous", which shows every module.
				btnApply.Click += (s, e) => RefreshAudit(cmbMod.SelectedItem?.ToString() ?? "Tous",
					dtFrom.Value, dtTo.Value);
				// Prints the grid as currently filtered.
				btnPrint.Click += (s, e) => TabHelper.PrintDataGridView(dgv);
				// Exports the grid's current rows under the name "journal_audit".
				btnExport.Click += (s, e) => TabHelper.ExportToCsv(dgv, "journal_audit");

				// The grid is added before the toolbar. The later-added, Top-docked toolbar is
				// then laid out first and keeps its strip, and the Fill grid takes the remaining
				// area instead of sliding under the toolbar.
				tab.Controls.Add(dgv);
				tab.Controls.Add(toolbar);
				// The grid was filled synchronously above, so the loader is a completed no-op.
				return () => Task.CompletedTask;
			}
    /// <summary>
    /// Adds a 36-pixel-high banner of width w at y and returns y + 42, the position for the next
    /// control, which leaves a 6-pixel gap below the banner.
    /// </summary>
    private int AddSectionBanner(Panel parent, string title, int y, int w, Color accent)
    {
        // The background is the accent color at alpha 12, a faint tint of the same hue.
        var pBanner = new Panel
        {
            Location  = new Point(0, y),
            Size      = new Size(w, 36),
            BackColor = Color.FromArgb(12, accent.R, accent.G, accent.B),
        };
        pBanner.Paint += (s, e) =>
        {
            // The bottom divider uses the accent at alpha 30, a little stronger than the
            // background tint.
            using var linePen = new Pen(Color.FromArgb(30, accent.R, accent.G, accent.B));
            e.Graphics.DrawLine(linePen, 0, pBanner.Height-1, pBanner.Width, pBanner.Height-1);
            // Barre gauche colorée 4px
            using var barBrush = new SolidBrush(accent);
            // A 4-pixel solid accent bar runs the full height of the left edge.
            e.Graphics.FillRectangle(barBrush, 0, 0, 4, pBanner.Height);
        };
        pBanner.Controls.Add(new Label
        {
            Text      = title,
            Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = accent,
            BackColor = Color.Transparent,
            Location  = new Point(12, 7),
            AutoSize  = true,
        });
        parent.Controls.Add(pBanner);
        return y + 42;
    }

    /// <summary>
    /// Returns the row together with a TextBox whose Text holds the field's value in both modes, so
    /// callers read txt.Text whether the field is free text or a list. lw is the x where the input
    /// starts and fw is its width.
    /// </summary>
    private (Panel row, TextBox txt) MakeFieldRow(string label, string defaultVal,
        int x, int y, int w, int lw, int fw, string[]? combo = null)
    {
        // The row is 44 pixels high; its divider is drawn on the last pixel row, y = 43.
        var row = new Panel { Location = new Point(x, y), Size = new Size(w, 44),
            BackColor = Color.White };
        row.Paint += (s, e) =>
        {
            using var pen = new Pen(Color.FromArgb(241, 245, 249));
            e.Graphics.DrawLine(pen, 0, 43, row.Width, 43);
        };
        // The label is lw - 12 wide starting at x = 12, so it ends exactly where the input begins
        // at x = lw.
        row.Controls.Add(new Label
        {
            Text = label, Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary,
            Location = new Point(12, 13), AutoSize = false,
            Size = new Size(lw - 12, 20), TextAlign = ContentAlignment.MiddleLeft
        });

        if (combo != null)
        {
            var cmb = new ComboBox
            {
                Location         = new Point(lw, 8),
                Size             = new Size(fw, 28),
                Font             = new Font("Segoe UI", 10f),
                DropDownStyle    = ComboBoxStyle.DropDownList,
                BackColor        = Color.White
            };
            cmb.Items.AddRange(combo);
            // If defaultVal is not among the choices, the first choice is selected instead.
            if (combo.Contains(defaultVal)) cmb.SelectedItem = defaultVal;
            else cmb.SelectedIndex = 0;
            // This TextBox is hidden and never added to the row; it only mirrors the combo's
            // selection. The handler is attached after the initial selection is set, so txt keeps
            // defaultVal until the user picks a different item.
            var txt = new TextBox { Visible = false, Text = defaultVal };
            cmb.SelectedIndexChanged += (s, e) => txt.Text = cmb.SelectedItem?.ToString() ?? "";
            row.Controls.Add(cmb);
            return (row, txt);
        }
        else
        {
            var txt = new TextBox
            {
                Text        = defaultVal,
                Font        = new Font("Segoe UI", 10f),
                Location    = new Point(lw, 8),
                Size        = new Size(fw, 28),
                BackColor   = Color.FromArgb(248, 250, 252),
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor   = TextPrimary
            };
            row.Controls.Add(txt);
            return (row, txt);
        }
    }

    /// <summary>
    /// Builds a white row with a bottom divider. The divider uses the w and h passed in, not the
    /// panel's current size.
    /// </summary>
    private Panel MakeRow(int x, int y, int w, int h)
    {
        var row = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = Color.White };
        row.Paint += (s, e) =>
        {
            using var pen = new Pen(Color.FromArgb(241, 245, 249));
            e.Graphics.DrawLine(pen, 0, h-1, w, h-1);
        };
        return row;
    }

    /// <summary>
    /// Uses the same label geometry as MakeFieldRow, one pixel lower (y = 14), with width maxWidth
    /// - 12.
    /// </summary>
    private void AddLabel(Panel parent, string text, int maxWidth)
    {
        parent.Controls.Add(new Label
        {
            Text = text, Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary,
            Location = new Point(12, 14), AutoSize = false,
            Size = new Size(maxWidth - 12, 20), TextAlign = ContentAlignment.MiddleLeft
        });
    }

    /// <summary>
    /// Every primary button is 38 pixels high, flat, white on the given color, and has no border.
    /// </summary>
    private Button MakePrimaryButton(string text, int x, int y, int width, Color color)
    {
        var btn = new Button
        {
            Text = text, Location = new Point(x, y), Size = new Size(width, 38),
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            BackColor = color, ForeColor = Color.White, Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderSize = 0;
        return btn;
    }



    /// <summary>
    /// A null utilisateurId opens the dialog in create mode; a value opens it in edit mode for that
    /// user.
    /// </summary>
    private void ShowFormUtilisateur(int? utilisateurId, Func<Task> onSaved)
    {
        using var dlg = new Form
        {
            Text            = utilisateurId.HasValue ? "Modifier utilisateur" : "Nouvel utilisateur",
            Size            = new Size(500, 600),
            StartPosition   = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox     = false, MinimizeBox = false,
            BackColor       = Color.White,
            Font            = new Font("Segoe UI", 10f)
        };

        // uy is the running vertical cursor. Each field row advances it by 42, and labels start at
        // x = 28 while inputs start at x = 180.
        int uy = 24, labelX = 28, fieldX = 180, fieldW = 250;

        dlg.Controls.Add(new Label
        {
            Text = utilisateurId.HasValue ? "Modifier l'utilisateur" : "Créer un utilisateur",
            Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = TextPrimary,
            Location = new Point(28, uy), AutoSize = true
        });
        uy += 44;
        dlg.Controls.Add(new Panel
        {
            Location = new Point(28, uy), Size = new Size(420, 1), BackColor = CardBorder
        });
        uy += 14;

        // The label sits 5 pixels below its TextBox top so the texts line up. The out parameter
        // gives the caller the new box, and uy moves down for the next field.
        void AddField(string label, out TextBox txt, bool pwd = false)
        {
            var lbl = new Label
            {
                Text = label, Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary,
                Location = new Point(labelX, uy + 5), AutoSize = true
            };
            txt = new TextBox
            {
                Location = new Point(fieldX, uy), Size = new Size(fieldW, 28),
                Font = new Font("Segoe UI", 10f),
                PasswordChar = pwd ? '●' : '\0'
            };
            dlg.Controls.Add(lbl); dlg.Controls.Add(txt);
            uy += 42;
        }

        AddField("Login",       out var txtLogin);
        AddField("Nom",         out var txtNom);
        AddField("Prénom",      out var txtPrenom);
        AddField("Email",       out var txtEmail);
        AddField("Téléphone",   out var txtTelephone);

        dlg.Controls.Add(new Label
        {
            Text = "Rôle", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary,
            Location = new Point(labelX, uy + 5), AutoSize = true
        });
        var cmbRole = new ComboBox
        {
            Location = new Point(fieldX, uy), Size = new Size(fieldW, 28),
            Font = new Font("Segoe UI", 10f), DropDownStyle = ComboBoxStyle.DropDownList
        };
        // The first role is preselected only when the list is not empty; in edit mode the load
        // step may replace that selection.
        cmbRole.Items.AddRange(GetUtilisateurRoleNames());
        if (cmbRole.Items.Count > 0)
            cmbRole.SelectedIndex = 0;
        dlg.Controls.Add(cmbRole);
        uy += 42;

        dlg.Controls.Add(new Label
        {
            Text = "Compte actif", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary,
            Location = new Point(labelX, uy + 5), AutoSize = true
        });
        var chkActif = new CheckBox { Location = new Point(fieldX, uy + 3), AutoSize = true, Checked = true };
        dlg.Controls.Add(chkActif);
        uy += 42;

        // The password boxes exist only in create mode and stay null in edit mode.
        TextBox? txtPwd = null, txtPwd2 = null;

        if (!utilisateurId.HasValue)
        {
            AddField("Mot de passe", out txtPwd, true);
            AddField("Confirmer MDP", out txtPwd2, true);
        }

        var lblError = new Label
        {
            Text = "", ForeColor = RedColor, Font = new Font("Segoe UI", 9f),
            Location = new Point(28, uy), AutoSize = true
        };
        dlg.Controls.Add(lblError);
        uy += 24;

        var btnSave = MakePrimaryButton(utilisateurId.HasValue ? "Enregistrer" : "Créer", 28, uy, 150, SidebarActive);
        var btnCancel = new Button
        {
            Text = "Annuler", Location = new Point(190, uy), Size = new Size(110, 38),
            FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = TextSecondary,
            Cursor = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderColor = CardBorder;
        dlg.Controls.Add(btnSave); dlg.Controls.Add(btnCancel);

        btnCancel.Click += (s, e) => dlg.Close();

		// In edit mode, fetches the user in its own service scope and throws if none is found. The
		// role is reselected only if its label is among the listed roles; otherwise the first role
		// stays selected. In create mode the fields are reset to empty and the account defaults to
		// active.
		async Task LoadFormDataAsync()
		{
			using var scope = Program.ServiceProvider.CreateScope();

			if (utilisateurId.HasValue)
			{
				var user = await scope.ServiceProvider.GetRequiredService<UtilisateurService>().GetByIdAsync(utilisateurId.Value)
					?? throw new InvalidOperationException("Utilisateur introuvable.");

				txtLogin.Text = user.Login;
				txtNom.Text = user.Nom ?? "";
				txtPrenom.Text = user.Prenom ?? "";
				txtEmail.Text = user.Email ?? "";
				txtTelephone.Text = user.Telephone ?? "";
				chkActif.Checked = user.EstActif;

				var role = GetUtilisateurRoleLabel(user);

				if (cmbRole.Items.Contains(role))
					cmbRole.SelectedItem = role;
			}
			else
			{
				txtLogin.Text = "";
				txtNom.Text = "";
				txtPrenom.Text = "";
				txtEmail.Text = "";
				txtTelephone.Text = "";
				chkActif.Checked = true;
			}
		}

		btnSave.Click += async (s, e) =>
		{
				// Clears any earlier message before the new checks. The checks run in order, and
				// the first one that fails shows its message and stops the save.
				lblError.Text = "";

				if (string.IsNullOrWhiteSpace(txtLogin.Text))
				{
					lblError.Text = "Login requis"; return;
				}
				if (string.IsNullOrWhiteSpace(txtNom.Text))
				{
					lblError.Text = "Nom requis"; return;
				}
				if (string.IsNullOrWhiteSpace(txtPrenom.Text))
				{
					lblError.Text = "Prénom requis"; return;
				}

				// Password fields exist only in create mode, so they are non-null whenever these
				// checks run.
				if (utilisateurId == null && string.IsNullOrWhiteSpace(txtPwd!.Text))
				{
					lblError.Text = "Mot de passe requis"; return;
				}
				if (utilisateurId == null && txtPwd!.Text != txtPwd2!.Text)
				{
					lblError.Text = "Mots de passe non identiques"; return;
				}

				try
				{
					// Disabled while the service call is awaited so a second click cannot submit
					// the same form again.
					btnSave.Enabled = false;
					btnSave.Text = "Enregistrement...";

					// In edit mode the login box is filled but not passed to ModifierAsync, so
					// changes to it are not saved. The other text fields are trimmed, while the
					// password is passed as typed.
					if (utilisateurId.HasValue)
						await Program.ServiceProvider.GetRequiredService<UtilisateurService>().ModifierAsync(
							utilisateurId.Value,
							txtNom.Text.Trim(),
							txtPrenom.Text.Trim(),
							txtEmail.Text.Trim(),
							txtTelephone.Text.Trim(),
							MapUtilisateurRoleToEnum(cmbRole.SelectedItem?.ToString()!),
							chkActif.Checked
						);
					else
						await Program.ServiceProvider.GetRequiredService<UtilisateurService>().CreerAsync(
							txtLogin.Text.Trim(),
							txtPwd!.Text,
							txtNom.Text.Trim(),
							txtPrenom.Text.Trim(),
							txtEmail.Text.Trim(),
							txtTelephone.Text.Trim(),
							MapUtilisateurRoleToEnum(cmbRole.SelectedItem?.ToString()!),
							chkActif.Checked
						);

					// Closes before awaiting onSaved, so the caller's refresh runs once the dialog
					// has closed.
					dlg.Close();
					await onSaved();
				}
				catch (Exception ex)
				{
					// On failure the dialog stays open, and the message appears both in the label
					// and through the validation-error display.
					lblError.Text = ex.Message;
					UIHelper.ShowValidationError(ex.Message);
				}
				finally
				{
					// Re-enables the button and restores the label that matches the dialog's mode.
					btnSave.Enabled = true;
					btnSave.Text = utilisateurId.HasValue ? "Enregistrer" : "Créer";
				}
            };

		// Load starts before ShowDialog because ShowDialog blocks until the dialog closes. The
		// awaited continuations run on the dialog's message loop, so fields may fill in after the
		// dialog appears. A load error (user not found, database) is shown in the error label.
		_ = ChargerOuSignalerAsync();
		// Catches every load error into the error label, so the discarded task never ends with an
		// unhandled exception.
		async Task ChargerOuSignalerAsync()
		{
			try { await LoadFormDataAsync(); }
			catch (Exception ex) { lblError.Text = ex.Message; }
		}
        // Modal with this form as owner; when it returns, the using declaration disposes the
        // dialog.
        dlg.ShowDialog(this);
    }
}
