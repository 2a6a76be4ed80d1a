/*
 * Tests stock-taking through InventaireService (start, read lines, enter counts, validate) and
 * checks its effect on stock, stock movements and the inventory record. Other tests cover the
 * automatic inventory PDF and the inventory window, history and detail screens, driven through
 * EcranDeTest. Each test builds its own BaseDeTest and seeds articles with JeuDeTest. It then
 * reads the stored outcome back through a fresh context. InventaireValideAvecManqueAsync is shared
 * by several tests and needs exactly one article in the base, because it picks the only line with
 * Single.
 */
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
using MobileStore.UI.Forms.Inventaire;
using Xunit;

namespace MobileStore.Tests;

public class InventaireTests
{
    [Fact]
    public async Task UnInventaireValideMetLeStockALaQuantiteComptee()
    {
        using var b = new BaseDeTest();
        var compteur = await JeuDeTest.VendeurAsync(b);
        var galaxy = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var coque = await JeuDeTest.ArticleAsync(b, "Coque A15", 5_000, 5);
        var service = new InventaireService(b.Uow);

        // Starting creates one line per article, which is why each line is then found by its
        // ArticleId with Single.
        var inventaire = await service.DemarrerInventaireAsync(compteur.Id);
        var lignes = await service.ObtenirLignesAsync(inventaire.Id);
        await service.SaisirComptageAsync(lignes.Single(l => l.ArticleId == galaxy.Id).Id, 8);
        await service.SaisirComptageAsync(lignes.Single(l => l.ArticleId == coque.Id).Id, 5);
        await service.ValiderInventaireAsync(inventaire.Id, compteur.Id);

        using var db = b.NouveauContexte();
        // A fresh context reads what was saved rather than the entities the service still tracks.
        Assert.Equal(8, (await db.Articles.SingleAsync(a => a.Id == galaxy.Id)).StockActuel);
        Assert.Equal(5, (await db.Articles.SingleAsync(a => a.Id == coque.Id)).StockActuel);
        // Only the Galaxy moves: 10 − 8 = 2 gives a CorrectionNegative of 2. The matching count of
        // 5 writes nothing, so SingleAsync also proves there is no zero movement.
        var mouvement = await db.MouvementsStock.SingleAsync();
        Assert.Equal((galaxy.Id, TypeMouvement.CorrectionNegative, 2), (mouvement.ArticleId, mouvement.TypeMouvement, mouvement.Quantite));
        var enBase = await db.Inventaires.SingleAsync();
        // TotalEcarts counts lines with a gap (1). ValeurEcarts is the signed gap at 70 000 per
        // unit as asserted here: −2 × 70 000 = −140 000.
        Assert.Equal((StatutInventaire.Valide, 1, -2 * 70_000m), (enBase.Statut, enBase.TotalEcarts, enBase.ValeurEcarts));
    }

    [Fact]
    public async Task UnArticleNonCompteGardeSonStockALaValidation()
    {
        using var b = new BaseDeTest();
        var galaxy = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var coque = await JeuDeTest.ArticleAsync(b, "Coque A15", 5_000, 5);
        var service = new InventaireService(b.Uow);

        // User id 1 is passed as starter and validator without creating a vendor first.
        var inventaire = await service.DemarrerInventaireAsync(1);
        // Only the Galaxy line gets a count; the case line stays uncounted.
        await service.SaisirComptageAsync((await service.ObtenirLignesAsync(inventaire.Id)).Single(l => l.ArticleId == galaxy.Id).Id, 8);
        await service.ValiderInventaireAsync(inventaire.Id, 1);

        using var db = b.NouveauContexte();
        // An uncounted line keeps its stock (5) instead of being set to zero, and writes no
        // movement, so the only movement belongs to the Galaxy.
        Assert.Equal(5, (await db.Articles.SingleAsync(a => a.Id == coque.Id)).StockActuel);
        Assert.Equal(galaxy.Id, (await db.MouvementsStock.SingleAsync()).ArticleId);
    }

    [Fact]
    public async Task LInventaireAutomatiqueEstEcritLaOuSonServiceLeCherche()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        // The automatic service resolves RapportPdfService from the provider it is given, so a
        // scoped registration built on the test's unit of work is all it needs.
        var services = new ServiceCollection();
        services.AddScoped(_ => new RapportPdfService(b.Uow, new ArticleService(b.Uow),
            new VenteService(b.Uow, new ArticleService(b.Uow)), new ParametreService(b.Db)));
        using var sp = services.BuildServiceProvider();

