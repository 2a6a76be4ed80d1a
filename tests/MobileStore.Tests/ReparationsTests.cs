/*
 * Covers repair files at the service level and through their screens. DepotAsync seeds an article,
 * a client and a sold IMEI in one save. It returns a ReparationService that shares the test base's
 * unit of work with the ArticleService used to create them. Service tests check that a part leaves
 * stock and adds to the cost, and that a refused part is not written by a later save. Screen tests
 * save a file from FormReparation, list it, open it by double-click and deliver it, checking
 * numbering, messages and IMEI status.
 */
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.UI.Forms.Clients;
using MobileStore.UI.Forms.Reparations;
using Xunit;

namespace MobileStore.Tests;

public class ReparationsTests
{
    /// <summary>Un client et un téléphone vendu (IMEI 356000000000017) apporté en réparation.</summary>
    internal static async Task<(ReparationService service, Client client, ArticleIMEI imei)> DepotAsync(BaseDeTest b)
    {
        var articles = new ArticleService(b.Uow);
        var article = await articles.CreateAsync(new Article { Designation = "Galaxy A15", CategorieId = 1, PrixAchatHT = 70000, PrixVenteHT = 100000 });
        var client = new Client { Nom = "Traoré", Prenom = "Moussa", Telephone = "0700000001" };
        await b.Uow.Clients.AddAsync(client);
        // The IMEI starts as sold. The screen tests check that it moves to repair and then back to
        // stock.
        var imei = new ArticleIMEI { NumeroIMEI = "356000000000017", ArticleId = article.Id, Statut = StatutIMEI.VENDU };
        await b.Uow.IMEIs.AddAsync(imei);
        await b.Uow.SaveChangesAsync();
        return (new ReparationService(b.Uow, articles), client, imei);
    }

    /// <summary>
    /// The part is costed at its purchase price: 2 × 12,000 = 24,000, not the 18,000 sale price.
    /// Stock goes from 5 to 3.
    /// </summary>
    [Fact]
    public async Task UnePieceSortDuStockEtSAjouteAuCout()
    {
        using var b = new BaseDeTest();
        var (service, client, _) = await DepotAsync(b);
        var rep = await service.CreerDossierAsync(new Reparation { ClientId = client.Id, DescriptionPanne = "Écran cassé" });
        var ecran = await new ArticleService(b.Uow).CreateAsync(new Article { Designation = "Écran A15", CategorieId = 1, PrixAchatHT = 12000, PrixVenteHT = 18000, StockActuel = 5 });

        // The second argument is the article and the third is the quantity of 2, as the reread
        // values show.
        await service.AjouterPieceAsync(rep.Id, ecran.Id, 2, 1);

        using var relu = b.NouveauContexte();
        Assert.Equal(3, relu.Articles.Single(a => a.Id == ecran.Id).StockActuel);
        Assert.Equal(24000, relu.Reparations.Single(r => r.Id == rep.Id).CoutPieces);
        Assert.Equal(2, relu.PiecesReparation.Single(p => p.ReparationId == rep.Id).Quantite);
    }

    /// <summary>
    /// Asking for 2 with 1 in stock throws, with both figures in the message. The status change
    /// that follows saves through the same unit of work, so it would also write anything the failed
    /// call had left tracked. The rereads check that there is no part row and that the parts cost
    /// is 0.
    /// </summary>
    [Fact]
    public async Task UnePieceSansStockNEstPasEnregistreeAuPasSuivant()
    {
        using var b = new BaseDeTest();
        var (service, client, _) = await DepotAsync(b);
        var rep = await service.CreerDossierAsync(new Reparation { ClientId = client.Id, DescriptionPanne = "Écran cassé" });
        var ecran = await new ArticleService(b.Uow).CreateAsync(new Article { Designation = "Écran A15", CategorieId = 1, PrixAchatHT = 12000, PrixVenteHT = 18000, StockActuel = 1 });

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AjouterPieceAsync(rep.Id, ecran.Id, 2, 1));
        Assert.Equal("Stock insuffisant. Disponible : 1, Demandé : 2", ex.Message);
        await service.ChangerStatutAsync(rep.Id, StatutReparation.EnCours);

        using var relu = b.NouveauContexte();
        Assert.Empty(relu.PiecesReparation.Where(p => p.ReparationId == rep.Id));
        Assert.Equal(0, relu.Reparations.Single(r => r.Id == rep.Id).CoutPieces);
    }
}

