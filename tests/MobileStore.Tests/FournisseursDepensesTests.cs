using System.Reflection;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.UI.Forms;
using MobileStore.UI.Forms.Fournisseurs;
using Xunit;

namespace MobileStore.Tests;

/// <summary>
/// Fournisseurs et dépenses par les écrans du programme, sur sa propre base. Une minuterie répond
/// aux fenêtres : boîtes de message lues puis fermées (Oui aux confirmations) ; sous Mono, une
/// boîte de message est une fenêtre de l'application.
/// </summary>
public sealed class FournisseursDepensesTests : IDisposable
{
    private readonly BaseDeTest _base = new();
    private readonly SynchronizationContext? _contexteAvant = SynchronizationContext.Current;
    private readonly List<string> _messages = new();
    private readonly List<(Func<Form, bool> Quand, Action<Form> Faire)> _scenario = new();
    private readonly System.Windows.Forms.Timer _minuteur = new() { Interval = 50 };
    private readonly IServiceProvider _sp;
    private readonly FormMain _principal;

    public FournisseursDepensesTests()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var program = typeof(FormMain).Assembly.GetType("MobileStore.UI.Program")!;
        program.GetMethod("Configurer")!.Invoke(null, new object[] { BaseDeTest.Fournisseur, _base.ChaineConnexion });
        _sp = (IServiceProvider)program.GetProperty("ServiceProvider")!.GetValue(null);
        _principal = new FormMain(_sp.GetRequiredService<AuthService>());
        _minuteur.Tick += (_, _) => RepondreAuxFenetres();
        _minuteur.Start();
    }

    public void Dispose()
    {
        _minuteur.Dispose();
        _principal.Dispose();
        (_sp as IDisposable)?.Dispose();
        SynchronizationContext.SetSynchronizationContext(_contexteAvant);
        _base.Dispose();
    }

    [Fact]
    public void UnFournisseurCreeEstListeEtSeModifieDepuisLaListe()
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
    }

    [Fact]
    public void UneDepenseCreeeModifieePuisSupprimeeChangeLeTotalDuJour()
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
    }

    [Fact]
    public void UneDepenseDeMontantNulEstRefusee()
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
    }

    // ── Écrans ──

    private Panel Contenu => Champ<Panel>(_principal, "panelContent");

    private DataGridView Grille(string? chargement = null)
    {
        if (chargement != null) Attendre(Appeler(_principal, chargement));
        return Controles<DataGridView>(Contenu).Single();
    }

    private Button Bouton(string texte) => Controles<Button>(Contenu).Single(b => b.Text == texte);

    /// <summary>La valeur de la carte de statistiques titrée ainsi.</summary>
    private string Stat(string titre)
        => Controles<Label>(Contenu).Single(l => l.Text == titre).Parent!.Controls.OfType<Label>().Last().Text;

    private void CliquerCellule(string colonne)
    {
        var grille = Grille();
        grille.CurrentCell = grille.Rows[0].Cells["Numero"];
        Appeler(grille, "OnCellClick", new DataGridViewCellEventArgs(grille.Columns[colonne].Index, 0));
    }

    private static IEnumerable<T> Controles<T>(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(Controles<T>(c)));

    // ── Fenêtres : boîtes de message et scénario ──

    private void Quand(Func<Form, bool> quand, Action<Form> faire) => _scenario.Add((quand, faire));

    private void RepondreAuxFenetres()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().ToArray())
        {
            var texte = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            if (texte != null)
            {
                if (f.DialogResult != DialogResult.None) continue;
                _messages.Add((string)texte.GetValue(f));
                var boutons = (MessageBoxButtons)f.GetType().GetField("msgbox_buttons", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f);
                f.DialogResult = boutons is MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
                continue;
            }
            foreach (var etape in _scenario.ToArray())
                if (etape.Quand(f)) { _scenario.Remove(etape); etape.Faire(f); }
        }
    }

    /// <summary>Pendant qu'un écran se reconstruit, ses contrôles manquent : la condition est alors fausse.</summary>
    private static void AttendreQue(Func<bool> condition)
    {
        var limite = DateTime.Now.AddSeconds(30);
        bool Vraie() { try { return condition(); } catch (InvalidOperationException) { return false; } }
        while (!Vraie())
        {
            Assert.True(DateTime.Now < limite, "Délai dépassé");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static void Attendre(object? tache)
    {
        var t = (Task)tache!;
        AttendreQue(() => t.IsCompleted);
        t.GetAwaiter().GetResult();
    }

    private static object? Appeler(object cible, string methode, params object[] arguments)
    {
        for (var type = cible.GetType(); type != null; type = type.BaseType)
        {
            var m = type.GetMethod(methode, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, arguments.Select(a => a.GetType()).ToArray(), null);
            if (m != null) return m.Invoke(cible, arguments);
        }
        throw new MissingMethodException(cible.GetType().Name, methode);
    }

    private static T Champ<T>(object cible, string nom)
    {
        for (var type = cible.GetType(); type != null; type = type.BaseType)
        {
            var f = type.GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (f != null) return (T)f.GetValue(cible);
        }
        throw new MissingFieldException(cible.GetType().Name, nom);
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
