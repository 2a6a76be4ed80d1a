/*
 * Tests the main window's point of sale, the phone scanner, the sales history and the payment
 * dialog. Sales are made either through VenteService in VenteAsync or through the window's own
 * methods, called by name with EcranDeTest, and results are read back from a fresh context. The
 * scanner test makes a certificate with openssl and points XDG_DATA_HOME at a temporary folder so
 * the scanner finds it. It then posts a code over TLS as the phone page does. Confirmations are
 * answered by EcranDeTest.Reponse or, for the modal deletion prompt, by a timer that clicks Oui.
 */
using System.Collections;
using System.Diagnostics;
using System.Net.Security;
using System.Reflection;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.UI.Forms;
using Xunit;

namespace MobileStore.Tests;

/// <summary>Point de vente, scanner du téléphone, historique des ventes et paiement complémentaire.</summary>
public class PointDeVenteTests
{
    /// <summary>
    /// Every sale test uses one article at 100 000 with a stock of 10.
    /// </summary>
    private static Task<Article> ArticleAsync(BaseDeTest b) => JeuDeTest.ArticleAsync(b, "Galaxy A15", 100_000, 10);

    /// <summary>Une vente validée d'un article à 100 000 HT (118 000 TTC), payée en partie ou en entier.</summary>
    private static async Task<Vente> VenteAsync(BaseDeTest b, Article article, decimal paye, ModePaiement mode)
    {
        // Vendor id 1 and an 18 % rate give one line of 100 000 HT, that is 118 000 TTC.
        var service = new VenteService(b.Uow, new ArticleService(b.Uow));
        var vente = await service.CreerVenteAsync(new Vente(),
            new List<LigneVente> { new() { ArticleId = article.Id, Quantite = 1, PrixUnitaire = 100_000 } }, 1, true, 18);
        await service.ValiderVenteAsync(vente.Id, 1);
        // The payment follows validation; paying 50 000 leaves a balance of 68 000 for the payment
        // dialog tests.
        await service.EnregistrerPaiementAsync(vente.Id, paye, mode, 1);
        return vente;
    }

