/*
 * Writes printable sale receipts and management reports to disk, reading all data through the
 * injected unit of work. A receipt is built twice from the same loaded sale lines, payments and
 * client: once as a fixed-width text file and once as an HTML page, and the HTML path is returned.
 * Each report method queries a repository and turns the records into a header array, one string
 * array per row and a summary line. It then hands these to the shared HTML report builder, which
 * writes a timestamped file and returns its path. The service keeps no state besides the unit of
 * work, so its methods can be called in any order.
 */
using System.Net;
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;

namespace MobileStore.Business.Services;

/// <summary>
/// Each public method writes a new file into a folder chosen by the caller. That folder must
/// already exist, because nothing here creates it.
/// </summary>
public class PdfService
{
    /// <summary>
    /// Every read goes through this unit of work, and nothing here saves changes to it.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public PdfService(IUnitOfWork uow)
    {
        _uow = uow;
    }

    // ===== Recu de Vente (texte + HTML imprimable) =====
    public async Task<string> GenererRecuVenteAsync(Vente vente, string dossierSortie)
    {
        // Path.Combine would read slashes in the invoice number as folder separators, so they are
        // replaced with dashes. The timestamp to the second keeps receipts for the same invoice
        // apart, unless two are generated within the same second.
        var nomFichier = $"Recu_{vente.NumeroFacture.Replace("/", "-")}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
        // This .pdf path serves only as a base name. The .txt and .html outputs get their names
        // from it by replacing the extension, and no file is written under the .pdf name.
        var filePath = Path.Combine(dossierSortie, nomFichier);

        // Charger les lignes de vente
        var lignesQuery = await _uow.LignesVente.FindAsync(l => l.VenteId == vente.Id);
        // The lines and payments are materialised once so that the text and the HTML receipts
        // render from the same lists.
        var lignes = lignesQuery.ToList();

        // Charger les paiements
        var paiementsQuery = await _uow.Paiements.FindAsync(p => p.VenteId == vente.Id);
        var paiements = paiementsQuery.ToList();

        // Charger client
        Client? client = null;
        // An anonymous sale has no ClientId, so the client stays null and both receipts leave out
        // the client row.
        if (vente.ClientId.HasValue)
            client = await _uow.Clients.GetByIdAsync(vente.ClientId.Value);

        // Generer contenu texte
        var content = new List<string>();
        content.Add("========================================");
        content.Add("           MOBILE STORE");
        content.Add("       Gestion de Stock & Ventes");
        content.Add("     Abidjan, Cote d'Ivoire");
        content.Add("========================================");
        content.Add("");
        content.Add($"  RECU DE VENTE N. {vente.NumeroFacture}");
        content.Add($"  Date: {vente.DateVente:dd/MM/yyyy HH:mm}");
        if (client != null)
            content.Add($"  Client: {client.Nom} {client.Prenom}");
        content.Add("----------------------------------------");
        content.Add("  Article              Qte   Prix    Total");
        content.Add("----------------------------------------");

        foreach (var ligne in lignes)
        {
            // Each line needs its own article lookup. If the article is missing, the label Article
            // is shown instead of failing.
            var article = await _uow.Articles.GetByIdAsync(ligne.ArticleId);
            var nom = (article?.Designation ?? "Article").PadRight(20);
            // Padding and then cutting fixes the name column at exactly 20 characters. A
            // 23-character designation keeps its first 20, and a 9-character one gets 11 trailing
            // spaces.
            if (nom.Length > 20) nom = nom[..20];
            // Quantity, unit price and total are right-aligned in 3, 8 and 9 characters so the
            // figures line up under the header row.
            var qte = ligne.Quantite.ToString().PadLeft(3);
            var prix = $"{ligne.PrixUnitaire:N0}".PadLeft(8);
            // The line Remise is applied as a percentage of quantity times unit price. With a
            // decimal Remise of 10, 2 × 150 000 × 0.90 gives 270 000.
            var total = (ligne.Quantite * ligne.PrixUnitaire * (1 - ligne.Remise / 100)).ToString("N0").PadLeft(9);
            content.Add($"  {nom}{qte} {prix} {total}");
            // A serialised item gets an indented IMEI line under its article. An IMEI id that
            // cannot be found adds nothing.
            if (ligne.IMEIId.HasValue)
            {
                var imei = await _uow.IMEIs.GetByIdAsync(ligne.IMEIId.Value);
                if (imei != null) content.Add($"    IMEI: {imei.NumeroIMEI}");
            }
        }

        content.Add("----------------------------------------");
        // The ,12 alignment right-pads each amount into a 12-character field, so the FCFA figures
        // form a column.
        content.Add($"  Sous-total HT:          {vente.MontantHT,12:N0} FCFA");
        content.Add($"  TVA (18%):              {vente.MontantTVA,12:N0} FCFA");
        // The sale-level Remise line appears only when it is positive. The TOTAL TTC line below
        // prints MontantTTC as stored.
        if (vente.Remise > 0) content.Add($"  Remise:                -{vente.Remise,12:N0} FCFA");
        content.Add($"========================================");
        content.Add($"  TOTAL TTC:              {vente.MontantTTC,12:N0} FCFA");
        content.Add($"========================================");
        content.Add("");
        content.Add("  PAIEMENT(S):");
        foreach (var p in paiements)
            content.Add($"    {p.ModePaiement}: {p.Montant:N0} FCFA");
        // The balance is MontantTTC minus the sale Remise minus the amount paid. For example, 300
        // 000 TTC with a 10 000 remise and 250 000 paid leaves 40 000. Zero or any overpayment
        // prints PAYE instead.
        var reste = vente.MontantTTC - vente.Remise - vente.MontantPaye;
        if (reste > 0) content.Add($"  Reste a payer: {reste:N0} FCFA");
        else content.Add("  Statut: PAYE");
        content.Add("");
        content.Add("----------------------------------------");
        content.Add("  Merci pour votre achat !");
        content.Add("  Mobile Store - A bientot");
        content.Add("----------------------------------------");
        content.Add($"  Imprime le {DateTime.Now:dd/MM/yyyy a HH:mm}");

        // The text copy is written first, so an I/O failure here ends the method before any HTML
        // receipt exists.
        await File.WriteAllLinesAsync(filePath.Replace(".pdf", ".txt"), content);

        // Generer version HTML imprimable
        var htmlPath = filePath.Replace(".pdf", ".html");
        // The HTML receipt reuses the lines, payments and client already loaded, but looks up the
        // articles and IMEIs again for each line.
        await GenererRecuHtmlAsync(vente, lignes, paiements, client, htmlPath);

        return htmlPath;
    }