/// <summary>Un dossier saisi dans sa fiche, puis ouvert depuis la liste des réparations en cours.</summary>
public class ReparationsEcranTests
{
    /// <summary>
    /// The expected number is the first of the current month, REP-yyyyMM-00001, built before the
    /// screens run.
    /// </summary>
    [Fact]
    public async Task UnDossierSaisiPrendSonNumeroEtMetLImeiEnReparation()
    {
        using var b = new BaseDeTest();
        var (_, _, imei) = await ReparationsTests.DepotAsync(b);
        var ecran = new EcranDeTest();
        var numero = $"REP-{DateTime.Now:yyyyMM}-00001";

        await ecran.Executer(b, async () =>
        {
            using (var fiche = new FormReparation(EcranDeTest.Service<ReparationService>(), EcranDeTest.Service<ClientService>()))
            {
                // The client list loads asynchronously. Waiting for a selected client keeps the
                // form from saving before it has one.
                await EcranDeTest.Attendre(() => EcranDeTest.Champ<ComboBox>(fiche, "cmbClient").SelectedItem != null);
                EcranDeTest.Champ<TextBox>(fiche, "txtIMEI").Text = imei.NumeroIMEI;
                EcranDeTest.Champ<TextBox>(fiche, "txtPanne").Text = "Écran cassé";
                await EcranDeTest.Appeler(fiche, "SaveReparation");
                Assert.True(fiche.Saved);
            }
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadReparations");
            var ligne = Assert.Single(FournisseursDepensesTests.Grille(f)!.Rows.Cast<DataGridViewRow>());
            // Columns 1, 2 and 5 hold the file number, the client's surname then first name, and
            // the status.
            Assert.Equal((numero, "Traoré Moussa", "Depose"), (ligne.Cells[1].Value, ligne.Cells[2].Value, ligne.Cells[5].Value));
        });

        Assert.Contains($"Dossier {numero} cree !", ecran.Messages);
        using var relu = b.NouveauContexte();
        Assert.Equal(StatutIMEI.EnReparation, relu.ArticleIMEIs.Single(i => i.Id == imei.Id).Statut);
    }

    /// <summary>
    /// Renaming the repairs table makes every query on it fail. Loading the list must then report
    /// the error as a single message rather than throw.
    /// </summary>
    [Fact]
    public async Task UneListeDesDossiersQuiNeSeChargePasLeDit()
    {
        using var b = new BaseDeTest();
        var ecran = new EcranDeTest();

        await ecran.Executer(b, async () =>
        {
            b.Db.Database.ExecuteSqlRaw("ALTER TABLE \"Reparations\" RENAME TO \"Reparations_hors_ligne\"");
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadReparations");
        });

        Assert.StartsWith("Erreur chargement reparations : ", Assert.Single(ecran.Messages));
    }

    /// <summary>
    /// The + Nouveau button opens FormClient. Once that client is saved, the repair form's client
    /// list must reload and offer it, listed surname first.
    /// </summary>
    [Fact]
    public async Task LeBoutonNouveauEnregistreUnClientQueLaListeDuDossierOffre()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, async () =>
        {
            using var fiche = new FormReparation(EcranDeTest.Service<ReparationService>(), EcranDeTest.Service<ClientService>());
            var bouton = EcranDeTest.Controles(fiche).OfType<Button>().Single(c => c.Text == "+ Nouveau");
            var client = await FournisseursDepensesTests.Ouvrir(() => EcranDeTest.Cliquer(bouton), d => d is FormClient);
            EcranDeTest.Champ<TextBox>(client, "txtNom").Text = "Koné";
            EcranDeTest.Champ<TextBox>(client, "txtPrenom").Text = "Ali";
            await EcranDeTest.Appeler(client, "SaveClient");
            var clients = EcranDeTest.Champ<ComboBox>(fiche, "cmbClient");
            await EcranDeTest.Attendre(() => clients.Items.Cast<object>().Any(i => i.ToString()!.StartsWith("Koné Ali")));
        });
    }

    /// <summary>
    /// A file opened by double-click from the in-progress list is moved from Depose to Livre.
    /// Saving must stamp a delivery date, return the IMEI to stock and rebuild the list without the
    /// delivered file.
    /// </summary>
    [Fact]
    public async Task UnDossierOuvertDepuisLaListeEstLivreEtRendLImeiAuStock()
    {
        using var b = new BaseDeTest();
        var (service, client, imei) = await ReparationsTests.DepotAsync(b);
        await service.CreerDossierAsync(new Reparation { ClientId = client.Id, NumeroIMEI = imei.NumeroIMEI, DescriptionPanne = "Batterie" });

        await new EcranDeTest().Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadReparations");
            var fiche = await FournisseursDepensesTests.Ouvrir(() => FournisseursDepensesTests.Cellule(FournisseursDepensesTests.Grille(f)!, "OnCellDoubleClick", 1), d => d is FormReparation);
            var statut = EcranDeTest.Champ<ComboBox>(fiche, "cmbStatut");
            // Waiting for Depose shows that the form has loaded the file before its status is
            // changed.
            await EcranDeTest.Attendre(() => statut.SelectedItem is StatutReparation.Depose);
            statut.SelectedItem = StatutReparation.Livre;
            await EcranDeTest.Appeler(fiche, "SaveReparation");
            // La liste se reconstruit sans le dossier livré.
            await EcranDeTest.Attendre(() => FournisseursDepensesTests.Grille(f) is { Rows.Count: 0 });
        });

        using var relu = b.NouveauContexte();
        var lu = relu.Reparations.Single();
        Assert.Equal(StatutReparation.Livre, lu.Statut);
        Assert.NotNull(lu.DateLivraison);
        Assert.Equal(StatutIMEI.EnStock, relu.ArticleIMEIs.Single(i => i.Id == imei.Id).Statut);
    }
}
