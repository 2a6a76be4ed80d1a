/*
 * Makes, lists, restores and deletes native SQL Server `.bak` backups in a fixed folder. Each
 * `.bak` has a `.txt` companion whose "Description :" line `ListerSauvegardes` reads back.
 * `SauvegarderAsync` runs BACKUP through the EF Core context and then writes the companion file.
 * `RestaurerAsync` opens its own connection to master, forces single-user mode, restores and
 * returns the database to multi-user. Connections and parameters come from the context's provider
 * factory.
 */
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using MobileStore.Data.Context;

namespace MobileStore.Business.Services
{
    public class BackupService
    {
        private readonly MobileStoreDbContext _db;
        private readonly string _dossierSauvegardes;

        public BackupService(MobileStoreDbContext db)
        {
            _db = db;
            // Dossier dédié aux sauvegardes SQL Server (accessible par le service SQL)
            _dossierSauvegardes = @"C:\MobileStore_Backups";
            // Creating the folder up front lets listing, backup and opening the folder all assume
            // it exists.
            Directory.CreateDirectory(_dossierSauvegardes);
        }

        // Connexions, commandes et paramètres viennent du fournisseur de la base (SQL Server, ou
        // PostgreSQL qui en tient lieu ici : BACKUP et RESTORE y échouent avec l'erreur du serveur).
        private DbProviderFactory Fabrique => DbProviderFactories.GetFactory(_db.Database.GetDbConnection());

        /// <summary>
        /// Parameters come from the provider's factory so they match the connection type that
        /// `ExecuteSqlRawAsync` and the restore commands run on.
        /// </summary>
        private DbParameter Parametre(string nom, object valeur)
        {
            var p = Fabrique.CreateParameter()!;
            p.ParameterName = nom;
            p.Value = valeur;
            return p;
        }

        private static DbCommand Commande(string sql, DbConnection conn)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            return cmd;
        }

        // ==================== SAUVEGARDE SQL SERVER ====================
        public async Task<string> SauvegarderAsync(string? description = null)
        {
            // File names have one-second resolution. Two backups in the same second target the
            // same file, and `INIT` overwrites it.
            var dateStr = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var fileName = $"MobileStoreDB_{dateStr}.bak";
            var filePath = Path.Combine(_dossierSauvegardes, fileName);

            // Commande SQL de sauvegarde native
            var sql = @"
                BACKUP DATABASE [MobileStoreDB] 
                TO DISK = @chemin 
                WITH FORMAT, 
                     INIT, 
                     NAME = @nom,
                     DESCRIPTION = @description,
                     STATS = 10";

            // The database name in the BACKUP text is fixed, while path, name and description are
            // bound as parameters.
            await _db.Database.ExecuteSqlRawAsync(sql,
                Parametre("@chemin", filePath),
                Parametre("@nom", $"MobileStore Sauvegarde {dateStr}"),
                Parametre("@description", description ?? "Sauvegarde manuelle"));

            // Créer aussi un fichier .txt avec les métadonnées
            var txtPath = filePath.Replace(".bak", ".txt");
            var info = new List<string>
            {
                "MOBILE STORE - Information de sauvegarde",
                "=========================================",
                $"Date : {DateTime.Now:dd/MM/yyyy HH:mm:ss}",
                $"Fichier : {fileName}",
                $"Description : {description ?? "Sauvegarde manuelle"}",
                $"Taille : {new FileInfo(filePath).Length / 1024.0 / 1024.0:N2} Mo",
                "Base : MobileStoreDB",
                "Serveur : .\\SQLEXPRESS",
                "",
                "Pour restaurer : utiliser le bouton Restaurer",
                "dans Administration > Sauvegardes"
            };
            await File.WriteAllLinesAsync(txtPath, info);

            return filePath;
        }

