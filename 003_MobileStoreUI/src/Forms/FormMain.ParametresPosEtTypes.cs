/*
 * Holds the point-of-sale tax and discount settings and their rounding helpers, display wrappers
 * for combo boxes, plain row models for grids, and small context objects that carry state for
 * event handlers. ChargerParametresPosAsync fills the _pos* fields that the Get* helpers read, so
 * those helpers only reflect the shop settings once it has run. Each context class has its public
 * fields assigned by the code that builds the screen before its handlers are attached. The audit
 * context keeps a row cursor across PrintPage calls so that printing can span several pages.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;

namespace MobileStore.UI.Forms
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Copies the shop settings into form fields. A zero or negative maximum discount becomes
        /// 100, and a blank currency falls back to "FCFA".
        /// </summary>
        private async Task ChargerParametresPosAsync()
        {
            var param = await _parametreService.ChargerParametresBoutiqueAsync();
            _posTvaActive = param.TVAActive;
            _posTauxTVA = param.TauxTVA;
            _posRemiseMax = param.RemiseMax <= 0 ? 100m : param.RemiseMax;
            _posDevise = string.IsNullOrWhiteSpace(param.Devise) ? "FCFA" : param.Devise;
        }

        /// <summary>
        /// The rate is stored as a fraction, so it is multiplied by 100 and rounded to two
        /// decimals; for example, 0.1925 becomes 19.25.
        /// </summary>
        private decimal GetPosTvaPercent()
        {
            return Math.Round(_posTauxTVA * 100m, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns 0 when VAT is switched off. Otherwise the amount is the pre-tax subtotal times
        /// the fractional rate, rounded to two decimals with midpoints away from zero; for example,
        /// 1002.5 × 0.19 = 190.475, which becomes 190.48.
        /// </summary>
        private decimal GetPosTvaAmount(decimal sousTotalHt)
        {
            if (!_posTvaActive)
            {
                return 0m;
            }

            return Math.Round(sousTotalHt * _posTauxTVA, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// remisePct is a percentage, not a fraction, hence the division by 100; for example, 25
        /// 000 at 7.5 gives 1875.00. The result is rounded like the VAT amount.
        /// </summary>
        private decimal GetPosRemiseAmount(decimal baseCalcul, decimal remisePct)
        {
            return Math.Round(baseCalcul * (remisePct / 100m), 2, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// The combo box displays ToString, so the list shows the service label while Value keeps
        /// the enum for the save code.
        /// </summary>
        private sealed class DepenseCategorieComboItem
        {
            public CategorieDepense Value { get; }
            public DepenseCategorieComboItem(CategorieDepense value) => Value = value;
            public override string ToString() => DepenseService.GetCategorieLabel(Value);
        }

        /// <summary>
        /// Same pattern as the expense category item, using the payment mode label from
        /// DepenseService.
        /// </summary>
        private sealed class DepenseModePaiementComboItem
        {
            public ModePaiementDepense Value { get; }
            public DepenseModePaiementComboItem(ModePaiementDepense value) => Value = value;
            public override string ToString() => DepenseService.GetModePaiementLabel(Value);
        }

        /// <summary>
        /// Uses the same texts as GetTypeMouvementLabel, so a new or renamed movement type has to
        /// be changed in both places. Values that are not listed show their enum name.
        /// </summary>
        private sealed class MouvementTypeComboItem
        {
            public TypeMouvement Value { get; }
            public MouvementTypeComboItem(TypeMouvement value) => Value = value;

            public override string ToString()
            {
                return Value switch
                {
                    TypeMouvement.Entree => "Entrée",
                    TypeMouvement.Sortie => "Sortie",
                    TypeMouvement.AjustementPositif => "Ajustement +",
                    TypeMouvement.AjustementNegatif => "Ajustement -",
                    TypeMouvement.Perte => "Perte / Vol",
                    TypeMouvement.Vente => "Vente",
                    TypeMouvement.RetourClient => "Retour",
                    _ => Value.ToString()
                };
            }
        }

        /// <summary>
        /// Static and internal, so it can label movement types without a form instance. Unlisted
        /// values fall back to the enum name.
        /// </summary>
        internal static string GetTypeMouvementLabel(TypeMouvement type) => type switch
        {
            TypeMouvement.Entree => "Entrée",
            TypeMouvement.Sortie => "Sortie",
            TypeMouvement.AjustementPositif => "Ajustement +",
            TypeMouvement.AjustementNegatif => "Ajustement -",
            TypeMouvement.Perte => "Perte / Vol",
            TypeMouvement.Vente => "Vente",
            TypeMouvement.RetourClient => "Retour",
            _ => type.ToString()
        };

        /// <summary>
        /// Row model for the inventory history grid. The string members start empty rather than
        /// null, and DateCloture stays null while no closing date exists.
        /// </summary>
        private sealed class InventaireHistoriqueItem
        {
            public int Id { get; set; }
            public string NumeroInventaire { get; set; } = "";
            public DateTime DateOuverture { get; set; }
            public DateTime? DateCloture { get; set; }
            public StatutInventaire Statut { get; set; }
            public string Operateur { get; set; } = "";
            public string Validateur { get; set; } = "";
            public int TotalArticles { get; set; }
            public int TotalEcarts { get; set; }
            public decimal ValeurEcarts { get; set; }
        }

        /// <summary>
        /// Row model for the sales list. ModePaiementUnique is nullable, while ModePaiementLabel
        /// and StatutPaiement carry the display text.
        /// </summary>
        private sealed class VenteListeItem
        {
            public int Id { get; set; }
            public string NumeroFacture { get; set; } = "";
            public DateTime DateVente { get; set; }
            public string Client { get; set; } = "";
            public int NbArticles { get; set; }
            public decimal MontantHT { get; set; }
            public decimal MontantTVA { get; set; }
            public decimal MontantTTC { get; set; }
            public decimal MontantPaye { get; set; }
            public decimal ResteAPayer { get; set; }
            public ModePaiement? ModePaiementUnique { get; set; }
            public string ModePaiementLabel { get; set; } = "";
            public string StatutPaiement { get; set; } = "";
            public string Observations { get; set; } = "";
        }

        /// <summary>
        /// Cart line. Total is computed on each read with no rounding, so a change to price or
        /// quantity shows up at once.
        /// </summary>
        private class PanierItem
        {
            public int ArticleId { get; set; }
            public string Designation { get; set; } = "";
            public decimal PrixUnitaire { get; set; }
            public int Quantite { get; set; }
            public decimal Total => PrixUnitaire * Quantite;
        }

        /// <summary>
        /// Pairs an id with the text the combo box shows.
        /// </summary>
        private class ComboItem
        {
            public int Id { get; }
            public string Label { get; }
            public ComboItem(int id, string label) { Id = id; Label = label; }
            public override string ToString() => Label;
        }

        /// <summary>
        /// Value is nullable, so an entry with no payment mode can sit in the same list as the real
        /// modes.
        /// </summary>
        private sealed class ModePaiementComboItem
        {
            public ModePaiement? Value { get; }
            public string Label { get; }
            public ModePaiementComboItem(ModePaiement? value, string label)
            {
                Value = value;
                Label = label;
            }

            public override string ToString() => Label;
        }

        /// <summary>
        /// A single shared instance whose methods serve as selectors and predicates for sums and
        /// filters over sales, inventories and payments.
        /// </summary>
        private sealed class SharedHandlers
        {
            public static readonly SharedHandlers Instance = new();

            internal decimal SelectMontantHT(VenteListeItem x) => x.MontantHT;
            internal decimal SelectMontantTTC(VenteListeItem x) => x.MontantTTC;
            internal decimal SelectMontantPaye(VenteListeItem x) => x.MontantPaye;

            internal decimal SelectResteAPayer(VenteListeItem x) => x.ResteAPayer;
            internal bool IsInventaireOuvert(InventaireHistoriqueItem x) => x.Statut == StatutInventaire.EnCours;
            internal bool IsInventaireValide(InventaireHistoriqueItem x) => x.Statut == StatutInventaire.Valide;

            internal decimal SelectValeurEcarts(InventaireHistoriqueItem x) => x.ValeurEcarts;
            /// <summary>
            /// A fresh DI scope is created on each click to resolve BackupService. Any exception is
            /// discarded, so a failure leaves the click with no visible effect.
            /// </summary>
            internal void OnOuvrirDossierBackup(object s, EventArgs e)
            {
                try { using var scope = Program.ServiceProvider.CreateScope(); scope.ServiceProvider.GetRequiredService<BackupService>().OuvrirDossier(); } catch { }
            }
            internal DateTime SelectDatePaiement(Paiement p) => p.DatePaiement;
        }

        /// <summary>
        /// Hover state lives in the panel's Tag: the mouse handlers set it and repaint, and
        /// OnTilePaint reads it to pick the background.
        /// </summary>
        private sealed class TileHoverContext
        {
            public Panel tile = null!;
            public FormMain owner = null!;
            public Color accent;
            internal void OnTilePaint(object s, PaintEventArgs e)
            {
                // The pattern test treats a null or non-bool Tag as not hovered.
                var hasAccent = tile.Tag is true; var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                owner.DrawSoftCard(g, new Rectangle(0, 0, tile.Width - 1, tile.Height - 1), 10, hasAccent ? Color.FromArgb(248, 250, 252) : Color.White, owner.CardBorder);
                // The accent bar is 3 px wide and stops 10 px short of the top and bottom edges.
                using var bar = new SolidBrush(accent); g.FillRectangle(bar, 0, 10, 3, tile.Height - 20);
                // A faint circle (alpha 18) with a solid 6 px dot drawn over it near the top-right
                // corner.
                using var glow = new SolidBrush(Color.FromArgb(18, accent)); g.FillEllipse(glow, tile.Width - 36, 14, 18, 18);
                using var dot = new SolidBrush(accent); g.FillEllipse(dot, tile.Width - 28, 22, 6, 6);
            }
            /// <summary>
            /// Invalidate forces a repaint so OnTilePaint picks up the new Tag value.
            /// </summary>
            internal void OnTileMouseEnter(object s, EventArgs e) { tile.Tag = true; tile.Invalidate(); }
            internal void OnTileMouseLeave(object s, EventArgs e) { tile.Tag = false; tile.Invalidate(); }
        }

        /// <summary>
        /// Holds the full audit data in memory and rebuilds the grid from it whenever a filter
        /// changes. Printing and CSV export read the grid rows, so both follow the current filter.
        /// </summary>
        private sealed class AuditJournalContext
        {
            public FormMain owner = null!;
            public Panel toolbar = null!;
            public DataGridView dgv = null!;
            public (string Heure, string Util, string Action, string Mod, string Detail)[] auditData = null!;
            public ComboBox cmbMod = null!;
            public DateTimePicker dtFrom = null!, dtTo = null!;
            /// <summary>
            /// Index of the next row to print. It persists between PrintPage calls and is reset at
            /// the start and end of each print.
            /// </summary>
            private int printRowIndex;
            internal void OnToolbarPaint(object s, PaintEventArgs e)
            {
                using var p = new Pen(owner.CardBorder);
                // Draws a separator 51 px from the top across the toolbar width.
                e.Graphics.DrawLine(p, 0, 51, toolbar.Width, 51);
            }

            public PrintPageEventHandler printPageHandler = null!;

            /// <summary>
            /// Clears the grid and keeps only the entries that match the module filter ("Tous"
            /// means every module) and the date range.
            /// </summary>
            internal void RemplirGrille(string modFilter, DateTime from, DateTime to)
            {
                dgv.Rows.Clear();
                foreach (var (heure, util, act, mod, detail) in auditData)
                {
                    if (modFilter != "Tous" && mod != modFilter)
                        continue;
                    // Only the calendar date counts, so both bounds are inclusive whole days.
                    if (!DateTime.TryParseExact(heure.Split(' ')[0], "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out var d)
                        || d.Date < from.Date || d.Date > to.Date)
                        continue;
                    // The new row is always the last one, so it is fetched by index to style its
                    // module cell.
                    dgv.Rows.Add(heure, util, act, mod, detail);
                    var row = dgv.Rows[dgv.Rows.Count - 1];
                    // Colorier la cellule module
                    row.Cells[3].Style.ForeColor = mod switch
                    {
                        "Auth" => owner.VioletColor,
                        "POS" => owner.GreenColor,
                        "Mouvements" => owner.AccentColor,
                        "Admin" => owner.RedColor,
                        "Inventaire" => owner.TealColor,
                        _ => owner.SidebarActive
                    };
                    // A new Font is created for each displayed row.
                    row.Cells[3].Style.Font = new Font("Segoe UI", 9, FontStyle.Bold);
                }
            }

            /// <summary>
            /// With no selection, all modules are shown.
            /// </summary>
            internal void OnFilterChanged(object s, EventArgs e) => RemplirGrille(cmbMod.SelectedItem?.ToString() ?? "Tous", dtFrom.Value, dtTo.Value);

            internal void OnPrintClick(object s, EventArgs e)
            {
                var pd = new PrintDocument();
                // The handler delegate is created on the first click and reused afterwards, each
                // time attached to a new PrintDocument.
                pd.PrintPage += printPageHandler ??= OnPrintPage;
                using var preview = new PrintDialog { Document = pd };
                if (preview.ShowDialog() == DialogResult.OK)
                {
                    // Resetting before Print makes the first page start at row 0, even if an
                    // earlier print was interrupted.
                    printRowIndex = 0;
                    pd.Print();
                }
            }

            /// <summary>
            /// Every page repeats the title, period and column headers, then prints rows from
            /// printRowIndex. Once y passes 1000 while rows remain, it requests another page and
            /// returns, and the next call resumes at the saved index.
            /// </summary>
            internal void OnPrintPage(object? ps, PrintPageEventArgs pe)
            {
                var g = pe.Graphics; float x = 40, y = 40;
                using var fHeader = new Font("Segoe UI", 8, FontStyle.Bold);
                using var fCell = new Font("Segoe UI", 7);
                g.DrawString("MOBILE STORE — Journal d'audit", new Font("Segoe UI", 14, FontStyle.Bold), Brushes.Black, x, y); y += 26;
                g.DrawString($"Période : {dtFrom.Value:dd/MM/yyyy} → {dtTo.Value:dd/MM/yyyy}  |  {DateTime.Now:dd/MM/yyyy HH:mm}", new Font("Segoe UI", 9), Brushes.Gray, x, y); y += 28;
                g.DrawLine(Pens.Black, x, y, 750, y); y += 10;
                string[] hdrs = { "Date/Heure", "Utilisateur", "Action", "Module", "Détail" };
                int[] cw = { 120, 90, 140, 90, 250 };
                float cx = x;
                foreach (var (h, w) in hdrs.Zip(cw)) { g.DrawString(h, fHeader, Brushes.Black, cx, y); cx += w; }
                y += 20; g.DrawLine(Pens.LightGray, x, y, 750, y); y += 4;
                while (printRowIndex < dgv.Rows.Count)
                {
                    var row = dgv.Rows[printRowIndex++];
                    cx = x;
                    // Math.Min keeps the loop within rows that have fewer than five cells. Column
                    // widths come from cw, and values over 30 characters are cut to 27 plus "...",
                    // 30 in total.
                    for (int i = 0; i < Math.Min(5, row.Cells.Count); i++)
                    {
                        var val = row.Cells[i].Value?.ToString() ?? "";
                        if (val.Length > 30)
                            val = val[..27] + "...";
                        g.DrawString(val, fCell, Brushes.Black, cx, y);
                        cx += cw[i];
                    }
                    y += 18;
                    // A new page is requested only when rows remain, so a page that ends exactly
                    // on the last row adds no blank page.
                    if (y > 1000 && printRowIndex < dgv.Rows.Count)
                    {
                        pe.HasMorePages = true;
                        return;
                    }
                }
                // Resets the cursor so the next print starts at the top.
                printRowIndex = 0;
            }

            /// <summary>
            /// Writes the visible grid rows as semicolon-separated CSV. Quotes inside a quoted
            /// field are doubled, so a"b becomes "a""b".
            /// </summary>
            internal void OnExportCsvClick(object s, EventArgs e)
            {
                using var dlg = new SaveFileDialog { Filter = "CSV|*.csv", FileName = $"audit_{DateTime.Now:yyyyMMdd}.csv" };
                if (dlg.ShowDialog() != DialogResult.OK)
                    return;
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Date/Heure;Utilisateur;Action;Module;Détail");
                foreach (DataGridViewRow row in dgv.Rows)
                    // A field holding the separator, a quote or a line break is quoted.
                    sb.AppendLine(string.Join(";", Enumerable.Range(0, 5).Select(i => row.Cells[i].Value?.ToString() ?? "")
                        .Select(v => v.IndexOfAny(new[] { ';', '"', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v)));
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                MessageBox.Show("Exporté : " + dlg.FileName, "Export CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Builds and saves the user dialog. y is a layout cursor that advances 42 px per field,
        /// and a null utilisateurId means a new user is being created.
        /// </summary>
        private sealed class UtilisateurEditContext
        {
            public Form dlg = null!;
            public FormMain owner = null!;
            public int labelX, y, fieldX, fieldW; public int? utilisateurId;

            /// <summary>
            /// The label sits 5 px lower than the text box so their text lines up. password masks
            /// the input.
            /// </summary>
            internal void AjouterChamp(string label, out TextBox txt, bool password = false)
            {
                dlg.Controls.Add(new Label { Text = label, Font = new Font("Segoe UI", 9), ForeColor = owner.TextSecondary, Location = new Point(labelX, y + 5), AutoSize = true });
                txt = new TextBox { Location = new Point(fieldX, y), Size = new Size(fieldW, 28), Font = new Font("Segoe UI", 10), BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = password };
                dlg.Controls.Add(txt); y += 42;
            }
            public TextBox txtLogin = null!, txtNom = null!, txtPrenom = null!, txtEmail = null!, txtTelephone = null!, txtPwd = null!, txtPwd2 = null!;

            public CheckBox chkActif = null!; public ComboBox cmbRole = null!;

            internal void OnAnnulerClick(object s, EventArgs e) => dlg.Close();

            /// <summary>
            /// Does nothing for a new user. An id that is not found leaves the fields blank, and a
            /// load error appears in lblError instead of being thrown.
            /// </summary>
            internal async Task ChargerUtilisateurAsync()
            {
                if (utilisateurId == null)
                    return;
                try
                {
                    var u = await owner._uow.Utilisateurs.GetByIdAsync(utilisateurId.Value);
                    if (u == null)
                        return;
                    txtLogin.Text = u.Login ?? ""; txtNom.Text = u.Nom ?? ""; txtPrenom.Text = u.Prenom ?? "";
                    txtEmail.Text = u.Email ?? ""; txtTelephone.Text = u.Telephone ?? ""; chkActif.Checked = u.EstActif;
                    // The role is selected only when its label already exists in the combo items;
                    // otherwise the combo keeps its current selection.
                    var selectedRole = GetUtilisateurRoleLabel(u);
                    if (cmbRole.Items.Contains(selectedRole)) cmbRole.SelectedItem = selectedRole;
                }
                catch (Exception ex) { lblError.Text = ex.Message; }
            }

            public Label lblError = null!;

            /// <summary>
            /// An async void event handler, so every exception is caught and shown in lblError. The
            /// order is: required fields, login uniqueness, then update or create, a single save,
            /// the onSaved callback, the confirmation message, and closing the dialog.
            /// </summary>
            internal async void OnEnregistrerClick(object s, EventArgs e)
            {
                lblError.Text = "";
                try
                {
                    var login = txtLogin.Text.Trim(); var nom = txtNom.Text.Trim(); var prenom = txtPrenom.Text.Trim();
                    var email = txtEmail.Text.Trim(); var telephone = txtTelephone.Text.Trim();
                    // With no role selected, the first name returned by GetUtilisateurRoleNames is
                    // used.
                    var roleName = cmbRole.SelectedItem?.ToString() ?? GetUtilisateurRoleNames().First();
                    if (string.IsNullOrWhiteSpace(login)) { lblError.Text = "Le login est obligatoire."; return; }
                    if (string.IsNullOrWhiteSpace(nom)) { lblError.Text = "Le nom est obligatoire."; return; }
                    // Deleted users do not block a login. The user's own id is excluded, and 0
                    // stands in when creating a new user.
                    var exists = (await owner._uow.Utilisateurs.FindAsync(u => !u.EstSupprime && u.Login == login && u.Id != (utilisateurId ?? 0))).Any();
                    if (exists)
                    {
                        lblError.Text = "Ce login existe déjà.";
                        return;
                    }
                    Utilisateur u;
                    if (utilisateurId != null)
                    {
                        // Editing leaves the password hash untouched; the password boxes are only
                        // read when creating.
                        u = await owner._uow.Utilisateurs.GetByIdAsync(utilisateurId.Value) ?? throw new Exception("Utilisateur introuvable.");
                        u.Login = login; u.Nom = nom; u.Prenom = prenom;
                        u.Email = string.IsNullOrWhiteSpace(email) ? null : email;
                        u.Telephone = string.IsNullOrWhiteSpace(telephone) ? null : telephone;
                        u.EstActif = chkActif.Checked; u.DateModification = DateTime.Now;
                        SetUtilisateurRole(u, roleName);
                        await owner._uow.Utilisateurs.UpdateAsync(u);
                    }
                    else
                    {
                        // The password boxes are checked for null before use when creating a user.
                        if (txtPwd == null || txtPwd2 == null)
                            throw new Exception("Champs mot de passe manquants.");
                        if (string.IsNullOrWhiteSpace(txtPwd.Text))
                        {
                            lblError.Text = "Le mot de passe est obligatoire.";
                            return;
                        }
                        if (txtPwd.Text != txtPwd2.Text)
                        {
                            lblError.Text = "Les mots de passe ne correspondent pas.";
                            return;
                        }
                        // BCrypt stores its salt inside the hash string, so Salt is left null.
                        u = new Utilisateur
                        {
                            Login = login,
                            Nom = nom,
                            Prenom = string.IsNullOrWhiteSpace(prenom) ? null : prenom,
                            Email = string.IsNullOrWhiteSpace(email) ? null : email,
                            Telephone = string.IsNullOrWhiteSpace(telephone) ? null : telephone,
                            EstActif = chkActif.Checked,
                            EstSupprime = false,
                            EstVerrouille = false,
                            TentativesEchouees = 0,
                            DateCreation = DateTime.Now,
                            MotDePasseHash = BCrypt.Net.BCrypt.HashPassword(txtPwd.Text),
                            Salt = null
                        };
                        SetUtilisateurRole(u, roleName);
                        await owner._uow.Utilisateurs.AddAsync(u);
                    }
                    // One save commits either the add or the update.
                    await owner._uow.SaveChangesAsync();
                    // The callback is awaited before the message, so the caller's refresh runs
                    // first. If it throws, the dialog stays open and the error text shows in
                    // lblError.
                    await onSaved();
                    MessageBox.Show(utilisateurId != null ? "Utilisateur modifié avec succès." : "Utilisateur créé avec succès.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    dlg.Close();
                }
                catch (Exception ex) { lblError.Text = ex.Message; }
            }
            /// <summary>
            /// Assigned by the caller and awaited after a successful save.
            /// </summary>
            public Func<Task> onSaved = null!;
        }

        private sealed partial class VenteDetailContext
        {
            /// <summary>
            /// State shared by the sale detail dialog: a layout cursor, the grid of payments, and
            /// labels that the payment callbacks update.
            /// </summary>
            public Form dlg = null!;
            public FormMain owner = null!;
            public int y, leftW;
            public DataGridView dgvPaiements = null!;
            public VenteListeItem item = null!;
            public Label lblTotalPaiements = null!;

            /// <summary>
            /// Label in the left column, bold value at leftW + 20, and the cursor moves down 26 px
            /// per line. The value color defaults to TextPrimary.
            /// </summary>
            internal void AjouterLigneInfo(string label, string value, Color? valueColor = null)
            {
                dlg.Controls.Add(new Label { Text = label, Font = new Font("Segoe UI", 9), ForeColor = owner.TextSecondary, Location = new Point(20, y), Size = new Size(leftW, 22) });
                dlg.Controls.Add(new Label { Text = value, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = valueColor ?? owner.TextPrimary, Location = new Point(leftW + 20, y), AutoSize = true });
                y += 26;
            }
            public string devise = null!;

            public Label lblResteLabel = null!;

            public Label lblStatut = null!;

            /// <summary>
            /// Supplied by the caller to reload the payment grid.
            /// </summary>
            public Func<Task> chargerPaiements = null!;

            /// <summary>
            /// Supplied by the caller to refresh the sale figures shown in the dialog.
            /// </summary>
            public Func<Task> actualiserVente = null!;
        }
    }
}
