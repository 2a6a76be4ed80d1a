using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.UI.Forms;

namespace MobileStore.Tests;

/// <summary>
/// Fait tourner le code des écrans comme le programme : un fil STA avec sa boucle de messages,
/// les services de Program sur la base du test, et chaque boîte de message répondue (son texte
/// est gardé dans Messages).
/// </summary>
public sealed class EcranDeTest
{
    private const BindingFlags Prive = BindingFlags.NonPublic | BindingFlags.Instance;

    public List<string> Messages { get; } = new();

    /// <summary>Réponse donnée à une boîte de message selon son texte ; Oui par défaut.</summary>
    public Func<string, DialogResult> Reponse { get; set; } = _ => DialogResult.Yes;

    /// <summary>
    /// Le fil de l'interface, un seul pour tous les tests (le WinForms de Mono ne reprend pas une
    /// boucle de messages sur un second fil) ; sa minuterie répond aux boîtes de message du test en cours.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> Interface = new(() =>
    {
        SynchronizationContext? contexte = null;
        using var pret = new ManualResetEventSlim();
        var fil = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            contexte = SynchronizationContext.Current;
            var repondues = new HashSet<Form>();
            var minuterie = new System.Windows.Forms.Timer { Interval = 50 };
            minuterie.Tick += (_, _) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.GetType().Name == "MessageBoxForm" && f.Visible && repondues.Add(f) && _enCours != null)
                    {
                        var texte = f.GetType().GetField("msgbox_text", Prive)?.GetValue(f) as string ?? f.Text;
                        _enCours.Messages.Add(texte);
                        f.DialogResult = _enCours.Reponse(texte);
                    }
            };
            minuterie.Start();
            pret.Set();
            Application.Run();
        }) { IsBackground = true };
        fil.SetApartmentState(ApartmentState.STA);
        fil.Start();
        pret.Wait();
        return contexte!;
    });

    private static EcranDeTest? _enCours;

    /// <summary>Configure Program sur la base du test, puis lance l'action sur le fil de l'interface.</summary>
    public async Task Executer(BaseDeTest b, Func<Task> action)
    {
        Program.GetMethod("Configurer")!.Invoke(null, new object[] { BaseDeTest.Fournisseur, b.ChaineConnexion });
        _enCours = this;
        var fini = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interface.Value.Post(async _ =>
        {
            try { await action(); fini.SetResult(true); }
            catch (Exception e) { fini.SetException(e); }
        }, null);
        try
        {
            if (await Task.WhenAny(fini.Task, Task.Delay(TimeSpan.FromMinutes(2))) != fini.Task)
                throw new TimeoutException("L'écran n'a pas rendu la main.");
            await fini.Task;
        }
        finally { _enCours = null; }
    }

    /// <summary>Program, le point d'entrée de l'interface (interne à son assemblage).</summary>
    private static readonly Type Program = typeof(FormMain).Assembly.GetType("MobileStore.UI.Program")!;

    /// <summary>Un service du programme, tel que Program.Configurer l'a enregistré.</summary>
    public static T Service<T>() where T : notnull
        => ((IServiceProvider)Program.GetProperty("ServiceProvider")!.GetValue(null)!).GetRequiredService<T>();

    /// <summary>La fenêtre principale, comme Program la crée après la connexion.</summary>
    public static FormMain FenetrePrincipale() => new(Service<AuthService>()) { Size = new Size(1400, 860) };

    /// <summary>Un formulaire de l'interface construit par son constructeur, même s'il n'est pas public.</summary>
    public static Form Formulaire(Type type, params object[] arguments)
        => (Form)Activator.CreateInstance(type, Prive | BindingFlags.Public, null, arguments, null)!;

    /// <summary>Appelle une méthode privée de l'écran (Load…, Valider…, Enregistrer…) ; la tâche rendue dit sa fin.</summary>
    public static Task Appeler(object cible, string methode, params object[] arguments)
        => (Task)cible.GetType().GetMethod(methode, Prive)!.Invoke(cible, arguments)!;

    /// <summary>Un champ privé de l'écran (contrôle, panier, scanner…).</summary>
    public static T Champ<T>(object cible, string nom) => (T)cible.GetType().GetField(nom, Prive)!.GetValue(cible)!;

    /// <summary>Un clic sur un bouton d'une fenêtre non affichée (PerformClick n'agit que sur un bouton visible).</summary>
    public static void Cliquer(Button bouton)
        => typeof(Button).GetMethod("OnClick", Prive)!.Invoke(bouton, new object[] { EventArgs.Empty });

    /// <summary>Attend (en laissant tourner la boucle de messages) que la condition soit vraie.</summary>
    public static async Task Attendre(Func<bool> condition, int secondes = 15)
    {
        var limite = DateTime.Now.AddSeconds(secondes);
        while (!condition())
        {
            if (DateTime.Now > limite) throw new TimeoutException("La condition attendue n'est pas venue.");
            await Task.Delay(50);
        }
    }

    /// <summary>Tous les contrôles sous un parent, en profondeur.</summary>
    public static IEnumerable<Control> Controles(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controles(c)));
}
