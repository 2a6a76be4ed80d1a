/*
 * Drives the client screens inside EcranDeTest.Executer. FormClient saves a client that the main
 * window's client grid then lists, a failed load is reported as a message rather than an empty
 * list, and a form without a name saves nothing. Form members are reached by their names
 * (SaveClient, LoadClients, txtNom and so on) through EcranDeTest helpers, so renaming them in the
 * forms breaks these tests.
 */
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using MobileStore.Business.Services;
using MobileStore.UI.Forms.Clients;
using Xunit;

namespace MobileStore.Tests;

/// <summary>Fiche client et liste des clients.</summary>
public class ClientsTests
{
    [Fact]
    public async Task UnClientCreeParLaFicheEstListe()
    {
        using var b = new BaseDeTest();

        await new EcranDeTest().Executer(b, async () =>
        {
            using var fiche = new FormClient(EcranDeTest.Service<ClientService>());
            EcranDeTest.Champ<TextBox>(fiche, "txtNom").Text = "Diallo";
            EcranDeTest.Champ<TextBox>(fiche, "txtPrenom").Text = "Awa";
            EcranDeTest.Champ<TextBox>(fiche, "txtTelephone").Text = "770001122";
            // Only the name, first name and phone are filled, and Saved turning true is what shows
            // the form accepted them.
            await EcranDeTest.Appeler(fiche, "SaveClient");
            Assert.True(fiche.Saved);

            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadClients");
            // The grid must be the only one among panelContent's controls and must hold exactly
            // one row. Cells 1 to 3 hold the name, first name and phone, so column 0 is left out.
            var ligne = EcranDeTest.Controles(EcranDeTest.Champ<Panel>(f, "panelContent")).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Single();
            Assert.Equal(new object[] { "Diallo", "Awa", "770001122" }, new[] { ligne.Cells[1].Value, ligne.Cells[2].Value, ligne.Cells[3].Value });
        });
    }

    [Fact]
    public async Task UneListeQuiNeSeChargePasLeDitAuLieuDeParaitreVide()
    {
        using var b = new BaseDeTest();
        var ecran = new EcranDeTest();

        await ecran.Executer(b, async () =>
        {
            // La table hors d'atteinte, comme une base injoignable.
            b.Db.Database.ExecuteSqlRaw("ALTER TABLE \"Clients\" RENAME TO \"Clients_hors_ligne\"");
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadClients");
        });

        // Messages are read after Executer returns, and exactly one must have been recorded,
        // starting with the load error prefix.
        Assert.StartsWith("Erreur chargement clients : ", Assert.Single(ecran.Messages));
    }

    [Fact]
    public async Task UneFicheSansNomNEstPasEnregistree()
    {
        using var b = new BaseDeTest();
        var ecran = new EcranDeTest();

        await ecran.Executer(b, async () =>
        {
            using var fiche = new FormClient(EcranDeTest.Service<ClientService>());
            EcranDeTest.Champ<TextBox>(fiche, "txtPrenom").Text = "Awa";
            await EcranDeTest.Appeler(fiche, "SaveClient");
            Assert.False(fiche.Saved);
        });

        // The only message is the name requirement, and a new context confirms that no client row
        // was written.
        Assert.Equal(new[] { "Le nom du client est obligatoire." }, ecran.Messages);
        using var db = b.NouveauContexte();
        Assert.Empty(db.Clients);
    }
}
