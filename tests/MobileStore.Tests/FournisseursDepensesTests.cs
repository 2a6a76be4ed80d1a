using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.UI.Forms.Fournisseurs;
using Xunit;

namespace MobileStore.Tests;

/// <summary>Fournisseurs et dépenses par les écrans du programme.</summary>
public sealed class FournisseursDepensesTests : EcranDeTest
{
    [Fact]
    public void UnFournisseurCreeEstListeEtSeModifieDepuisLaListe() => SurLeFil(() =>
    {
        using (var fiche = new FormFournisseur(_sp.GetRequiredService<FournisseurService>()))
        {
            fiche.Show();
            Champ<TextBox>(fiche, "txtRaisonSociale").Text = "Ets Diallo Import";
            Champ<TextBox>(fiche, "txtVille").Text = "Abidjan";
            Attendre(Appeler(fiche, "SaveFournisseur"));
            Assert.True(fiche.Saved);
        }
        var ligne = Assert.Single(Grille("LoadFournisseurs").Rows.Cast<DataGridViewRow>());
        Assert.Equal(("Ets Diallo Import", "Abidjan"), (ligne.Cells[1].Value, ligne.Cells[4].Value));

        Quand(f => f is FormFournisseur && Champ<TextBox>(f, "txtVille").Text == "Abidjan", f =>
        {
            Champ<TextBox>(f, "txtVille").Text = "Bouaké";
            Appeler(f, "SaveFournisseur");
        });
        Appeler(Grille(), "OnCellDoubleClick", new DataGridViewCellEventArgs(1, 0));
        // La liste se reconstruit : la grille manque un instant.
        AttendreQue(() => Controles<DataGridView>(Contenu).SingleOrDefault() is { Rows.Count: 1 } g && Equals(g.Rows[0].Cells[4].Value, "Bouaké"));
    });

    [Fact]
    public void UneDepenseCreeeModifieePuisSupprimeeChangeLeTotalDuJour() => SurLeFil(() =>
    {
        Attendre(Appeler(_principal, "LoadDepenses"));
        Assert.StartsWith($"{0m:N0} ", Stat("Depenses du jour"));

        Quand(f => f.Text == "Nouvelle depense", f =>
        {
            var champs = Controles<TextBox>(f).ToList();
            champs[0].Text = "Facture electricite";
            champs[1].Text = "15000";
            Controles<Button>(f).Single(b => b.Text == "Ajouter la depense").PerformClick();
        });
        Appeler(Bouton("+ Nouvelle depense"), "OnClick", EventArgs.Empty);
        AttendreQue(() => Stat("Depenses du jour").StartsWith($"{15000m:N0} ") && Grille().Rows.Count == 1);

        // La fiche de modification arrive remplie ; le montant change.
        Quand(f => f.Text == "Modifier la depense" && Controles<TextBox>(f).First().Text == "Facture electricite", f =>
        {
            Controles<TextBox>(f).ElementAt(1).Text = "18000";
            Controles<Button>(f).Single(b => b.Text == "Enregistrer").PerformClick();
        });
        CliquerCellule("BtnEdit");
        AttendreQue(() => Stat("Depenses du jour").StartsWith($"{18000m:N0} ")
            && Grille().Rows.Count == 1 && Equals(Grille().Rows[0].Cells["Montant"].Value, $"{18000m:N0}"));

        CliquerCellule("BtnDel");
        AttendreQue(() => Stat("Depenses du jour").StartsWith($"{0m:N0} ") && Grille().Rows.Count == 0);
        Assert.Contains(_messages, m => m.StartsWith("Supprimer la depense DEP-"));
    });

    [Fact]
    public void UneDepenseDeMontantNulEstRefusee() => SurLeFil(() =>
    {
        Attendre(Appeler(_principal, "LoadDepenses"));
        string? erreur = null;
        Quand(f => f.Text == "Nouvelle depense", f =>
        {
            var champs = Controles<TextBox>(f).ToList();
            champs[0].Text = "Facture electricite";
            champs[1].Text = "0";
            Controles<Button>(f).Single(b => b.Text == "Ajouter la depense").PerformClick();
            erreur = Controles<Label>(f).Last(l => l.Text != "").Text;
            f.Close();
        });
        Appeler(Bouton("+ Nouvelle depense"), "OnClick", EventArgs.Empty);
        AttendreQue(() => erreur != null);

        Assert.Equal("Le montant doit etre un nombre positif.", erreur);
        using var db = _base.NouveauContexte();
        Assert.Empty(db.Depenses);
    });

    /// <summary>La valeur de la carte de statistiques titrée ainsi.</summary>
    private string Stat(string titre)
        => Controles<Label>(Contenu).Single(l => l.Text == titre).Parent!.Controls.OfType<Label>().Last().Text;

    private void CliquerCellule(string colonne)
    {
        var grille = Grille();
        grille.CurrentCell = grille.Rows[0].Cells["Numero"];
        Appeler(grille, "OnCellClick", new DataGridViewCellEventArgs(grille.Columns[colonne].Index, 0));
    }
}

/// <summary>Le rapport PDF des dépenses, hors écran (les tests asynchrones n'ont pas de pompe à messages).</summary>
public class RapportDepensesTests
{
    [Fact]
    public async Task LeRapportDesDepensesMontreLaDepense()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.DossierPdfAsync(b);
        var vendeur = await JeuDeTest.VendeurAsync(b);
        var depense = await new DepenseService(b.Uow).CreerAsync(CategorieDepense.Electricite, "Facture electricite", 15000,
            ModePaiementDepense.Especes, vendeur.Id, DateTime.Now, "CIE", null, null, null);
        var articles = new ArticleService(b.Uow);
        var rapports = new RapportPdfService(b.Uow, articles, new VenteService(b.Uow, articles), new ParametreService(b.Db));

        var texte = JeuDeTest.TextePdf(await rapports.GenererRapportDepenses(DateTime.Today, DateTime.Today.AddDays(1)));

        Assert.Contains(depense.NumeroDepense, texte);
        Assert.Contains("Facture electricite", texte);
        Assert.Contains($"{15000m:N0} FCFA", texte);
    }
}
