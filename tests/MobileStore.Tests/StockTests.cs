/*
 * Tests articles, categories, stock movements and IMEI lookup through the program's own forms, run
 * synchronously on EcranDeTest's UI thread. Ecrans reads the program's service provider, starts a
 * 50 ms timer that plays the scenario, and runs the test body. Waits pump Windows messages, so
 * timer ticks, async form loads and message boxes keep moving while the body blocks. Private
 * members of forms are reached by reflection. Movements are checked through fresh contexts by the
 * newest row for an article: type, quantity, and stock before and after.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
using MobileStore.UI.Forms;
using MobileStore.UI.Forms.Articles;
using MobileStore.UI.Forms.Stock;
using Xunit;

namespace MobileStore.Tests;

/// <summary>
/// Articles, catégories, mouvements et dialogues de stock, IMEI : par les écrans et dialogues du
/// programme, sur sa propre base. Les boîtes de message sont lues puis fermées (Oui aux
/// confirmations) ; sous Mono, une boîte de message est une fenêtre de l'application.
/// </summary>
public sealed class StockTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own base, released by Dispose.
    /// </summary>
    private readonly BaseDeTest _base = new();
    /// <summary>
    /// Replaced in Ecrans by the live message list of the EcranDeTest in use.
    /// </summary>
    private List<string> _messages = new();
    /// <summary>
    /// Pending window steps. On each tick every condition is tried against every open form, and a
    /// step is dropped once it matches.
    /// </summary>
    private readonly List<(Func<Form, bool> Quand, Action<Form> Faire)> _scenario = new();
    /// <summary>
    /// Set inside Ecrans, so it is usable only from a test body.
    /// </summary>
    private IServiceProvider _sp = null!;

    public void Dispose() => _base.Dispose();

    /// <summary>Le test tourne sur le fil de l'interface d'EcranDeTest, qui répond aux boîtes de message.</summary>
    private Task Ecrans(Action test)
    {
        // Executer runs the body on its UI thread. The body is synchronous, so the callback
        // returns its completed task only after every wait inside it has finished.
        var ecran = new EcranDeTest();
        _messages = ecran.Messages;
        return ecran.Executer(_base, () =>
        {
            // The program's static ServiceProvider is read by reflection so that forms get the
            // same services the program wires.
            _sp = (IServiceProvider)typeof(FormMain).Assembly.GetType("MobileStore.UI.Program")!.GetProperty("ServiceProvider")!.GetValue(null)!;
            using var minuteur = new System.Windows.Forms.Timer { Interval = 50 };
            // Ticks are handled only while the body pumps messages in AttendreQue or while a modal
            // dialog runs its own loop.
            minuteur.Tick += (_, _) => SuivreLeScenario();
            minuteur.Start();
            test();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// The first article in its category gets reference TEL-&lt;year&gt;-00001. The saved form must
    /// report that reference, and the articles screen must list the article alone.
    /// </summary>
    [Fact]
    public Task UnArticleCreeParSaFicheRecoitSaReferenceEtEstListe() => Ecrans(() =>
    {
        using var fiche = new FormArticle(_sp.GetRequiredService<ArticleService>(), _sp.GetRequiredService<IUnitOfWork>());
        fiche.Show();
        var categories = Champ<ComboBox>(fiche, "cmbCategorie");
        // The brand list fills asynchronously; index 0 shows that loading is done before the
        // fields are set.
        AttendreQue(() => Champ<ComboBox>(fiche, "cmbMarque").SelectedIndex == 0);
        Champ<TextBox>(fiche, "txtDesignation").Text = "Galaxy A15";
        categories.SelectedItem = categories.Items.Cast<Categorie>().Single(c => c.Nom == "Smartphones");
        Attendre(Appeler(fiche, "Enregistrer"));

        var reference = $"TEL-{DateTime.Now.Year}-00001";
        Assert.True(fiche.Saved);
        Assert.Contains($"Article enregistre : {reference}", _messages);

        var ecran = Ecran("LoadArticles");
        var liste = Controles<DataGridView>(ecran).Single();
        var ligne = Assert.Single(liste.Rows.Cast<DataGridViewRow>());
        Assert.Equal(reference, ligne.Cells["Ref"].Value);
        Assert.Equal("Galaxy A15", ligne.Cells["Des"].Value);
    });

    /// <summary>
    /// From zero, an entry of 10 gives 0→10, an exit of 3 gives 10→7, and a loss of 2 gives 7→5.
    /// Each leaves one movement carrying those before and after values.
    /// </summary>
    [Fact]
    public Task EntreeSortieEtPerteBougentLeStockSelonLeurTypeEtLaissentUnMouvement() => Ecrans(() =>
    {
        var articleId = NouvelArticle(0);
        var auth = _sp.GetRequiredService<AuthService>();
        var parametres = _sp.GetRequiredService<ParametreService>();

        Mouvement(new FormEntreeStock(auth, parametres), 10);
        DernierMouvementEst(articleId, TypeMouvement.Entree, 10, 0, 10);
        Mouvement(new FormSortieStock(auth, parametres), 3);
        DernierMouvementEst(articleId, TypeMouvement.Sortie, 3, 10, 7);
        Mouvement(new FormPerteVol(auth, parametres), 2);
        DernierMouvementEst(articleId, TypeMouvement.AjustementPerte, 2, 7, 5);
    });

    /// <summary>
    /// Asking for 5 out of 4 must show the shortage message, keep the dialog from closing with OK,
    /// and leave stock at 4 with no movement. The movements table is empty because creating the
    /// article wrote none.
    /// </summary>
    [Fact]
    public Task UneSortiePlusGrandeQueLeStockEstRefuseeSansMouvement() => Ecrans(() =>
    {
        var articleId = NouvelArticle(4);
        using var dialogue = Mouvement(new FormSortieStock(_sp.GetRequiredService<AuthService>(), _sp.GetRequiredService<ParametreService>()), 5);

        Assert.Contains("Stock insuffisant. Disponible : 4, Demandé : 5", _messages);
        Assert.NotEqual(DialogResult.OK, dialogue.DialogResult);
        using var db = _base.NouveauContexte();
        Assert.Equal(4, db.Articles.Single(a => a.Id == articleId).StockActuel);
        Assert.Empty(db.MouvementsStock);
    });

    /// <summary>
    /// Typing =3 sets the stock to 3 instead of adding 3. From 10 that is a correction of 7, 10→3,
    /// with a motive naming the target.
    /// </summary>
    [Fact]
    public Task LAjustementRapideEgalFixeLeStock() => Ecrans(() =>
    {
        var articleId = NouvelArticle(10);
        var stock = GrilleAjustementRapide();

        stock.Rows[0].Cells["NvQte"].Value = "=3";
        Appeler(stock, "OnCellClick", new DataGridViewCellEventArgs(stock.Columns["BtnSet"].Index, 0));
        AttendreQue(() => Equals(stock.Rows[0].Cells["StockAct"].Value, 3));

        DernierMouvementEst(articleId, TypeMouvement.CorrectionInventaire, 7, 10, 3);
        Assert.Equal("Fixation du stock à 3", DernierMouvement(articleId).Motif);
    });

    /// <summary>
    /// The + button adds one unit as an inventory entry, 10→11.
    /// </summary>
    [Fact]
    public Task LeBoutonPlusUnDeLAjustementRapideAjouteUneUnite() => Ecrans(() =>
    {
        var articleId = NouvelArticle(10);
        var stock = GrilleAjustementRapide();

        Appeler(stock, "OnCellClick", new DataGridViewCellEventArgs(stock.Columns["BtnPlus"].Index, 0));
        AttendreQue(() => Equals(stock.Rows[0].Cells["StockAct"].Value, 11));

        DernierMouvementEst(articleId, TypeMouvement.EntreeInventaire, 1, 10, 11);
    });

    /// <summary>
    /// A sale of 2 outside the grid takes stock to 8 while the grid still shows 10. =3 must work
    /// from the stored 8, so the correction is 5, 8→3, not 7.
    /// </summary>
    [Fact]
    public Task LAjustementRapideEgalFixeLeStockMemeApresUneVenteQueLaGrilleNeMontrePas() => Ecrans(() =>
    {
        var articleId = NouvelArticle(10);
        var stock = GrilleAjustementRapide();
        // Deux vendus ailleurs dans le programme : la grille montre toujours 10.
        Attendre(_sp.GetRequiredService<ArticleService>().UpdateStockAsync(articleId, 2, TypeMouvement.Vente, 1, "Vente", null));

        stock.Rows[0].Cells["NvQte"].Value = "=3";
        Appeler(stock, "OnCellClick", new DataGridViewCellEventArgs(stock.Columns["BtnSet"].Index, 0));
        // Any value other than the displayed 10 means the grid was refreshed after the adjustment.
        AttendreQue(() => !Equals(stock.Rows[0].Cells["StockAct"].Value, 10));

        DernierMouvementEst(articleId, TypeMouvement.CorrectionInventaire, 5, 8, 3);
    });

    /// <summary>
    /// Loading the movements screen again must dispose the grid built the first time.
    /// </summary>
    [Fact]
    public Task LEcranMouvementsReconstruitLibereLAncien() => Ecrans(() =>
    {
        var principal = NouvelEcranPrincipal();
        Attendre(Appeler(principal, "LoadMouvements"));
        var ancienne = Controles<DataGridView>(Champ<Panel>(principal, "panelContent")).First();
        Attendre(Appeler(principal, "LoadMouvements"));
        Assert.True(ancienne.IsDisposed);
    });

    /// <summary>
    /// Giving one article another active article's reference must be refused with a message and
    /// keep the stored reference. The shared unit of work must still be able to save the next
    /// change.
    /// </summary>
    [Fact]
    public Task UneModificationRefuseeLaisseLArticleEnregistreEtLaSauvegardeSuivantePasse() => Ecrans(() =>
    {
        var articleId = NouvelArticle(0);
        // The task is started here and waited on the next line, which keeps the UI thread pumping.
        var autre = JeuDeTest.ArticleAsync(_base, "Galaxy A15", 100000, 0);
        Attendre(autre);
        var uow = _sp.GetRequiredService<IUnitOfWork>();
        using var fiche = new FormArticle(_sp.GetRequiredService<ArticleService>(), uow, articleId);
        fiche.Show();
        var reference = Champ<TextBox>(fiche, "txtReference");
        // The edit form loads the article asynchronously, and a non-empty reference shows that it
        // has arrived.
        AttendreQue(() => reference.Text != "");
        var enregistree = reference.Text;
        reference.Text = autre.Result.Reference;
        Attendre(Appeler(fiche, "Enregistrer"));

        Assert.Contains($"La référence \"{autre.Result.Reference}\" est déjà utilisée par un autre article actif.", _messages);
        var lu = uow.Articles.GetByIdAsync(articleId);
        Attendre(lu);
        Assert.Equal(enregistree, lu.Result!.Reference);
        // A plain category add through the same unit of work must save without the refused edit
        // getting in the way.
        Attendre(uow.Categories.AddAsync(new Categorie { Nom = "Drones", Ordre = 6 }));
        Attendre(uow.SaveChangesAsync());
    });

    /// <summary>
    /// After a 2-unit entry the article is deleted, and the history must still show that movement
    /// with a +2 gap.
    /// </summary>
    [Fact]
    public Task LesMouvementsDUnArticleSupprimeRestentDansLHistorique() => Ecrans(() =>
    {
        var articleId = NouvelArticle(0);
        var articles = _sp.GetRequiredService<ArticleService>();
        Attendre(articles.UpdateStockAsync(articleId, 2, TypeMouvement.Entree, 1, "Arrivage", null));
        Attendre(articles.DeleteAsync(articleId));

        var ecran = Ecran("LoadMouvements");
        var historique = Controles<DataGridView>(ecran).Single(g => g.Columns.Contains("Ecart"));
        AttendreQue(() => historique.Rows.Count == 1);
        Assert.Equal("+2", historique.Rows[0].Cells["Ecart"].Value);
    });

    /// <summary>
    /// With an entry of 5 and an exit of 2 listed, choosing Sortie and clicking Filtrer must leave
    /// only the -2 row.
    /// </summary>
    [Fact]
    public Task LeFiltreParTypeNeGardeQueLesMouvementsDeCeType() => Ecrans(() =>
    {
        var articleId = NouvelArticle(0);
        var articles = _sp.GetRequiredService<ArticleService>();
        Attendre(articles.UpdateStockAsync(articleId, 5, TypeMouvement.Entree, 1, "Arrivage", null));
        Attendre(articles.UpdateStockAsync(articleId, 2, TypeMouvement.Sortie, 1, "Casse", null));
        var ecran = Ecran("LoadMouvements");
        var historique = Controles<DataGridView>(ecran).Single(g => g.Columns.Contains("Ecart"));
        AttendreQue(() => historique.Rows.Count == 2);

        var type = Controles<ComboBox>(ecran).Single(c => c.Items.Contains("Tous les types"));
        type.SelectedItem = type.Items.Cast<object>().Single(i => i.ToString() == "Sortie");
        // The button is clicked by invoking its protected OnClick through reflection.
        Appeler(Controles<Button>(ecran).Single(b => b.Text == "Filtrer"), "OnClick", EventArgs.Empty);
        AttendreQue(() => historique.Rows.Count == 1);
        Assert.Equal("-2", historique.Rows[0].Cells["Ecart"].Value);
    });

    /// <summary>
    /// Deleting a category that still holds an article must be refused with a count of 1, and the
    /// category must stay not soft-deleted. The categories dialog is modal, so the scenario acts on
    /// it once its grid has rows.
    /// </summary>
    [Fact]
    public Task UneCategorieQuiADesArticlesNEstPasSupprimee() => Ecrans(() =>
    {
        NouvelArticle(0);
        var ecran = NouvelEcranPrincipal();
        Quand(f => f.Text == "Gestion des categories" && Controles<DataGridView>(f).Single().Rows.Count > 0, dialogue =>
        {
            var grille = Controles<DataGridView>(dialogue).Single();
            var ligne = grille.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Nom"].Value == "Smartphones");
            // BeginInvoke defers the delete click until the current tick handler returns, so the
            // confirmation it raises does not run inside the scenario loop.
            dialogue.BeginInvoke(new Action(() => Appeler(grille, "OnCellClick", new DataGridViewCellEventArgs(grille.Columns["BtnDel"].Index, ligne.Index))));
            // This step is added while the scenario is being walked. SuivreLeScenario iterates
            // over a copy, so the new step is picked up on a later pass.
            Quand(_ => _messages.Count > 0, _ => dialogue.Close());
        });
        // Returns only after the scenario has closed the dialog.
        Appeler(ecran, "ShowFormCategories");

        Assert.Equal(new[] { "Impossible de supprimer : 1 article(s) dans cette categorie." }, _messages);
        using var db = _base.NouveauContexte();
        Assert.False(db.Categories.Single(c => c.Nom == "Smartphones").EstSupprime);
    });

    /// <summary>
    /// A search for an IMEI that is not in the base must end with a single not-found message.
    /// </summary>
    [Fact]
    public Task UnImeiInconnuNEstPasTrouve() => Ecrans(() =>
    {
        var ecran = Ecran("LoadIMEI");
        Controles<TextBox>(ecran).Single().Text = "359999999999999";
        Appeler(Controles<Button>(ecran).Single(b => b.Text == "Rechercher"), "OnClick", EventArgs.Empty);
        AttendreQue(() => _messages.Count > 0);
        Assert.Equal(new[] { "IMEI non trouvé." }, _messages);
    });

    // ── Données et écrans ──

    private int NouvelArticle(int stock)
    {
        // Every test article gets the same name and price; only the opening stock varies.
        var creation = JeuDeTest.ArticleAsync(_base, "iPhone 13", 400000, stock);
        Attendre(creation);
        return creation.Result.Id;
    }

    private FormMain NouvelEcranPrincipal() => new(_sp.GetRequiredService<AuthService>());

    /// <summary>Construit l'écran (LoadArticles, LoadMouvements…) dans la zone de contenu.</summary>
    private Control Ecran(string chargement)
    {
        var principal = NouvelEcranPrincipal();
        var resultat = Appeler(principal, chargement);
        // Loaders may be synchronous or return a Task, and only a Task is waited on.
        if (resultat is Task t) Attendre(t);
        return Champ<Panel>(principal, "panelContent");
    }

    /// <summary>L'onglet d'ajustement rapide de l'écran Mouvements, ses articles cherchés (Entrée).</summary>
    private DataGridView GrilleAjustementRapide()
    {
        var ecran = Ecran("LoadMouvements");
        // The search box is the one whose parent also holds the RECHERCHER UN ARTICLE label.
        var recherche = Controles<TextBox>(ecran).Single(t => t.Parent?.Controls.OfType<Label>().Any(l => l.Text == "RECHERCHER UN ARTICLE") == true);
        // Enter on an empty search lists the articles. Each test has a single article, so one row
        // is expected.
        Appeler(recherche, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        var stock = Controles<DataGridView>(ecran).Single(g => g.Columns.Contains("NvQte"));
        AttendreQue(() => stock.Rows.Count == 1);
        return stock;
    }

    /// <summary>Choisit le premier article trouvé, saisit la quantité et un motif, valide.</summary>
    private FormMouvement Mouvement(FormMouvement dialogue, int quantite)
    {
        dialogue.Show();
        Champ<TextBox>(dialogue, "txtSearchArticle").Text = "iPhone";
        Attendre(Appeler(dialogue, "SearchArticles"));
        // Column 5 of row 0 picks the first article found.
        Appeler(Champ<DataGridView>(dialogue, "dgvArticles"), "OnCellClick", new DataGridViewCellEventArgs(5, 0));
        Champ<NumericUpDown>(dialogue, "numQuantite").Value = quantite;
        Champ<TextBox>(dialogue, "txtMotif").Text = "Test";
        Attendre(Appeler(dialogue, "ValiderMouvement"));
        return dialogue;
    }

    private MouvementStock DernierMouvement(int articleId)
    {
        using var db = _base.NouveauContexte();
        // The highest Id is the newest movement for that article.
        return db.MouvementsStock.Where(m => m.ArticleId == articleId).OrderByDescending(m => m.Id).First();
    }

    private void DernierMouvementEst(int articleId, TypeMouvement type, int quantite, int avant, int apres)
    {
        var m = DernierMouvement(articleId);
        Assert.Equal((type, quantite, avant, apres), (m.TypeMouvement, m.Quantite, m.StockAvant, m.StockApres));
        using var db = _base.NouveauContexte();
        // The article's stored stock must equal the movement's after value.
        Assert.Equal(apres, db.Articles.Single(a => a.Id == articleId).StockActuel);
    }

    // ── Fenêtres : scénario ──

    private void Quand(Func<Form, bool> quand, Action<Form> faire) => _scenario.Add((quand, faire));

    private void SuivreLeScenario()
    {
        // Both collections are copied first, because an action may open or close forms and add
        // steps. Each step is removed before it runs, so it fires once even if its action pumps
        // messages and another tick arrives.
        foreach (var f in Application.OpenForms.Cast<Form>().ToArray())
            foreach (var etape in _scenario.ToArray())
                if (etape.Quand(f)) { _scenario.Remove(etape); etape.Faire(f); }
    }

    private static void AttendreQue(Func<bool> condition)
    {
        // Gives up after 30 seconds with a failed assertion.
        var limite = DateTime.Now.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.Now < limite, "Délai dépassé");
            // DoEvents lets the UI thread run timer ticks, async continuations and dialog handlers
            // while the condition is polled.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static void Attendre(object? tache)
    {
        // Blocking on the task could hang if its continuations need this thread, so completion is
        // polled while pumping. GetResult then rethrows the task's original exception.
        var t = (Task)tache!;
        AttendreQue(() => t.IsCompleted);
        t.GetAwaiter().GetResult();
    }

    private static object? Appeler(object cible, string methode, params object[] arguments)
    {
        // Walks up the class hierarchy with DeclaredOnly, so protected methods declared on base
        // classes, such as OnClick or OnCellClick, are found.
        for (var type = cible.GetType(); type != null; type = type.BaseType)
        {
            // The overload is chosen by the exact runtime types of the arguments, so every
            // argument must be non-null.
            var m = type.GetMethod(methode, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, arguments.Select(a => a.GetType()).ToArray(), null);
            if (m != null) return m.Invoke(cible, arguments);
        }
        throw new MissingMethodException(cible.GetType().Name, methode);
    }

    private static T Champ<T>(object cible, string nom)
    {
        // Private fields belong to the type that declares them, so each base type is searched in
        // turn.
        for (var type = cible.GetType(); type != null; type = type.BaseType)
        {
            var f = type.GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (f != null) return (T)f.GetValue(cible);
        }
        throw new MissingFieldException(cible.GetType().Name, nom);
    }

    /// <summary>
    /// Yields every descendant of type T depth-first, each parent before its children.
    /// </summary>
    private static IEnumerable<T> Controles<T>(Control parent) where T : Control
        => parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(Controles<T>(c)));
}
