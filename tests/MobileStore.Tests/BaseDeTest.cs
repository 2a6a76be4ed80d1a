using MobileStore.Data.Context;
using MobileStore.Data.UnitOfWork;

// Program.ServiceProvider est statique : les tests passent un par un.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MobileStore.Tests;

/// <summary>
/// Une base PostgreSQL neuve par test, créée comme le programme la crée (BaseDeDonnees.Creer),
/// supprimée à la fin. Serveur : MOBILESTORE_TEST_PG, sinon localhost (mot de passe de .ci/run).
/// </summary>
public sealed class BaseDeTest : IDisposable
{
    public const string Fournisseur = "Npgsql";
    public string ChaineConnexion { get; }
    public MobileStoreDbContext Db { get; }
    public UnitOfWork Uow { get; }
    /// <summary>Dossier de fichiers du test (PDF), supprimé avec la base.</summary>
    public string Dossier { get; } = Path.Combine(Path.GetTempPath(), $"mobilestore_test_{Guid.NewGuid():N}");

    public BaseDeTest()
    {
        var serveur = Environment.GetEnvironmentVariable("MOBILESTORE_TEST_PG")
                      ?? "Host=localhost;Username=postgres;Password=mobilestore";
        ChaineConnexion = $"{serveur};Database=mobilestore_test_{Guid.NewGuid():N}";
        Db = NouveauContexte();
        BaseDeDonnees.Creer(Db);
        Uow = new UnitOfWork(Db);
    }

    public MobileStoreDbContext NouveauContexte()
        => new(BaseDeDonnees.Options(Fournisseur, ChaineConnexion));

    public void Dispose()
    {
        Db.Database.EnsureDeleted();
        Db.Dispose();
        if (Directory.Exists(Dossier)) Directory.Delete(Dossier, true);
    }
}
