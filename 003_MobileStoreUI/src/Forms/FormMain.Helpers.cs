/*
 * Supports the main form with three groups of helpers. The first reads and writes the Role
 * property of Utilisateur through reflection, and falls back to "Admin" when that property is
 * missing or is not an enum. The second builds a full-panel licence screen for a locked module: it
 * replaces everything in panelContent with one card, shows the status from LicenceService, offers
 * payment and WhatsApp links, and takes a licence key. After a successful activation it reloads
 * the Rapports or Administration module. The rest are static helpers for date ranges, payment-mode
 * labels and decimal input parsing.
 */
using MobileStore.Core.Entities;

namespace MobileStore.UI.Forms;

public partial class FormMain
{
    /// <summary>
    /// Returns the names of the Role enum, looking through Nullable&lt;T&gt;. If Role is missing or
    /// is not an enum, it returns the single name "Admin", so a list filled from it never comes out
    /// empty.
    /// </summary>
    private static string[] GetUtilisateurRoleNames()
    {
        var roleProp = typeof(Utilisateur).GetProperty("Role");
        // Nullable.GetUnderlyingType returns null for a non-nullable type, so the ?? falls back to
        // the declared type; a Role declared as SomeEnum? therefore resolves to SomeEnum.
        var enumType = roleProp == null ? null : Nullable.GetUnderlyingType(roleProp.PropertyType) ?? roleProp.PropertyType;
        return enumType != null && enumType.IsEnum ? Enum.GetNames(enumType) : new[] { "Admin" };
    }

    /// <summary>
    /// Does nothing when Role is missing or not an enum. Enum.Parse here is case-sensitive and
    /// throws ArgumentException for a name outside the enum, so roleName should be one of the names
    /// from GetUtilisateurRoleNames.
    /// </summary>
    private static void SetUtilisateurRole(Utilisateur u, string roleName)
    {
        var roleProp = typeof(Utilisateur).GetProperty("Role");
        if (roleProp == null) return;
        var enumType = Nullable.GetUnderlyingType(roleProp.PropertyType) ?? roleProp.PropertyType;
        if (!enumType.IsEnum) return;
        roleProp.SetValue(u, Enum.Parse(enumType, roleName));
    }

    /// <summary>
    /// Returns the role's ToString(), or "Admin" when the property is missing or its value is null,
    /// matching the fallback in GetUtilisateurRoleNames.
    /// </summary>
    private static string GetUtilisateurRoleLabel(Utilisateur u)
    {
        var roleValue = typeof(Utilisateur).GetProperty("Role")?.GetValue(u);
        return roleValue?.ToString() ?? "Admin";
    }

