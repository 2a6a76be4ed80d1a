/*
 * Code for the Administration screen's tabs and panels. PanneauDansOnglet points the shared
 * contentPanel field at a tab, runs a builder that adds its panels to that field, and then shows
 * what was built. It returns the builder's loader, which OnTabReady can run on the next turn of
 * the message loop. The other members build labels, stat cards and a password-change dialog, and
 * place them with a y cursor passed by ref.
 */
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Enums;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms;

/// <summary>
/// Pièces de l'écran Administration que ses onglets et panneaux appellent.
/// </summary>
public partial class FormMain
{
    /// <summary>Conteneur où les panneaux de FormMain.PanneauxAdmin s'ajoutent (cachés).</summary>
    private Control contentPanel = null!;

    /// <summary>Construit un panneau de FormMain.PanneauxAdmin dans l'onglet, l'affiche et rend son chargement.</summary>
    private Func<Task> PanneauDansOnglet(TabPage tab, Func<Func<Task>> construire)
    {
        // contentPanel must point at the tab before construire runs, because the builder adds its
        // panels to contentPanel; if it were set after, the panels would go into the container
        // from the previous call.
        contentPanel = tab;
        var charger = construire();
        // Built panels arrive hidden, so every control in the tab is made visible only once
        // construction has finished. The loader is returned without being run, and the caller
        // starts it.
        foreach (Control c in tab.Controls) c.Visible = true;
        return charger;
    }

    /// <summary>Le dossier où BackupService écrit les sauvegardes : l'écran montre et parcourt celui-là.</summary>
    private static string DossierSauvegardes()
    {
        // The scope is disposed when the method returns, but the folder string has already been
        // read from the resolved BackupService by then.
        using var scope = Program.ServiceProvider.CreateScope();
        return scope.ServiceProvider.GetRequiredService<BackupService>().DossierSauvegardes;
    }

    /// <summary>
    /// Enum.Parse is case-sensitive here, also accepts a numeric string, and throws
    /// ArgumentException for a name that is not a member of RoleUtilisateur.
    /// </summary>
    private static RoleUtilisateur MapUtilisateurRoleToEnum(string nom) => (RoleUtilisateur)Enum.Parse(typeof(RoleUtilisateur), nom);

    /// <summary>
    /// Carte de statistique (icône, titre, valeur). Ancrée en haut du parent, ou sinon posée à
    /// droite des cartes déjà posées, dans la bande sous l'en-tête.
    /// </summary>
    private Panel CreateUserStatCard(string icone, string titre, string valeur, Panel parent, int largeur, int hauteur, bool ancree)
    {
        // The count is taken before the new card is added, so it is the new card's index in the
        // row. Example: largeur 200 with two cards already present gives x = 20 + 2 × 220 = 460,
        // at y 80.
        int deja = parent.Controls.OfType<Panel>().Count(p => Equals(p.Tag, "StatCard"));
        var carte = new Panel { Tag = "StatCard", Size = new Size(largeur, hauteur), BackColor = Color.White };
        // A docked card stacks at the top of the parent and ignores the position computed from
        // deja.
        if (ancree) carte.Dock = DockStyle.Top;
        else carte.Location = new Point(20 + deja * (largeur + 20), 80);
        carte.Controls.Add(new Label { Text = icone, Font = new Font("Segoe UI", 14f), Location = new Point(12, 8), AutoSize = true });
        carte.Controls.Add(new Label { Text = titre, Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = TextSecondary, Location = new Point(12, 44), AutoSize = true });
        carte.Controls.Add(new Label { Text = valeur, Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = TextPrimary, Location = new Point(12, 62), AutoSize = true });
        parent.Controls.Add(carte);
        return carte;
    }

