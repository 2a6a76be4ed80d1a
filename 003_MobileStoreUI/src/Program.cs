/*
 * Starts the desktop application. It builds the service container from the MobileStoreDB
 * connection string, then starts two background services. It then loops between a login dialog and
 * the main window. A session ended by disconnecting returns to login, and any other ending leaves
 * the loop. The background services are stopped in finally, however the loop ends.
 */
using System.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MobileStore.Business.Services;
using MobileStore.Core.Interfaces;
using MobileStore.Data.Context;
using MobileStore.UI.Forms;
using MobileStore.UI.Forms.Auth;

namespace MobileStore.UI;

internal static class Program
{
    /// <summary>Le conteneur des services, que les écrans atteignent par ce nom.</summary>
    public static IServiceProvider ServiceProvider { get; private set; } = null!;

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // If the MobileStoreDB entry is absent, reglage is null and this line throws before any
        // window opens.
        var reglage = ConfigurationManager.ConnectionStrings["MobileStoreDB"];
        Configurer(reglage.ProviderName, reglage.ConnectionString);

        // Both are singletons built around the provider itself, so they run across all login
        // sessions.
        var autoBackup = ServiceProvider.GetRequiredService<AutoBackupService>();
        var autoInventaire = ServiceProvider.GetRequiredService<AutoInventaireService>();
        autoBackup.Demarrer();
        autoInventaire.Demarrer();
        try
        {
            var auth = ServiceProvider.GetRequiredService<AuthService>();
            while (true)
            {
                // Cancelling or closing the login dialog ends the application; each successful
                // login builds a fresh FormMain.
                using (var connexion = new FormConnexion(auth))
                    if (connexion.ShowDialog() != DialogResult.OK) break;
                var main = new FormMain(auth);
                Application.Run(main);
                // Only a window closed by disconnecting, with Deconnecte set, goes back to login.
                if (!main.Deconnecte) break;
            }
        }
        finally
        {
            autoBackup.Arreter();
            autoInventaire.Arreter();
        }
    }

    /// <summary>Crée la base si besoin et enregistre chaque service avec les constructeurs qu'il a.</summary>
    public static void Configurer(string fournisseur, string chaineConnexion)
    {
        var options = BaseDeDonnees.Options(fournisseur, chaineConnexion);
        using (var db = new MobileStoreDbContext(options)) BaseDeDonnees.Creer(db);

        var services = new ServiceCollection();
        // Every scope builds its own context from the same options. Services resolved directly
        // from ServiceProvider, as AuthService is in Main, come from the root scope. They and
        // their context therefore live as long as the application.
        services.AddScoped(_ => new MobileStoreDbContext(options));
        services.AddScoped<IUnitOfWork, MobileStore.Data.UnitOfWork.UnitOfWork>();
        services.AddScoped<AuthService>();
        services.AddScoped<ArticleService>();
        services.AddScoped<ClientService>();
        services.AddScoped<VenteService>();
        services.AddScoped<ReparationService>();
        services.AddScoped<InventaireService>();
        services.AddScoped<FournisseurService>();
        services.AddScoped<DepenseService>();
        services.AddScoped<UtilisateurService>();
        services.AddScoped<DashboardService>();
        services.AddScoped<ParametreService>();
        services.AddScoped<ScanProduitService>();
        services.AddScoped<BackupService>();
        services.AddScoped(sp => new RecuPdfService(sp.GetRequiredService<ParametreService>()));
        services.AddScoped(sp => new RapportPdfService(sp.GetRequiredService<IUnitOfWork>(), sp.GetRequiredService<ArticleService>(),
            sp.GetRequiredService<VenteService>(), sp.GetRequiredService<ParametreService>()));
        services.AddSingleton(sp => new AutoBackupService(sp));
        services.AddSingleton(sp => new AutoInventaireService(sp));
        ServiceProvider = services.BuildServiceProvider();
        // App.Services is given the same provider, so both names reach one container.
        App.Services = ServiceProvider;
    }
}
