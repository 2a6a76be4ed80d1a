/*
 * Checks AuthService logins against an account made by AvecCaissiere: a successful login with its
 * welcome message, lockout after repeated wrong passwords, and refusal of a login that is already
 * taken.
 */
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using Xunit;

namespace MobileStore.Tests;

public class AuthTests
{
    /// <summary>
    /// The login is created as " awa " with spaces around it, and the tests log in as "awa", so
    /// they rely on the login being trimmed when the account is created.
    /// </summary>
    private static async Task<AuthService> AvecCaissiere(BaseDeTest b)
    {
        var auth = new AuthService(b.Uow);
        await auth.CreerUtilisateurAsync(new Utilisateur { Login = " awa ", Nom = "Koné", Prenom = "Awa", Role = RoleUtilisateur.Vendeur }, "Secret-2026");
        return auth;
    }

    [Fact]
    public async Task UnUtilisateurCreeSeConnecte()
    {
        using var b = new BaseDeTest();
        var auth = await AvecCaissiere(b);
        var (succes, message) = await auth.ConnexionAsync("awa", "Secret-2026");
        Assert.True(succes);
        Assert.Equal("Bienvenue Awa Koné !", message);
        Assert.Equal("awa", auth.UtilisateurConnecte!.Login);
    }

    [Fact]
    public async Task CinqMauvaisMotsDePasseVerrouillentLeCompte()
    {
        using var b = new BaseDeTest();
        var auth = await AvecCaissiere(b);
        // Each of the first four failures returns the generic message. The fifth is only checked
        // for failure and its message is not asserted.
        for (int i = 0; i < 4; i++)
            Assert.Equal((false, "Identifiant ou mot de passe incorrect."), await auth.ConnexionAsync("awa", "faux"));
        Assert.False((await auth.ConnexionAsync("awa", "faux")).Succes);

        // After five failures even the right password is refused with the locked-account message,
        // and no user is left connected.
        var (succes, message) = await auth.ConnexionAsync("awa", "Secret-2026");
        Assert.False(succes);
        Assert.Equal("Ce compte est verrouillé. Contactez l'administrateur.", message);
        Assert.Null(auth.UtilisateurConnecte);
    }

    [Fact]
    public async Task UnLoginDejaPrisEstRefuse()
    {
        using var b = new BaseDeTest();
        var auth = await AvecCaissiere(b);
        // "awa" matches the login AvecCaissiere created as " awa ", so the duplicate check has to
        // compare the trimmed login.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            auth.CreerUtilisateurAsync(new Utilisateur { Login = "awa", Nom = "Autre" }, "x"));
        Assert.Equal("Ce login existe déjà.", ex.Message);
    }
}
