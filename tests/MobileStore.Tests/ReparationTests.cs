using Microsoft.EntityFrameworkCore;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using Xunit;

namespace MobileStore.Tests;

public class ReparationTests
{
    [Fact]
    public async Task UnDossierDeReparationRecoitSonNumeroEtSonStatut()
    {
        using var b = new BaseDeTest();
        var client = await new ClientService(b.Uow).CreateAsync(new Client { Nom = "Traoré", Prenom = "Issa" });
        var telephone = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 1);
        await b.Uow.IMEIs.AddAsync(new ArticleIMEI { NumeroIMEI = "490154203237518", ArticleId = telephone.Id, Statut = StatutIMEI.VENDU });
        await b.Uow.SaveChangesAsync();
        var service = new ReparationService(b.Uow, new ArticleService(b.Uow));

        var premier = await service.CreerDossierAsync(new Reparation
            { ClientId = client.Id, MarqueAppareil = "Samsung", ModeleAppareil = "A15", DescriptionPanne = "Écran cassé", NumeroIMEI = "490154203237518" });
        var second = await service.CreerDossierAsync(new Reparation
            { ClientId = client.Id, MarqueAppareil = "Tecno", ModeleAppareil = "Spark 20", DescriptionPanne = "Batterie" });

        using var db = b.NouveauContexte();
        var dossiers = await db.Reparations.OrderBy(r => r.Id).ToListAsync();
        Assert.Equal(new[] { $"REP-{DateTime.Now:yyyyMM}-00001", $"REP-{DateTime.Now:yyyyMM}-00002" }, dossiers.Select(r => r.NumeroDossier));
        Assert.All(dossiers, r => Assert.Equal(StatutReparation.Depose, r.Statut));
        Assert.Equal(StatutIMEI.EnReparation, (await db.ArticleIMEIs.SingleAsync()).Statut);
        Assert.Equal(dossiers[0].IMEIId, (await db.ArticleIMEIs.SingleAsync()).Id);
    }

    [Fact]
    public async Task UnePieceAjouteeSortDuStockEtCompteDansLeCout()
    {
        using var b = new BaseDeTest();
        var technicien = await JeuDeTest.VendeurAsync(b);
        var client = await new ClientService(b.Uow).CreateAsync(new Client { Nom = "Traoré" });
        var ecran = await JeuDeTest.ArticleAsync(b, "Écran A15", 20_000, 4);
        var service = new ReparationService(b.Uow, new ArticleService(b.Uow));
        var dossier = await service.CreerDossierAsync(new Reparation { ClientId = client.Id, DescriptionPanne = "Écran cassé" });

        await service.AjouterPieceAsync(dossier.Id, ecran.Id, 2, technicien.Id);

        using var db = b.NouveauContexte();
        Assert.Equal(2, (await db.Articles.SingleAsync(a => a.Id == ecran.Id)).StockActuel);
        Assert.Equal(TypeMouvement.SortieReparation, (await db.MouvementsStock.SingleAsync()).TypeMouvement);
        Assert.Equal(2 * 14_000m, (await db.Reparations.SingleAsync()).CoutPieces);
    }
}
