/*
 * Tests RapportPdfService output. Each report is built from data in a BaseDeTest or from objects
 * passed in directly, its text is extracted with JeuDeTest.TextePdf, and substring or regex
 * matches check headings, totals and rows. Amounts are formatted with the current culture's N0, so
 * the checks hold however thousands are grouped. Reports returned as bytes go through Texte first,
 * and the movement journal returns an HTML file that is read as plain text.
 */
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using System.Text.RegularExpressions;
using Xunit;

namespace MobileStore.Tests;

public class RapportTests
{
    /// <summary>
    /// One ArticleService is shared by the report service and its VenteService, all on the test's
    /// unit of work.
    /// </summary>
    private static RapportPdfService Rapports(BaseDeTest b)
    {
        var articles = new ArticleService(b.Uow);
        return new RapportPdfService(b.Uow, articles, new VenteService(b.Uow, articles), new ParametreService(b.Db));
    }

    [Fact]
    public async Task LeRapportDesVentesDuJourMontreSesVentesEtSonChiffreDAffaires()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.DossierPdfAsync(b);
        var vendeur = await JeuDeTest.VendeurAsync(b);
        var article = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var ventes = new VenteService(b.Uow, new ArticleService(b.Uow));
        var faites = new List<Vente>();
        // 3, 1 et 2 pièces : 354 000, 118 000 et 236 000 TTC.
        foreach (var quantite in new[] { 3, 1, 2 })
        {
            // Each sale has one line at 100 000 with 18 % VAT and is validated by the seeded
            // vendor.
            var v = await ventes.CreerVenteAsync(new Vente(),
                new List<LigneVente> { new() { ArticleId = article.Id, Quantite = quantite, PrixUnitaire = 100_000 } }, vendeur.Id, true, 18);
            await ventes.ValiderVenteAsync(v.Id, vendeur.Id);
            faites.Add(v);
        }
        // La troisième vente passe à la veille : elle sort du rapport du jour.
        faites[2].DateVente = DateTime.Today.AddDays(-1).AddHours(15);
        // The date change is saved through the same unit of work that created the sale, which
        // still tracks it.
        await b.Uow.SaveChangesAsync();

        var texte = JeuDeTest.TextePdf(await Rapports(b).GenererRapportVentesJour(DateTime.Today));

