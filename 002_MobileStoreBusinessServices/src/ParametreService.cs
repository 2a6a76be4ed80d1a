/*
 * Reads and writes shop settings as string key/value rows in the Parametres table, with an
 * in-memory dictionary in front of them. The dictionary loads in full on the first read and stays
 * until InvaliderCache or SauvegarderTousAsync drops it. Typed getters parse the cached strings,
 * and typed setters format values so those getters can read them back. A single-key upsert updates
 * the cached entry in place, while a batch save discards the whole cache.
 * ChargerParametresBoutiqueAsync assembles a ParametresBoutique from the cache, and every field
 * falls back to a default when its key is missing.
 */
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MobileStore.Core.Entities;
using MobileStore.Data.Context;
using Microsoft.EntityFrameworkCore;

namespace MobileStore.Business.Services;

public class ParametresBoutique
{
    public string? CheminLogo { get; set; }
    public string NomBoutique { get; set; } = "MOBILE STORE";
    public string Adresse { get; set; } = "Abidjan, Cote d'Ivoire";
    public string Telephone { get; set; } = "";
    public string Email { get; set; } = "";
    public string SiteWeb { get; set; } = "";
    public string RCCM { get; set; } = "";
    public string NINEA { get; set; } = "";
    public string Slogan { get; set; } = "";
    public string MentionsLegales { get; set; } = "";
    public string PiedDePageRecu { get; set; } = "Merci pour votre achat !";
    public bool TVAActive { get; set; } = true;
    /// <summary>
    /// Holds a fraction; the stored setting is a percentage that ChargerParametresBoutiqueAsync
    /// divides by 100.
    /// </summary>
    public decimal TauxTVA { get; set; } = 0.18m;
    public string RegimeFiscal { get; set; } = "Normal";
    public string Devise { get; set; } = "FCFA";
    public string NomGerant { get; set; } = "";
    public decimal RemiseMax { get; set; } = 100m;
    public string DossierExportPDF { get; set; } = "";
}

public class ParametreService
{
    private const string GroupeStock = "Stock";
    private readonly MobileStoreDbContext _db;
    /// <summary>
    /// Null until first loaded; every read helper below assumes EnsureCacheAsync has run.
    /// </summary>
    private Dictionary<string, string>? _cache;

    public ParametreService(MobileStoreDbContext db)
    {
        _db = db;
    }

    // ══════════════════════════════════════════════════════════
    // LECTURE
    // ══════════════════════════════════════════════════════════

    public async Task<string?> GetAsync(string cle)
    {
        await EnsureCacheAsync();
        // Just after SetAsync(cle, null) this returns null, but after a reload the same row reads
        // as "" because EnsureCacheAsync maps null values to empty strings.
        return _cache!.TryGetValue(cle, out var v) ? v : null;
    }

    public async Task<string> GetAsync(string cle, string defaut)
        => await GetAsync(cle) ?? defaut;

    public async Task<bool> GetBoolAsync(string cle, bool defaut = false)
    {
        var v = await GetAsync(cle);
        if (v == null) return defaut;
        var n = v.Trim().ToLowerInvariant();
        // The default applies only when the key is absent; any other stored text, such as "false",
        // "0" or an empty string, gives false.
        return n == "true" || n == "1" || n == "oui" || n == "yes";
    }

    public async Task<decimal> GetDecimalAsync(string cle, decimal defaut = 0m)
    {
        var v = await GetAsync(cle);
        // Uses the invariant culture, so "12.5" parses as 12.5, while a comma is read as a group
        // separator rather than a decimal point.
        return decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
            ? d : defaut;
    }

    public async Task<int> GetIntAsync(string cle, int defaut = 0)
    {
        var v = await GetAsync(cle);
        return int.TryParse(v, out var i) ? i : defaut;
    }

    // ══════════════════════════════════════════════════════════
    // ÉCRITURE (UPSERT)
    // ══════════════════════════════════════════════════════════

    public async Task SetAsync(string cle, string? valeur)
    {
        // Saves at once; Groupe is inferred only when the row is new, so an existing row keeps its
        // group.
        var existant = await _db.Parametres.FirstOrDefaultAsync(p => p.Cle == cle);
        if (existant == null)
        {
            _db.Parametres.Add(new Parametre
            {
                Cle = cle,
                Valeur = valeur,
                Groupe = InfererGroupe(cle)
            });
        }
        else
        {
            existant.Valeur = valeur;
        }
        await _db.SaveChangesAsync();
        // If the cache was never loaded it is left null, and the next read loads the new value
        // from the database.
        if (_cache != null)
        {
            if (valeur == null) _cache.Remove(cle);
            else _cache[cle] = valeur;
        }
    }

    public async Task SetAsync(string cle, bool valeur)
        => await SetAsync(cle, valeur ? "true" : "false");

    public async Task SetAsync(string cle, decimal valeur)
        => await SetAsync(cle, valeur.ToString(CultureInfo.InvariantCulture));

    public async Task SetAsync(string cle, int valeur)
        => await SetAsync(cle, valeur.ToString());