        // ==================== RESTAURATION SQL SERVER ====================
        public async Task RestaurerAsync(string fichierBak)
        {
            if (!File.Exists(fichierBak))
                throw new FileNotFoundException("Fichier de sauvegarde introuvable.", fichierBak);

            // The extension is checked without regard to case, so ".BAK" is accepted.
            if (!fichierBak.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Le fichier doit etre un .bak (sauvegarde SQL Server).");

            // 1. Extraire le nom de la base depuis la chaîne de connexion
            var connBuilder = Fabrique.CreateConnectionStringBuilder()!;
            connBuilder.ConnectionString =
                _db.Database.GetDbConnection().ConnectionString ?? throw new InvalidOperationException("Connection string introuvable.");

            // The name cannot be a parameter inside brackets in ALTER or RESTORE. Doubling "]"
            // keeps a name such as "a]b" inside the quoted identifier as [a]]b].
            var dbName = (string)connBuilder["Database"];
            var dbNameSql = dbName.Replace("]", "]]");
            // Changer de base pour 'master' pour pouvoir restaurer
            connBuilder["Database"] = "master";
            var masterConn = connBuilder.ConnectionString;

            // 2. Fermer toutes les connexions sur la base et restaurer via master
            using var conn = Fabrique.CreateConnection()!;
            conn.ConnectionString = masterConn;
            await conn.OpenAsync();

            // Mettre la base en mode SINGLE_USER (kill les connexions)
            var killSql = $@"
                IF EXISTS (SELECT 1 FROM sys.databases WHERE name = @dbName)
                BEGIN
                    ALTER DATABASE [{dbNameSql}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
                END";
            // `ROLLBACK IMMEDIATE` rolls back other sessions' open transactions and disconnects
            // them, so RESTORE gets exclusive access. The `IF EXISTS` guard skips this when the
            // database is absent.
            using (var cmd1 = Commande(killSql, conn))
            {
                cmd1.Parameters.Add(Parametre("@dbName", dbName));
                cmd1.CommandTimeout = 120;
                await cmd1.ExecuteNonQueryAsync();
            }

            // 3. Restaurer depuis le fichier .bak
            var restoreSql = $@"
                RESTORE DATABASE [{dbNameSql}] 
                FROM DISK = @fichier 
                WITH REPLACE, 
                     STATS = 10";

            try
            {
                using (var cmd2 = Commande(restoreSql, conn))
                {
                    cmd2.Parameters.Add(Parametre("@fichier", fichierBak));
                    // Restoring a large database can take minutes, hence a longer timeout than the
                    // single-user switch.
                    cmd2.CommandTimeout = 300;
                    await cmd2.ExecuteNonQueryAsync();
                }
            }
            finally
            {
                // 4. Remettre en MULTI_USER, même si la restauration échoue
                var setMultiSql = $"ALTER DATABASE [{dbNameSql}] SET MULTI_USER;";
                using var cmd3 = Commande(setMultiSql, conn);
                await cmd3.ExecuteNonQueryAsync();
            }
        }

        // ==================== LISTER ====================
        public List<BackupInfo> ListerSauvegardes()
        {
            // An empty list is returned when the folder is missing. Backups come newest first by
            // creation time, which the auto-backup pruning does not depend on since it sorts
            // again.
            var backups = new List<BackupInfo>();

            if (!Directory.Exists(_dossierSauvegardes))
                return backups;

            foreach (var filePath in Directory.GetFiles(_dossierSauvegardes, "*.bak")
                .OrderByDescending(f => File.GetCreationTime(f)))
            {
                var info = new FileInfo(filePath);
                var txtPath = filePath.Replace(".bak", ".txt");
                // Stays empty when the `.txt` companion or its "Description :" line is absent.
                var description = "";

                if (File.Exists(txtPath))
                {
                    var lignes = File.ReadAllLines(txtPath);
                    var descLine = lignes.FirstOrDefault(l => l.StartsWith("Description :"));
                    if (descLine != null)
                        description = descLine.Replace("Description : ", "");
                }

                backups.Add(new BackupInfo
                {
                    CheminFichier = filePath,
                    NomFichier = info.Name,
                    DateCreation = info.CreationTime,
                    TailleMo = Math.Round(info.Length / 1024.0 / 1024.0, 2),
                    Description = description
                });
            }

            return backups;
        }

        // ==================== SUPPRIMER ====================
        public void SupprimerSauvegarde(string fichierBak)
        {
            if (File.Exists(fichierBak))
                File.Delete(fichierBak);

            var txtPath = fichierBak.Replace(".bak", ".txt");
            if (File.Exists(txtPath))
                File.Delete(txtPath);
        }

        public void OuvrirDossier()
        {
            if (Directory.Exists(_dossierSauvegardes))
            {
                // Shell execution hands the folder path to the desktop shell, which opens it in
                // the file browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _dossierSauvegardes,
                    UseShellExecute = true
                });
            }
        }

        public string DossierSauvegardes => _dossierSauvegardes;
    }

    /// <summary>
    /// Built only by `ListerSauvegardes`. `CheminFichier` is the value to pass back to
    /// `SupprimerSauvegarde` or `RestaurerAsync`.
    /// </summary>
    public class BackupInfo
    {
        public string CheminFichier { get; set; } = "";
        public string NomFichier { get; set; } = "";
        public DateTime DateCreation { get; set; }
        public double TailleMo { get; set; }
        public string Description { get; set; } = "";
    }
}
