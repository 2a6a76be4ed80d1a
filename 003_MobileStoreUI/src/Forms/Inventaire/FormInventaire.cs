using MobileStore.Business.Services;
using MobileStore.Core.Interfaces;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms.Inventaire;

/// <summary>
/// Inventaire physique : démarrage, saisie des quantités comptées, validation ou annulation
/// de l'inventaire en cours (un seul à la fois).
/// </summary>
public class FormInventaire : Form
{
    private readonly InventaireService _inventaireService;
    private readonly IUnitOfWork _uow;
    private readonly int _utilisateurId;

    private MobileStore.Core.Entities.Inventaire? _inventaire;
    /// <summary>Vrai dès qu'un inventaire a été démarré, compté, validé ou annulé : l'appelant recharge alors sa liste.</summary>
    private bool _modifie;

    private Label lblInventaire = null!;
    private Button btnDemarrer = null!;
    private Button btnEnregistrer = null!;
    private Button btnValider = null!;
    private Button btnAnnuler = null!;
    private DataGridView dgv = null!;

    private readonly Color TextPrimary = Color.FromArgb(15, 23, 42);
    private readonly Color Blue = Color.FromArgb(37, 99, 235);
    private readonly Color Green = Color.FromArgb(22, 163, 74);
    private readonly Color Orange = Color.FromArgb(234, 88, 12);
    private readonly Color Red = Color.FromArgb(220, 38, 38);

    public FormInventaire(InventaireService inventaireService, IUnitOfWork uow, int utilisateurId)
    {
        _inventaireService = inventaireService;
        _uow = uow;
        _utilisateurId = utilisateurId;

        BuildUi();

        Shown += async (_, _) => await ChargerAsync();
        FormClosing += (_, _) => DialogResult = _modifie ? DialogResult.OK : DialogResult.Cancel;
    }

    private void BuildUi()
    {
        Text = "Inventaire physique";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1100, 700);
        BackColor = Color.FromArgb(241, 245, 249);
        Font = new Font("Segoe UI", 10F);

        var panelHaut = new Panel { Dock = DockStyle.Top, Height = 110, BackColor = Color.White };
        lblInventaire = new Label
        {
            Text = "Aucun inventaire en cours",
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            ForeColor = TextPrimary,
            Location = new Point(16, 12),
            AutoSize = true
        };

        btnDemarrer = UIHelper.MakeButton("Démarrer", 16, 58, 130, Blue);
        btnDemarrer.Click += async (_, _) => await ExecuterAsync(DemarrerAsync);

        btnEnregistrer = UIHelper.MakeButton("Enregistrer comptages", 156, 58, 190, Orange);
        btnEnregistrer.Click += async (_, _) => await ExecuterAsync(EnregistrerAsync);

        btnValider = UIHelper.MakeButton("Valider", 356, 58, 130, Green);
        btnValider.Click += async (_, _) =>
        {
            if (UIHelper.Confirm("Valider l'inventaire ? Le stock de chaque article sera remplacé par la quantité comptée."))
                await ExecuterAsync(ValiderAsync);
        };

        btnAnnuler = UIHelper.MakeButton("Annuler l'inventaire", 496, 58, 180, Red);
        btnAnnuler.Click += async (_, _) =>
        {
            if (UIHelper.Confirm("Annuler l'inventaire en cours ? Le stock reste inchangé."))
                await ExecuterAsync(AnnulerAsync);
        };

        var btnFermer = UIHelper.MakeButton("Fermer", 960, 58, 120, Color.FromArgb(100, 116, 139));
        btnFermer.Click += (_, _) => Close();

        panelHaut.Controls.AddRange(new Control[] { lblInventaire, btnDemarrer, btnEnregistrer, btnValider, btnAnnuler, btnFermer });

