/*
 * Feeds raw scanner strings to ScanProduitService.AnalyserEtVerifierAsync, which classifies each
 * string and looks up the matching article through the unit of work. A 15-digit input that passes
 * the Luhn check, once spaces and dashes are stripped, is an IMEI. The same digits with the last
 * one changed fail the check and fall back to a barcode. A semicolon-separated key:value string is
 * read as a QR code and matched by reference and barcode.
 */
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using Xunit;

namespace MobileStore.Tests;

public class ScanTests
{
    [Fact]
    public async Task UnImeiValideEstReconnuEtUnImeiQuiEchoueALuhnNonPas()
    {
        using var b = new BaseDeTest();
        var telephone = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 1);
        await b.Uow.IMEIs.AddAsync(new ArticleIMEI { NumeroIMEI = "490154203237518", ArticleId = telephone.Id, Statut = StatutIMEI.EnStock });
        await b.Uow.SaveChangesAsync();
        var scan = new ScanProduitService(b.Uow, new ArticleService(b.Uow));

        // The surrounding spaces and the dashes are removed, leaving the stored 15 digits.
        var valide = await scan.AnalyserEtVerifierAsync(" 49-015420-323751-8 ");
        Assert.Equal(("IMEI", "490154203237518", true), (valide.TypeDetection, valide.Imei, valide.ExisteDeja));
        Assert.Equal(telephone.Id, valide.ArticleTrouve.Id);

        var luhnFaux = await scan.AnalyserEtVerifierAsync("490154203237519");
        Assert.Equal("BARCODE", luhnFaux.TypeDetection);
        Assert.Null(luhnFaux.Imei);
    }

    [Fact]
    public async Task UnQrCodeAvecReferenceEtCodeBarresTrouveSonArticle()
    {
        using var b = new BaseDeTest();
        var galaxy = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 1);
        galaxy.CodeBarres = "6001234567890";
        await b.Uow.SaveChangesAsync();

        var scan = await new ScanProduitService(b.Uow, new ArticleService(b.Uow))
            .AnalyserEtVerifierAsync($"NOM:Galaxy A15;REF:{galaxy.Reference};EAN:6001234567890");

        Assert.Equal(("QR", true), (scan.TypeDetection, scan.ExisteDeja));
        Assert.Equal(galaxy.Id, scan.ArticleTrouve.Id);
    }
}
