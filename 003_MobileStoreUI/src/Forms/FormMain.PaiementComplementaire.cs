using Microsoft.EntityFrameworkCore;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms;

public partial class FormMain
{
    /// <summary>Formulaire pour payer une dette (vente a credit existante)</summary>
    private async Task ShowFormPaiementComplementaire(int venteId, string numeroFacture, decimal resteAPayer,
        string devise, Func<Task> onSaved)
    {
        // Modal dialog that records one extra payment against an existing credit sale. onSaved
        // runs only after the payment is committed and the dialog is closed.
        var dlg = new Form
        {
            Text = $"Paiement complementaire — {numeroFacture}",
            Size = new Size(460, 420),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 10f)
        };

        int y = 16;
        dlg.Controls.Add(new Label { Text = $"Enregistrer un paiement", Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = TextPrimary, Location = new Point(20, y), AutoSize = true });
        y += 36;

        var pInfo = new Panel { Location = new Point(20, y), Size = new Size(400, 50), BackColor = Color.FromArgb(254, 242, 242) };
        pInfo.Paint += (_, pe) => pe.Graphics.DrawRectangle(new Pen(RedColor), 0, 0, pInfo.Width - 1, pInfo.Height - 1);
        pInfo.Controls.Add(new Label { Text = $"Facture : {numeroFacture}", Font = new Font("Segoe UI", 9f), ForeColor = TextPrimary, Location = new Point(10, 6), AutoSize = true });
        pInfo.Controls.Add(new Label { Text = $"Reste a payer : {resteAPayer:N0} {devise}", Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = RedColor, Location = new Point(10, 26), AutoSize = true });
        dlg.Controls.Add(pInfo);
        y += 62;

        dlg.Controls.Add(new Label { Text = $"Montant recu ({devise}) :", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary, Location = new Point(20, y + 4), AutoSize = true });
        // Prefilled with the outstanding balance, with no decimals or group separators, so
        // ParseDecimalInput can read it back. For example, 12500.75 is shown as 12501.
        var txtMontant = new TextBox { Text = $"{resteAPayer:0}", Font = new Font("Consolas", 14f, FontStyle.Bold), ForeColor = GreenColor, BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle, Location = new Point(200, y), Size = new Size(160, 34), TextAlign = HorizontalAlignment.Right };
        dlg.Controls.Add(txtMontant);
        var btnTout = UIHelper.MakeOutlineButton("= Tout", 368, y, 52, GreenColor); btnTout.Height = 34;
        // Resets the amount to the full outstanding balance and selects it, ready to be typed
        // over.
        btnTout.Click += (_, _) => { txtMontant.Text = $"{resteAPayer:0}"; txtMontant.Focus(); txtMontant.SelectAll(); };
        dlg.Controls.Add(btnTout);
        y += 46;

        dlg.Controls.Add(new Label { Text = "Mode de paiement :", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary, Location = new Point(20, y + 4), AutoSize = true });
        var cmbMode = new ComboBox { Location = new Point(200, y), Size = new Size(220, 28), Font = new Font("Segoe UI", 10f), DropDownStyle = ComboBoxStyle.DropDownList };
        cmbMode.Items.AddRange(new object[] {
            new ModePaiementComboItem(MobileStore.Core.Enums.ModePaiement.Especes, "Especes"),
            new ModePaiementComboItem(MobileStore.Core.Enums.ModePaiement.OrangeMoney, "Orange Money"),
            new ModePaiementComboItem(MobileStore.Core.Enums.ModePaiement.Wave, "Wave"),
            new ModePaiementComboItem(MobileStore.Core.Enums.ModePaiement.MtnMoney, "MTN Money"),
            new ModePaiementComboItem(MobileStore.Core.Enums.ModePaiement.CarteBancaire, "Carte bancaire"),
        });
        // Defaults to cash, so a mode is always selected.
        cmbMode.SelectedIndex = 0;
        dlg.Controls.Add(cmbMode);
        y += 42;

        dlg.Controls.Add(new Label { Text = "Reference (optionnel) :", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary, Location = new Point(20, y + 4), AutoSize = true });
        var txtRef = new TextBox { Font = new Font("Segoe UI", 10f), BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle, Location = new Point(200, y), Size = new Size(220, 28), PlaceholderText = "N. transaction mobile..." };
        dlg.Controls.Add(txtRef);
        y += 42;