    /// <summary>
    /// Builds a self-contained receipt page with inline CSS. Free-text values are HTML-encoded,
    /// while numbers and dates are formatted straight into the markup.
    /// </summary>
    private async Task GenererRecuHtmlAsync(Vente vente, List<LigneVente> lignes, List<Paiement> paiements, Client? client, string htmlPath)
    {
        var html = new System.Text.StringBuilder();
        html.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
        html.AppendLine("<style>");
        html.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;max-width:400px;margin:20px auto;color:#1a1a2e;font-size:13px}");
        html.AppendLine(".header{text-align:center;border-bottom:2px solid #2e75b6;padding-bottom:12px;margin-bottom:12px}");
        html.AppendLine(".header h1{font-size:20px;color:#2e75b6;margin:0}");
        html.AppendLine(".header p{margin:2px 0;color:#666;font-size:11px}");
        html.AppendLine(".info{margin:10px 0;padding:8px;background:#f8f9fa;border-radius:4px}");
        html.AppendLine(".info span{font-weight:bold}");
        html.AppendLine("table{width:100%;border-collapse:collapse;margin:12px 0}");
        html.AppendLine("th{background:#1b3a5c;color:white;padding:6px 8px;text-align:left;font-size:11px}");
        html.AppendLine("td{padding:5px 8px;border-bottom:1px solid #eee;font-size:12px}");
        html.AppendLine(".total-row{background:#f0f5fa}");
        html.AppendLine(".grand-total{font-size:18px;font-weight:bold;color:#2e75b6;text-align:center;padding:12px;border:2px solid #2e75b6;border-radius:6px;margin:12px 0}");
        html.AppendLine(".payment{background:#e8f5e9;padding:8px;border-radius:4px;margin:8px 0}");
        html.AppendLine(".footer{text-align:center;color:#888;font-size:10px;border-top:1px dashed #ccc;padding-top:10px;margin-top:15px}");
        // When printing, the page widens to full width and hides the print button.
        html.AppendLine("@media print{body{margin:0;max-width:100%}button{display:none}}");
        html.AppendLine("</style></head><body>");

        html.AppendLine("<div class='header'>");
        html.AppendLine("<h1>MOBILE STORE</h1>");
        html.AppendLine("<p>Gestion de Stock & Ventes</p>");
        html.AppendLine("<p>Abidjan, Cote d'Ivoire</p>");
        html.AppendLine("</div>");

        html.AppendLine($"<div class='info'>");
        html.AppendLine($"<div><span>Recu N.:</span> {WebUtility.HtmlEncode(vente.NumeroFacture)}</div>");
        html.AppendLine($"<div><span>Date:</span> {vente.DateVente:dd/MM/yyyy HH:mm}</div>");
        // Unlike the text receipt, this line also shows the client's phone number.
        if (client != null)
            html.AppendLine($"<div><span>Client:</span> {WebUtility.HtmlEncode(client.Nom)} {WebUtility.HtmlEncode(client.Prenom)} - {WebUtility.HtmlEncode(client.Telephone)}</div>");
        html.AppendLine("</div>");

        html.AppendLine("<table><tr><th>Article</th><th>Qte</th><th>P.U.</th><th>Total</th></tr>");
        foreach (var l in lignes)
        {
            var article = await _uow.Articles.GetByIdAsync(l.ArticleId);
            // This uses the same per-line formula as the text receipt, so both versions show the
            // same line totals.
            var total = l.Quantite * l.PrixUnitaire * (1 - l.Remise / 100);
            html.AppendLine($"<tr><td>{WebUtility.HtmlEncode(article?.Designation ?? "?")}</td><td>{l.Quantite}</td><td>{l.PrixUnitaire:N0}</td><td>{total:N0}</td></tr>");
            if (l.IMEIId.HasValue)
            {
                var imei = await _uow.IMEIs.GetByIdAsync(l.IMEIId.Value);
                if (imei != null) html.AppendLine($"<tr><td colspan='4' style='font-size:10px;color:#666'>IMEI: {WebUtility.HtmlEncode(imei.NumeroIMEI)}</td></tr>");
            }
        }
        html.AppendLine("</table>");

        html.AppendLine("<table>");
        html.AppendLine($"<tr class='total-row'><td colspan='3'>Sous-total HT</td><td>{vente.MontantHT:N0} FCFA</td></tr>");
        html.AppendLine($"<tr class='total-row'><td colspan='3'>TVA (18%)</td><td>{vente.MontantTVA:N0} FCFA</td></tr>");
        if (vente.Remise > 0) html.AppendLine($"<tr class='total-row'><td colspan='3'>Remise</td><td>-{vente.Remise:N0} FCFA</td></tr>");
        html.AppendLine("</table>");

        // The displayed total subtracts the sale Remise from MontantTTC, so 300 000 with a 10 000
        // remise shows 280 000.
        html.AppendLine($"<div class='grand-total'>TOTAL: {vente.MontantTTC - vente.Remise:N0} FCFA</div>");

        html.AppendLine("<div class='payment'><strong>Paiement(s):</strong><br>");
        foreach (var p in paiements)
            html.AppendLine($"{WebUtility.HtmlEncode(p.ModePaiement.ToString())}: {p.Montant:N0} FCFA<br>");
        html.AppendLine("</div>");

        html.AppendLine("<div class='footer'>");
        html.AppendLine("<p>Merci pour votre achat !</p>");
        html.AppendLine("<p>Mobile Store - A bientot</p>");
        html.AppendLine($"<p>Imprime le {DateTime.Now:dd/MM/yyyy a HH:mm}</p>");
        html.AppendLine("</div>");

        html.AppendLine("<div style='text-align:center;margin-top:15px'>");
        // window.print opens the browser's print dialog, which is also how the page is saved as
        // PDF.
        html.AppendLine("<button onclick='window.print()' style='padding:10px 30px;background:#2e75b6;color:white;border:none;border-radius:4px;font-size:14px;cursor:pointer'>Imprimer</button>");
        html.AppendLine("</div>");

        html.AppendLine("</body></html>");
        await File.WriteAllTextAsync(htmlPath, html.ToString());
    }

