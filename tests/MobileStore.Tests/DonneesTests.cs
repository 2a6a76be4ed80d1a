using Microsoft.EntityFrameworkCore;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using Xunit;

namespace MobileStore.Tests;

public class DonneesTests
{
    [Fact]
    public async Task LaBaseEstCreeeAvecSesDonneesInitiales()
    {
        using var b = new BaseDeTest();
        Assert.Equal(10, await b.Db.Categories.CountAsync());
        Assert.Equal(10, await b.Db.Marques.CountAsync());
        Assert.Equal(15, await b.Db.Parametres.CountAsync());
        var admin = Assert.Single(await b.Uow.Utilisateurs.GetAllActiveAsync());
        Assert.Equal("admin", admin.Login);
        Assert.Equal(RoleUtilisateur.Administrateur, admin.Role);
        // La séquence repart après les Id semés : une catégorie ajoutée prend l'Id 11.
        var c = new Categorie { Nom = "Drones", Ordre = 6 };
        await b.Uow.Categories.AddAsync(c);
        await b.Uow.SaveChangesAsync();
        Assert.Equal(11, c.Id);
    }

    [Fact]
    public async Task UnArticleSupprimeNeRevientPlusParmiLesActifs()
    {
        using var b = new BaseDeTest();
        var service = new ArticleService(b.Uow);
        var gardé = await service.CreateAsync(new Article { Designation = "Coque A15", CategorieId = 6, PrixVenteHT = 3000 });
        var supprimé = await service.CreateAsync(new Article { Designation = "Câble USB-C", CategorieId = 5, PrixVenteHT = 2000 });
        await b.Uow.Articles.SoftDeleteAsync(supprimé.Id);
        await b.Uow.SaveChangesAsync();

        var actifs = await new ArticleService(new Data.UnitOfWork.UnitOfWork(b.NouveauContexte())).GetAllAsync();
        Assert.Equal(new[] { gardé.Id }, actifs.Select(a => a.Id));
        Assert.True((await b.Db.Articles.IgnoreQueryFilters().SingleAsync(a => a.Id == supprimé.Id)).EstSupprime);
    }
}
