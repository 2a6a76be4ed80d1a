using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using Xunit;

namespace MobileStore.Tests;

public class ReparationsTests
{
    /// <summary>Un client et un téléphone vendu (IMEI 356000000000017) apporté en réparation.</summary>
    private static async Task<(ReparationService service, Client client, ArticleIMEI imei)> DepotAsync(BaseDeTest b)
    {
        var articles = new ArticleService(b.Uow);
        var article = await articles.CreateAsync(new Article { Designation = "Galaxy A15", CategorieId = 1, PrixAchatHT = 70000, PrixVenteHT = 100000 });
        var client = new Client { Nom = "Traoré", Prenom = "Moussa", Telephone = "0700000001" };
        await b.Uow.Clients.AddAsync(client);
        var imei = new ArticleIMEI { NumeroIMEI = "356000000000017", ArticleId = article.Id, Statut = StatutIMEI.VENDU };
        await b.Uow.IMEIs.AddAsync(imei);
        await b.Uow.SaveChangesAsync();
        return (new ReparationService(b.Uow, articles), client, imei);
    }

    [Fact]
    public async Task UnDossierPrendSonNumeroEtMetLImeiEnReparation()
    {
        using var b = new BaseDeTest();
        var (service, client, imei) = await DepotAsync(b);

        var rep = await service.CreerDossierAsync(new Reparation
        {
            ClientId = client.Id, NumeroIMEI = "356000000000017", MarqueAppareil = "Samsung", ModeleAppareil = "A15",
            DescriptionPanne = "Écran cassé", MontantDevis = 25000, DateLivraisonPrevue = DateTime.Today.AddDays(3)
        });

        Assert.Equal($"REP-{DateTime.Now:yyyyMM}-00001", rep.NumeroDossier);
        Assert.Equal(StatutReparation.Depose, rep.Statut);
        Assert.Equal(imei.Id, rep.IMEIId);
        using var relu = b.NouveauContexte();
        Assert.Equal(StatutIMEI.EnReparation, relu.ArticleIMEIs.Single(i => i.Id == imei.Id).Statut);
        Assert.Equal(rep.Id, (await service.GetEnCoursAsync()).Single().Id);
    }

    [Fact]
    public async Task LaLivraisonEstEnregistreeEtRendLImeiAuStock()
    {
        using var b = new BaseDeTest();
        var (service, client, imei) = await DepotAsync(b);
        var rep = await service.CreerDossierAsync(new Reparation { ClientId = client.Id, NumeroIMEI = imei.NumeroIMEI, DescriptionPanne = "Batterie" });

        await service.ChangerStatutAsync(rep.Id, StatutReparation.Livre);

        using var relu = b.NouveauContexte();
        var lu = relu.Reparations.Single(r => r.Id == rep.Id);
        Assert.Equal(StatutReparation.Livre, lu.Statut);
        Assert.NotNull(lu.DateLivraison);
        Assert.Equal(StatutIMEI.EnStock, relu.ArticleIMEIs.Single(i => i.Id == imei.Id).Statut);
        Assert.Empty(await service.GetEnCoursAsync());
    }

    [Fact]
    public async Task UnePieceSortDuStockEtSAjouteAuCout()
    {
        using var b = new BaseDeTest();
        var (service, client, _) = await DepotAsync(b);
        var rep = await service.CreerDossierAsync(new Reparation { ClientId = client.Id, DescriptionPanne = "Écran cassé" });
        var ecran = await new ArticleService(b.Uow).CreateAsync(new Article { Designation = "Écran A15", CategorieId = 1, PrixAchatHT = 12000, PrixVenteHT = 18000, StockActuel = 5 });

        await service.AjouterPieceAsync(rep.Id, ecran.Id, 2, 1);

        using var relu = b.NouveauContexte();
        Assert.Equal(3, relu.Articles.Single(a => a.Id == ecran.Id).StockActuel);
        Assert.Equal(24000, relu.Reparations.Single(r => r.Id == rep.Id).CoutPieces);
        Assert.Equal(2, relu.PiecesReparation.Single(p => p.ReparationId == rep.Id).Quantite);
    }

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