    // ===== Rapports =====
    public async Task<string> GenererRapportStockAsync(string dossier)
    {
        // The Valeur column multiplies stock by weighted average cost, while Prix Achat shows the
        // purchase price, so the two need not agree. For example, 5 units at a CUMP of 120 000 are
        // valued at 600 000.
        var articles = (await _uow.Articles.GetAllActiveAsync()).ToList();
        var titre = "Etat du Stock";
        var prefix = "rapport_stock";
        var colonnes = new[] { "Reference", "Designation", "Categorie", "Marque", "Stock", "Prix Achat", "Valeur" };
        // Categorie shows the raw category id. Marque becomes an empty cell when the brand is
        // null.
        var lignes = articles.Select(a => new[] { a.Reference, a.Designation, a.CategorieId.ToString(), a.Marque?.Nom ?? "", a.StockActuel.ToString(), $"{a.PrixAchatHT:N0}", $"{a.StockActuel * a.CoutMoyenPondere:N0}" }).ToList();
        var resume = $"Total articles: {articles.Count} | Valeur totale: {articles.Sum(a => a.StockActuel * a.CoutMoyenPondere):N0} FCFA";
        return await GenererRapportHtml(titre, dossier, prefix, colonnes, lignes, resume);
    }

    public async Task<string> GenererRapportVentesJourAsync(string dossier)
    {
        var today = DateTime.Today;
        // A sale counts when it is not soft-deleted, is dated on the current local day and is not
        // cancelled. The daily CA sums MontantTTC without deducting any sale-level Remise.
        var ventes = (await _uow.Ventes.FindAsync(v => !v.EstSupprime && v.DateVente.Date == today && v.Statut != StatutVente.Annulee)).ToList();
        var titre = "Ventes Journalieres";
        var colonnes = new[] { "N. Facture", "Client", "Montant TTC", "Paye", "Statut", "Heure" };
        // The client column shows the client id, or Anonyme when no client is set.
        var lignes = ventes.Select(v => new[] { v.NumeroFacture, v.ClientId?.ToString() ?? "Anonyme", $"{v.MontantTTC:N0}", $"{v.MontantPaye:N0}", v.Statut.ToString(), v.DateVente.ToString("HH:mm") }).ToList();
        var resume = $"Total ventes: {ventes.Count} | CA du jour: {ventes.Sum(v => v.MontantTTC):N0} FCFA";
        return await GenererRapportHtml(titre, dossier, "rapport_ventes_jour", colonnes, lignes, resume);
    }

