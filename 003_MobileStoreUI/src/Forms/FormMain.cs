/*
 * Builds two parts of the main form: a modal licence-key generator dialog and the dashboard view.
 * The dialog lays its controls out by hand, moving a running vertical offset down row by row. Its
 * three button handlers share one captured key string: generating fills it and reveals the copy
 * and WhatsApp buttons, which then read it. The dashboard fetches its data asynchronously, then
 * clears and rebuilds the content panel as a grid of KPI cards followed by two side-by-side
 * section cards. Each element's position comes from the accumulated height of the ones above it.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;

namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
    private void ShowGenerateurCles()
    {
        // Fixed-size dialog with absolute positioning; y is the top of the next row and grows by
        // each row's height plus padding.
        var dlg = new Form
        {
            Text = "Generateur de cles de licence — Zenredor Technologie",
            Size = new Size(500, 400), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            BackColor = Color.White, Font = new Font("Segoe UI", 10f)
        };

        int y = 16;
        dlg.Controls.Add(new Label
            { Text = "GENERATEUR DE CLES", Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = SidebarActive, Location = new Point(20, y), AutoSize = true });
        y += 36;
        dlg.Controls.Add(new Label
        {
            Text = "Cet outil genere des cles de licence a envoyer aux clients\napres reception de leur paiement Wave.",
            Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary, Location = new Point(20, y), Size = new Size(440, 36)
        });
        y += 44;

        // Offset by 4 px so the label text lines up vertically with the 28-px combo placed at the
        // same y.
        dlg.Controls.Add(new Label
        {
            Text = "Duree de la licence :", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary,
            Location = new Point(20, y + 4), AutoSize = true
        });
        var cmbDuree = new ComboBox
            { Location = new Point(180, y), Size = new Size(200, 28), Font = new Font("Segoe UI", 10f), DropDownStyle = ComboBoxStyle.DropDownList };
        // The order of these five items must match the index-to-days switch in both click
        // handlers, because only SelectedIndex is read, never the item text.
        cmbDuree.Items.AddRange(new object[] { "30 jours (1 mois) — 3 000 F", "60 jours (2 mois) — 5 500 F",
            "90 jours (3 mois) — 8 000 F", "180 jours (6 mois) — 15 000 F", "365 jours (1 an) — 25 000 F" });
        // DropDownList forbids free text, so after this preselection the index stays within 0 to 4
        // and a click with no change gives 30 days.
        cmbDuree.SelectedIndex = 0;
        dlg.Controls.Add(cmbDuree);
        y += 40;

        var btnGen = MakePrimaryButton("Generer la cle", 20, y, 200, GreenColor);
        dlg.Controls.Add(btnGen);
        y += 50;

        var lblCle = new Label
            { Text = "", Font = new Font("Consolas", 18, FontStyle.Bold), ForeColor = SidebarActive, Location = new Point(20, y), Size = new Size(440, 36), TextAlign = ContentAlignment.MiddleCenter };
        dlg.Controls.Add(lblCle);
        y += 42;

        var lblExpire = new Label
        {
            Text = "", Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary,
            Location = new Point(20, y), Size = new Size(440, 20), TextAlign = ContentAlignment.MiddleCenter
        };
        dlg.Controls.Add(lblExpire);
        y += 30;

        // The copy and WhatsApp buttons start hidden and share one row; only a generation makes
        // them visible.
        var btnCopier = new Button
        {
            Text = "Copier la cle", Location = new Point(120, y), Size = new Size(120, 36), FlatStyle = FlatStyle.Flat,
            BackColor = SidebarActive, ForeColor = Color.White, Cursor = Cursors.Hand, Visible = false
        };
        btnCopier.FlatAppearance.BorderSize = 0;
        dlg.Controls.Add(btnCopier);

        var btnEnvoyerWA = new Button
        {
            Text = "Envoyer par WhatsApp", Location = new Point(250, y), Size = new Size(180, 36), FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(37, 211, 102), ForeColor = Color.White, Cursor = Cursors.Hand, Visible = false
        };
        btnEnvoyerWA.FlatAppearance.BorderSize = 0;
        dlg.Controls.Add(btnEnvoyerWA);

        // Captured by all three handlers; it is empty until the first generation, which is what
        // the copy and send handlers test for.
        string cleGeneree = "";
        btnGen.Click += (_, _) =>
        {
            // Maps the selection to a day count, for example index 3 gives 180; the default arm
            // covers an index outside 0 to 4.
            int nbJours = cmbDuree.SelectedIndex switch
            {
                0 => 30, 1 => 60, 2 => 90, 3 => 180, 4 => 365, _ => 30
            };
            cleGeneree = MobileStore.Business.Services.LicenceService.GenererCle(nbJours);
            // The displayed expiry is computed here from the local clock at click time, using the
            // same day count passed to the generator.
            var expire = DateTime.Now.AddDays(nbJours);
            lblCle.Text = cleGeneree;
            lblExpire.Text = $"Valide jusqu'au {expire:dd/MM/yyyy HH:mm} ({nbJours} jours)";
            btnCopier.Visible = true;
            btnEnvoyerWA.Visible = true;
        };

        btnCopier.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(cleGeneree))
            {
                Clipboard.SetText(cleGeneree);
                btnCopier.Text = "Copie !";
                // The delay's continuation runs off the UI thread, so resetting the caption after
                // 1.5 s is marshalled back through the dialog's BeginInvoke.
                Task.Delay(1500).ContinueWith(_ => dlg.BeginInvoke(() => btnCopier.Text = "Copier la cle"));
            }
        };

        btnEnvoyerWA.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(cleGeneree)) return;
            // Days and expiry are recomputed from the combo's current selection and the current
            // time when sending, not kept from the generation click.
            int nbJours = cmbDuree.SelectedIndex switch
            {
                0 => 30, 1 => 60, 2 => 90, 3 => 180, 4 => 365, _ => 30
            };
            var expire = DateTime.Now.AddDays(nbJours);
            // Percent-encodes the whole message, including the newlines and spaces, so it survives
            // intact as the single text query parameter of the wa.me link.
            string msgWa = Uri.EscapeDataString(
                $"Bonjour,\n\n" +
                $"Voici votre cle de licence Mobile Store :\n\n{cleGeneree}\n\n" +
                $"Duree : {nbJours} jours\n" +
                $"Expire le : {expire:dd/MM/yyyy}\n\n" +
                $"Pour activer : ouvrez Mobile Store > Rapports > entrez la cle.\n\n" +
                $"Merci pour votre confiance !\nZenredor Technologie");

            try
            {
                // UseShellExecute set to true hands the URL to the system's default handler. Any
                // launch failure is swallowed by the empty catch, so the dialog stays open with no
                // message.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://wa.me/?text=" + msgWa,
                    UseShellExecute = true
                });
            }
            catch { }
        };

        // Modal and owned by the main form; the handlers keep working only while the dialog is
        // open.
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Replaces everything in panelContent with a freshly built dashboard for the current data.
    /// </summary>
    private async Task LoadDashboard()
    {
        DashboardData data;
        // If loading fails, the panel shows only an error label and the method returns before
        // SuspendLayout, so no suspend is left unmatched.
        try { data = await _dashboardService.GetDashboardAsync(); }
        catch (Exception ex)
        {
            panelContent.Controls.Clear();
            panelContent.Controls.Add(new Label
            {
                Text = "Erreur lors du chargement du tableau de bord : " + ex.Message, ForeColor = RedColor, AutoSize = true,
                Location = new Point(10, 10)
            });
            return;
        }

        // Layout is suspended while dozens of controls are added and resumed once at the end.
        panelContent.SuspendLayout();
        panelContent.Controls.Clear();
        panelContent.AutoScroll = true;

        const int gap = 18;
        // Never narrower than 980; for example, a 1200-px client area gives 1144.
        int contentWidth = Math.Max(980, panelContent.ClientSize.Width - 56);
        int y = 0;

        var hero = CreateDashboardHero(data, contentWidth);
        hero.Location = new Point(0, y);
        panelContent.Controls.Add(hero);
        y += hero.Height + gap;

        var kpis = new (string Titre, string Valeur, string Suffixe, Color Badge)[]
        {
            ("CA du jour", $"{data.CAJour:N0}", "FCFA", SidebarActive),
            ("Ventes aujourd'hui", $"{data.VentesJour}", "ventes", GreenColor),
            ("CA du mois", $"{data.CAMois:N0}", "FCFA", VioletColor),
            ("Valeur du stock", $"{data.ValeurStock:N0}", "FCFA", AccentColor),
            ("Articles en stock", $"{data.ArticlesEnStock}", "articles", TealColor),
            ("Alertes rupture", $"{data.ArticlesEnRupture}", data.ArticlesEnRupture > 0 ? "ALERTE" : "OK", data.ArticlesEnRupture > 0 ? RedColor : GreenColor),
            ("Réparations", $"{data.ReparationsEnCours}", "en cours", Color.FromArgb(37, 99, 235)),
            ("Commandes", $"{data.CommandesEnAttente}", "en attente", Color.FromArgb(245, 158, 11)),
            ("Total clients", $"{data.TotalClients}", "clients", Color.FromArgb(99, 102, 241)),
            ("Total articles", $"{data.TotalArticles}", "références", Color.FromArgb(236, 72, 153))
        };

        // Since contentWidth is at least 980, only 4 or 5 columns occur. At 1144 there are 5
        // columns and kpiWidth = (1144 - 40) / 5 = 220.
        int kpiColumns = contentWidth >= 1100 ? 5 : contentWidth >= 800 ? 4 : 3;
        int kpiGap = 10;
        int kpiWidth = (contentWidth - (kpiColumns - 1) * kpiGap) / kpiColumns;
        int kpiHeight = 130;

        for (int i = 0; i < kpis.Length; i++)
        {
            var kpi = kpis[i];
            int row = i / kpiColumns;
            int col = i % kpiColumns;
            var card = CreateModernKpiCard(kpi.Titre, kpi.Valeur, kpi.Suffixe, kpi.Badge, kpiWidth, kpiHeight);
            card.Location = new Point(col * (kpiWidth + kpiGap), y + row * (kpiHeight + kpiGap));
            panelContent.Controls.Add(card);
        }

        // Ten cards give 2 rows at 5 columns or 3 rows at 4; y then advances by rows × 140, plus
        // 6.
        int totalRows = (int)Math.Ceiling(kpis.Length / (double)kpiColumns);
        y += totalRows * (kpiHeight + kpiGap) + 6;

        int sectionGap = 14;
        // A 58/42 split; at 1144 the actions card gets 663 px and the side card 1144 - 663 - 14 =
        // 467.
        int actionsWidth = (int)(contentWidth * 0.58);
        int sideWidth = contentWidth - actionsWidth - sectionGap;
        int sectionHeight = 340;
        // Falls back to id 1 when no user is connected; the stock-entry and inventory forms
        // receive this id.
        int userId = _authService.UtilisateurConnecte?.Id ?? 1;

        var actionsPanel = CreateDashboardSectionCard("Actions rapides", "Accès direct aux opérations les plus fréquentes.", 0, y, actionsWidth, sectionHeight, SidebarActive);
        panelContent.Controls.Add(actionsPanel);

        int innerGap = 10, innerLeft = 20;
        int tileTop = 88;
        int tileWidth = (actionsWidth - 40 - innerGap) / 2;
        int tileHeight = 66;

        // Six tiles in two columns fill three rows starting at 88 (tops 88, 164, 240), so the last
        // ends at 306, inside the 340-px card.
        var actions = new (string Titre, string Subtitre, Color Accent, EventHandler Action)[]
        {
            ("Nouvelle vente", "Accéder au point de vente", SidebarActive, async (_, _) =>
            {
                panelContent.Controls.Clear();
                lblTitrePage.Text = "Point de Vente (POS)";
                await LoadPOS();
            }),
            ("Nouvel article", "Créer une nouvelle référence", GreenColor, (_, _) =>
            {
                var frm = new Articles.FormArticle(_articleService, _uow);
                frm.ShowDialog(this);
            }),
            ("Nouveau client", "Ajouter une fiche client", AccentColor, (_, _) =>
            {
                var frm = new Clients.FormClient(_clientService);
                frm.ShowDialog(this);
            }),
            ("Entrée de stock", "Enregistrer un approvisionnement", TealColor, (_, _) =>
            {
                var frm = new Stock.FormMouvement(_articleService, _uow, userId, TypeMouvement.Entree);
                frm.ShowDialog(this);
            }),
            ("Nouvelle réparation", "Créer un dossier SAV", Color.FromArgb(37, 99, 235), (_, _) =>
            {
                var frm = new Reparations.FormReparation(_reparationService, _clientService);
                frm.ShowDialog(this);
            }),
            ("Lancer inventaire", "Démarrer un contrôle de stock", Color.FromArgb(100, 116, 139), (_, _) =>
            {
                var frm = new Inventaire.FormInventaire(_inventaireService, _uow, userId);
                frm.ShowDialog(this);
            })
        };

        for (int i = 0; i < actions.Length; i++)
        {
            int col = i % 2;
            int row = i / 2;
            actionsPanel.Controls.Add(CreateDashboardActionTile(
                actions[i].Titre, actions[i].Subtitre, actions[i].Accent,
                innerLeft + col * (tileWidth + innerGap), tileTop + row * (tileHeight + innerGap),
                tileWidth, tileHeight, actions[i].Action));
        }

        var infoPanel = CreateDashboardSectionCard("Vue d'ensemble", "Informations système et indicateurs d'exploitation.", actionsWidth + sectionGap, y, sideWidth, sectionHeight, AccentColor);
        panelContent.Controls.Add(infoPanel);

        // Six info rows at 32-px spacing from 88 leave rowY at 280 after the loop.
        int rowY = 88;
        var rows = new[]
        {
            ("Boutique", "Mobile Store"),
            ("Utilisateur", _authService.UtilisateurConnecte?.NomComplet ?? "Utilisateur"),
            ("Devise", "FCFA"),
            ("TVA", "18%"),
            ("Valorisation", "CUMP"),
            ("Version", "v1.0")
        };
        foreach (var (label, value) in rows)
        {
            infoPanel.Controls.Add(CreateInfoRow(label, value, 20, rowY, sideWidth - 40));
            rowY += 32;
        }

        // Two mini cards side by side inside the card's 20-px margins; at sideWidth 467, each is
        // (467 - 50) / 2 = 208 wide.
        int miniGap = 10, miniW = (sideWidth - 40 - miniGap) / 2, miniH = 72;
        int miniTop = rowY + 12;
        int bottomBoxBottom = miniTop + miniH + 16;

        // With the constants above, miniTop is 292 and the bottom reaches 292 + 72 + 16 = 380 >
        // 340. Both cards therefore grow to 380 so they stay the same height.
        if (bottomBoxBottom > sectionHeight)
        {
            infoPanel.Size = new Size(sideWidth, bottomBoxBottom);
            if (bottomBoxBottom > actionsPanel.Height) actionsPanel.Size = new Size(actionsWidth, bottomBoxBottom);
        }

        // Added after any resize; the rupture card turns red when at least one article is out of
        // stock.
        infoPanel.Controls.Add(CreateMiniInsightCard("Ruptures", $"{data.ArticlesEnRupture}", data.ArticlesEnRupture > 0 ? RedColor : GreenColor, 20, miniTop, miniW, miniH));
        infoPanel.Controls.Add(CreateMiniInsightCard("SAV en cours", $"{data.ReparationsEnCours}", Color.FromArgb(37, 99, 235), 20 + miniW + miniGap, miniTop, miniW, miniH));

        // Applies the deferred layout for everything added since SuspendLayout.
        panelContent.ResumeLayout();
    }
}