    /// <summary>
    /// Sauvegarde multiple en une seule transaction.
    /// </summary>
    public async Task SauvegarderTousAsync(Dictionary<string, string?> valeurs)
    {
        if (valeurs == null || valeurs.Count == 0) return;
        var cles = valeurs.Keys.ToList();
        // One query fetches every existing row for the given keys, so each key needs no separate
        // lookup.
        var existants = await _db.Parametres.Where(p => cles.Contains(p.Cle)).ToListAsync();

        foreach (var (cle, valeur) in valeurs)
        {
            var ex = existants.FirstOrDefault(p => p.Cle == cle);
            if (ex == null)
            {
                _db.Parametres.Add(new Parametre
                {
                    Cle = cle,
                    Valeur = valeur,
                    Groupe = InfererGroupe(cle)
                });
            }
            else
            {
                ex.Valeur = valeur;
                // Existing rows with a blank group get one, as if they were new.
                if (string.IsNullOrWhiteSpace(ex.Groupe))
                    ex.Groupe = InfererGroupe(cle);
            }
        }
        await _db.SaveChangesAsync();
        // The whole cache is dropped rather than patched, so the next read reloads every key.
        InvaliderCache();
    }

    // ══════════════════════════════════════════════════════════
    // LECTURE TYPÉE — PARAMÈTRES BOUTIQUE
    // ══════════════════════════════════════════════════════════

    public async Task<ParametresBoutique> ChargerParametresBoutiqueAsync()
    {
        // The private helpers below read _cache directly and need it loaded first.
        await EnsureCacheAsync();

        var docsDefault = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        return new ParametresBoutique
        {
            NomBoutique = Get("NomBoutique", "MOBILE STORE"),
            Adresse = Get("AdresseBoutique", "Abidjan, Cote d'Ivoire"),
            Telephone = Get("TelephoneBoutique", "+225 07 00 00 00 00"),
            Email = Get("EmailBoutique", ""),
            SiteWeb = Get("SiteWeb", ""),
            RCCM = Get("RCCM", ""),
            NINEA = Get("NINEA", ""),
            Slogan = Get("Slogan", "Votre partenaire mobile !"),
            MentionsLegales = Get("MentionsLegales", ""),
            PiedDePageRecu = Get("PiedDePageRecu", "Merci pour votre achat !"),
            CheminLogo = GetOrNull("CheminLogo"),
            TVAActive = GetBool("TVAActive", true),

            TauxTVA = GetDecimal("TauxTVA", 18m) / 100m,
            RegimeFiscal = Get("RegimeFiscal", "Normal"),
            Devise = Get("Devise", "FCFA"),
            NomGerant = Get("NomGerant", ""),
            RemiseMax = GetDecimal("RemiseMax", 100m),
            DossierExportPDF = Get("DossierExportPDF", Path.Combine(docsDefault, "MobileStore", "Recus"))
        };
    }

    // ══════════════════════════════════════════════════════════
    // HELPERS
    // ══════════════════════════════════════════════════════════

    private string Get(string cle, string defaut)
        => _cache!.TryGetValue(cle, out var v) && !string.IsNullOrWhiteSpace(v) ? v! : defaut;

    private string? GetOrNull(string cle)
        => _cache!.TryGetValue(cle, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    private bool GetBool(string cle, bool defaut)
    {
        if (!_cache!.TryGetValue(cle, out var v)) return defaut;
        // A key that is present but blank gives false, not the default.
        var n = v.Trim().ToLowerInvariant();
        return n == "true" || n == "1" || n == "oui";
    }

    private decimal GetDecimal(string cle, decimal defaut)
    {
        if (!_cache!.TryGetValue(cle, out var v)) return defaut;
        // A key that is present but blank or unparsable gives the default.
        return decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
            ? d : defaut;
    }

    private async Task EnsureCacheAsync()
    {
        if (_cache != null) return;
        // AsNoTracking keeps these rows out of the change tracker; ToDictionary throws if two rows
        // share a Cle.
        var tous = await _db.Parametres.AsNoTracking().ToListAsync();
        _cache = tous.ToDictionary(p => p.Cle, p => p.Valeur ?? "");
    }

    public void InvaliderCache() => _cache = null;

    private static string InfererGroupe(string cle)
    {
        // Arms are tried in order and Contains is case-sensitive, so AdresseBoutique lands in
        // "Boutique" through the first arm and DossierExportPDF in "PDF" through its "PDF" part.
        return cle switch
        {
            _ when cle.Contains("Boutique") => "Boutique",
            "NomBoutique" or "Slogan" or "SiteWeb" or "RCCM" or "NINEA" or "MentionsLegales" or "PiedDePageRecu" or "CheminLogo" => "Boutique",
            "Devise" or "TauxTVA" or "TVAActive" or "RegimeFiscal" or "RemiseMax" => "Finance",
            _ when cle.Contains(GroupeStock) || cle.Contains("Valorisation") || cle.Contains("Jours") => GroupeStock,
            _ when cle.Contains("Prefixe") => "Numerotation",
            _ when cle.Contains("Tentatives") || cle.Contains("Timeout") => "Securite",
            _ when cle.Contains("PDF") || cle.Contains("Dossier") || cle.Contains("Impression") => "PDF",
            _ => "Divers"
        };
    }
}
