/*
 * Runs a cash sale through the services in order: creation, validation, then payment of the full
 * amount. RecuPdfService then renders the receipt to PDF. The receipt must land in the folder that
 * JeuDeTest.DossierPdfAsync sets up and show the invoice number, the article and the total.
 */
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using Xunit;

namespace MobileStore.Tests;

public class RecuTests
{
    [Fact]
    public async Task LeRecuMontreLeNumeroDeFactureEtLeTotal()
    {
        using var b = new BaseDeTest();
        var dossier = await JeuDeTest.DossierPdfAsync(b);
        var vendeur = await JeuDeTest.VendeurAsync(b);
        var article = await JeuDeTest.ArticleAsync(b, "Redmi Note 13", 120_000, 5);
        var ventes = new VenteService(b.Uow, new ArticleService(b.Uow));
        var lignes = new List<LigneVente> { new() { ArticleId = article.Id, Quantite = 2, PrixUnitaire = 120_000 } };
        // With tax on at 18, two units at 120,000 give 240,000 plus 43,200 of tax. That makes
        // 283,200, which is both the amount paid next and the total the receipt must show.
        var vente = await ventes.CreerVenteAsync(new Vente(), lignes, vendeur.Id, true, 18);
        await ventes.ValiderVenteAsync(vente.Id, vendeur.Id);
        await ventes.EnregistrerPaiementAsync(vente.Id, 283_200, ModePaiement.Wave, vendeur.Id);

        var chemin = await new RecuPdfService(new ParametreService(b.Db)).GenererRecuAsync(
            vente, lignes, "Client anonyme", ModePaiement.Wave, vendeur.NomComplet);

        Assert.Equal(dossier, Path.GetDirectoryName(chemin));
        var texte = JeuDeTest.TextePdf(chemin);
        Assert.Contains($"RECU N. : {vente.NumeroFacture}", texte);
        Assert.Matches($@"TOTAL TTC :\s+{283_200:N0} FCFA", texte);
        Assert.Contains("Redmi Note 13", texte);
    }
}
