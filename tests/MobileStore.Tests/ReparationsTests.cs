using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.UI.Forms.Reparations;
using Xunit;

namespace MobileStore.Tests;

public class ReparationsTests
{
    /// <summary>Un client et un téléphone vendu (IMEI 356000000000017) apporté en réparation.</summary>
    internal static async Task<(ReparationService service, Client client, ArticleIMEI imei)> DepotAsync(BaseDeTest b)
    {
        var articles = new ArticleService(b.Uow);
        var article = await articles.CreateAsync(new Article { Designation = "Galaxy A15", CategorieId = 1, PrixAchatHT = 70000, PrixVenteHT = 100000 });
        var client = new Client { Nom = "Traoré", Prenom = "Moussa", Telephone = "0700000001" };
        await b.Uow.Clients.AddAsync(client);
        var imei = new ArticleIMEI { NumeroIMEI = "356000000000017", ArticleId = article.Id, Statut = StatutIMEI.VENDU };
        await b.Uow.IMEIs.AddAsync(imei);
        await b.Uow.SaveChangesAsync();
        return (new ReparationService(b.Uow, articles), client, imei);
    }

    [Fact]
    public async Task UnePieceSortDuStockEtSAjouteAuCout()
    {
        using var b = new BaseDeTest();
        var (service, client, _) = await DepotAsync(b);
        var rep = await service.CreerDossierAsync(new Reparation { ClientId = client.Id, DescriptionPanne = "Écran cassé" });
        var ecran = await new ArticleService(b.Uow).CreateAsync(new Article { Designation = "Écran A15", CategorieId = 1, PrixAchatHT = 12000, PrixVenteHT = 18000, StockActuel = 5 });

        await service.AjouterPieceAsync(rep.Id, ecran.Id, 2, 1);

        using var relu = b.NouveauContexte();
        Assert.Equal(3, relu.Articles.Single(a => a.Id == ecran.Id).StockActuel);
        Assert.Equal(24000, relu.Reparations.Single(r => r.Id == rep.Id).CoutPieces);
        Assert.Equal(2, relu.PiecesReparation.Single(p => p.ReparationId == rep.Id).Quantite);
    }

    [Fact]
    public async Task UnePieceSansStockNEstPasEnregistreeAuPasSuivant()
    {
        using var b = new BaseDeTest();
        var (service, client, _) = await DepotAsync(b);
        var rep = await service.CreerDossierAsync(new Reparation { ClientId = client.Id, DescriptionPanne = "Écran cassé" });
        var ecran = await new ArticleService(b.Uow).CreateAsync(new Article { Designation = "Écran A15", CategorieId = 1, PrixAchatHT = 12000, PrixVenteHT = 18000, StockActuel = 1 });

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AjouterPieceAsync(rep.Id, ecran.Id, 2, 1));
        Assert.Equal("Stock insuffisant. Disponible : 1, Demandé : 2", ex.Message);
        await service.ChangerStatutAsync(rep.Id, StatutReparation.EnCours);

        using var relu = b.NouveauContexte();
        Assert.Empty(relu.PiecesReparation.Where(p => p.ReparationId == rep.Id));
        Assert.Equal(0, relu.Reparations.Single(r => r.Id == rep.Id).CoutPieces);
    }
}

/// <summary>Un dossier saisi dans sa fiche, puis ouvert depuis la liste des réparations en cours.</summary>
public sealed class ReparationsEcranTests : EcranDeTest
{
    private (Client client, ArticleIMEI imei) Depot()
    {
        var depot = ReparationsTests.DepotAsync(_base);
        Attendre(depot);
        return (depot.Result.client, depot.Result.imei);
    }

    [Fact]
    public void UnDossierSaisiPrendSonNumeroEtMetLImeiEnReparation() => SurLeFil(() =>
    {
        var (_, imei) = Depot();
        using (var fiche = new FormReparation(_sp.GetRequiredService<ReparationService>(), _sp.GetRequiredService<ClientService>()))
        {
            fiche.Show();
            AttendreQue(() => Champ<ComboBox>(fiche, "cmbClient").SelectedItem != null);
            Champ<TextBox>(fiche, "txtIMEI").Text = imei.NumeroIMEI;
            Champ<TextBox>(fiche, "txtPanne").Text = "Écran cassé";
            Attendre(Appeler(fiche, "SaveReparation"));
            Assert.True(fiche.Saved);
        }

        var numero = $"REP-{DateTime.Now:yyyyMM}-00001";
        Assert.Contains($"Dossier {numero} cree !", _messages);
        using var relu = _base.NouveauContexte();
        Assert.Equal(StatutIMEI.EnReparation, relu.ArticleIMEIs.Single(i => i.Id == imei.Id).Statut);
        var ligne = Assert.Single(Grille("LoadReparations").Rows.Cast<DataGridViewRow>());
        Assert.Equal((numero, "Traoré Moussa", "Depose"), (ligne.Cells[1].Value, ligne.Cells[2].Value, ligne.Cells[5].Value));
    });

    [Fact]
    public void UnDossierOuvertDepuisLaListeEstLivreEtRendLImeiAuStock() => SurLeFil(() =>
    {
        var (client, imei) = Depot();
        Attendre(new ReparationService(_base.Uow, new ArticleService(_base.Uow))
            .CreerDossierAsync(new Reparation { ClientId = client.Id, NumeroIMEI = imei.NumeroIMEI, DescriptionPanne = "Batterie" }));

        Quand(f => f is FormReparation && Champ<ComboBox>(f, "cmbStatut")?.SelectedItem is StatutReparation.Depose, f =>
        {
            Champ<ComboBox>(f, "cmbStatut").SelectedItem = StatutReparation.Livre;
            Appeler(f, "SaveReparation");
        });
        Appeler(Grille("LoadReparations"), "OnCellDoubleClick", new DataGridViewCellEventArgs(1, 0));
        // La liste se reconstruit sans le dossier livré.
        AttendreQue(() => Controles<DataGridView>(Contenu).SingleOrDefault() is { Rows.Count: 0 });

        using var relu = _base.NouveauContexte();
        var lu = relu.Reparations.Single();
        Assert.Equal(StatutReparation.Livre, lu.Statut);
        Assert.NotNull(lu.DateLivraison);
        Assert.Equal(StatutIMEI.EnStock, relu.ArticleIMEIs.Single(i => i.Id == imei.Id).Statut);
    });
}