    public async Task<string> GenererRapportVentesMoisAsync(string dossier)
    {
        // The window starts at midnight on the first of the month and has no upper bound, so sales
        // dated later are included as well.
        var debut = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var ventes = (await _uow.Ventes.FindAsync(v => !v.EstSupprime && v.DateVente >= debut && v.Statut != StatutVente.Annulee)).ToList();
        var titre = "Ventes Mensuelles";
        var colonnes = new[] { "N. Facture", "Date", "Client", "Montant TTC", "Statut" };
        var lignes = ventes.Select(v => new[] { v.NumeroFacture, v.DateVente.ToString("dd/MM/yyyy"), v.ClientId?.ToString() ?? "Anonyme", $"{v.MontantTTC:N0}", v.Statut.ToString() }).ToList();
        var resume = $"Total: {ventes.Count} ventes | CA mensuel: {ventes.Sum(v => v.MontantTTC):N0} FCFA";
        return await GenererRapportHtml(titre, dossier, "rapport_ventes_mois", colonnes, lignes, resume);
    }

    public async Task<string> GenererRapportRuptureAsync(string dossier)
    {
        // An article is listed when its stock is at or below its minimum and its status is still
        // EnStock. Ecart is then zero or negative; for example, stock 2 against a minimum of 5
        // gives -3.
        var articles = (await _uow.Articles.FindAsync(a => !a.EstSupprime && a.StockActuel <= a.StockMinimum && a.Statut == StatutArticle.EnStock)).ToList();
        var titre = "Articles en Rupture de Stock";
        var colonnes = new[] { "Reference", "Designation", "Stock Actuel", "Stock Min", "Ecart" };
        var lignes = articles.Select(a => new[] { a.Reference, a.Designation, a.StockActuel.ToString(), a.StockMinimum.ToString(), (a.StockActuel - a.StockMinimum).ToString() }).ToList();
        var resume = $"Total: {articles.Count} articles en rupture ou sous le seuil";
        return await GenererRapportHtml(titre, dossier, "rapport_rupture", colonnes, lignes, resume);
    }

    public async Task<string> GenererRapportCreancesAsync(string dossier)
    {
        // Only clients with a positive balance are listed; zero and credit balances are left out.
        var clients = (await _uow.Clients.FindAsync(c => c.Solde > 0)).ToList();
        var titre = "Creances Clients";
        var colonnes = new[] { "Client", "Telephone", "Solde Du (FCFA)", "Type", "Derniere Visite" };
        // A missing phone becomes an empty cell, and a missing last visit becomes a dash.
        var lignes = clients.Select(c => new[] { $"{c.Nom} {c.Prenom}", c.Telephone ?? "", $"{c.Solde:N0}", c.TypeClient.ToString(), c.DerniereVisite?.ToString("dd/MM/yyyy") ?? "-" }).ToList();
        var resume = $"Total creances: {clients.Sum(c => c.Solde):N0} FCFA sur {clients.Count} clients";
        return await GenererRapportHtml(titre, dossier, "rapport_creances", colonnes, lignes, resume);
    }

