/*
 * Drives the supplier and expense screens of the main window through EcranDeTest, and checks the
 * expense PDF report and numbering through the services alone. Dialogs opened from the window are
 * modal, so Ouvrir posts the opening action on the test's synchronization context and polls
 * Application.OpenForms until the wanted form shows. The test then fills the form and waits with
 * EcranDeTest.Attendre for the list in panelContent to rebuild. Grille, Bouton, Stat and Champs
 * search afresh on every call because a reload replaces the list's controls.
 */
using System.Reflection;
using System.Windows.Forms;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.UI.Forms;
using MobileStore.UI.Forms.Fournisseurs;
using Xunit;

namespace MobileStore.Tests;

/// <summary>Fournisseurs et dépenses par les écrans du programme.</summary>
public class FournisseursDepensesTests
{
    [Fact]
    public async Task UnFournisseurCreeEstListeEtSeModifieDepuisLaListe()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, async () =>
        {
            // The supplier form is disposed in its own block before the main window is opened.
            using (var fiche = new FormFournisseur(EcranDeTest.Service<FournisseurService>()))
            {
                EcranDeTest.Champ<TextBox>(fiche, "txtRaisonSociale").Text = "Ets Diallo Import";
                EcranDeTest.Champ<TextBox>(fiche, "txtVille").Text = "Abidjan";
                await EcranDeTest.Appeler(fiche, "SaveFournisseur");
                Assert.True(fiche.Saved);
            }
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadFournisseurs");
            // Cell 1 holds the company name and cell 4 the town.
            var ligne = Assert.Single(Grille(f)!.Rows.Cast<DataGridViewRow>());
            Assert.Equal(("Ets Diallo Import", "Abidjan"), (ligne.Cells[1].Value, ligne.Cells[4].Value));

            // A double click on the first row opens the edit form. Its fields are not filled at
            // once, so the test waits for the town to appear before changing it.
            var edition = await Ouvrir(() => Cellule(Grille(f)!, "OnCellDoubleClick", 1), d => d is FormFournisseur);
            await EcranDeTest.Attendre(() => EcranDeTest.Champ<TextBox>(edition, "txtVille").Text == "Abidjan");
            EcranDeTest.Champ<TextBox>(edition, "txtVille").Text = "Bouaké";
            await EcranDeTest.Appeler(edition, "SaveFournisseur");
            // La liste se reconstruit : la grille manque un instant.
            await EcranDeTest.Attendre(() => Grille(f) is { Rows.Count: 1 } g && Equals(g.Rows[0].Cells[4].Value, "Bouaké"));
        });
    }

    [Fact]
    public async Task UneDepenseCreeeModifieePuisSupprimeeChangeLeTotalDuJour()
    {
        using var b = new BaseDeTest();
        var ecran = new EcranDeTest();
        await ecran.Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadDepenses");
            // The day's total is formatted N0 and followed by a space. Comparing its start with 0
            // formatted the same way keeps the test independent of the culture's group separator.
            Assert.StartsWith($"{0m:N0} ", Stat(f, "Depenses du jour"));

            var nouvelle = await Ouvrir(() => EcranDeTest.Cliquer(Bouton(f, "+ Nouvelle depense")), d => d.Text == "Nouvelle depense");
            Saisir(nouvelle, "Facture electricite", "15000", "Ajouter la depense");
            await EcranDeTest.Attendre(() => Stat(f, "Depenses du jour").StartsWith($"{15000m:N0} ") && Grille(f)!.Rows.Count == 1);

            // La fiche de modification arrive remplie ; le montant change.
            var modification = await Ouvrir(() => Cellule(Grille(f)!, "OnCellClick", Grille(f)!.Columns["BtnEdit"].Index), d => d.Text == "Modifier la depense");
            await EcranDeTest.Attendre(() => Champs(modification)[0].Text == "Facture electricite");
            Saisir(modification, "Facture electricite", "18000", "Enregistrer");
            // Both the total and the single row's Montant cell must show 18,000, which shows the
            // list reloaded with the saved value.
            await EcranDeTest.Attendre(() => Stat(f, "Depenses du jour").StartsWith($"{18000m:N0} ")
                && Grille(f)!.Rows.Count == 1 && Equals(Grille(f)!.Rows[0].Cells["Montant"].Value, $"{18000m:N0}"));

            // The delete confirmation text is among the messages recorded by EcranDeTest and is
            // checked after Executer.
            Cellule(Grille(f)!, "OnCellClick", Grille(f)!.Columns["BtnDel"].Index);
            await EcranDeTest.Attendre(() => Stat(f, "Depenses du jour").StartsWith($"{0m:N0} ") && Grille(f)!.Rows.Count == 0);
        });
        Assert.Contains(ecran.Messages, m => m.StartsWith("Supprimer la depense DEP-"));
    }

    [Fact]
    public async Task UneDepenseDeMontantNulEstRefusee()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadDepenses");
            var nouvelle = await Ouvrir(() => EcranDeTest.Cliquer(Bouton(f, "+ Nouvelle depense")), d => d.Text == "Nouvelle depense");
            Saisir(nouvelle, "Facture electricite", "0", "Ajouter la depense");
            // The error is the last label with text, read before the dialog is closed.
            var erreur = EcranDeTest.Controles(nouvelle).OfType<Label>().Last(l => l.Text != "").Text;
            nouvelle.Close();
            Assert.Equal("Le montant doit etre un nombre positif.", erreur);
        });
        using var db = b.NouveauContexte();
        // A new context confirms that a zero amount left no expense row.
        Assert.Empty(db.Depenses);
    }

    [Fact]
    public async Task UnDoubleClicSurAjouterNEnregistreQuUneDepense()
    {
        using var b = new BaseDeTest();
        var ecran = new EcranDeTest();
        await ecran.Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadDepenses");
            var nouvelle = await Ouvrir(() => EcranDeTest.Cliquer(Bouton(f, "+ Nouvelle depense")), d => d.Text == "Nouvelle depense");
            Champs(nouvelle)[0].Text = "Taxi";
            Champs(nouvelle)[1].Text = "2000";
            var ajouter = EcranDeTest.Controles(nouvelle).OfType<Button>().Single(c => c.Text == "Ajouter la depense");
            // The two clicks follow each other with no await between them, so the second comes
            // while the first save may still be running.
            ajouter.PerformClick();
            ajouter.PerformClick();
            await EcranDeTest.Attendre(() => Grille(f) is { Rows.Count: > 0 });
            // The one-second pause lets a second save, if one was started, finish before rows and
            // messages are counted.
            await Task.Delay(1000);
            // L'étiquette d'erreur de la fiche, sous les champs.
            Assert.Equal("", EcranDeTest.Controles(nouvelle).OfType<Label>().Last().Text);
        });
        // Exactly one success message and one stored row show that the second click saved nothing.
        Assert.Equal(new[] { "Depense enregistree avec succes." }, ecran.Messages);
        using var db = b.NouveauContexte();
        Assert.Single(db.Depenses);
    }

    [Fact]
    public async Task LeRapportDeLaPeriodeToutCouvreUneDepenseDUnMoisPrecedent()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.DossierPdfAsync(b);
        var vendeur = await JeuDeTest.VendeurAsync(b);
        await new DepenseService(b.Uow).CreerAsync(CategorieDepense.Loyer, "Loyer boutique", 150000,
            ModePaiementDepense.Especes, vendeur.Id, DateTime.Today.AddMonths(-2), null, null, null, null);
        // Every question the screen asks is answered No.
        var ecran = new EcranDeTest { Reponse = _ => DialogResult.No };
        await ecran.Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadDepenses");
            var periode = EcranDeTest.Controles(EcranDeTest.Champ<Panel>(f, "panelContent")).OfType<ComboBox>().Single(c => c.Items.Contains("Tout"));
            periode.SelectedItem = "Tout";
            EcranDeTest.Cliquer(Bouton(f, "Filtrer"));
            await EcranDeTest.Attendre(() => Grille(f)!.Rows.Count == 1);
            EcranDeTest.Cliquer(Bouton(f, "Rapport PDF"));
            await EcranDeTest.Attendre(() => ecran.Messages.Any(m => m.StartsWith("Rapport genere")));
        });
        // The success message carries the file name on its second line. The file is then looked
        // for anywhere under the test folder.
        var nom = ecran.Messages.Single(m => m.StartsWith("Rapport genere")).Split('\n')[1];
        Assert.Contains("Loyer boutique", JeuDeTest.TextePdf(Directory.GetFiles(b.Dossier, nom, SearchOption.AllDirectories).Single()));
    }

    // ── Écrans ──

    /// <summary>L'action ouvre un dialogue modal : elle part hors du test, qui reprend dialogue ouvert.</summary>
    internal static async Task<Form> Ouvrir(Action action, Func<Form, bool> quel)
    {
        // Posting instead of calling lets the modal dialog's loop run while this method goes on to
        // wait for the dialog.
        SynchronizationContext.Current!.Post(_ => action(), null);
        Form? dialogue = null;
        // The assignment inside the condition keeps the form the predicate matched, so it is
        // returned without a second search.
        await EcranDeTest.Attendre(() => (dialogue = Application.OpenForms.Cast<Form>().FirstOrDefault(quel)) != null);
        return dialogue!;
    }

    internal static DataGridView? Grille(FormMain f)
        => EcranDeTest.Controles(EcranDeTest.Champ<Panel>(f, "panelContent")).OfType<DataGridView>().SingleOrDefault();

    /// <summary>Un clic (ou double-clic) sur une cellule de la première ligne, ligne courante comprise.</summary>
    internal static void Cellule(DataGridView grille, string evenement, int colonne)
    {
        // Row 0 is made current first, as a real click would, so handlers that read the current
        // row see the same row as the event.
        grille.CurrentCell = grille.Rows[0].Cells[1];
        // OnCellClick and OnCellDoubleClick are non-public members of DataGridView. Reflection
        // raises the event without a mouse, on column colonne of row 0.
        typeof(DataGridView).GetMethod(evenement, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(grille, new object[] { new DataGridViewCellEventArgs(colonne, 0) });
    }

    private static Button Bouton(FormMain f, string texte)
        => EcranDeTest.Controles(EcranDeTest.Champ<Panel>(f, "panelContent")).OfType<Button>().Single(b => b.Text == texte);

    /// <summary>La valeur de la carte de statistiques titrée ainsi.</summary>
    private static string Stat(FormMain f, string titre)
        => EcranDeTest.Controles(EcranDeTest.Champ<Panel>(f, "panelContent")).OfType<Label>().Single(l => l.Text == titre)
            .Parent!.Controls.OfType<Label>().Last().Text;

    private static List<TextBox> Champs(Form dialogue) => EcranDeTest.Controles(dialogue).OfType<TextBox>().ToList();

    /// <summary>Description et montant de la fiche dépense, puis son bouton.</summary>
    private static void Saisir(Form dialogue, string description, string montant, string bouton)
    {
        // The first text box is the description and the second the amount, in the dialog's control
        // order.
        Champs(dialogue)[0].Text = description;
        Champs(dialogue)[1].Text = montant;
        EcranDeTest.Cliquer(EcranDeTest.Controles(dialogue).OfType<Button>().Single(b => b.Text == bouton));
    }
}

