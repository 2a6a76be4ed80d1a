/*
 * Checks the data layer directly through BaseDeTest's context and unit of work. It covers the seed
 * data of a new base, soft deletion hidden by the query filter, recovery after a refused save,
 * reference numbering that does not reuse a deleted article's number, and case-insensitive article
 * search.
 */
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
        // A new base starts with 10 categories, 10 brands, 15 parameters and a single active user.
        Assert.Equal(10, await b.Db.Categories.CountAsync());
        Assert.Equal(10, await b.Db.Marques.CountAsync());
        Assert.Equal(15, await b.Db.Parametres.CountAsync());
        var admin = Assert.Single(await b.Uow.Utilisateurs.GetAllActiveAsync());
        Assert.Equal("admin", admin.Login);
        Assert.Equal(RoleUtilisateur.Administrateur, admin.Role);
        // Aucun mot de passe commun à toutes les installations : admin n'en a pas avant qu'on lui en donne un.
        Assert.Equal("", admin.MotDePasseHash);
        // La séquence repart après les Id semés : une catégorie ajoutée prend l'Id 11.
        var c = new Categorie { Nom = "Drones", Ordre = 6 };
        // The Id is only filled once SaveChangesAsync has run.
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
        // Soft deletion goes through the repository and only takes effect after SaveChangesAsync.
        await b.Uow.Articles.SoftDeleteAsync(supprimé.Id);
        await b.Uow.SaveChangesAsync();

        // A new context and unit of work keep the check away from entities already tracked by
        // b.Uow.
        var actifs = await new ArticleService(new Data.UnitOfWork.UnitOfWork(b.NouveauContexte())).GetAllAsync();
        Assert.Equal(new[] { gardé.Id }, actifs.Select(a => a.Id));
        // IgnoreQueryFilters is needed to reach the deleted row at all. It is still stored,
        // flagged EstSupprime.
        Assert.True((await b.Db.Articles.IgnoreQueryFilters().SingleAsync(a => a.Id == supprimé.Id)).EstSupprime);
    }

    [Fact]
    public async Task UnEnregistrementRefuseParLaBaseNeBloquePasLeSuivant()
    {
        using var b = new BaseDeTest();
        var article = await new ArticleService(b.Uow).CreateAsync(new Article { Designation = "Coque A15", CategorieId = 6 });
        // L'index unique refuse une seconde fois la même référence.
        await b.Uow.Articles.AddAsync(new Article { Designation = "Coque A15 bis", CategorieId = 6, Reference = article.Reference });
        // The rejected article must not stay pending after the failure, or the next
        // SaveChangesAsync would fail in the same way.
        await Assert.ThrowsAsync<DbUpdateException>(() => b.Uow.SaveChangesAsync());

        await b.Uow.Categories.AddAsync(new Categorie { Nom = "Drones", Ordre = 6 });
        await b.Uow.SaveChangesAsync();
        using var db = b.NouveauContexte();
        // Only the first article reached the database, and the category saved after the failure
        // did too.
        Assert.Equal(new[] { "Coque A15" }, await db.Articles.Select(a => a.Designation).ToListAsync());
        Assert.True(await db.Categories.AnyAsync(c => c.Nom == "Drones"));
    }

    [Fact]
    public async Task LaReferenceDUnArticleSupprimeNEstPasRedonnee()
    {
        using var b = new BaseDeTest();
        var service = new ArticleService(b.Uow);
        await service.CreateAsync(new Article { Designation = "Galaxy A15", CategorieId = 1 });
        var supprime = await service.CreateAsync(new Article { Designation = "iPhone 13", CategorieId = 1 });
        // The two articles created above took 00001 and 00002. Deleting the second must not free
        // its number, so the next reference ends in 00003.
        await service.DeleteAsync(supprime.Id);

        var nouveau = await service.CreateAsync(new Article { Designation = "Redmi 13C", CategorieId = 1 });
        Assert.Equal($"TEL-{DateTime.Now.Year}-00003", nouveau.Reference);
    }

    [Fact]
    public async Task UnArticleEstTrouveParSonNomEnMinuscules()
    {
        using var b = new BaseDeTest();
        var service = new ArticleService(b.Uow);
        var article = await service.CreateAsync(new Article { Designation = "Samsung Galaxy A15", CategorieId = 1 });
        // Lowercase "samsung" finds "Samsung Galaxy A15", so the search ignores case and matches
        // part of the designation.
        Assert.Equal(new[] { article.Id }, (await service.SearchAsync("samsung")).Select(a => a.Id));
    }
}