    public async Task<string> GenererRapportMouvementsAsync(string dossier, DateTime? debut = null, DateTime? fin = null)
    {
        // The default window runs from midnight 30 days ago up to now. Both ends are inclusive, so
        // an explicit fin at midnight leaves out movements later that day.
        debut ??= DateTime.Today.AddDays(-30);
        fin ??= DateTime.Now;
        var mouvements = await _uow.MouvementsStock.FindAsync(m => m.DateMouvement >= debut && m.DateMouvement <= fin);
        var mouvs = mouvements.OrderByDescending(m => m.DateMouvement).ToList();

        var rows = new List<string[]>();
        foreach (var m in mouvs)
        {
            // Each movement needs its own article lookup, and articles that cannot be found show
            // as ?.
            var article = await _uow.Articles.GetByIdAsync(m.ArticleId);
            rows.Add(new[] { m.DateMouvement.ToString("dd/MM HH:mm"), m.TypeMouvement.ToString(), article?.Designation ?? "?", m.Quantite.ToString(), m.StockAvant.ToString(), m.StockApres.ToString(), m.Motif ?? "" });
        }

        return await GenererRapportHtml("Journal des Mouvements", dossier, "rapport_mouvements", new[] { "Date", "Type", "Article", "Qte", "Avant", "Apres", "Motif" }, rows, $"Total: {mouvs.Count} mouvements du {debut:dd/MM/yyyy} au {fin:dd/MM/yyyy}");
    }

    public async Task<string> GenererRapportReparationsAsync(string dossier)
    {
        var reps = (await _uow.Reparations.GetAllActiveAsync()).ToList();
        var rows = new List<string[]>();
        foreach (var r in reps)
        {
            // Only the client surname is shown, or ? when the client is not found.
            var client = await _uow.Clients.GetByIdAsync(r.ClientId);
            rows.Add(new[] { r.NumeroDossier, client?.Nom ?? "?", r.NumeroIMEI ?? "", r.Statut.ToString(), $"{r.CoutTotal:N0}", r.DateDepot.ToString("dd/MM/yyyy") });
        }
        // "En cours" counts every active file whose status is not Livre.
        return await GenererRapportHtml("Reparations SAV", dossier, "rapport_reparations", new[] { "Dossier", "Client", "IMEI", "Statut", "Cout FCFA", "Date Depot" }, rows, $"Total: {reps.Count} dossiers | En cours: {reps.Count(r => r.Statut != StatutReparation.Livre)}");
    }

    public async Task<string> GenererRapportValorisationAsync(string dossier)
    {
        var articles = (await _uow.Articles.GetAllActiveAsync()).ToList();
        var titre = "Valorisation du Stock";
        var colonnes = new[] { "Reference", "Designation", "Stock", "CUMP", "Valeur Stock" };
        // Only articles with positive stock get a row. The total below still sums every active
        // article, so zero or negative stock counts toward it without appearing in the table.
        var lignes = articles.Where(a => a.StockActuel > 0).Select(a => new[] { a.Reference, a.Designation, a.StockActuel.ToString(), $"{a.CoutMoyenPondere:N0}", $"{a.StockActuel * a.CoutMoyenPondere:N0}" }).ToList();
        var resume = $"Valeur totale: {articles.Sum(a => a.StockActuel * a.CoutMoyenPondere):N0} FCFA | Methode: CUMP";
        return await GenererRapportHtml(titre, dossier, "rapport_valorisation", colonnes, lignes, resume);
    }

    public async Task<string> GenererRapportMargesAsync(string dossier)
    {
        var articles = (await _uow.Articles.GetAllActiveAsync()).ToList();
        var titre = "Marges par Produit";
        var colonnes = new[] { "Reference", "Designation", "Prix Achat", "Prix Vente", "Marge", "Taux %" };
        var lignes = articles.Select(a =>
        {
            var marge = a.PrixVenteHT - a.PrixAchatHT;
            // The rate is markup on the purchase price. Buying at 100 000 and selling at 130 000
            // gives a margin of 30 000 and a rate of 30.0%. A zero or negative purchase price
            // gives 0 instead of dividing.
            var tx = a.PrixAchatHT > 0 ? marge / a.PrixAchatHT * 100 : 0;
            return new[] { a.Reference, a.Designation, $"{a.PrixAchatHT:N0}", $"{a.PrixVenteHT:N0}", $"{marge:N0}", $"{tx:N1}%" };
        }).ToList();
        return await GenererRapportHtml(titre, dossier, "rapport_marges", colonnes, lignes, $"Total articles: {articles.Count}");
    }