/// <summary>Le rapport PDF des dépenses, hors écran.</summary>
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
        // The report service is given the unit of work, the article and sale services, and a
        // ParametreService on the same context.
        var rapports = new RapportPdfService(b.Uow, articles, new VenteService(b.Uow, articles), new ParametreService(b.Db));

        // The period runs from today to tomorrow and covers the expense just created. The returned
        // value is handed to TextePdf.
        var texte = JeuDeTest.TextePdf(await rapports.GenererRapportDepenses(DateTime.Today, DateTime.Today.AddDays(1)));

        Assert.Contains(depense.NumeroDepense, texte);
        Assert.Contains("Facture electricite", texte);
        // The amount appears formatted N0 and followed by FCFA.
        Assert.Contains($"{15000m:N0} FCFA", texte);
    }

    [Fact]
    public async Task UneDepenseCreeeApresUneSuppressionPrendUnNouveauNumero()
    {
        using var b = new BaseDeTest();
        var vendeur = await JeuDeTest.VendeurAsync(b);
        var service = new DepenseService(b.Uow);
        // A local function, so all three expenses share the same arguments and differ only in the
        // order they are created.
        Task<Depense> Creer() => service.CreerAsync(CategorieDepense.Transport, "Taxi", 2000, ModePaiementDepense.Especes, vendeur.Id, DateTime.Now, null, null, null, null);
        await Creer();
        var supprimee = await Creer();
        await b.Uow.Depenses.SoftDeleteAsync(supprimee.Id);
        await b.Uow.SaveChangesAsync();

        var nouvelle = await Creer();
        // Soft-deleting the second expense does not free 00002, so the third expense of the month
        // gets 00003.
        Assert.Equal($"DEP-{DateTime.Now:yyyyMM}-00003", nouvelle.NumeroDepense);
    }
}