        dlg.Controls.Add(new Label { Text = "Observations :", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary, Location = new Point(20, y + 4), AutoSize = true });
        var txtObs = new TextBox { Font = new Font("Segoe UI", 10f), BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle, Location = new Point(200, y), Size = new Size(220, 48), Multiline = true };
        dlg.Controls.Add(txtObs);
        y += 60;

        var lblErr = new Label { Text = "", ForeColor = RedColor, Font = new Font("Segoe UI", 9f), Location = new Point(20, y), AutoSize = true };
        dlg.Controls.Add(lblErr);
        y += 22;

        var btnSave = MakePrimaryButton("Enregistrer le paiement", 20, y, 220, GreenColor);
        var btnCancel = new Button { Text = "Annuler", Location = new Point(250, y), Size = new Size(100, 38), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = TextSecondary, Cursor = Cursors.Hand };
        btnCancel.FlatAppearance.BorderColor = CardBorder;
        dlg.Controls.Add(btnSave);
        dlg.Controls.Add(btnCancel);

        btnCancel.Click += (_, _) => dlg.Close();
        btnSave.Click += async (_, _) =>
        {
            // Disabled for the whole handler so a second click cannot save the payment twice. The
            // finally block re-enables it on every exit path, including validation failures.
            btnSave.Enabled = false;
            try
            {
                var montant = ParseDecimalInput(txtMontant.Text);
                // ParseDecimalInput returns 0 for text it cannot parse. Non-numeric input is
                // therefore rejected here, along with zero and negative amounts.
                if (montant <= 0) { lblErr.Text = "Montant invalide"; return; }

                // A fresh context is created per click. Nothing is written until SaveChangesAsync,
                // so an early return or exception before it leaves the database unchanged.
                await using var ctx = await new MobileStore.Data.MobileStoreContextFactory().CreateDbContextAsync();
                var vente = await ctx.Set<MobileStore.Core.Entities.Vente>().FindAsync(venteId);
                if (vente == null) { lblErr.Text = "Vente introuvable"; return; }

                // Mettre a jour Facture
                var facture = await ctx.Set<MobileStore.Core.Entities.Facture>()
                    .Where(f => f.VenteId == venteId).OrderByDescending(f => f.DateFacture).FirstOrDefaultAsync();
                // When several invoices share the sale, only the latest by DateFacture is updated.
                // A sale with no invoice still gets its payment row.
                if (facture != null)
                {
                    facture.MontantPaye        += montant;
                    facture.MontantResteAPayer  = facture.MontantTTC - vente.MontantPaye;
                }

                // Enregistrer le paiement pour la caisse
                int utilisateurId = MobileStore.Business.Services.AuthService.UtilisateurConnecte?.Id ?? 1;
                // The payment is attributed to user id 1 when nobody is signed in. The mode falls
                // back to cash if no item is selected. With no invoice, EstSolde is false, because
                // comparing null with <= yields false.
                ctx.Set<MobileStore.Core.Entities.Paiement>().Add(new MobileStore.Core.Entities.Paiement
                {
                    VenteId          = venteId,
                    ClientId         = vente.ClientId,
                    Mode             = (cmbMode.SelectedItem is ModePaiementComboItem mpItem ? mpItem.Value ?? MobileStore.Core.Enums.ModePaiement.Especes : MobileStore.Core.Enums.ModePaiement.Especes),
                    MontantEncaisse  = montant,
                    MontantTotal     = montant,
                    EstSolde         = facture?.MontantResteAPayer <= 0,
                    DatePaiement     = DateTime.Now,
                    UtilisateurId    = utilisateurId,
                    ReferenceTransaction = txtRef.Text.Trim(),
                    Observation      = txtObs.Text.Trim()
                });

                await ctx.SaveChangesAsync();
                // Closed before onSaved runs, so the caller refreshes after the dialog is gone.
                dlg.Close();
                await onSaved();
            }
            catch (Exception ex) { lblErr.Text = "Erreur : " + ex.Message; }
            finally { btnSave.Enabled = true; }
        };

        dlg.ShowDialog(this);
    }
}
