/*
 * Tests user administration and expense bookkeeping through the business services, each on its own
 * BaseDeTest that is disposed at the end. The first test creates a technician with
 * UtilisateurService, logs in with AuthService, then switches the same account off through
 * ModifierAsync and checks that a new login is refused. The second records two expenses and checks
 * their sequential numbers, the day's totals read back through a second context, and a text
 * search.
 */
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using Xunit;

namespace MobileStore.Tests;

public class AdministrationTests
{
    [Fact]
    public async Task UnUtilisateurCreeParLAdministrationSeConnecteEtSeDesactive()
    {
        using var b = new BaseDeTest();
        var auth = new AuthService(b.Uow);
        var utilisateurs = new UtilisateurService(b.Uow, auth);

        await utilisateurs.CreerAsync("issa", "Atelier-2026", "Traoré", "Issa", "", "", RoleUtilisateur.Technicien, true);
        Assert.True((await auth.ConnexionAsync("issa", "Atelier-2026")).Succes);

        // The Id comes from the session opened just above, so this call has to follow a successful
        // login. The last argument is false here where creation passed true, and the next
        // assertion expects that to have disabled the account.
        await utilisateurs.ModifierAsync(auth.UtilisateurConnecte!.Id, "Traoré", "Issa", "issa@boutique.example", "", RoleUtilisateur.Technicien, false);
        // A fresh AuthService is used so the refusal comes from the stored account and not from
        // the session already open on auth.
        Assert.Equal((false, "Ce compte est désactivé."), await new AuthService(b.Uow).ConnexionAsync("issa", "Atelier-2026"));
    }

    [Fact]
    public async Task UneDepenseEnregistreeRecoitSonNumeroEtCompteDansLesTotaux()
    {
        using var b = new BaseDeTest();
        var caissiere = await JeuDeTest.VendeurAsync(b);
        var depenses = new DepenseService(b.Uow);

        var loyer = await depenses.CreerAsync(CategorieDepense.Loyer, "Loyer de décembre", 150_000, ModePaiementDepense.Virement,
            caissiere.Id, DateTime.Now, "SCI Plateau", null, null, null);
        var taxi = await depenses.CreerAsync(CategorieDepense.Transport, "Taxi livraison", 3_000, ModePaiementDepense.Especes,
            caissiere.Id, DateTime.Now, null, null, null, null);

        // Numbers follow DEP-yyyyMM-nnnnn with a five-digit counter, so the first two expenses of
        // the month in an empty base get 00001 and 00002.
        Assert.Equal(new[] { $"DEP-{DateTime.Now:yyyyMM}-00001", $"DEP-{DateTime.Now:yyyyMM}-00002" }, new[] { loyer.NumeroDepense, taxi.NumeroDepense });
        // Stats are read through a new context so the totals come from what was saved. Today's
        // total is 150,000 + 3,000 = 153,000.
        var stats = await new DepenseService(new Data.UnitOfWork.UnitOfWork(b.NouveauContexte())).GetStatsAsync();
        Assert.Equal(153_000m, stats.DepensesJour);
        Assert.Equal(150_000m, stats.ParCategorie[CategorieDepense.Loyer]);
        // The lowercase term "plateau" has to find the rent created with "SCI Plateau", and the
        // taxi expense must not match. The four nulls leave the other filters unset.
        Assert.Equal(new[] { loyer.Id }, (await depenses.RechercherAsync(null, null, null, null, "plateau")).Select(d => d.Id));
    }
}
