/*
 * Tests the sale workflow of VenteService against a test database built by BaseDeTest. Each test
 * sets up a seller and an article with stock 10, then drives the sale through creation,
 * validation, payment, cancellation or deletion. Results are read back through a separate context
 * from NouveauContexte. The helper VenteValideeAsync chains creation, validation and payment in
 * that order, and validation is the step after which the stock drops.
 */
using Microsoft.EntityFrameworkCore;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using Xunit;

namespace MobileStore.Tests;

public class VenteTests
{
    /// <summary>Comme le point de vente : création, validation, puis paiement.</summary>
    private static async Task<(Vente Vente, Article Article)> VenteValideeAsync(BaseDeTest b, decimal paye)
    {
        var vendeur = await JeuDeTest.VendeurAsync(b);
        var article = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var service = new VenteService(b.Uow, new ArticleService(b.Uow));
        // 3 × 100,000 = 300,000; with true and 18 the stored TTC total is 354,000, as the first
        // test asserts.
        var vente = await service.CreerVenteAsync(new Vente(),
            new List<LigneVente> { new() { ArticleId = article.Id, Quantite = 3, PrixUnitaire = 100_000 } }, vendeur.Id, true, 18);
        // Validation comes before payment; the cancellation test on an unvalidated sale shows that
        // stock moves only for validated sales.
        await service.ValiderVenteAsync(vente.Id, vendeur.Id);
        await service.EnregistrerPaiementAsync(vente.Id, paye, ModePaiement.OrangeMoney, vendeur.Id);
        return (vente, article);
    }

    [Fact]
    public async Task UneVenteValideeBaisseLeStockEtEnregistreSonPaiement()
    {
        using var b = new BaseDeTest();
        // 354,000 is exactly the TTC total, so the expected status is PAYE.
        var (vente, article) = await VenteValideeAsync(b, 354_000);

        using var db = b.NouveauContexte();
        Assert.Equal(7, (await db.Articles.SingleAsync(a => a.Id == article.Id)).StockActuel);
        var mouvement = await db.MouvementsStock.SingleAsync(m => m.ArticleId == article.Id);
        // A single movement of type Vente records 3 units leaving, with stock 10 before and 7
        // after.
        Assert.Equal((TypeMouvement.Vente, 3, 10, 7), (mouvement.TypeMouvement, mouvement.Quantite, mouvement.StockAvant, mouvement.StockApres));
        var paiement = await db.Paiements.SingleAsync(p => p.VenteId == vente.Id);
        Assert.Equal((354_000m, ModePaiement.OrangeMoney), (paiement.Montant, paiement.ModePaiement));
        var enBase = await db.Ventes.SingleAsync(v => v.Id == vente.Id);
        Assert.Equal((354_000m, 354_000m, StatutVente.PAYE), (enBase.MontantTTC, enBase.MontantPaye, enBase.Statut));
    }

    [Fact]
    public async Task UnPaiementPartielLaisseLaVentePartiellementPayee()
    {
        using var b = new BaseDeTest();
        var (vente, _) = await VenteValideeAsync(b, 200_000);

        using var db = b.NouveauContexte();
        var enBase = await db.Ventes.SingleAsync(v => v.Id == vente.Id);
        Assert.Equal(StatutVente.PARTIEL, enBase.Statut);
        // 354,000 − 200,000 = 154,000 still owed.
        Assert.Equal(154_000m, enBase.MontantRestant);
    }

    [Fact]
    public async Task AnnulerUneVentePartiellementPayeeRemetLeStock()
    {
        using var b = new BaseDeTest();
        var (vente, article) = await VenteValideeAsync(b, 200_000);

        await new VenteService(b.Uow, new ArticleService(b.Uow)).AnnulerVenteAsync(vente.Id, vente.VendeurId);

        using var db = b.NouveauContexte();
        // Cancelling gives the 3 units back, so stock goes from 7 to 10.
        Assert.Equal(10, (await db.Articles.SingleAsync(a => a.Id == article.Id)).StockActuel);
        Assert.Equal(StatutVente.Annulee, (await db.Ventes.SingleAsync(v => v.Id == vente.Id)).Statut);
    }

    [Fact]
    public async Task AnnulerUneVentePayeeJamaisValideeNeRemetPasDeStock()
    {
        using var b = new BaseDeTest();
        var vendeur = await JeuDeTest.VendeurAsync(b);
        var article = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var service = new VenteService(b.Uow, new ArticleService(b.Uow));
        var vente = await service.CreerVenteAsync(new Vente(),
            new List<LigneVente> { new() { ArticleId = article.Id, Quantite = 3, PrixUnitaire = 100_000 } }, vendeur.Id, true, 18);

        // Paid in full but never validated, so stock was never lowered; cancelling must leave it
        // at 10, not raise it to 13.
        await service.EnregistrerPaiementAsync(vente.Id, 354_000, ModePaiement.Especes, vendeur.Id);
        await service.AnnulerVenteAsync(vente.Id, vendeur.Id);

        using var db = b.NouveauContexte();
        Assert.Equal(10, (await db.Articles.SingleAsync(a => a.Id == article.Id)).StockActuel);
    }

    [Fact]
    public async Task UneVentePayeeNeSeValidePasUneSecondeFois()
    {
        using var b = new BaseDeTest();
        var (vente, article) = await VenteValideeAsync(b, 354_000);

        // A second validation of a paid sale must throw, and the checks below confirm that it
        // changed neither stock nor status.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new VenteService(b.Uow, new ArticleService(b.Uow)).ValiderVenteAsync(vente.Id, vente.VendeurId));

        using var db = b.NouveauContexte();
        Assert.Equal(7, (await db.Articles.SingleAsync(a => a.Id == article.Id)).StockActuel);
        Assert.Equal(StatutVente.PAYE, (await db.Ventes.SingleAsync(v => v.Id == vente.Id)).Statut);
    }

    [Fact]
    public async Task UneVenteSupprimeeSortDesVentesDuJour()
    {
        using var b = new BaseDeTest();
        var (vente, article) = await VenteValideeAsync(b, 354_000);
        var service = new VenteService(b.Uow, new ArticleService(b.Uow));

        await service.SupprimerAsync(vente.Id, vente.VendeurId);

        // A new UnitOfWork over a fresh context makes the query read what was stored after the
        // deletion.
        Assert.Empty(await new VenteService(new Data.UnitOfWork.UnitOfWork(b.NouveauContexte()), new ArticleService(b.Uow)).GetVentesDuJourAsync());
        // La vente suivante ne reprend pas le numéro de facture de la vente supprimée.
        var suivante = await service.CreerVenteAsync(new Vente(),
            new List<LigneVente> { new() { ArticleId = article.Id, Quantite = 1, PrixUnitaire = 100_000 } }, vente.VendeurId, true, 18);
        Assert.NotEqual(vente.NumeroFacture, suivante.NumeroFacture);
    }
}