    // Affiche un écran de licence pour les modules bloqués (plein panel, pas de modal)
    private void ShowEcranLicence(string moduleBloque)
    {
        // Paired with the ResumeLayout at the end, so the controls added below are laid out once
        // instead of once per addition.
        panelContent.SuspendLayout();
        panelContent.Controls.Clear();

        // The service is created once per display and also captured by the Activer handler; the
        // status below is read only here and changes only when this screen is rebuilt.
        var licenceService = new MobileStore.Business.Services.LicenceService();
        var info = licenceService.VerifierLicence();
        // Keeps at least 700 px even when the panel is narrower, with 56 px taken off for margins;
        // a client width of 1056 gives paneW 1000 and, below, cardX 250.
        int paneW = Math.Max(700, panelContent.ClientSize.Width - 56);

        // Card centrale
        int cardW = 500, cardH = 580;
        // Centres the 500 px card in paneW; at the 700 px minimum, cardX is 100.
        int cardX = (paneW - cardW) / 2, cardY = 20;

        var card = new Panel
        {
            Location = new Point(cardX, cardY), Size = new Size(cardW, cardH), BackColor = Color.White
        };
        // The border rectangle is inset by one pixel so its right and bottom edges stay visible,
        // and a 4 px accent strip is painted across the top.
        card.Paint += (s, e) =>
        {
            using var pen = new Pen(CardBorder);
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            using var accent = new SolidBrush(Color.FromArgb(234, 88, 12));
            e.Graphics.FillRectangle(accent, 0, 0, card.Width, 4);
        };

        // cy is the running vertical position inside the card; each block adds its own height plus
        // spacing, and the total must fit the fixed 580 px card height.
        int cy = 20;

        // Icone + titre
        card.Controls.Add(new Label
        {
            Text = "🔒", Font = new Font("Segoe UI", 36f), Location = new Point(210, cy), AutoSize = true
        });
        cy += 60;
        card.Controls.Add(new Label
        {
            Text = "ABONNEMENT REQUIS", Font = new Font("Segoe UI", 16f, FontStyle.Bold),
            ForeColor = Color.FromArgb(234, 88, 12), Location = new Point(120, cy), AutoSize = true
        });
        cy += 32;
        card.Controls.Add(new Label
        {
            Text = $"L'acces au module \"{moduleBloque}\" necessite un abonnement actif.",
            Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary,
            Location = new Point(30, cy), Size = new Size(440, 20), TextAlign = ContentAlignment.MiddleCenter
        });
        cy += 28;

        // Statut
        var pStatut = new Panel
        {
            Location = new Point(30, cy), Size = new Size(440, 36),
            BackColor = info.EstActive ? Color.FromArgb(240, 253, 244) : Color.FromArgb(254, 242, 242)
        };
        pStatut.Paint += (s, e) =>
        {
            // The border colour follows the same active/inactive choice as the panel background.
            using var pen = new Pen(info.EstActive ? Color.FromArgb(187, 247, 208) : Color.FromArgb(254, 202, 202));
            e.Graphics.DrawRectangle(pen, 0, 0, pStatut.Width - 1, pStatut.Height - 1);
        };
        // Three cases: an active licence shows the days left, an inactive one with an expiry date
        // shows that date as dd/MM/yyyy, and one with no date reports that no licence was ever
        // activated.
        var txtStatut = info.EstActive ? $"Licence active — expire dans {info.JoursRestants} jour(s)" :
            (info.DateExpiration.HasValue ? $"Licence expiree le {info.DateExpiration.Value:dd/MM/yyyy}" : "Aucune licence activee");
        var txtColor = info.EstActive ? GreenColor : RedColor;
        pStatut.Controls.Add(new Label
        {
            Text = txtStatut, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = txtColor,
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter
        });
        card.Controls.Add(pStatut);
        cy += 48;

        // Separateur
        card.Controls.Add(new Panel { Location = new Point(30, cy), Size = new Size(440, 1), BackColor = CardBorder });
        cy += 16;

        // Etape 1 : Payer
        card.Controls.Add(new Label
        {
            Text = "ETAPE 1 : Payer l'abonnement", Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = TextPrimary, Location = new Point(30, cy), AutoSize = true
        });
        cy += 24;

        var pPrix = new Panel
        {
            Location = new Point(30, cy), Size = new Size(440, 50),
            BackColor = Color.FromArgb(239, 246, 255)
        };
        pPrix.Paint += (s, e) =>
        {
            using var pen = new Pen(Color.FromArgb(191, 219, 254));
            e.Graphics.DrawRectangle(pen, 0, 0, pPrix.Width - 1, pPrix.Height - 1);
        };
        pPrix.Controls.Add(new Label
        {
            Text = $"{3000:N0} FCFA / mois", Font = new Font("Segoe UI", 16f, FontStyle.Bold),
            ForeColor = SidebarActive, Location = new Point(120, 4), AutoSize = true
        });
        pPrix.Controls.Add(new Label
        {
            Text = "Payable via Wave a Zenredor Technologie",
            Font = new Font("Segoe UI", 8f), ForeColor = TextSecondary, Location = new Point(140, 30), AutoSize = true
        });
        card.Controls.Add(pPrix);
        cy += 60;

        // Bouton Wave
        var btnWave = new Button
        {
            Text = "Payer avec Wave (3 000 FCFA)", Location = new Point(30, cy), Size = new Size(440, 44),
            Font = new Font("Segoe UI", 11f, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(0, 130, 255), ForeColor = Color.White, Cursor = Cursors.Hand
        };
        btnWave.FlatAppearance.BorderSize = 0;
        // Opens the payment link in the default browser through shell execution; if the launch
        // throws, the link goes to the clipboard and the user is told to paste it.
        btnWave.Click += (s, e) =>
        {
            var lienWave = "https://pay.wave.com/m/WAVE_MERCHANT_ID/c/ci/?amount=3000";
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = lienWave, UseShellExecute = true }); }
            catch {
                System.Windows.Forms.Clipboard.SetText(lienWave);
                MessageBox.Show($"Le lien de paiement a ete copie dans le presse-papiers :\n\n{lienWave}\n\nCollez-le dans votre navigateur.",
                    "Lien copie", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        card.Controls.Add(btnWave);
        cy += 54;

        // Separateur
        card.Controls.Add(new Panel { Location = new Point(30, cy), Size = new Size(440, 1), BackColor = CardBorder });
        cy += 16;

        // Etape 2 : Cle
        card.Controls.Add(new Label
        {
            Text = "ETAPE 2 : Entrer la cle de licence", Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = TextPrimary, Location = new Point(30, cy), AutoSize = true
        });
        cy += 4;
        // This hint sits at cy + 20 while cy has only moved 4, and the next step adds 40, so the
        // key box lands 44 px below the step title.
        card.Controls.Add(new Label
        {
            Text = "Apres paiement, envoyez la preuve par WhatsApp pour recevoir votre cle.",
            Font = new Font("Segoe UI", 8f), ForeColor = TextSecondary, Location = new Point(30, cy + 20), Size = new Size(440, 16)
        });
        cy += 40;

        // MaxLength 19 fits 16 key characters plus 3 dashes; CharacterCasing forces upper case
        // before the formatter runs.
        var txtCle = new TextBox
        {
            Location = new Point(30, cy), Size = new Size(310, 34),
            Font = new Font("Consolas", 13f, FontStyle.Bold),
            PlaceholderText = "XXXX-XXXX-XXXX-XXXX", BackColor = Color.FromArgb(248, 250, 252),
            BorderStyle = BorderStyle.FixedSingle, CharacterCasing = CharacterCasing.Upper,
            MaxLength = 19, TextAlign = HorizontalAlignment.Center
        };
        card.Controls.Add(txtCle);

        // Formatage auto avec tirets
        txtCle.TextChanged += (s, e) =>
        {
            // Strips dashes and spaces, keeps at most 16 characters, then puts back a dash every
            // 4; typing "abcd1234" ends up as "ABCD-1234".
            string raw = txtCle.Text.Replace("-", "").Replace(" ", "");
            if (raw.Length > 16) raw = raw.Substring(0, 16);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(raw[i]);
            }
            var formatted = sb.ToString();
            // Setting Text fires TextChanged again; the second pass produces the same string and
            // stops there, so the comparison prevents endless reformatting. The caret is then
            // moved to the end, even after an edit in the middle.
            if (formatted != txtCle.Text)
            {
                txtCle.Text = formatted;
                txtCle.SelectionStart = txtCle.Text.Length;
            }
        };

        var btnActiver = new Button
        {
            Text = "Activer", Location = new Point(350, cy), Size = new Size(120, 34),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
            BackColor = GreenColor, ForeColor = Color.White, Cursor = Cursors.Hand
        };
        btnActiver.FlatAppearance.BorderSize = 0;
        card.Controls.Add(btnActiver);
        cy += 44;

        // Resultat
        var lblResultat = new Label
        {
            Text = "", Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Location = new Point(30, cy), Size = new Size(440, 20), TextAlign = ContentAlignment.MiddleCenter
        };
        card.Controls.Add(lblResultat);
        cy += 28;

        btnActiver.Click += (s, e) =>
        {
            var cle = txtCle.Text.Trim();
            // Needs 16 characters once dashes are removed; since the formatter caps the key at 16,
            // this means exactly 16.
            if (string.IsNullOrWhiteSpace(cle) || cle.Replace("-", "").Length < 16)
            {
                lblResultat.Text = "Entrez une cle valide (16 caracteres)";
                lblResultat.ForeColor = RedColor;
                return;
            }
            if (licenceService.ActiverLicence(cle))
            {
                lblResultat.Text = "Licence activee avec succes !";
                lblResultat.ForeColor = GreenColor;
                MessageBox.Show("Votre licence a ete activee avec succes !\n\nVous avez maintenant acces aux modules\nRapports et Administration pendant 30 jours.\n\nMerci pour votre abonnement !",
                    "Licence activee", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Rafraichir le module bloqué
                panelContent.Controls.Clear();
                // The panel has just been cleared, so any moduleBloque value other than these two
                // leaves it empty.
                switch (moduleBloque)
                {
                    case "Rapports": LoadRapports(); break;
                    case "Administration": LoadAdmin(); break;
                }
            }
            else
            {
                lblResultat.Text = "Cle invalide ou expiree. Verifiez et reessayez.";
                lblResultat.ForeColor = RedColor;
            }
        };

        // Separateur
        card.Controls.Add(new Panel { Location = new Point(30, cy), Size = new Size(440, 1), BackColor = CardBorder });
        cy += 12;

        // WhatsApp
        var btnWa = new Button
        {
            Text = "Contacter par WhatsApp pour obtenir la cle",
            Location = new Point(30, cy), Size = new Size(440, 36),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(37, 211, 102), ForeColor = Color.White, Cursor = Cursors.Hand
        };
        btnWa.FlatAppearance.BorderSize = 0;
        btnWa.Click += (s, e) =>
        {
            // The text carries the machine name and is escaped so that newlines and accents
            // survive inside the URL query string.
            var msg = Uri.EscapeDataString($"Bonjour Zenredor Technologie,\nJ'ai paye l'abonnement Mobile Store ({3000} FCFA).\nMachine : {Environment.MachineName}\nMerci de m'envoyer ma cle de licence.");
            var url = $"https://wa.me/2250000000000?text={msg}";
            // Same fallback as the payment button: if the link cannot be opened it is copied to
            // the clipboard.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch {
                System.Windows.Forms.Clipboard.SetText(url);
                MessageBox.Show("Le lien WhatsApp a ete copie.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        card.Controls.Add(btnWa);

        // The card is the only control left in panelContent, since the panel was cleared at the
        // start.
        panelContent.Controls.Add(card);
        panelContent.ResumeLayout();
    }

    /// <summary>
    /// Returns a half-open range [debut, fin) where fin is the start of the next day, month or
    /// year; in March, "Mois" gives 1 March to 1 April. The keys must match exactly, including the
    /// accent in "Année", and any other value gives null for both bounds.
    /// </summary>
    private static (DateTime? debut, DateTime? fin) ResoudrePeriodeAchat(string periode)
    {
        var now = DateTime.Now;
        return periode switch
        {
            "Jour" => (DateTime.Today, DateTime.Today.AddDays(1)),
            "Mois" => (new DateTime(now.Year, now.Month, 1), new DateTime(now.Year, now.Month, 1).AddMonths(1)),
            "Année" => (new DateTime(now.Year, 1, 1), new DateTime(now.Year + 1, 1, 1)),
            _ => (null, null)
        };
    }

    /// <summary>
    /// Maps each payment mode to its French display label; an enum member not listed here shows its
    /// own name.
    /// </summary>
    private static string FormatModePaiementLabel(MobileStore.Core.Enums.ModePaiement mode) => mode switch
    {
        MobileStore.Core.Enums.ModePaiement.Especes      => "Espèces",
        MobileStore.Core.Enums.ModePaiement.CarteBancaire        => "Carte bancaire",
        MobileStore.Core.Enums.ModePaiement.OrangeMoney => "Orange Money",
        MobileStore.Core.Enums.ModePaiement.Wave         => "Wave",
        MobileStore.Core.Enums.ModePaiement.MtnMoney     => "MTN Money",
        MobileStore.Core.Enums.ModePaiement.Credit => "Crédit client",
        _ => mode.ToString(),
    };

    /// <summary>
    /// Trims the text, removes spaces such as thousands separators, turns a comma into a dot and
    /// parses with the invariant culture: "1 234,50" becomes 1234.50. Null, empty or unparsable
    /// text returns defaut, and so does "1.234,50", because it becomes "1.234.50".
    /// </summary>
    private static decimal ParseDecimalInput(string? text, decimal defaut = 0m)
    {
        if (!decimal.TryParse(
                (text ?? string.Empty).Trim().Replace(" ", "").Replace(",", "."),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var val))
            return defaut;
        return val;
    }
}
