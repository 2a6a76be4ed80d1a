/*
 * Checks that LicenceService refuses a well-formed key with a wrong signature and a malformed
 * string, and that neither attempt leaves an active licence.
 */
using MobileStore.Business.Services;
using Xunit;

namespace MobileStore.Tests;

public class LicenceTests
{
    [Fact]
    public void UneCleInvalideEstRefusee()
    {
        var licence = new LicenceService();

        // Bonne forme, échéance à venir, signature fausse.
        Assert.False(licence.ActiverLicence("2612-3123-ABCD-EF01"));
        Assert.False(licence.ActiverLicence("pas une clé"));
        Assert.False(licence.VerifierLicence().EstActive);
    }
}
