using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Enums;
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

        var inventaire = await service.DemarrerInventaireAsync(compteur.Id);
        var lignes = await service.ObtenirLignesAsync(inventaire.Id);
        await service.SaisirComptageAsync(lignes.Single(l => l.ArticleId == galaxy.Id).Id, 8);
        await service.SaisirComptageAsync(lignes.Single(l => l.ArticleId == coque.Id).Id, 5);
        await service.ValiderInventaireAsync(inventaire.Id, compteur.Id);

        using var db = b.NouveauContexte();
        Assert.Equal(8, (await db.Articles.SingleAsync(a => a.Id == galaxy.Id)).StockActuel);
        Assert.Equal(5, (await db.Articles.SingleAsync(a => a.Id == coque.Id)).StockActuel);
        var mouvement = await db.MouvementsStock.SingleAsync();
        Assert.Equal((galaxy.Id, TypeMouvement.CorrectionNegative, 2), (mouvement.ArticleId, mouvement.TypeMouvement, mouvement.Quantite));
        var enBase = await db.Inventaires.SingleAsync();
        Assert.Equal((StatutInventaire.Valide, 1, -2 * 70_000m), (enBase.Statut, enBase.TotalEcarts, enBase.ValeurEcarts));
    }

    [Fact]
    public async Task LInventaireAutomatiqueEstEcritLaOuSonServiceLeCherche()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var services = new ServiceCollection();
        services.AddScoped(_ => new RapportPdfService(b.Uow, new ArticleService(b.Uow),
            new VenteService(b.Uow, new ArticleService(b.Uow)), new ParametreService(b.Db)));
        using var sp = services.BuildServiceProvider();

        var chemin = await new AutoInventaireService(sp).ForcerInventaireAsync();
        try
        {
            Assert.Contains("Galaxy A15", JeuDeTest.TextePdf(chemin));
            using var suivant = new AutoInventaireService(sp);
            suivant.Demarrer();
            suivant.Arreter();
            Assert.Equal(File.GetCreationTime(chemin), suivant.DernierInventaire);
        }
        finally { File.Delete(chemin); }
    }
}