    // Helper pour generer un rapport HTML professionnel
    private async Task<string> GenererRapportHtml(string titre, string dossier, string prefix, string[] colonnes, List<string[]> lignes, string resume)
    {
        // The name is the prefix plus a timestamp to the second. Two runs of the same report
        // within one second therefore write the same file, and the later run replaces the earlier
        // one.
        var nomFichier = $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}.html";
        var filePath = Path.Combine(dossier, nomFichier);

        var html = new System.Text.StringBuilder();
        html.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
        html.AppendLine($"<title>{WebUtility.HtmlEncode(titre)} - Mobile Store</title>");
        html.AppendLine("<style>");
        html.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;margin:20px 40px;color:#1a1a2e;font-size:12px}");
        html.AppendLine(".header{display:flex;justify-content:space-between;align-items:center;border-bottom:3px solid #2e75b6;padding-bottom:10px;margin-bottom:15px}");
        html.AppendLine(".header h1{color:#2e75b6;font-size:22px;margin:0}");
        html.AppendLine(".header .meta{text-align:right;color:#666;font-size:11px}");
        html.AppendLine(".resume{background:#f0f5fa;padding:10px 15px;border-radius:4px;margin-bottom:15px;font-weight:bold;color:#1b3a5c}");
        html.AppendLine("table{width:100%;border-collapse:collapse;margin:10px 0}");
        html.AppendLine("th{background:#1b3a5c;color:white;padding:8px 10px;text-align:left;font-size:11px;white-space:nowrap}");
        html.AppendLine("td{padding:6px 10px;border-bottom:1px solid #e8e8e8;font-size:11px}");
        html.AppendLine("tr:nth-child(even){background:#f9fafb}");
        html.AppendLine("tr:hover{background:#e3f2fd}");
        html.AppendLine(".footer{text-align:center;color:#999;font-size:10px;margin-top:20px;border-top:1px solid #ddd;padding-top:10px}");
        html.AppendLine("@media print{body{margin:10px}button{display:none}.header{border-bottom:2px solid #000}.resume{background:#eee}}");
        html.AppendLine("</style></head><body>");

        html.AppendLine("<div class='header'>");
        html.AppendLine($"<div><h1>{WebUtility.HtmlEncode(titre)}</h1><p style='margin:2px 0;color:#666'>Mobile Store - Abidjan</p></div>");
        html.AppendLine($"<div class='meta'><div>Genere le {DateTime.Now:dd/MM/yyyy}</div><div>a {DateTime.Now:HH:mm}</div></div>");
        html.AppendLine("</div>");

        // The print button leaves PDF output to the browser's print dialog, and the print style
        // above hides the button on paper.
        html.AppendLine("<div style='margin-bottom:10px'><button onclick='window.print()' style='padding:8px 24px;background:#2e75b6;color:white;border:none;border-radius:4px;font-size:12px;cursor:pointer'>Imprimer / PDF</button></div>");
        // The summary, the headers and every cell are HTML-encoded here, so callers pass plain
        // text.
        html.AppendLine($"<div class='resume'>{WebUtility.HtmlEncode(resume)}</div>");

        html.AppendLine("<table><tr>");
        foreach (var col in colonnes) html.AppendLine($"<th>{WebUtility.HtmlEncode(col)}</th>");
        html.AppendLine("</tr>");
        // Each row emits as many cells as its array holds, with no check against the header count.
        // Callers must therefore keep each row array aligned with colonnes.
        foreach (var ligne in lignes)
        {
            html.Append("<tr>");
            foreach (var cell in ligne) html.Append($"<td>{WebUtility.HtmlEncode(cell)}</td>");
            html.AppendLine("</tr>");
        }
        html.AppendLine("</table>");

        html.AppendLine($"<div class='footer'>Mobile Store - Rapport {WebUtility.HtmlEncode(titre)} - {DateTime.Now:dd/MM/yyyy HH:mm}</div>");
        html.AppendLine("</body></html>");

        await File.WriteAllTextAsync(filePath, html.ToString());
        return filePath;
    }
}
