/*
 * Replays start-up: a user is created, FormConnexion logs them in, and the main window from
 * EcranDeTest.FenetrePrincipale is checked for the user's name, sidebar access by role, the
 * licence screen and the dashboard count. ConnecterAsync is the shared path. It turns a failed
 * login into an exception that carries the form's message, so tests can assert on that text.
 * Entree finds sidebar buttons by their trimmed text.
 */
using System.Windows.Forms;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.UI.Forms;
using MobileStore.UI.Forms.Auth;
using Xunit;

namespace MobileStore.Tests;

/// <summary>Le démarrage comme Program le fait : connexion, fenêtre principale, barre latérale, licence.</summary>
public class DemarrageTests
{
    /// <summary>
    /// The account is always created with "Caisse-7", so passing another motDePasse makes the login
    /// fail on purpose. Only a DialogResult of OK counts as success, and the main window is
    /// requested only after that.
    /// </summary>
    private static async Task<FormMain> ConnecterAsync(string motDePasse = "Caisse-7", RoleUtilisateur role = RoleUtilisateur.Administrateur)
    {
        var auth = EcranDeTest.Service<AuthService>();
        await auth.CreerUtilisateurAsync(new Utilisateur { Login = "mariam", Nom = "Traoré", Prenom = "Mariam", Role = role }, "Caisse-7");
        using var connexion = new FormConnexion(auth);
        EcranDeTest.Champ<TextBox>(connexion, "txtLogin").Text = "mariam";
        EcranDeTest.Champ<TextBox>(connexion, "txtMotDePasse").Text = motDePasse;
        await connexion.ConnecterAsync();
        if (connexion.DialogResult != DialogResult.OK) throw new InvalidOperationException(EcranDeTest.Champ<Label>(connexion, "lblMessage").Text);
        return EcranDeTest.FenetrePrincipale();
    }

    /// <summary>
    /// Texts are trimmed before comparing, so padding around a button's label does not matter.
    /// First throws if no button has that title.
    /// </summary>
    private static Button Entree(FormMain f, string titre)
        => EcranDeTest.Controles(f).OfType<Button>().First(c => c.Text.Trim() == titre);

    [Fact]
    public async Task LaConnexionOuvreLaFenetrePrincipaleAuNomDeLUtilisateur()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, async () =>
        {
            using var f = await ConnecterAsync();
            // The label shows first name then last name, built from the account created in
            // ConnecterAsync.
            Assert.Contains(EcranDeTest.Controles(f), c => c is Label && c.Text.Contains("Mariam Traoré"));
            Assert.Contains(EcranDeTest.Controles(f), c => c is Button && c.Text.Trim() == "Déconnexion");
        });
    }

    [Fact]
    public async Task UnMauvaisMotDePasseLaisseLaConnexionAvecLeMessage()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, async () =>
        {
            // ConnecterAsync throws with lblMessage's text, so the exception message is the form's
            // own error.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnecterAsync("faux"));
            Assert.Equal("Identifiant ou mot de passe incorrect.", ex.Message);
        });
    }

    [Fact]
    public async Task RapportsSansLicenceMontreLEcranDeLicenceQuiRefuseUneMauvaiseCle()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, async () =>
        {
            using var f = await ConnecterAsync();
            EcranDeTest.Cliquer(Entree(f, "Rapports"));
            // The page does not appear at once, so the test polls for the subscription panel
            // before reading the page title.
            await EcranDeTest.Attendre(() => EcranDeTest.Controles(f).Any(c => c.Text == "ABONNEMENT REQUIS"));
            Assert.Equal("Rapports", EcranDeTest.Champ<Label>(f, "lblTitrePage").Text);

            // The licence panel must contain exactly one TextBox. The key typed here is expected
            // to be rejected.
            EcranDeTest.Controles(f).OfType<TextBox>().Single().Text = "abcd1234efgh5678";
            EcranDeTest.Cliquer(EcranDeTest.Controles(f).OfType<Button>().Single(c => c.Text == "Activer"));
            Assert.Contains(EcranDeTest.Controles(f), c => c is Label && c.Text == "Cle invalide ou expiree. Verifiez et reessayez.");
            // A fresh LicenceService confirms the rejected key left no active licence behind.
            Assert.False(new LicenceService().VerifierLicence().EstActive);
        });
    }

    [Fact]
    public async Task UnVendeurNOuvrePasLAdministration()
    {
        using var b = new BaseDeTest();
        var ecran = new EcranDeTest();
        await ecran.Executer(b, async () =>
        {
            // The same start-up as a seller, a role that is refused the Administration module.
            using var f = await ConnecterAsync(role: RoleUtilisateur.Vendeur);
            EcranDeTest.Cliquer(Entree(f, "Administration"));
            // The refusal arrives as a message, so the test waits for one before checking that the
            // page title did not switch.
            await EcranDeTest.Attendre(() => ecran.Messages.Count > 0);
            Assert.NotEqual("Administration", EcranDeTest.Champ<Label>(f, "lblTitrePage").Text);
        });
        Assert.Equal(new[] { "Vous n'avez pas accès au module \"Administration\"." }, ecran.Messages);
    }

    [Fact]
    public async Task LeTableauDeBordCompteLesVentesDuJour()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, async () =>
        {
            using var f = await ConnecterAsync();
            var ventes = EcranDeTest.Service<VenteService>();
            var vendeur = EcranDeTest.Service<AuthService>().UtilisateurConnecte!.Id;
            // Five units in stock cover both sales, 1 + 2 = 3 units.
            var article = await EcranDeTest.Service<ArticleService>().CreateAsync(new Article { Designation = "Redmi 13C", CategorieId = 1, PrixVenteHT = 70000, StockActuel = 5 });
            foreach (var quantite in new[] { 1, 2 })
            {
                // Each sale is created and then validated by the connected user. The card expects
                // "2", so it counts the two sales and not the three units sold.
                var vente = await ventes.CreerVenteAsync(new Vente(), new List<LigneVente> { new() { ArticleId = article.Id, Quantite = quantite } }, vendeur);
                await ventes.ValiderVenteAsync(vente.Id, vendeur);
            }

            await EcranDeTest.Appeler(f, "LoadDashboard");
            // The card is the panel with a "Ventes aujourd'hui" child label, and its number sits
            // in a child control named "Valeur".
            var carte = EcranDeTest.Controles(f).First(c => c is Panel && c.Controls.Cast<Control>().Any(l => l.Text == "Ventes aujourd'hui"));
            Assert.Equal("2", carte.Controls["Valeur"]!.Text);
        });
    }
}