        dgv = UIHelper.MakeDataGrid();
        dgv.Dock = DockStyle.Fill;
        dgv.ReadOnly = false;
        dgv.SelectionMode = DataGridViewSelectionMode.CellSelect;
        dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dgv.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "LigneId", Visible = false },
            new DataGridViewTextBoxColumn { Name = "Ref", HeaderText = "Référence", FillWeight = 14, ReadOnly = true },
            new DataGridViewTextBoxColumn { Name = "Designation", HeaderText = "Désignation", FillWeight = 36, ReadOnly = true },
            new DataGridViewTextBoxColumn { Name = "Theorique", HeaderText = "Stock théorique", FillWeight = 14, ReadOnly = true },
            new DataGridViewTextBoxColumn { Name = "Physique", HeaderText = "Quantité comptée", FillWeight = 14 },
            new DataGridViewTextBoxColumn { Name = "Ecart", HeaderText = "Écart", FillWeight = 10, ReadOnly = true });
        // L'écart suit la saisie : compté moins théorique.
        dgv.CellEndEdit += (_, e) =>
        {
            var row = dgv.Rows[e.RowIndex];
            if (int.TryParse(row.Cells["Physique"].Value?.ToString(), out int compte))
                row.Cells["Ecart"].Value = compte - Convert.ToInt32(row.Cells["Theorique"].Value);
        };

        Controls.Add(dgv);
        Controls.Add(panelHaut);
    }

    /// <summary>Charge l'inventaire en cours et ses lignes ; sans inventaire en cours, seul Démarrer reste actif.</summary>
    private async Task ChargerAsync()
    {
        _inventaire = await _inventaireService.ObtenirInventaireEnCoursAsync();
        dgv.Rows.Clear();

        bool enCours = _inventaire != null;
        btnEnregistrer.Enabled = btnValider.Enabled = btnAnnuler.Enabled = enCours;
        btnDemarrer.Enabled = !enCours;
        if (_inventaire == null)
        {
            lblInventaire.Text = "Aucun inventaire en cours";
            return;
        }

        lblInventaire.Text = $"Inventaire {_inventaire.NumeroInventaire} — en cours depuis le {_inventaire.DateDebut:dd/MM/yyyy HH:mm}";
        var articles = (await _uow.Articles.FindAsync(a => true)).ToDictionary(a => a.Id);
        foreach (var ligne in await _inventaireService.ObtenirLignesAsync(_inventaire.Id))
        {
            articles.TryGetValue(ligne.ArticleId, out var article);
            dgv.Rows.Add(ligne.Id, article?.Reference ?? "", article?.Designation ?? $"Article #{ligne.ArticleId}",
                ligne.StockTheorique, ligne.StockPhysique, ligne.StockPhysique - ligne.StockTheorique);
        }
    }

    private async Task DemarrerAsync()
    {
        await _inventaireService.DemarrerInventaireAsync(_utilisateurId);
        _modifie = true;
    }

    /// <summary>Enregistre la quantité comptée de chaque ligne ; une quantité qui n'est pas un entier positif arrête tout.</summary>
    private async Task EnregistrerAsync()
    {
        dgv.EndEdit();
        var comptages = new List<(int ligneId, int stockPhysique)>();
        foreach (DataGridViewRow row in dgv.Rows)
        {
            if (!int.TryParse(row.Cells["Physique"].Value?.ToString(), out int compte) || compte < 0)
                throw new InvalidOperationException($"Quantité comptée invalide pour {row.Cells["Designation"].Value}.");
            comptages.Add((Convert.ToInt32(row.Cells["LigneId"].Value), compte));
        }

        await _inventaireService.SaisirTousLesComptagesAsync(comptages);
        _modifie = true;
    }

    private async Task ValiderAsync()
    {
        await EnregistrerAsync();
        await _inventaireService.ValiderInventaireAsync(_inventaire!.Id, _utilisateurId);
    }

    private async Task AnnulerAsync()
    {
        await _inventaireService.AnnulerInventaireAsync(_inventaire!.Id);
        _modifie = true;
    }

    /// <summary>Exécute l'action, affiche son erreur éventuelle, puis recharge l'écran.</summary>
    private async Task ExecuterAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            UIHelper.ShowWarning(this, ex.Message);
        }

        await ChargerAsync();
    }
}