    [Fact]
    public async Task UneVenteAuPointDeVenteBaisseLeStockEtEnregistreLePaiement()
    {
        using var b = new BaseDeTest();
        var article = await ArticleAsync(b);
        var recus = await JeuDeTest.DossierPdfAsync(b);
        // Every question gets Yes except the one containing "Ouvrir ?", so the sale is confirmed
        // but the receipt is not opened.
        var ecran = new EcranDeTest { Reponse = texte => texte.Contains("Ouvrir ?") ? DialogResult.No : DialogResult.Yes };

        await ecran.Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadPOS");
            await EcranDeTest.Appeler(f, "AjouterAuPanierParCode", article.Reference);
            // The same reference scanned twice puts a quantity of 2 in the cart, taking the stock
            // from 10 to 8.
            await EcranDeTest.Appeler(f, "AjouterAuPanierParCode", article.Reference);
            // 250 000 is handed over in cash, more than the total.
            await EcranDeTest.Appeler(f, "ValiderVentePOS", ModePaiement.Especes, 250_000m);
            // The scanner, if LoadPOS created one, is disposed so its listener does not outlive
            // the window.
            EcranDeTest.Champ<IDisposable?>(f, "_phoneScannerService")?.Dispose();
        });

        // 2 × 100 000 HT + 18 % = 236 000 ; sur 250 000 reçus, 236 000 sont encaissés.
        using var db = b.NouveauContexte();
        Assert.Equal(8, db.Articles.Single(a => a.Id == article.Id).StockActuel);
        var vente = db.Ventes.Single();
        // The 14 000 of change is not recorded: MontantPaye and the single payment both equal the
        // TTC, and the sale is PAYE.
        Assert.Equal((236_000m, 236_000m, StatutVente.PAYE), (vente.MontantTTC, vente.MontantPaye, vente.Statut));
        var paiement = db.Paiements.Single();
        Assert.Equal((vente.Id, 236_000m, ModePaiement.Especes), (paiement.VenteId, paiement.Montant, paiement.ModePaiement));
        Assert.Contains(ecran.Messages, m => m.Contains($"Vente {vente.NumeroFacture} validee"));
        // One receipt PDF named after the invoice number lands in the folder that DossierPdfAsync
        // set up.
        Assert.Single(Directory.GetFiles(recus, $"Recu_{vente.NumeroFacture}_*.pdf"));
    }

    [Fact]
    public async Task UnRecuQuiNePeutSOuvrirLaisseLePanierVideApresLaVente()
    {
        using var b = new BaseDeTest();
        var article = await ArticleAsync(b);
        // The PDF folder is set up so the receipt can be written before the attempt to open it.
        await JeuDeTest.DossierPdfAsync(b);

        await new EcranDeTest().Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadPOS");
            await EcranDeTest.Appeler(f, "AjouterAuPanierParCode", article.Reference);
            // « Ouvrir ? » : oui ; ici aucun programme n'ouvre le PDF.
            await EcranDeTest.Appeler(f, "ValiderVentePOS", ModePaiement.Especes, 118_000m);
            EcranDeTest.Champ<IDisposable?>(f, "_phoneScannerService")?.Dispose();
            // Even when opening the receipt fails, the cart is emptied once the sale is saved.
            Assert.Empty(EcranDeTest.Champ<IList>(f, "_panier"));
        });

        using var db = b.NouveauContexte();
        // Exactly 118 000 is tendered, so the sale is fully paid.
        Assert.Equal(StatutVente.PAYE, db.Ventes.Single().Statut);
    }

    [Fact]
    public async Task UnCodeQuiNEstNiUnCodeBarresNiUneReferenceNAjouteRien()
    {
        using var b = new BaseDeTest();
        await ArticleAsync(b);
        var ecran = new EcranDeTest();

        await ecran.Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadPOS");
            // "A15" appears in the article's name but is neither its barcode nor its reference, so
            // the lookup must fail.
            await EcranDeTest.Appeler(f, "AjouterAuPanierParCode", "A15");
            EcranDeTest.Champ<IDisposable?>(f, "_phoneScannerService")?.Dispose();
            Assert.Empty(EcranDeTest.Champ<IList>(f, "_panier"));
        });

        // Exactly one message, naming the code that was not found.
        Assert.Equal(new[] { "Article non trouvé : A15" }, ecran.Messages);
    }

    [Fact]
    public async Task ValiderUnPanierVideNeCreeAucuneVente()
    {
        using var b = new BaseDeTest();
        var ecran = new EcranDeTest();

        await ecran.Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadPOS");
            // With an empty cart, validation stops before creating a sale, whatever amount is
            // tendered.
            await EcranDeTest.Appeler(f, "ValiderVentePOS", ModePaiement.Especes, 10_000m);
            EcranDeTest.Champ<IDisposable?>(f, "_phoneScannerService")?.Dispose();
        });

        Assert.Equal(new[] { "Le panier est vide." }, ecran.Messages);
        using var db = b.NouveauContexte();
        Assert.Empty(db.Ventes);
    }

    [Fact]
    public async Task UnCodeEnvoyeAuScannerDuTelephoneArriveDansLePanier()
    {
        using var b = new BaseDeTest();
        var article = await ArticleAsync(b);
        // Le certificat du scanner, là où ScannerService le cherche (sous Mono, il ne sait pas le créer).
        var donnees = Path.Combine(Path.GetTempPath(), $"mobilestore_test_{Guid.NewGuid():N}");
        Certificat(Path.Combine(donnees, "MobileStore", "certs", "mobilestore.pfx"));
        // The previous XDG_DATA_HOME is kept so the finally can restore it even when the test
        // fails.
        var avant = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", donnees);
        try
        {
            await new EcranDeTest().Executer(b, async () =>
            {
                using var f = EcranDeTest.FenetrePrincipale();
                // AfficherAsync switches to the point of sale with LoadPOS as its loader, which
                // starts the phone scanner.
                await EcranDeTest.Appeler(f, "AfficherAsync", "Point de vente", (Func<Task>)(() => EcranDeTest.Appeler(f, "LoadPOS")));
                var scanner = EcranDeTest.Champ<ScannerService>(f, "_phoneScannerService");
                Assert.Equal("https://127.0.0.1:5585", scanner.ScanUrl);

                // The blocking socket exchange runs on the thread pool so the test's thread stays
                // free while the request is in flight; the answer must be 200.
                Assert.StartsWith("HTTP/1.1 200", await Task.Run(() => Poster(5585, article.Reference)));
                var panier = EcranDeTest.Champ<IList>(f, "_panier");
                // The code reaches the cart asynchronously, hence the wait.
                await EcranDeTest.Attendre(() => panier.Count == 1);
                // The cart is only seen as an IList here, so the item's ArticleId is read by
                // reflection.
                Assert.Equal(article.Id, panier[0]!.GetType().GetProperty("ArticleId")!.GetValue(panier[0]));

                // Quitter le point de vente arrête le scanner.
                await EcranDeTest.Appeler(f, "AfficherAsync", "Clients", (Func<Task>)(() => Task.CompletedTask));
                // Leaving for another page must stop the listener.
                Assert.False(scanner.IsRunning);
            });
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", avant); }
    }

    /// <summary>Certificat auto-signé pour 127.0.0.1, au mot de passe que ScannerService emploie.</summary>
    private static void Certificat(string pfx)
    {
        // Creates the folder tree that the scanner reads the PFX from.
        Directory.CreateDirectory(Path.GetDirectoryName(pfx)!);
        // The key and the certificate are written together to one PEM beside the PFX.
        var pem = Path.ChangeExtension(pfx, "pem");
        foreach (var arguments in new[]
        {
            $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -keyout \"{pem}\" -out \"{pem}\"",
            $"pkcs12 -export -legacy -in \"{pem}\" -out \"{pfx}\" -passout \"pass:<certificate-password>\""
        })
        {
            using var p = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true })!;
            // Standard error is read to the end before WaitForExit, so a full pipe cannot stall
            // openssl while the test waits.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Any failing command fails the test before the scanner is ever started.
            Assert.Equal(0, p.ExitCode);
        }
    }

    /// <summary>Ce que fait la page du téléphone : POST /scan en HTTPS, le code dans le corps.</summary>
    private static string Poster(int port, string code)
    {
        // Connects straight to the port and writes the HTTP request by hand.
        using var tcp = new TcpClient("127.0.0.1", port);
        using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        ssl.AuthenticateAsClient("127.0.0.1", null, SslProtocols.Tls12, false);
        var corps = Encoding.UTF8.GetBytes(code);
        // Content-Length is the UTF-8 byte count of the body, not its character count.
        var entete = Encoding.ASCII.GetBytes($"POST /scan HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: {corps.Length}\r\n\r\n");
        ssl.Write(entete);
        ssl.Write(corps);
        ssl.Flush();
        // Only the status line is read, for example "HTTP/1.1 200 OK"; it is an empty string if
        // the server closes without answering.
        return new StreamReader(ssl).ReadLine() ?? "";
    }

    [Fact]
    public async Task LeFiltreParModeNeGardeQueLesVentesDeCeMode()
    {
        using var b = new BaseDeTest();
        var article = await ArticleAsync(b);
        await VenteAsync(b, article, 118_000, ModePaiement.Especes);
        // Two sales of 118 000, one in cash and one with Wave, so the unfiltered history shows 2
        // rows.
        var venteWave = await VenteAsync(b, article, 118_000, ModePaiement.Wave);

        await new EcranDeTest().Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadVentesHistorique");
            // Controls are searched only inside panelContent, where the current page is shown.
            var controles = EcranDeTest.Controles(EcranDeTest.Champ<Panel>(f, "panelContent")).ToList();
            var grille = controles.OfType<DataGridView>().Single();
            Assert.Equal(2, grille.Rows.Count);

            // The mode combo is the one whose first item is "Tous".
            var cmbMode = controles.OfType<ComboBox>().Single(c => c.Items.Count > 0 && c.Items[0]!.ToString() == "Tous");
            cmbMode.SelectedItem = cmbMode.Items.Cast<object>().Single(i => i.ToString() == "Wave");
            // The filter is applied by the button, not by the selection.
            EcranDeTest.Cliquer(controles.OfType<Button>().Single(c => c.Text == "Filtrer"));
            await EcranDeTest.Attendre(() => grille.Rows.Count == 1);
            // The remaining row is the Wave sale, with its invoice number and mode.
            Assert.Equal((venteWave.NumeroFacture, "Wave"), (grille.Rows[0].Cells["Facture"].Value, grille.Rows[0].Cells["Mode"].Value));
        });
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // vente annulée avant : son stock déjà remis ne l'est pas une seconde fois
    public async Task LeBoutonSupprimerDeLaListeDesVentesSupprimeLaVenteEtRemetLeStock(bool annulee)
    {
        using var b = new BaseDeTest();
        var article = await ArticleAsync(b);
        var vente = await VenteAsync(b, article, 118_000, ModePaiement.Especes);
        // Cancelling first already puts the stock back to 10, so deletion must not add it again.
        if (annulee) await new VenteService(b.Uow, new ArticleService(b.Uow)).AnnulerVenteAsync(vente.Id, vente.VendeurId);

        await new EcranDeTest().Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "ShowVentesListeAsync");
            var grille = EcranDeTest.Controles(EcranDeTest.Champ<Panel>(f, "panelContent")).OfType<DataGridView>().Single();
            // La confirmation est modale : une minuterie y clique Oui.
            using var oui = new System.Windows.Forms.Timer { Interval = 50 };
            oui.Tick += (_, _) =>
            {
                // The timer runs on the UI thread while the modal loop is active, and it waits
                // until a visible "Suppression" form exists.
                var dlg = Application.OpenForms.Cast<Form>().SingleOrDefault(x => x.Text == "Suppression" && x.Visible);
                if (dlg == null) return;
                // Stopping before the click keeps the timer from clicking a second time.
                oui.Stop();
                EcranDeTest.Cliquer(dlg.Controls.OfType<Button>().Single(x => x.Text == "Oui"));
            };
            oui.Start();
            // OnCellContentClick is protected, so reflection raises a click on the Supprimer cell
            // of the first row.
            typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(grille, new object[] { new DataGridViewCellEventArgs(grille.Columns["Supprimer"].Index, 0) });
            await EcranDeTest.Attendre(() => grille.Rows.Count == 0);
        });

        using var db = b.NouveauContexte();
        // Deletion only flags the sale with EstSupprime, so it can only be seen with query filters
        // ignored.
        Assert.True(db.Ventes.IgnoreQueryFilters().Single().EstSupprime);
        // In both cases the stock ends at 10: restored once, either by the deletion or by the
        // earlier cancellation.
        Assert.Equal(10, db.Articles.Single().StockActuel);
    }

    [Fact]
    public async Task UnPaiementComplementaireSoldeUneVentePartiellementPayee()
    {
        using var b = new BaseDeTest();
        // 50 000 paid out of 118 000.
        var vente = await VenteAsync(b, await ArticleAsync(b), 50_000, ModePaiement.Especes);

        await new EcranDeTest().Executer(b, async () =>
        {
            // The payment dialog is a non-public type nested in FormMain, so it is built by
            // reflection with the sale id.
            using var dialogue = EcranDeTest.Formulaire(typeof(FormMain).GetNestedType("FormPaiementAchat", BindingFlags.NonPublic)!, vente.Id);
            await EcranDeTest.Appeler(dialogue, "ChargerAsync");
            // The amount field is prefilled with the balance, 118 000 − 50 000 = 68 000,
            // unformatted.
            Assert.Equal("68000", EcranDeTest.Champ<TextBox>(dialogue, "txtMontant").Text);
            var cmbMode = EcranDeTest.Champ<ComboBox>(dialogue, "cmbMode");
            cmbMode.SelectedItem = cmbMode.Items.Cast<object>().Single(i => i.ToString() == "Wave");
            EcranDeTest.Champ<TextBox>(dialogue, "txtRef").Text = "WV-7781";
            await EcranDeTest.Appeler(dialogue, "EnregistrerAsync");
            // An OK DialogResult is the dialog's signal that the payment was saved.
            Assert.Equal(DialogResult.OK, dialogue.DialogResult);
        });

        using var db = b.NouveauContexte();
        var enBase = db.Ventes.Single();
        Assert.Equal((118_000m, StatutVente.PAYE), (enBase.MontantPaye, enBase.Statut));
        // The payment with the highest Id is the one just added.
        var complement = db.Paiements.OrderBy(p => p.Id).Last();
        Assert.Equal((68_000m, ModePaiement.Wave, "WV-7781"), (complement.Montant, complement.ModePaiement, complement.ReferenceExterne));
    }

    [Fact]
    public async Task UneVenteAnnuleeDepuisSonDialogueRemetLeStockEtSAfficheAnnulee()
    {
        using var b = new BaseDeTest();
        var article = await ArticleAsync(b);
        var vente = await VenteAsync(b, article, 118_000, ModePaiement.Especes);
        var ecran = new EcranDeTest();

        await ecran.Executer(b, async () =>
        {
            using (var dialogue = EcranDeTest.Formulaire(typeof(FormMain).GetNestedType("FormPaiementAchat", BindingFlags.NonPublic)!, vente.Id))
            {
                await EcranDeTest.Appeler(dialogue, "ChargerAsync");
                // The button asks for confirmation first; once the cancellation is saved, the
                // dialog's result becomes OK.
                EcranDeTest.Cliquer(EcranDeTest.Champ<Button>(dialogue, "btnAnnulerVente"));
                await EcranDeTest.Attendre(() => dialogue.DialogResult == DialogResult.OK);
            }
            using var f = EcranDeTest.FenetrePrincipale();
            await EcranDeTest.Appeler(f, "LoadVentesHistorique");
            var grille = EcranDeTest.Controles(EcranDeTest.Champ<Panel>(f, "panelContent")).OfType<DataGridView>().Single();
            // The only history row shows the status text "Annulée".
            Assert.Equal("Annulée", Assert.Single(grille.Rows.Cast<DataGridViewRow>()).Cells["Statut"].Value);
        });

        Assert.Contains("Annuler cette vente ? Le stock de ses articles sera remis.", ecran.Messages);
        using var db = b.NouveauContexte();
        Assert.Equal(StatutVente.Annulee, db.Ventes.Single().Statut);
        // The one piece sold is returned, bringing the stock back to 10.
        Assert.Equal(10, db.Articles.Single().StockActuel);
    }
}