        // ForcerInventaireAsync runs the inventory at once and returns the path of the PDF it
        // wrote.
        var chemin = await new AutoInventaireService(sp).ForcerInventaireAsync();
        // The finally removes the generated PDF even when an assertion fails.
        try
        {
            Assert.Contains("Galaxy A15", JeuDeTest.TextePdf(chemin));
            // A second instance, started then stopped, must find that file on its own: its
            // DernierInventaire has to equal the file's creation time.
            using var suivant = new AutoInventaireService(sp);
            suivant.Demarrer();
            suivant.Arreter();
            Assert.Equal(File.GetCreationTime(chemin), suivant.DernierInventaire);
        }
        finally { File.Delete(chemin); }
    }

    /// <summary>Inventaire démarré, l'article compté 7 pour 10 attendus, puis validé, par le service.</summary>
    private static async Task<MobileStore.Core.Entities.Inventaire> InventaireValideAvecManqueAsync(InventaireService service)
    {
        // One line counted 7 against 10 gives a gap of −3, which later assertions value at −3 × 70
        // 000 = −210 000.
        var inventaire = await service.DemarrerInventaireAsync(1);
        var ligne = (await service.ObtenirLignesAsync(inventaire.Id)).Single();
        await service.SaisirComptageAsync(ligne.Id, 7);
        await service.ValiderInventaireAsync(inventaire.Id, 1);
        return inventaire;
    }

    [Fact]
    public async Task UnInventaireDemarreCompteEtValideParSaFenetreFixeLeStockEtLaisseUneCorrection()
    {
        using var b = new BaseDeTest();
        var galaxy = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        // The screen tests read their services from EcranDeTest inside Executer rather than
        // building them.
        var ecran = new EcranDeTest();

        await ecran.Executer(b, async () =>
        {
            // The form receives its services from EcranDeTest's container and user id 1; its grid
            // is the only DataGridView inside it.
            using var form = new FormInventaire(EcranDeTest.Service<InventaireService>(), EcranDeTest.Service<IUnitOfWork>(), 1);
            var grille = EcranDeTest.Controles(form).OfType<DataGridView>().Single();
            EcranDeTest.Cliquer(EcranDeTest.Champ<Button>(form, "btnDemarrer"));
            // Start loads one row per article asynchronously, hence the wait before reading the
            // grid.
            await EcranDeTest.Attendre(() => grille.Rows.Count == 1);
            Assert.Equal("Galaxy A15", grille.Rows[0].Cells["Designation"].Value);
            // The count is typed into the Physique cell as text, as a user would, so the form must
            // parse it.
            grille.Rows[0].Cells["Physique"].Value = "7";
            EcranDeTest.Cliquer(EcranDeTest.Champ<Button>(form, "btnValider"));
            // The grid empties once validation has saved, which the wait uses as its signal.
            await EcranDeTest.Attendre(() => grille.Rows.Count == 0);
        });

        using var db = b.NouveauContexte();
        Assert.Equal(7, (await db.Articles.SingleAsync(a => a.Id == galaxy.Id)).StockActuel);
        var mouvement = await db.MouvementsStock.SingleAsync();
        // 10 − 7 = 3 gives a CorrectionNegative of 3 and a stock of 7.
        Assert.Equal((galaxy.Id, TypeMouvement.CorrectionNegative, 3), (mouvement.ArticleId, mouvement.TypeMouvement, mouvement.Quantite));
        Assert.Equal(StatutInventaire.Valide, (await db.Inventaires.SingleAsync()).Statut);
    }

    [Fact]
    public async Task UnSecondInventaireNeDemarrePasTantQuUnAutreEstOuvert()
    {
        using var b = new BaseDeTest();
        var service = new InventaireService(b.Uow);
        // This first inventory is never validated, so it stays open.
        var premier = await service.DemarrerInventaireAsync(1);

        // A second start must throw and name the open inventory's number in its message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DemarrerInventaireAsync(1));
        Assert.Contains(premier.NumeroInventaire, ex.Message);
        // The failed start must leave no second active inventory behind.
        Assert.Single(await b.Uow.Inventaires.GetAllActiveAsync());
    }

    [Fact]
    public async Task LHistoriqueListeLInventaireAvecSaValeurDEcarts()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var ecran = new EcranDeTest();

        await ecran.Executer(b, async () =>
        {
            // The validated inventory exists before the main window opens, so the history has one
            // row to show.
            var inventaire = await InventaireValideAvecManqueAsync(EcranDeTest.Service<InventaireService>());
            using var f = EcranDeTest.FenetrePrincipale();
            // LoadInventaire is called by name to show the history without going through the menu.
            await EcranDeTest.Appeler(f, "LoadInventaire");

            var ligne = EcranDeTest.Controles(f).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Single();
            Assert.Equal(inventaire.NumeroInventaire, ligne.Cells["Numero"].Value);
            // The value column shows the signed gap in N0 with the currency: −3 × 70 000 = −210
            // 000, grouped by the current culture.
            Assert.Equal($"{-3 * 70_000m:N0} FCFA", ligne.Cells["Valeur"].Value);
        });
    }

    [Fact]
    public async Task DeuxChangementsDeStatutRapprochesNeDoublentPasLaListe()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var ecran = new EcranDeTest();

        await ecran.Executer(b, async () =>
        {
            await InventaireValideAvecManqueAsync(EcranDeTest.Service<InventaireService>());
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadInventaire");
            // The status filter is the combo whose items include "Validé".
            var statut = EcranDeTest.Controles(f).OfType<ComboBox>().Single(c => c.Items.Contains("Validé"));
            // Switching away and back in quick succession starts two reloads. The second must
            // replace the first one's rows, not add to them.
            statut.SelectedItem = "En cours";
            statut.SelectedItem = "Validé";
            // The fixed delay gives both reloads time to finish before the rows are counted.
            await Task.Delay(2000);
            Assert.Single(EcranDeTest.Controles(f).OfType<DataGridView>().Single().Rows);
        });
        // No message means neither reload surfaced an error.
        Assert.Empty(ecran.Messages);
    }

    [Fact]
    public async Task LesFlechesDansLHistoriqueNOuvrentPasDeResume()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var ecran = new EcranDeTest();

        await ecran.Executer(b, async () =>
        {
            var service = EcranDeTest.Service<InventaireService>();
            await InventaireValideAvecManqueAsync(service);
            // Two validated inventories give the history two rows, so Down has somewhere to move.
            await InventaireValideAvecManqueAsync(service);
            using var f = EcranDeTest.FenetrePrincipale();
            // Showing the window starts its own dashboard load, which the next wait lets finish
            // first.
            f.Show();
            // Le tableau de bord, chargé à l'ouverture, d'abord.
            await EcranDeTest.Attendre(() => EcranDeTest.Controles(f).Any(c => c.Text == "Ventes aujourd'hui"));
            await EcranDeTest.Appeler(f, "LoadInventaire");
            var grille = EcranDeTest.Controles(f).OfType<DataGridView>().Single();
            grille.Focus();
            // OnKeyDown is protected, so reflection delivers the Down key as the keyboard would.
            typeof(DataGridView).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(grille, new object[] { new KeyEventArgs(Keys.Down) });
            await Task.Delay(500);
            // Down moves the current row from 0 to 1; the empty Messages below shows that no
            // summary or error opened.
            Assert.Equal(1, grille.CurrentRow!.Index);
        });
        Assert.Empty(ecran.Messages);
    }

    [Fact]
    public async Task LeBoutonFiltrerDeLHistoriqueTientDansSaCarte()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            // The window is sized before loading, so the history layout is computed at 1280 × 800.
            f.Size = new System.Drawing.Size(1280, 800);
            await EcranDeTest.Appeler(f, "LoadInventaire");
            var filtrer = EcranDeTest.Controles(f).OfType<Button>().Single(c => c.Text == "Filtrer");
            // The button's right edge must stay within its parent's width; the failure message
            // shows both values.
            Assert.True(filtrer.Right <= filtrer.Parent!.Width, $"{filtrer.Right} > {filtrer.Parent.Width}");
        });
    }

    [Fact]
    public async Task ActualiserPendantLeChargementDuDetailNeDoublePasSesLignes()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        // The validated inventory is created directly through the service before any screen opens.
        var inventaire = await InventaireValideAvecManqueAsync(new InventaireService(b.Uow));
        var ecran = new EcranDeTest();

        await ecran.Executer(b, async () =>
        {
            using var details = new FormInventaireDetails(EcranDeTest.Service<IUnitOfWork>(), inventaire.Id);
            details.Show();
            var actualiser = EcranDeTest.Controles(details).OfType<Button>().Single(c => c.Text == "Actualiser");
            // Two clicks in a row start a second load while the first may still be running. Their
            // rows must not be appended twice.
            actualiser.PerformClick();
            actualiser.PerformClick();
            await Task.Delay(2000);
            // One article gives one detail row.
            Assert.Single(EcranDeTest.Controles(details).OfType<DataGridView>().Single().Rows);
        });
        Assert.Empty(ecran.Messages);
    }

    [Fact]
    public async Task LeDetailExporteUnPdfAvecLArticleEtSonEcart()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var inventaire = await InventaireValideAvecManqueAsync(new InventaireService(b.Uow));
        // Every question is answered No, here the offer to open the PDF, so nothing gets launched.
        var ecran = new EcranDeTest { Reponse = _ => DialogResult.No };

        await ecran.Executer(b, async () =>
        {
            using var details = new FormInventaireDetails(EcranDeTest.Service<IUnitOfWork>(), inventaire.Id);
            // ChargerAsync loads the inventory first so the export has its lines.
            await EcranDeTest.Appeler(details, "ChargerAsync");
            await EcranDeTest.Appeler(details, "ExporterPdfAsync");
        });

        // « PDF généré avec succès :\n<fichier>\n\nOuvrir le fichier ? »
        var fichier = ecran.Messages.Single().Split('\n')[1];
        // The message carries only the file name, its second line after splitting on '\n'. The
        // folder is rebuilt as Documents/MobileStore/Inventaires.
        var chemin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MobileStore", "Inventaires", fichier);
        try
        {
            // The row is found by the article name, and exactly one text line may contain it.
            var ligne = JeuDeTest.TextePdf(chemin).Split('\n').Single(l => l.Contains("Galaxy A15"));
            // Expected 10, counted 7 and gap −3 must follow each other, with word boundaries so
            // the numbers cannot match inside larger ones.
            Assert.Matches(@"\b10\s+7\s+-3\b", ligne);
        }
        finally { File.Delete(chemin); }
    }
}
