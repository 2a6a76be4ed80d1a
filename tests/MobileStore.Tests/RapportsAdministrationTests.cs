/*
 * Drives the Reports and Administration modules through private methods of the main window, called
 * by reflection, on a test database with no licence. Each test runs its screen code inside
 * EcranDeTest.Executer, which collects every message shown in Messages. Report cards return a PDF
 * path. Its text is pulled out with the pdftotext tool and matched against amounts formatted with
 * the current culture's N0. Modal dialogs are answered by a 50 ms WinForms timer that finds the
 * dialog by its title, fills it and clicks its button. Results are then checked again through
 * fresh contexts and services.
 */
using System.Diagnostics;
using System.Windows.Forms;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.UI.Forms;
using MobileStore.UI.Helpers;
using Xunit;

namespace MobileStore.Tests;

/// <summary>
/// Rapports et Administration, derrière la licence : les tests appellent le code des modules
/// (cartes, onglets, écran de licence) sur la fenêtre principale, sans licence.
/// </summary>
public class RapportsAdministrationTests
{
    /// <summary>Une méthode privée de l'écran (onglet à construire, écran de licence) ; rend ce qu'elle rend.</summary>
    private static object? Invoquer(object cible, string methode, params object[] arguments)
        => cible.GetType().GetMethod(methode, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(cible, arguments);

    /// <summary>
    /// Finds the one control of type T under parent whose text, trimmed at both ends, equals texte.
    /// Single throws when none or several match, so a test fails at once if a caption changes or
    /// repeats.
    /// </summary>
    private static T Bouton<T>(Control parent, string texte) where T : Control
        => EcranDeTest.Controles(parent).OfType<T>().Single(c => c.Text.Trim() == texte);

    private static string TextePdf(string chemin)
    {
        // The output file "-" sends the text to standard output. -layout keeps each label on the
        // same line as its amount, which the \s+ patterns in the assertions rely on.
        // UseShellExecute must be false for the output to be redirected.
        var p = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{chemin}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!;
        // The output is read to the end before waiting for exit, because waiting first could stall
        // once the pipe buffer fills.
        var texte = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return texte;
    }

    /// <summary>Une carte de l'écran Rapports : son générateur, avec la période que l'écran lui passe.</summary>
    private static async Task<string> Carte(BaseDeTest b, string generateur, DateTime debut, DateTime fin)
    {
        // Captured by the closure so that the path produced on the screen thread can be returned
        // once Executer completes.
        string chemin = "";
        await new EcranDeTest().Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            // The generator is private and EcranDeTest.Appeler hands its result back as object,
            // hence the cast to Task<string> before awaiting. debut and fin are passed as the
            // screen would pass its chosen period.
            chemin = await (Task<string>)EcranDeTest.Appeler(f, generateur, debut, fin);
        });
        return chemin;
    }

    /// <summary>
    /// Of the three sales only F-1 counts: F-2 is cancelled and F-0 lies 40 days before today's
    /// period. So sales total 150,000, expenses 20,000, and the result is 150,000 − 20,000 =
    /// 130,000.
    /// </summary>
    [Fact]
    public async Task LaCarteBilanFinancierMontreRecettesDepensesEtResultatDeLaPeriode()
    {
        using var b = new BaseDeTest();
        int admin = b.Db.Utilisateurs.Single(u => u.Login == "admin").Id;
        b.Db.Ventes.Add(new Vente { NumeroFacture = "F-1", VendeurId = admin, MontantTTC = 150000m, MontantPaye = 150000m, Statut = StatutVente.PAYE });
        b.Db.Ventes.Add(new Vente { NumeroFacture = "F-2", VendeurId = admin, MontantTTC = 90000m, Statut = StatutVente.Annulee });
        b.Db.Ventes.Add(new Vente { NumeroFacture = "F-0", VendeurId = admin, DateVente = DateTime.Today.AddDays(-40), MontantTTC = 70000m, Statut = StatutVente.PAYE });
        b.Db.Depenses.Add(new Depense { NumeroDepense = "D-1", UtilisateurId = admin, Categorie = CategorieDepense.Loyer, Montant = 20000m });
        await b.Db.SaveChangesAsync();

        // PeriodeHelper.Period turns the two calendar days into the bounds the card receives, here
        // covering today only.
        var (debut, fin) = PeriodeHelper.Period(DateTime.Today, DateTime.Today);
        var texte = TextePdf(await Carte(b, "GenererBilanFinancier", debut, fin));

        Assert.Contains("BILAN FINANCIER", texte);
        // The expected amounts use the current culture's N0. The pattern matches only if the PDF
        // groups digits the same way.
        Assert.Matches($@"Total ventes articles\s+{150000m:N0}", texte);
        Assert.Matches($@"Total depenses boutique\s+{20000m:N0}", texte);
        Assert.Matches($@"RESULTAT \(benefice brut\)\s+{130000m:N0}", texte);
    }

    /// <summary>
    /// Clicking the Hier shortcut must set the date picker and the period label on the same,
    /// already built Reports screen.
    /// </summary>
    [Fact]
    public async Task UnBoutonDePeriodeDesRapportsMetSesDatesSansReconstruireLEcran()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            // LoadRapports builds the Reports screen on the main window. It is called
            // synchronously and its return value is ignored.
            Invoquer(f, "LoadRapports");
            EcranDeTest.Cliquer(Bouton<Button>(f, "Hier"));
            Assert.Equal(DateTime.Today.AddDays(-1), EcranDeTest.Champ<DateTimePicker>(f, "dtDu").Value.Date);
            Assert.Contains(EcranDeTest.Controles(f).OfType<Label>(), l => l.Text == "Periode : Hier");
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// The repair is created five minutes before the first of the month, and its deposit is exactly
    /// the first. The earlier period [previous first, first] must show 0 and the current one
    /// [first, next first] must show 20,000. So the balance must go by deposit date and treat a
    /// deposit equal to the earlier period's end as outside it.
    /// </summary>
    [Fact]
    public async Task UneReparationFactureeNeCompteQueDansLeBilanDuMoisDeSonDepot()
    {
        using var b = new BaseDeTest();
        var client = new Client { Nom = "Traoré" };
        b.Db.Clients.Add(client);
        await b.Db.SaveChangesAsync();
        // Fiche ouverte la veille au soir, appareil déposé le 1er du mois.
        var mois = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        b.Db.Reparations.Add(new Reparation { NumeroDossier = "REP-1", ClientId = client.Id, DateCreation = mois.AddMinutes(-5), DateDepot = mois,
            CoutMainOeuvre = 20000m, StatutFacturation = StatutFacturation.Facturee });
        await b.Db.SaveChangesAsync();

        var precedent = TextePdf(await Carte(b, "GenererBilanFinancier", mois.AddMonths(-1), mois));
        var courant = TextePdf(await Carte(b, "GenererBilanFinancier", mois, mois.AddMonths(1)));

        // The trailing \s makes the amount end right after the 0.
        Assert.Matches($@"Total reparations facturees\s+{0m:N0}\s", precedent);
        Assert.Matches($@"Total reparations facturees\s+{20000m:N0}", courant);
    }

    /// <summary>
    /// Only the article with stock counts: 4 × 50,000 purchase price = 200,000, and 4 × (65,000 −
    /// 50,000) = 60,000. The zero-stock article must not appear. The card takes a period, so the
    /// widest possible one is passed.
    /// </summary>
    [Fact]
    public async Task LaCarteValorisationStockMontreLaValeurDuStockActuel()
    {
        using var b = new BaseDeTest();
        b.Db.Articles.Add(new Article { Reference = "TEL-A", Designation = "Galaxy A15", CategorieId = 1, PrixAchatHT = 50000m, PrixVenteHT = 65000m, StockActuel = 4 });
        b.Db.Articles.Add(new Article { Reference = "TEL-B", Designation = "Redmi 13", CategorieId = 1, PrixAchatHT = 80000m, PrixVenteHT = 99000m, StockActuel = 0 });
        await b.Db.SaveChangesAsync();

        var texte = TextePdf(await Carte(b, "GenererRapportValeurStock", DateTime.MinValue, DateTime.MaxValue));

        Assert.Contains($"{200000m:N0} FCFA", texte);
        Assert.Contains($"{60000m:N0} FCFA", texte);
        Assert.Contains("Galaxy A15", texte);
        Assert.DoesNotContain("Redmi 13", texte);
    }

    /// <summary>
    /// Fills the settings tab and saves it. The values are then read back with a separate
    /// ParametreService on a fresh context, so only what was actually stored counts.
    /// </summary>
    [Fact]
    public async Task LesParametresEnregistresParLOngletSontRelusParParametreService()
    {
        using var b = new BaseDeTest();
        var ecran = new EcranDeTest();
        await ecran.Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            var tab = new TabPage();
            // BuildTabParametres hands back a loader delegate, and awaiting it fills the fields
            // before they are read.
            await ((Func<Task>)Invoquer(f, "BuildTabParametres", tab)!)();

            Control Champ(string libelle)
            {
                var l = EcranDeTest.Controles(tab).OfType<Label>().Single(c => c.Text == libelle + " :");
                // Each input sits 164 pixels right of and 5 pixels above its label's top-left
                // corner, so the field is found by that exact position. Moving the layout breaks
                // this lookup.
                return EcranDeTest.Controles(tab).Single(c => c.Location == new System.Drawing.Point(l.Left + 164, l.Top - 5));
            }
            // The fresh base shows 18 in the VAT field before any change.
            Assert.Equal("18", Champ("Taux de TVA (%)").Text);
            Champ("Taux de TVA (%)").Text = "20";
            Champ("Régime fiscal").Text = "Simplifié";
            Champ("NINEA").Text = "N-4521";
            ((ComboBox)Champ("Devise")).SelectedItem = "EURO";
            Champ("Jours avant stock dormant").Text = "45";
            Bouton<CheckBox>(tab, "Appliquer la TVA sur les ventes").Checked = false;
            Bouton<CheckBox>(tab, "Générer les reçus de vente en format A5").Checked = false;
            EcranDeTest.Cliquer(Bouton<Button>(tab, "Enregistrer les paramètres"));
            // Saving continues asynchronously after the click, and the first message shows that it
            // has finished.
            await EcranDeTest.Attendre(() => ecran.Messages.Count > 0);
        });

        // Exactly one message is shown, and it reports VAT as disabled because the apply-VAT box
        // was unchecked.
        Assert.Equal(new[] { "Paramètres enregistrés.\n\nTVA : désactivée" }, ecran.Messages);
        var lecteur = new ParametreService(b.NouveauContexte());
        var p = await lecteur.ChargerParametresBoutiqueAsync();
        // The field holds a percentage, so the 20 typed is stored as 0.20.
        Assert.Equal(0.20m, p.TauxTVA);
        Assert.False(p.TVAActive);
        Assert.Equal("Simplifié", p.RegimeFiscal);
        Assert.Equal("N-4521", p.NINEA);
        Assert.Equal("EURO", p.Devise);
        Assert.Equal(45, await lecteur.GetIntAsync("JoursStockDormant"));
        // The default true passed here means a false result can only come from the stored value.
        Assert.False(await lecteur.GetBoolAsync("RecuFormatA5", true));
    }

    /// <summary>
    /// Creates a salesperson account through the users tab and checks that it can log in. It then
    /// filters by role and toggles the account inactive, after which login is refused with the
    /// deactivation message.
    /// </summary>
    [Fact]
    public async Task UnCompteCreeParLOngletUtilisateursSeConnecteEtDesactivePlusJamais()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, async () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            var tab = new TabPage();
            await ((Func<Task>)Invoquer(f, "BuildTabUtilisateurs", tab)!)();
            var grille = EcranDeTest.Controles(tab).OfType<DataGridView>().Single();
            // Looks up the new account's row by login. It stays null until the grid is refreshed
            // after creation.
            DataGridViewRow? Ligne() => grille.Rows.Cast<DataGridViewRow>().SingleOrDefault(r => (string)r.Cells["Login"].Value == "fatou");

            // La fiche « Nouvel utilisateur » est modale : une minuterie la remplit et clique Créer.
            using var fiche = new System.Windows.Forms.Timer { Interval = 50 };
            // Polls every 50 ms for the visible dialog, and stops itself before acting so that the
            // filling and the click happen once.
            fiche.Tick += (_, _) =>
            {
                var dlg = Application.OpenForms.Cast<Form>().SingleOrDefault(x => x.Text == "Nouvel utilisateur" && x.Visible);
                if (dlg == null) return;
                fiche.Stop();
                // Text boxes are taken in control order. The first three get login, surname and
                // first name, and the sixth and seventh get the same password so that they match.
                // The fourth and fifth stay empty.
                var champs = dlg.Controls.OfType<TextBox>().ToList();
                champs[0].Text = "fatou"; champs[1].Text = "Diallo"; champs[2].Text = "Fatou";
                champs[5].Text = champs[6].Text = "Caisse-2026";
                dlg.Controls.OfType<ComboBox>().Single().SelectedItem = nameof(RoleUtilisateur.Vendeur);
                EcranDeTest.Cliquer(Bouton<Button>(dlg, "Créer"));
            };
            fiche.Start();
            EcranDeTest.Cliquer(Bouton<Button>(tab, "+  Nouvel Utilisateur"));
            await EcranDeTest.Attendre(() => Ligne() != null);

            // A new unit of work on a fresh context reads what was committed to the database.
            var auth = new AuthService(new MobileStore.Data.UnitOfWork.UnitOfWork(b.NouveauContexte()));
            Assert.True((await auth.ConnexionAsync("fatou", "Caisse-2026")).Succes);

            // Le filtre de rôle ne garde que les vendeurs : l'admin quitte la liste.
            EcranDeTest.Controles(tab).OfType<ComboBox>().Single().SelectedItem = nameof(RoleUtilisateur.Vendeur);
            // One row left proves the filter dropped every non-salesperson account, the admin
            // included.
            await EcranDeTest.Attendre(() => grille.Rows.Count == 1 && Ligne() != null);

            // OnCellClick is protected on DataGridView, so it is raised by reflection on the
            // toggle column of the account's row.
            Invoquer(grille, "OnCellClick", new DataGridViewCellEventArgs(grille.Columns["BtnToggle"].Index, Ligne()!.Index));
            await EcranDeTest.Attendre(() => Ligne()?.Cells["Statut"].Value as string == "Inactif");
        });

        var auth = new AuthService(new MobileStore.Data.UnitOfWork.UnitOfWork(b.NouveauContexte()));
        Assert.Equal((false, "Ce compte est désactivé."), await auth.ConnexionAsync("fatou", "Caisse-2026"));
    }

    /// <summary>
    /// With the password fields left empty, clicking Créer must keep the dialog open and show the
    /// required-password label. The test records whether the dialog stayed visible, closes it and
    /// checks that no account was stored.
    /// </summary>
    [Fact]
    public async Task UnCompteSansMotDePasseSaisiNEstPasCree()
    {
        using var b = new BaseDeTest();
        bool refuse = false;
        await new EcranDeTest().Executer(b, () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            using var fiche = new System.Windows.Forms.Timer { Interval = 50 };
            // The handler is async so that it can wait for the dialog's reaction after the click
            // without blocking the UI thread.
            fiche.Tick += async (_, _) =>
            {
                var dlg = Application.OpenForms.Cast<Form>().SingleOrDefault(x => x.Text == "Nouvel utilisateur" && x.Visible);
                if (dlg == null) return;
                fiche.Stop();
                var champs = dlg.Controls.OfType<TextBox>().ToList();
                champs[0].Text = "fatou"; champs[1].Text = "Diallo"; champs[2].Text = "Fatou";
                EcranDeTest.Cliquer(Bouton<Button>(dlg, "Créer"));
                // Stops on whichever comes first: the dialog closing, meaning creation went
                // through, or the error label appearing.
                await EcranDeTest.Attendre(() => !dlg.Visible || dlg.Controls.OfType<Label>().Any(l => l.Text == "Mot de passe requis"));
                refuse = dlg.Visible;
                dlg.Close();
            };
            fiche.Start();
            // Opens the user form directly, with null for the user being created and a refresh
            // callback that does nothing. The timer closes the dialog in either outcome.
            Invoquer(f, "ShowFormUtilisateur", null!, (Func<Task>)(() => Task.CompletedTask));
            return Task.CompletedTask;
        });

        Assert.True(refuse);
        using var db = b.NouveauContexte();
        Assert.DoesNotContain(db.Utilisateurs, u => u.Login == "fatou");
    }

    /// <summary>
    /// The filter must keep only POS rows. The assertions need the test base's audit log to hold
    /// POS entries and other entries, since they require both a non-empty result and fewer rows
    /// than before.
    /// </summary>
    [Fact]
    public async Task LeFiltreModuleDuJournalDAuditNeGardeQueCeModule()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            var tab = new TabPage();
            Invoquer(f, "BuildTabAudit", tab);
            var grille = EcranDeTest.Controles(tab).OfType<DataGridView>().Single();
            int toutes = grille.Rows.Count;

            EcranDeTest.Controles(tab).OfType<ComboBox>().Single().SelectedItem = "POS";
            EcranDeTest.Cliquer(Bouton<Button>(tab, "Filtrer"));

            // Column 3 of the audit grid holds the module name.
            var modules = grille.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[3].Value).ToList();
            Assert.NotEmpty(modules);
            Assert.True(modules.Count < toutes);
            Assert.All(modules, m => Assert.Equal("POS", m));
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Writes a 2,048-byte file into the backup folder that BackupService reports. The backups tab
    /// must list it by name and full path and show that folder.
    /// </summary>
    [Fact]
    public async Task LaListeDesSauvegardesMontreUnBakPoseDansLeDossier()
    {
        using var b = new BaseDeTest();
        // The GUID keeps the name from colliding with other files in that shared folder.
        var nom = $"MobileStoreDB_test_{Guid.NewGuid():N}.bak";
        string chemin = "";
        try
        {
            await new EcranDeTest().Executer(b, async () =>
            {
                var dossier = new BackupService(b.NouveauContexte()).DossierSauvegardes;
                chemin = Path.Combine(dossier, nom);
                File.WriteAllBytes(chemin, new byte[2048]);

                using var f = EcranDeTest.FenetrePrincipale();
                var tab = new TabPage();
                await ((Func<Task>)Invoquer(f, "BuildTabSauvegardes", tab)!)();
                var grille = EcranDeTest.Controles(tab).OfType<DataGridView>().Single();
                Assert.Contains(grille.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells["Fichier"].Value == nom && (string)r.Cells["Path"].Value == chemin);
                Assert.Contains(EcranDeTest.Controles(tab).OfType<Label>(), l => l.Text.Contains(dossier));
            });
        }
        finally { File.Delete(chemin); }
    }

    /// <summary>
    /// The key box is recognised by its MaxLength of 19, which fits 16 characters plus 3
    /// separators. The 10 characters typed are regrouped into blocks of four as ABCD-1234-EF, and
    /// Activer then rejects the key with the 16-character message.
    /// </summary>
    [Fact]
    public async Task UneCleDeLicenceMalFormeeEstRefuseeParLEcran()
    {
        using var b = new BaseDeTest();
        await new EcranDeTest().Executer(b, () =>
        {
            using var f = EcranDeTest.FenetrePrincipale();
            // Shows, on the main window, the licence screen that guards the Rapports module.
            Invoquer(f, "ShowEcranLicence", "Rapports");
            var cle = EcranDeTest.Controles(f).OfType<TextBox>().Single(t => t.MaxLength == 19);
            cle.Text = "ABCD1234EF";
            Assert.Equal("ABCD-1234-EF", cle.Text);
            EcranDeTest.Cliquer(Bouton<Button>(f, "Activer"));
            Assert.Contains(EcranDeTest.Controles(f).OfType<Label>(), l => l.Text == "Entrez une cle valide (16 caracteres)");
            return Task.CompletedTask;
        });
    }
}
