using System.Reflection;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.UI.Forms;
using Xunit;

namespace MobileStore.Tests;

/// <summary>
/// Les écrans du programme sur une base de test : le conteneur de services du démarrage
/// (Program.Configurer) et une fenêtre principale. Une minuterie répond aux fenêtres : boîtes de
/// message lues puis fermées (Oui aux confirmations) — sous Mono, une boîte de message est une
/// fenêtre de l'application — et étapes du scénario (Quand) pour les dialogues modaux. Les tests
/// passent leur corps à SurLeFil.
/// </summary>
public abstract class EcranDeTest : IDisposable
{
    protected readonly BaseDeTest _base = new();
    protected readonly List<string> _messages = new();
    private readonly List<(Func<Form, bool> Quand, Action<Form> Faire)> _scenario = new();
    private System.Windows.Forms.Timer _minuteur = null!;
    protected IServiceProvider _sp = null!;
    protected FormMain _principal = null!;

    protected EcranDeTest() => SurLeFil(() =>
    {
        var program = typeof(FormMain).Assembly.GetType("MobileStore.UI.Program")!;
        program.GetMethod("Configurer")!.Invoke(null, new object[] { BaseDeTest.Fournisseur, _base.ChaineConnexion });
        _sp = (IServiceProvider)program.GetProperty("ServiceProvider")!.GetValue(null);
        _principal = new FormMain(_sp.GetRequiredService<AuthService>());
        _minuteur = new System.Windows.Forms.Timer { Interval = 50 };
        _minuteur.Tick += (_, _) => RepondreAuxFenetres();
        _minuteur.Start();
    });

    public void Dispose()
    {
        SurLeFil(() =>
        {
            _minuteur.Dispose();
            _principal.Dispose();
            (_sp as IDisposable)?.Dispose();
        });
        _base.Dispose();
    }

    // ── Un seul fil pour toutes les fenêtres : Windows Forms sous Mono ne sert les fenêtres que
    //    sur le fil qui en a ouvert une le premier, et xunit passe d'un fil à l'autre. ──

    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Travaux = new();
    private static readonly Thread Fil = Demarrer();

    private static Thread Demarrer()
    {
        var fil = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var travail in Travaux.GetConsumingEnumerable()) travail();
        }) { IsBackground = true };
        fil.SetApartmentState(ApartmentState.STA);
        fil.Start();
        return fil;
    }

    /// <summary>Passe le corps d'un test (ou sa préparation) sur le fil des fenêtres et l'attend.</summary>
    protected static void SurLeFil(Action corps)
    {
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? erreur = null;
        using var fini = new ManualResetEventSlim();
        Travaux.Add(() =>
        {
            try { corps(); }
            catch (Exception ex) { erreur = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
            finally { fini.Set(); }
        });
        fini.Wait();
        erreur?.Throw();
    }

    // ── Écrans ──

    protected Panel Contenu => Champ<Panel>(_principal, "panelContent");

    protected DataGridView Grille(string? chargement = null)
    {
        if (chargement != null) Attendre(Appeler(_principal, chargement));
        return Controles<DataGridView>(Contenu).Single();
    }

    protected Button Bouton(string texte) => Controles<Button>(Contenu).Single(b => b.Text == texte);

    protected static IEnumerable<T> Controles<T>(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(Controles<T>(c)));

    // ── Fenêtres : boîtes de message et scénario ──

    protected void Quand(Func<Form, bool> quand, Action<Form> faire) => _scenario.Add((quand, faire));

    private void RepondreAuxFenetres()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().ToArray())
        {
            var texte = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            if (texte != null)
            {
                if (f.DialogResult != DialogResult.None) continue;
                _messages.Add((string)texte.GetValue(f));
                var boutons = (MessageBoxButtons)f.GetType().GetField("msgbox_buttons", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f);
                f.DialogResult = boutons is MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
                continue;
            }
            foreach (var etape in _scenario.ToArray())
                // Hors de la minuterie : une boîte de message ouverte par l'étape reçoit sa réponse.
                if (etape.Quand(f)) { _scenario.Remove(etape); f.BeginInvoke(new Action(() => etape.Faire(f))); }
        }
    }

    protected static void AttendreQue(Func<bool> condition)
    {
        var limite = DateTime.Now.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.Now < limite, "Délai dépassé");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    protected static void Attendre(object? tache)
    {
        var t = (Task)tache!;
        AttendreQue(() => t.IsCompleted);
        t.GetAwaiter().GetResult();
    }

    protected static object? Appeler(object cible, string methode, params object[] arguments)
    {
        for (var type = cible.GetType(); type != null; type = type.BaseType)
        {
            var m = type.GetMethod(methode, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, arguments.Select(a => a.GetType()).ToArray(), null);
            if (m != null) return m.Invoke(cible, arguments);
        }
        throw new MissingMethodException(cible.GetType().Name, methode);
    }

    protected static T Champ<T>(object cible, string nom)
    {
        for (var type = cible.GetType(); type != null; type = type.BaseType)
        {
            var f = type.GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (f != null) return (T)f.GetValue(cible);
        }
        throw new MissingFieldException(cible.GetType().Name, nom);
    }
}

