using System.Diagnostics;
using MobileStore.Business.Services;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;

namespace MobileStore.Tests;

/// <summary>Données et outils communs : un vendeur, un article, un dossier PDF, le texte d'un PDF.</summary>
public static class JeuDeTest
{
    public static async Task<Utilisateur> VendeurAsync(BaseDeTest b)
        => await new AuthService(b.Uow).CreerUtilisateurAsync(
            new Utilisateur { Login = "awa", Nom = "Koné", Prenom = "Awa", Role = RoleUtilisateur.Vendeur }, "Secret-2026");

    public static async Task<Article> ArticleAsync(BaseDeTest b, string designation, decimal prixVente, int stock)
        => await new ArticleService(b.Uow).CreateAsync(new Article
        {
            Designation = designation, CategorieId = 1, PrixAchatHT = prixVente * 0.7m, PrixVenteHT = prixVente,
            TauxTVA = 18, StockActuel = stock, StockMinimum = 2
        });

    /// <summary>Règle DossierExportPDF sur un dossier neuf : reçus dedans, rapports dans ../Rapports.</summary>
    public static async Task<string> DossierPdfAsync(BaseDeTest b)
    {
        var dossier = Path.Combine(b.Dossier, "Recus");
        await new ParametreService(b.Db).SetAsync("DossierExportPDF", dossier);
        return dossier;
    }

    /// <summary>Le texte du PDF, mis en page, par pdftotext (poppler-utils).</summary>
    public static string TextePdf(string chemin)
    {
        var p = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{chemin}\" -")
        {
            RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = System.Text.Encoding.UTF8
        })!;
        var texte = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return texte;
    }
}
