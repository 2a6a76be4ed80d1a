/*
 * Saves shop settings through ParametreService and reads them back as a ParametresBoutique through
 * a new context. Text fields must come back as stored, and the VAT settings converted.
 */
using MobileStore.Business.Services;
using Xunit;

namespace MobileStore.Tests;

public class ParametreTests
{
    [Fact]
    public async Task LesParametresEnregistresSontRelus()
    {
        using var b = new BaseDeTest();
        await new ParametreService(b.Db).SauvegarderTousAsync(new Dictionary<string, string?>
        {
            ["NomBoutique"] = "Phone Center Treichville",
            ["TelephoneBoutique"] = "+225 07 12 34 56 78",
            ["Devise"] = "XOF",
            ["TauxTVA"] = "20",
            ["TVAActive"] = "false",
            ["Slogan"] = "Le bon prix",
        });

        // A separate context makes the values come from the database rather than from the saving
        // context.
        var p = await new ParametreService(b.NouveauContexte()).ChargerParametresBoutiqueAsync();

        Assert.Equal(("Phone Center Treichville", "+225 07 12 34 56 78", "XOF", "Le bon prix"), (p.NomBoutique, p.Telephone, p.Devise, p.Slogan));
        // The rate is stored as a percentage string and read back as a fraction: "20" gives 0.20.
        // "false" becomes the boolean false.
        Assert.Equal((0.20m, false), (p.TauxTVA, p.TVAActive));
    }
}