    /// <summary>Change le mot de passe d'un compte : l'ancien est demandé (AuthService le vérifie).</summary>
    private void ShowFormMotDePasse(int utilisateurId, string nom, Func<Task> onSaved)
    {
        using var dlg = new Form
        {
            Text = "Mot de passe", Size = new Size(440, 330), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            BackColor = Color.White, Font = new Font("Segoe UI", 10f)
        };
        dlg.Controls.Add(new Label { Text = $"Mot de passe de {nom}", Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = TextPrimary, Location = new Point(24, 18), AutoSize = true });
        // y is the vertical cursor that Champ shares and advances by 42. The three fields land at
        // 66, 108 and 150, the error label at 192 and the button at 220.
        int y = 66;
        TextBox Champ(string libelle)
        {
            dlg.Controls.Add(new Label { Text = libelle, Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary, Location = new Point(24, y + 5), AutoSize = true });
            var txt = new TextBox { Location = new Point(190, y), Size = new Size(200, 28), PasswordChar = '●' };
            dlg.Controls.Add(txt);
            y += 42;
            return txt;
        }
        var txtAncien = Champ("Ancien mot de passe");
        var txtNouveau = Champ("Nouveau mot de passe");
        var txtConfirme = Champ("Confirmer");
        var lblErreur = new Label { ForeColor = RedColor, Font = new Font("Segoe UI", 9f), Location = new Point(24, y), AutoSize = true };
        dlg.Controls.Add(lblErreur);
        var btnOk = MakePrimaryButton("Enregistrer", 24, y + 28, 150, SidebarActive);
        dlg.Controls.Add(btnOk);
        btnOk.Click += async (s, e) =>
        {
            // Only the new password and its confirmation are checked here. The old password is
            // passed to AuthService unchecked, and a false result is shown as an incorrect old
            // password.
            if (string.IsNullOrWhiteSpace(txtNouveau.Text)) { lblErreur.Text = "Nouveau mot de passe requis"; return; }
            if (txtNouveau.Text != txtConfirme.Text) { lblErreur.Text = "Mots de passe non identiques"; return; }
            // Disabling the button keeps a second click from starting another change while the
            // call is awaited.
            btnOk.Enabled = false;
            try
            {
                if (!await _authService.ChangerMotDePasseAsync(utilisateurId, txtAncien.Text, txtNouveau.Text))
                {
                    lblErreur.Text = "Ancien mot de passe incorrect";
                    return;
                }
                // The dialog is closed before onSaved runs, so the caller's refresh happens after
                // the dialog is gone.
                dlg.Close();
                await onSaved();
            }
            catch (Exception ex) { lblErreur.Text = ex.Message; }
            finally { btnOk.Enabled = true; }
        };
        dlg.ShowDialog(this);
    }

    // ── Pièces des onglets construits en panneau (FormMain.OngletsEnPanneau) ──

    private Panel MakeTabPanel() => new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ContentBg, Padding = new Padding(0, 0, 0, 20) };

    private void AddSectionHeader(Panel parent, string titre, ref int y)
    {
        // The header sits 12 px below the cursor, and the cursor then moves 48 px, which leaves a
        // gap before the next element. Callers keep one y and pass it to each Add… helper in turn.
        parent.Controls.Add(new Label { Text = titre, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = TextPrimary, Location = new Point(16, y + 12), AutoSize = true });
        y += 48;
    }

    private void AddSubHeader(Panel parent, string titre, ref int y)
    {
        // This is the smaller variant: the label is placed 8 px below the cursor, which then
        // advances by 32.
        parent.Controls.Add(new Label { Text = titre, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = SidebarActive, Location = new Point(16, y + 8), AutoSize = true });
        y += 32;
    }

    private void AddInfoLabel(Panel parent, string texte, int x, ref int y)
    {
        // With MaximumSize at width 584 and height 0, the AutoSize label wraps at 584 px and grows
        // downward without limit. PreferredHeight then gives the wrapped height, and the cursor
        // moves by that plus 8.
        var lbl = new Label { Text = texte, Font = new Font("Segoe UI", 8.5f), ForeColor = TextSecondary, Location = new Point(x, y), MaximumSize = new Size(584, 0), AutoSize = true };
        parent.Controls.Add(lbl);
        y += lbl.PreferredHeight + 8;
    }

    /// <summary>Lance le chargement d'un onglet une fois sa construction finie (au prochain tour de la boucle de messages).</summary>
    private void OnTabReady(Func<Task> charger) =>
        BeginInvoke(new Action(async () =>
        {
            // BeginInvoke queues the lambda as async void. This catch is the only handler for its
            // exceptions, which it shows in an error box so they do not reach the message loop.
            try { await charger(); }
            catch (Exception ex) { UIHelper.ShowError(this, ex.Message); }
        }));
}
