/*
 * Shows a modal form for entering or editing an expense, and writes a plain-text expense report.
 * ShowFormDepense builds the form by stacking controls down a running y coordinate. In edit mode
 * it loads the stored record when the form opens. On save it validates the input, then either
 * reloads and changes the record or creates a new one through _depenseService. It then closes the
 * form and awaits the caller's onSaved callback. ExporterRapportDepenses reads the statistics and
 * the expense list from the same service and writes them to a timestamped file under the user's
 * Documents folder, then offers to open it.
 */
using MobileStore.Core.Entities;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
    // ═══════════════════════════════════════════════════════════════
    //  FORMULAIRE SAISIE / EDITION DEPENSE
    // ═══════════════════════════════════════════════════════════════
    private void ShowFormDepense(int? depenseId, int userId, Func<Task> onSaved)
    {
        // A value in depenseId means edit mode, which sets the titles and button text, the load on
        // open and which branch the save takes.
        bool isEdit = depenseId.HasValue;
        var dlg = new Form
        {
            Text = isEdit ? "Modifier la depense" : "Nouvelle depense",
            Size = new Size(520, 580),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 10)
        };

        // y is the top of the next row. Tracing the additions: title at 20, separator at 60, Date
        // at 74, then every 40 for Categorie (114) through Ref. document (314), Observations at
        // 354, the error label at 418 and the buttons at 440. Labels sit at y + 5 so they line up
        // with the 28-pixel fields.
        int y = 20;
        int lblX = 24, fldX = 180, fldW = 280;

        dlg.Controls.Add(new Label
        {
            Text = isEdit ? "Modifier la depense" : "Enregistrer une depense",
            Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = TextPrimary,
            Location = new Point(24, y), AutoSize = true
        });
        y += 40;
        dlg.Controls.Add(new Panel { Location = new Point(24, y), Size = new Size(450, 1), BackColor = CardBorder });
        y += 14;

        dlg.Controls.Add(new Label { Text = "Date", Font = new Font("Segoe UI", 9), ForeColor = TextSecondary, Location = new Point(lblX, y + 5), AutoSize = true });
        var dtDate = new DateTimePicker
        {
            Location = new Point(fldX, y), Size = new Size(fldW, 28),
            Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm",
            Value = DateTime.Now
        };
        dlg.Controls.Add(dtDate); y += 40;

        dlg.Controls.Add(new Label { Text = "Categorie", Font = new Font("Segoe UI", 9), ForeColor = TextSecondary, Location = new Point(lblX, y + 5), AutoSize = true });
        var cmbCat = new ComboBox { Location = new Point(fldX, y), Size = new Size(fldW, 28), Font = new Font("Segoe UI", 10), DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (CategorieDepense cat in Enum.GetValues(typeof(CategorieDepense)))
            cmbCat.Items.Add(new DepenseCategorieComboItem(cat));
        // Enum.GetValues returns members sorted by underlying value, so the default category is
        // the member with the highest value.
        cmbCat.SelectedIndex = cmbCat.Items.Count - 1;
        dlg.Controls.Add(cmbCat); y += 40;

        dlg.Controls.Add(new Label { Text = "Description *", Font = new Font("Segoe UI", 9), ForeColor = TextSecondary, Location = new Point(lblX, y + 5), AutoSize = true });
        var txtDesc = new TextBox { Location = new Point(fldX, y), Size = new Size(fldW, 28), Font = new Font("Segoe UI", 10), BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle };
        dlg.Controls.Add(txtDesc); y += 40;

        dlg.Controls.Add(new Label { Text = "Montant (FCFA) *", Font = new Font("Segoe UI", 9), ForeColor = TextSecondary, Location = new Point(lblX, y + 5), AutoSize = true });
        var txtMontant = new TextBox { Location = new Point(fldX, y), Size = new Size(fldW, 28), Font = new Font("Segoe UI", 12, FontStyle.Bold), BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle, ForeColor = RedColor, TextAlign = HorizontalAlignment.Right };
        dlg.Controls.Add(txtMontant); y += 40;

        dlg.Controls.Add(new Label { Text = "Mode paiement", Font = new Font("Segoe UI", 9), ForeColor = TextSecondary, Location = new Point(lblX, y + 5), AutoSize = true });
        var cmbMode = new ComboBox { Location = new Point(fldX, y), Size = new Size(fldW, 28), Font = new Font("Segoe UI", 10), DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (ModePaiementDepense mp in Enum.GetValues(typeof(ModePaiementDepense)))
            cmbMode.Items.Add(new DepenseModePaiementComboItem(mp));
        // Payment mode defaults to the first enum member by value.
        cmbMode.SelectedIndex = 0;
        dlg.Controls.Add(cmbMode); y += 40;

        dlg.Controls.Add(new Label { Text = "Beneficiaire", Font = new Font("Segoe UI", 9), ForeColor = TextSecondary, Location = new Point(lblX, y + 5), AutoSize = true });
        var txtBenef = new TextBox { Location = new Point(fldX, y), Size = new Size(fldW, 28), Font = new Font("Segoe UI", 10), BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "Nom du beneficiaire (optionnel)" };
        dlg.Controls.Add(txtBenef); y += 40;

        dlg.Controls.Add(new Label { Text = "Ref. document", Font = new Font("Segoe UI", 9), ForeColor = TextSecondary, Location = new Point(lblX, y + 5), AutoSize = true });
        var txtRef = new TextBox { Location = new Point(fldX, y), Size = new Size(fldW, 28), Font = new Font("Segoe UI", 10), BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "N° facture, recu... (optionnel)" };
        dlg.Controls.Add(txtRef); y += 40;

        dlg.Controls.Add(new Label { Text = "Observations", Font = new Font("Segoe UI", 9), ForeColor = TextSecondary, Location = new Point(lblX, y + 5), AutoSize = true });
        var txtObs = new TextBox { Location = new Point(fldX, y), Size = new Size(fldW, 52), Font = new Font("Segoe UI", 10), BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle, Multiline = true };
        dlg.Controls.Add(txtObs); y += 64;

        // Stays empty until a check or a call fails; load errors and save errors both write here.
        var lblErr = new Label { Text = "", ForeColor = RedColor, Font = new Font("Segoe UI", 9), Location = new Point(24, y), AutoSize = true };
        dlg.Controls.Add(lblErr); y += 22;

        var btnSave = MakePrimaryButton(isEdit ? "Enregistrer" : "Ajouter la depense", 24, y, 200, AccentColor);
        var btnCancel = new Button { Text = "Annuler", Location = new Point(234, y), Size = new Size(110, 38), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = TextSecondary, Cursor = Cursors.Hand };
        btnCancel.FlatAppearance.BorderColor = CardBorder;
        dlg.Controls.Add(btnSave);
        dlg.Controls.Add(btnCancel);
        // Cancel closes without saving and never calls onSaved.
        btnCancel.Click += (_, _) => dlg.Close();

        if (isEdit)
        {
            // Existing values load off the UI thread, so the controls are set only inside
            // BeginInvoke. Until that load finishes the fields keep their defaults, and a failed
            // or missing lookup leaves them as they are; a failed one says so under the fields.
            dlg.Load += (_, _) => _ = Task.Run(async () =>
            {
                try
                {
                    // isEdit guarantees depenseId has a value here.
                    var dep = await _depenseService.GetByIdAsync(depenseId!.Value);
                    // A missing record leaves the default field values and shows no message.
                    if (dep == null) return;
                    // The lookup runs on a pool thread, so BeginInvoke moves the control updates
                    // onto the form's UI thread.
                    dlg.BeginInvoke(() =>
                    {
                        dtDate.Value = dep.DateDepense;
                        txtDesc.Text = dep.Description;
                        // Format "0" writes a whole number with no separators, for example 1250.75
                        // becomes "1251", which passes the save check unchanged.
                        txtMontant.Text = dep.Montant.ToString("0");
                        txtBenef.Text = dep.Beneficiaire ?? "";
                        txtRef.Text = dep.ReferenceDocument ?? "";
                        txtObs.Text = dep.Observations ?? "";
                        // Items are matched on their enum value. If none matches, the combo keeps
                        // its default.
                        for (int i = 0; i < cmbCat.Items.Count; i++)
                            if (cmbCat.Items[i] is DepenseCategorieComboItem item && item.Value == dep.Categorie)
                            { cmbCat.SelectedIndex = i; break; }
                        for (int i = 0; i < cmbMode.Items.Count; i++)
                            if (cmbMode.Items[i] is DepenseModePaiementComboItem item && item.Value == dep.ModePaiement)
                            { cmbMode.SelectedIndex = i; break; }
                    });
                }
                catch (Exception ex) { dlg.BeginInvoke(() => { lblErr.Text = "Erreur chargement : " + ex.Message; }); }
            });
        }

        btnSave.Click += async (_, _) =>
        {
            lblErr.Text = "";
            // Only the description and amount are required; every other field has a default or may
            // be blank.
            if (string.IsNullOrWhiteSpace(txtDesc.Text)) { lblErr.Text = "La description est obligatoire."; return; }
            // Spaces and commas are removed before parsing, so "15 000" and "15,000" both give
            // 15000. Zero, negative or unparsable amounts stop the save here.
            if (!decimal.TryParse(txtMontant.Text.Replace(" ", "").Replace(",", ""), out decimal montant) || montant <= 0) { lblErr.Text = "Le montant doit etre un nombre positif."; return; }

            // These fallbacks apply only if nothing is selected, since both combos get a selection
            // when the form is built.
            var catSel = (cmbCat.SelectedItem as DepenseCategorieComboItem)?.Value ?? CategorieDepense.Autre;
            var modeSel = (cmbMode.SelectedItem as DepenseModePaiementComboItem)?.Value ?? ModePaiementDepense.Especes;

            // The button stays off while the save runs, so a second click cannot start another
            // save of the same expense.
            btnSave.Enabled = false;
            try
            {
                if (isEdit)
                {
                    // Edit re-reads the record at save time rather than reusing the one loaded on
                    // open, then overwrites every editable field. If it is gone, the return still
                    // passes through finally and re-enables the button.
                    var dep = await _depenseService.GetByIdAsync(depenseId!.Value);
                    if (dep == null) { lblErr.Text = "Depense introuvable."; return; }
                    dep.DateDepense = dtDate.Value;
                    dep.Categorie = catSel;
                    dep.Description = txtDesc.Text.Trim();
                    dep.Montant = montant;
                    dep.ModePaiement = modeSel;
                    // Blank optional fields are stored as null; non-blank ones are trimmed.
                    dep.Beneficiaire = string.IsNullOrWhiteSpace(txtBenef.Text) ? null : txtBenef.Text.Trim();
                    dep.ReferenceDocument = string.IsNullOrWhiteSpace(txtRef.Text) ? null : txtRef.Text.Trim();
                    dep.Observations = string.IsNullOrWhiteSpace(txtObs.Text) ? null : txtObs.Text.Trim();
                    await _depenseService.ModifierAsync(dep);
                }
                else
                {
                    // A new expense records the userId passed in; the last argument is always null
                    // from this form.
                    await _depenseService.CreerAsync(catSel, txtDesc.Text.Trim(), montant, modeSel, userId,
                        dtDate.Value,
                        string.IsNullOrWhiteSpace(txtBenef.Text) ? null : txtBenef.Text.Trim(),
                        string.IsNullOrWhiteSpace(txtRef.Text) ? null : txtRef.Text.Trim(),
                        string.IsNullOrWhiteSpace(txtObs.Text) ? null : txtObs.Text.Trim(),
                        null);
                }

                MessageBox.Show(isEdit ? "Depense modifiee avec succes." : "Depense enregistree avec succes.",
                    "Succes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Closing ends the modal loop before onSaved is awaited, so the caller's refresh
                // runs after the form is gone.
                dlg.Close();
                await onSaved();
            }
            catch (Exception ex) { lblErr.Text = ex.Message; }
            finally { btnSave.Enabled = true; }
        };

        // Blocks until the form closes. After a save, this method can return while the click
        // handler is still awaiting onSaved.
        dlg.ShowDialog(this);
    }

    // ═══════════════════════════════════════════════════════════════
    //  EXPORT RAPPORT DEPENSES
    // ═══════════════════════════════════════════════════════════════
    private async Task ExporterRapportDepenses(string devise)
    {
        try
        {
            // The statistics and the full list are fetched one after the other; either failure
            // goes to the catch below.
            var stats = await _depenseService.GetStatsAsync();
            var depenses = await _depenseService.GetAllAsync();

            // CreateDirectory does nothing if the folder already exists, so every export can call
            // it.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MobileStore", "Rapports");
            Directory.CreateDirectory(dir);
            // The name is stamped to the second. Two exports in the same second give the same
            // path, and WriteAllText then overwrites the first file.
            string fp = Path.Combine(dir, $"Depenses_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("═══════════════════════════════════════════════════");
            sb.AppendLine("  MOBILE STORE — RAPPORT DES DEPENSES");
            sb.AppendLine($"  Genere le {DateTime.Now:dd/MM/yyyy HH:mm}");
            sb.AppendLine("═══════════════════════════════════════════════════");
            sb.AppendLine();
            // N0 prints amounts with group separators and no decimals; devise is appended as
            // given.
            sb.AppendLine($"  Total depenses du jour  : {stats.DepensesJour:N0} {devise}");
            sb.AppendLine($"  Total depenses du mois  : {stats.DepensesMois:N0} {devise}");
            sb.AppendLine($"  Total depenses de l'annee : {stats.DepensesAnnee:N0} {devise}");
            sb.AppendLine();
            sb.AppendLine("───────────────────────────────────────────────────");
            sb.AppendLine("  REPARTITION PAR CATEGORIE");
            sb.AppendLine("───────────────────────────────────────────────────");
            // Categories are listed from the largest total down. Each label is padded to 25
            // characters and each amount is right-aligned in 15.
            foreach (var (cat, mont) in stats.ParCategorie.OrderByDescending(x => x.Value))
                sb.AppendLine($"  {MobileStore.Business.Services.DepenseService.GetCategorieLabel(cat),-25} {mont,15:N0} {devise}");
            sb.AppendLine();
            sb.AppendLine("───────────────────────────────────────────────────");
            sb.AppendLine("  DETAIL DES DEPENSES");
            sb.AppendLine("───────────────────────────────────────────────────");
            // Only the first 100 expenses are written, in the order GetAllAsync returns them.
            foreach (var d in depenses.Take(100))
                sb.AppendLine($"  {d.NumeroDepense}  |  {d.DateDepense:dd/MM/yyyy}  |  {MobileStore.Business.Services.DepenseService.GetCategorieLabel(d.Categorie),-18}  |  {d.Montant:N0} {devise}  |  {d.Description}");

            // Encoding.UTF8 writes a byte-order mark and keeps the box-drawing and accented
            // characters intact.
            File.WriteAllText(fp, sb.ToString(), System.Text.Encoding.UTF8);
            // UseShellExecute opens the file with whatever program the system associates with .txt
            // files.
            if (MessageBox.Show($"Rapport genere :\n{Path.GetFileName(fp)}\n\nOuvrir ?", "Rapport depenses",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = fp, UseShellExecute = true });
        }
        catch (Exception ex) { UIHelper.ShowError(this, "Erreur generation rapport : " + ex.Message); }
    }
}