        Assert.Contains("RAPPORT DE VENTES JOURNALIER", texte);
        // Count 2 and turnover 354 000 + 118 000 = 472 000 follow their headings in the summary.
        Assert.Matches(@"Nombre de ventes\s+Chiffre d'affaires\s+2\s+" + $"{472_000:N0} FCFA", texte);
        // Les numéros de facture passent à la ligne dans leur colonne : les lignes se lisent au montant.
        Assert.Contains($"{354_000:N0}", texte);
        Assert.Contains($"{118_000:N0}", texte);
        // The 236 000 sale, moved to the previous day, must not appear anywhere.
        Assert.DoesNotContain($"{236_000:N0}", texte);
    }

    [Fact]
    public async Task LEtatDuStockMontreChaqueArticleSaValeurEtSesAlertes()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.DossierPdfAsync(b);
        var galaxy = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        // The case has 1 piece left and the Galaxy 10, so only the case should be flagged.
        var coque = await JeuDeTest.ArticleAsync(b, "Coque A15", 5_000, 1);

        var texte = JeuDeTest.TextePdf(await Rapports(b).GenererRapportStock());

        Assert.Contains("ETAT DU STOCK", texte);
        // 2 references and 10 + 1 = 11 pieces.
        Assert.Contains($"Références: 2 | Pièces: 11", texte);
        // At 70 000 and 3 500 per unit: 700 000 + 3 500 = 703 500.
        Assert.Contains($"Valeur totale: {10 * 70_000 + 1 * 3_500:N0} FCFA", texte);
        Assert.Matches($@"{galaxy.Reference}\s+Galaxy A15.*\s10\s+2\s+{700_000:N0}\s+OK", texte);
        // The row with a stock of 1 ends with ALERTE, while the Galaxy row ends with OK.
        Assert.Matches($@"{coque.Reference}\s+Coque A15.*\s1\s+2\s+{3_500:N0}\s+ALERTE", texte);
    }

    /// <summary>Le texte d'un PDF rendu en octets.</summary>
    private static string Texte(BaseDeTest b, byte[] pdf)
    {
        // The folder may not exist yet.
        Directory.CreateDirectory(b.Dossier);
        // The same file name is reused, so each call overwrites the previous report.
        var chemin = Path.Combine(b.Dossier, "rapport.pdf");
        File.WriteAllBytes(chemin, pdf);
        return JeuDeTest.TextePdf(chemin);
    }

    [Fact]
    public async Task LaValorisationDuStockMontreLePrixTTCEtLaMargeSousLeursTitres()
    {
        using var b = new BaseDeTest();
        var galaxy = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);

        // The only article tuple carries 30 as its margin, and the shop settings are the defaults.
        var texte = Texte(b, Rapports(b).GenererRapportValorisationStock(new ParametresBoutique(),
            new List<(Article, DateTime?, int, decimal)> { (galaxy, null, 0, 30m) }));

        Assert.Matches(@"P\. Vente\s+Valeur \(T\)\s+Marge %", texte);
        // Price 100 000, the same plus 18 % (118 000) and a 30.0 % margin must follow one another
        // under their headings.
        Assert.Matches($@"{100_000:N0}\s+{118_000:N0}\s+{30m:N1}%", texte);
    }

    [Fact]
    public async Task LEtatDesCreancesMontreSonEnTeteUneFois()
    {
        using var b = new BaseDeTest();
        var vendeur = await JeuDeTest.VendeurAsync(b);
        var article = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var articles = new ArticleService(b.Uow);
        // The sale is created but neither validated nor paid, so its whole 118 000 remains owed.
        var vente = await new VenteService(b.Uow, articles).CreerVenteAsync(new Vente(),
            new List<LigneVente> { new() { ArticleId = article.Id, Quantite = 1, PrixUnitaire = 100_000 } }, vendeur.Id, true, 18);
        var rapports = new RapportPdfService(b.Uow, articles, new VenteService(b.Uow, articles), new ParametreService(b.Db), b.Db);

        var texte = Texte(b, rapports.GenererRapportCreancesClients(new List<Vente> { vente }, new ParametresBoutique()));

        // The "Encours total" heading must occur exactly once in the whole text.
        Assert.Single(Regex.Matches(texte, "Encours total"));
    }

    [Fact]
    public async Task LeBilanFinancierDeduitLesDepensesDeLaMargeBrute()
    {
        using var b = new BaseDeTest();
        // The totals are set directly on the sale rather than computed from lines.
        var vente = new Vente { MontantHT = 100_000, MontantTVA = 18_000, MontantTTC = 118_000 };
        var ligne = new LigneVente { Quantite = 1, CoutRevientUnitaire = 70_000 };
        var loyer = new Depense { Categorie = CategorieDepense.Loyer, Montant = 10_000 };

        var texte = Texte(b, await Rapports(b).GenererBilanFinancier(DateTime.Today, DateTime.Today, new List<LigneVente> { ligne },
            new List<Depense> { loyer }, new List<Client>(), new[] { CategorieDepense.Loyer }, 10_000, 0, 0, 0, "Jour",
            new ParametresBoutique(), new List<Paiement>(), new List<Vente> { vente }));

        // Gross margin is HT minus cost: 100 000 − 1 × 70 000 = 30 000.
        Assert.Matches($@"Marge brute\s+{30_000:N0} FCFA\s+Depenses totales", texte);
        // Net result is 30 000 − 10 000 of rent = 20 000.
        Assert.Matches($@"RESULTAT NET\s+{20_000:N0} FCFA", texte);
    }

    [Fact]
    public void LeRapportMensuelSansTvaPrendLeChiffreDAffairesEntier()
    {
        using var b = new BaseDeTest();
        var mois = new MobileStore.Core.DTOs.Rapport.RapportMensuelDto { Mois = 12, Annee = 2026, ChiffreAffairesTTC = 100_000, CoutTotalAchat = 60_000 };

        // With VAT off, the whole turnover is used with no HT deduction.
        var texte = Texte(b, Rapports(b).GenererRapportMensuelPdf(mois, new ParametresBoutique { TVAActive = false }));

        Assert.Contains($"{100_000:N0} FCFA", texte);
        // Margin 100 000 − 60 000 = 40 000.
        Assert.Contains($"{40_000:N0} FCFA", texte);
    }

    [Fact]
    public async Task LesCreancesNeComptentQueLesClientsActifsCommeDebiteurs()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.DossierPdfAsync(b);
        var vendeur = await JeuDeTest.VendeurAsync(b);
        var article = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var awa = new Client { Nom = "Diallo" };
        var moussa = new Client { Nom = "Traoré" };
        await b.Uow.Clients.AddAsync(awa);
        await b.Uow.Clients.AddAsync(moussa);
        await b.Uow.SaveChangesAsync();
        var ventes = new VenteService(b.Uow, new ArticleService(b.Uow));
        // One sale for the first client and one with no client; the second client buys nothing.
        // Both sales are only created, so both stay unpaid.
        foreach (var clientId in new int?[] { awa.Id, null })
            await ventes.CreerVenteAsync(new Vente { ClientId = clientId },
                new List<LigneVente> { new() { ArticleId = article.Id, Quantite = 1, PrixUnitaire = 100_000 } }, vendeur.Id, true, 18);

        var texte = JeuDeTest.TextePdf(await Rapports(b).GenererRapportCreancesAsync());

        // After the three headings come 1 debtor, 2 unpaid invoices and 1 settled client, in that
        // order.
        Assert.Matches(@"CLIENTS DEBITEURS\s+FACTURES IMPAYEES\s+CLIENTS SOLDES[\s\S]*?\s1\s+2\s+1\s", texte);
        // The sale without a client is listed under "Client anonyme".
        Assert.Contains("Client anonyme", texte);
    }

    [Fact]
    public async Task LeJournalDesMouvementsListeLesMouvementsDeLaPeriode()
    {
        using var b = new BaseDeTest();
        await JeuDeTest.DossierPdfAsync(b);
        var vendeur = await JeuDeTest.VendeurAsync(b);
        var article = await JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);
        var articles = new ArticleService(b.Uow);
        // An entry of 4 takes the stock from 10 to 14.
        await articles.UpdateStockAsync(article.Id, 4, TypeMouvement.Entree, vendeur.Id, "Arrivage");
        await articles.UpdateStockAsync(article.Id, 1, TypeMouvement.Perte, vendeur.Id, "Casse");
        (await b.Uow.MouvementsStock.FirstOrDefaultAsync(m => m.Motif == "Casse"))!.DateMouvement = DateTime.Today.AddDays(-40);
        // The loss is backdated 40 days and saved, which puts it outside the report's period.
        await b.Uow.SaveChangesAsync();

        // The period runs from today to tomorrow.
        var chemin = await Rapports(b).GenererRapportJournalMouvements(DateTime.Today, DateTime.Today.AddDays(1));

        var html = File.ReadAllText(chemin);
        Assert.Contains("Total: 1 mouvements", html);
        // The row gives type, article, quantity and stock before and after: 10 + 4 = 14, then the
        // reason.
        Assert.Contains("<td>Entree</td><td>Galaxy A15</td><td>4</td><td>10</td><td>14</td><td>Arrivage</td>", html);
        // The absence of "Casse" shows the backdated loss is left out.
        Assert.DoesNotContain("Casse", html);
    }
}
