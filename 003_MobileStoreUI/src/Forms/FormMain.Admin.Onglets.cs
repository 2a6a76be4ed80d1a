/*
 * Builds the admin tabs of the main form. The Paramètres and Utilisateurs tabs hand an existing
 * panel to PanneauDansOnglet. The shop-info tab builds a scrolling form of text fields and a logo
 * picker, and wires its save button when the tab is built. Each builder returns a Func<Task>
 * loader that fills those same captured controls from _parametreService, so the builder must run
 * before its loader is awaited.
 */
using MobileStore.Business.Services;
using MobileStore.UI.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace MobileStore.UI.Forms;

public partial class FormMain : Form
{
    // Les onglets Paramètres et Utilisateurs montrent les panneaux complets de FormMain.PanneauxAdmin.
    private Func<Task> BuildTabParametres(TabPage tab) => PanneauDansOnglet(tab, PanelParametres_Panel);

    private Func<Task> BuildTabUtilisateurs(TabPage tab) => PanneauDansOnglet(tab, PanelUtilisateurs_Panel);

    /// <summary>
    /// Lays rows out by hand at a running y offset, then returns a loader that fills them from the
    /// stored shop settings.
    /// </summary>
    private Func<Task> BuildTabInfoBoutique(TabPage tab)
    {
        // Clearing first means a rebuilt tab replaces its old controls instead of stacking a
        // second scroll panel.
        tab.Controls.Clear();

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(28, 20, 28, 20) };
        // lw is also the logo picture's x offset, and the logo button sits at lw + 82, just past
        // the 72-pixel picture.
        int w = 780, lw = 260, fw = 340;
        // With rh = 48, the five identity rows move y down by 240, plus 8 before the next banner.
        int y = 0, rh = 48;

        // AddSectionBanner returns the y below the banner, so the first row starts there.
        y = AddSectionBanner(scroll, "🏪  Identité de la boutique", y, w, SidebarActive);
        var (pNom, txtNom) = MakeFieldRow("Nom de la boutique", "", 0, y, w, lw, fw); scroll.Controls.Add(pNom); y += rh;
        var (pAdr, txtAdr) = MakeFieldRow("Adresse complète", "", 0, y, w, lw, fw); scroll.Controls.Add(pAdr); y += rh;
        var (pTel, txtTel) = MakeFieldRow("Téléphone", "", 0, y, w, lw, fw); scroll.Controls.Add(pTel); y += rh;
        var (pEmail, txtEmail) = MakeFieldRow("Email", "", 0, y, w, lw, fw); scroll.Controls.Add(pEmail); y += rh;
        var (pWeb, txtWeb) = MakeFieldRow("Site web", "", 0, y, w, lw, fw); scroll.Controls.Add(pWeb); y += rh + 8;

        y = AddSectionBanner(scroll, "🧾  Données affichées sur les reçus", y, w, AccentColor);
        var (pSlog, txtSlog) = MakeFieldRow("Slogan", "", 0, y, w, lw, fw); scroll.Controls.Add(pSlog); y += rh;
        var (pRC, txtRC) = MakeFieldRow("RCCM", "", 0, y, w, lw, fw); scroll.Controls.Add(pRC); y += rh;
        var (pNinea, txtNinea) = MakeFieldRow("NINEA", "", 0, y, w, lw, fw); scroll.Controls.Add(pNinea); y += rh;
        var (pMent, txtMent) = MakeFieldRow("Mentions légales", "", 0, y, w, lw, fw); scroll.Controls.Add(pMent); y += rh + 16;

        y = AddSectionBanner(scroll, "🖼  Logo boutique", y, w, GreenColor);
        var pLogo = MakeRow(0, y, w, 82);
        AddLabel(pLogo, "Logo (PNG/JPG)", lw);
        var picLogo = new PictureBox { Location = new Point(lw, 5), Size = new Size(72, 72), BorderStyle = BorderStyle.FixedSingle, BackColor = ContentBg, SizeMode = PictureBoxSizeMode.Zoom };
        var btnLogo = new Button { Text = "Choisir un logo...", Location = new Point(lw + 82, 22), Size = new Size(160, 32), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F), BackColor = Color.FromArgb(226, 232, 240), ForeColor = TextPrimary, Cursor = Cursors.Hand };
        btnLogo.FlatAppearance.BorderColor = CardBorder;
        // The picture copies the file into a new Bitmap and disposes the loaded image, so GDI+
        // does not keep the file locked. Tag holds the path that the save handler reads.
        btnLogo.Click += (s, e) => { using var dlg = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" }; if (dlg.ShowDialog() == DialogResult.OK) { picLogo.Tag = dlg.FileName; using var img = Image.FromFile(dlg.FileName); picLogo.Image = new Bitmap(img); } };
        pLogo.Controls.Add(picLogo); pLogo.Controls.Add(btnLogo);
        // 92 is the 82-pixel logo row plus a 10-pixel gap before the save button.
        scroll.Controls.Add(pLogo); y += 92;

        var btnSave = MakePrimaryButton("✔ Enregistrer les informations", 0, y + 10, 300, AccentColor);
        scroll.Controls.Add(btnSave);
        tab.Controls.Add(scroll);

        btnSave.Click += async (s, e) =>
        {
            try
            {
                // Text fields are trimmed. CheminLogo stays null when no logo was chosen or
                // loaded.
                var donnees = new Dictionary<string, string>
                {
                    ["NomBoutique"] = txtNom.Text.Trim(),
                    ["AdresseBoutique"] = txtAdr.Text.Trim(),
                    ["TelephoneBoutique"] = txtTel.Text.Trim(),
                    ["EmailBoutique"] = txtEmail.Text.Trim(),
                    ["SiteWeb"] = txtWeb.Text.Trim(),
                    ["Slogan"] = txtSlog.Text.Trim(),
                    ["RCCM"] = txtRC.Text.Trim(),
                    ["NINEA"] = txtNinea.Text.Trim(),
                    ["MentionsLegales"] = txtMent.Text.Trim(),
                    ["CheminLogo"] = picLogo.Tag?.ToString(),
                };
                await _parametreService.SauvegarderTousAsync(donnees);
                // The cache is cleared only after the save succeeds. If saving throws, the catch
                // skips this call.
                _parametreService.InvaliderCache();
                MessageBox.Show("Informations boutique enregistrées avec succès.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur enregistrement : " + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // Each call reloads the current stored values into the fields built above.
        return async () =>
        {
            try
            {
                var p = await _parametreService.ChargerParametresBoutiqueAsync();
                txtNom.Text = p.NomBoutique; txtAdr.Text = p.Adresse;
                txtTel.Text = p.Telephone; txtEmail.Text = p.Email;
                txtWeb.Text = p.SiteWeb; txtSlog.Text = p.Slogan;
                txtRC.Text = p.RCCM; txtNinea.Text = p.NINEA;
                txtMent.Text = p.MentionsLegales;
                // The stored path goes into Tag even if the file is missing, so saving again keeps
                // the same value.
                picLogo.Tag = p.CheminLogo;
                // When the path is blank or the file is gone, the picture keeps whatever image it
                // already showed.
                if (!string.IsNullOrWhiteSpace(p.CheminLogo) && File.Exists(p.CheminLogo))
                {
                    using var img = Image.FromFile(p.CheminLogo);
                    picLogo.Image = new Bitmap(img);
                }
            }
            catch (Exception ex) 
            { 
                // Fields assigned before the failure keep their new values.
                MessageBox.Show("Erreur chargement info boutique : " + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
    }
}
