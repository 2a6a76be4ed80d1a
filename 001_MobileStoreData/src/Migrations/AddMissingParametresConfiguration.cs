using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace MobileStore.Data.Migrations
{
    /// <summary>
    /// Migration corrective : insère / aligne les données de configuration d'entreprise
    /// et de fiscalité en table Parametres.
    ///
    /// Plusieurs clés (TVAActive, RegimeFiscal, RemiseMax, SiteWeb, RCCM, NINEA, Slogan,
    /// MentionsLegales, PiedDePageRecu, CheminLogo, etc.) sont ajoutées si elles
    /// manquent en base, et TauxTVA est aligné sur 18 s'il vaut encore '0,18' ou '0.18'.
    ///
    /// IDEMPOTENT : chaque INSERT est conditionné par un NOT EXISTS, et l'UPDATE du TauxTVA
    /// est filtré pour ne toucher que les valeurs '0,18' ou '0.18' (donc sans effet si
    /// un administrateur a déjà saisi 18 via la page Paramètres).
    /// Sans risque sur une base déjà peuplée.
    ///
    /// Le Down() ne supprime QUE les clés ajoutées ici ; il ne touche pas à TauxTVA afin
    /// de ne pas perdre une saisie locale postérieure.
    /// </summary>
    public class AddMissingParametresConfiguration : Migration
    {
        /// <summary>
        /// Each Sql call is its own statement, and every INSERT is guarded by its key, so running
        /// Up again leaves existing rows and their values unchanged. The TauxTVA update runs last
        /// and matches only the exact texts '0.18' and '0,18'. For example, '0.18' becomes '18', a
        /// value 100 times larger, while '18' or '20' stays as it is.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ══════════════════════════════════════════════════════════════════
            // PARAMÈTRES FINANCIERS (groupe Finance) — TVA / remise.
            // TauxTVA n'est PAS inséré ici ; on l'aligne juste sur 18 plus bas.
            // ══════════════════════════════════════════════════════════════════
            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'TVAActive')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'TVAActive', N'true', NULL, N'Finance');");

            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'RegimeFiscal')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'RegimeFiscal', N'Normal', NULL, N'Finance');");

            // Valeur is text, so the limit is stored as N'100' and not as a number.
            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'RemiseMax')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'RemiseMax', N'100', NULL, N'Finance');");

            // ══════════════════════════════════════════════════════════════════
            // IDENTITÉ BOUTIQUE (groupe Boutique)
            // ══════════════════════════════════════════════════════════════════
            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'SiteWeb')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'SiteWeb', N'', NULL, N'Boutique');");

            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'RCCM')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'RCCM', N'', NULL, N'Boutique');");

            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'NINEA')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'NINEA', N'', NULL, N'Boutique');");

            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'Slogan')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'Slogan', N'Votre partenaire mobile !', NULL, N'Boutique');");

            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'MentionsLegales')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'MentionsLegales', N'', NULL, N'Boutique');");

            // ══════════════════════════════════════════════════════════════════
            // REÇU / IMPRESSION (groupe Boutique)
            // ══════════════════════════════════════════════════════════════════
            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'PiedDePageRecu')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'PiedDePageRecu', N'Merci pour votre achat !', NULL, N'Boutique');");

            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'CheminLogo')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'CheminLogo', N'', NULL, N'Boutique');");

            // ══════════════════════════════════════════════════════════════════
            // PDF / EXPORT (groupe PDF)
            // ══════════════════════════════════════════════════════════════════
            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'DossierExportPDF')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'DossierExportPDF', N'C:\MobileStore\PDF', NULL, N'PDF');");

            // The C# string is verbatim and T-SQL does not escape backslashes in N'...' literals,
            // so the path is stored exactly as written.
            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'DossierSauvegardes')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'DossierSauvegardes', N'C:\MobileStore\Backups', NULL, N'PDF');");

            // This flag is stored as the text 'false', in the same way as TVAActive's 'true'. It
            // is not a bit column.
            migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM Parametres WHERE Cle = N'ImpressionAutoRecu')
                  INSERT INTO Parametres (Cle, Valeur, Description, Groupe)
                  VALUES (N'ImpressionAutoRecu', N'false', NULL, N'PDF');");

            // ══════════════════════════════════════════════════════════════════
            // ALIGNEMENT TauxTVA → 18 (au lieu de '0,18').
            // On ne touche QUE les valeurs identifiées comme l'ancien seed.
            // Si la valeur est déjà différente, on n'y touche pas.
            // ══════════════════════════════════════════════════════════════════
            migrationBuilder.Sql(@"UPDATE Parametres
                  SET Valeur = N'18'
                  WHERE Cle = N'TauxTVA' AND Valeur IN (N'0.18', N'0,18');");
        }

        /// <summary>
        /// Each DELETE matches on the key alone, so it removes a row with that key whatever its
        /// value and whether or not Up inserted it. TauxTVA is not in the list, so after a rollback
        /// it keeps '18' and is not set back to '0.18'.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // On supprime strictement les clés ajoutées ici. TauxTVA est laissé tel quel.
            foreach (string cle in new[]
            {
                "TVAActive", "RegimeFiscal", "RemiseMax",
                "SiteWeb", "RCCM", "NINEA", "Slogan", "MentionsLegales",
                "PiedDePageRecu", "CheminLogo",
                "DossierExportPDF", "DossierSauvegardes", "ImpressionAutoRecu",
            })
            {
                // The key is pasted into the SQL text as is, so any key added to the list must not
                // contain a single quote.
                migrationBuilder.Sql(
                    $"DELETE FROM Parametres WHERE Cle = N'{cle}';");
            }
        }
    }
}
