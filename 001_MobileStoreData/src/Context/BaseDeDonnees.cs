using Microsoft.EntityFrameworkCore;

namespace MobileStore.Data.Context;

/// <summary>
/// Fournisseur et chaîne de connexion viennent du réglage (App.config, chaîne "MobileStoreDB") :
/// SQL Server en boutique, PostgreSQL (Npgsql) là où SQL Server n'est pas disponible.
/// </summary>
public static class BaseDeDonnees
{
    private static readonly string[] TablesAvecDonneesInitiales = { "Categories", "Marques", "Parametres", "Utilisateurs" };

    public static bool EstPostgreSql(string? fournisseur)
        => fournisseur != null && fournisseur.IndexOf("Npgsql", StringComparison.OrdinalIgnoreCase) >= 0;

    public static DbContextOptions<MobileStoreDbContext> Options(string? fournisseur, string chaineConnexion)
    {
        var builder = new DbContextOptionsBuilder<MobileStoreDbContext>();
        if (EstPostgreSql(fournisseur)) builder.UseNpgsql(chaineConnexion);
        else builder.UseSqlServer(chaineConnexion);
        return builder.Options;
    }

    /// <summary>Crée la base et ses données initiales si elle n'existe pas.</summary>
    public static void Creer(MobileStoreDbContext db)
    {
        if (!db.Database.EnsureCreated() || !db.Database.ProviderName!.Contains("Npgsql")) return;
        // HasData fixe les Id : chaque séquence repart après le plus grand Id semé.
        foreach (var table in TablesAvecDonneesInitiales)
            db.Database.ExecuteSqlRaw($"SELECT setval(pg_get_serial_sequence('\"{table}\"', 'Id'), MAX(\"Id\")) FROM \"{table}\"");
    }
}
