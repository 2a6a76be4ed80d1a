/*
 * Stores, checks and creates a time-limited licence kept as one line of text in a file under the
 * user's local application data folder. A key from GenererCleExterne packs an expiry hour and a
 * short hash of it. ActiverLicence decodes that key with DecoderCle and writes the file.
 * ActiverDirectement writes the file straight away and returns the matching key. VerifierLicence
 * reads the file back and recomputes its signature with CalculerCle. The dates must survive that
 * round trip unchanged for the signature to match.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MobileStore.Business.Services;

/// <summary>
/// Result of VerifierLicence: the dates are filled only once the file parses and its signature
/// matches, and CleActive only when the licence is still active.
/// </summary>
public class LicenceInfo
{
    public bool EstActive { get; set; }
    public DateTime? DateActivation { get; set; }
    public DateTime? DateExpiration { get; set; }
    public int JoursRestants { get; set; }
    public string? CleActive { get; set; }
    public string Message { get; set; } = "";
}

public class LicenceService
{
    private readonly string _fichierLicence;

    public const int TARIF_MENSUEL = 3000;
    public const string DEVISE = "FCFA";
    public const string LIEN_PAIEMENT = "https://pay.wave.com/m/YOUR_MERCHANT_ID/c/ci/?amount=3000";
    public const string NOM_EDITEUR = "Nexora Logiciels";
    public const string CONTACT_EDITEUR = "+225 00 00 00 00 00";
    public const string WHATSAPP_EDITEUR = "https://wa.me/2250000000000";

    /// <summary>
    /// Mixed into CalculerCle, so the stored signature depends on this value as well as on both
    /// dates.
    /// </summary>
    private readonly string _cleSecrete = "YOUR-LICENCE-SECRET";

    public LicenceService()
    {
        // CreateDirectory does nothing if the folder already exists, so building the service twice
        // is harmless.
        var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MobileStore");
        Directory.CreateDirectory(dossier);
        _fichierLicence = Path.Combine(dossier, "licence.dat");
    }

    // ══════════════════════════════════════════════════════════
    // VÉRIFICATION
    // ══════════════════════════════════════════════════════════

    public LicenceInfo VerifierLicence()
    {
        try
        {
            if (!File.Exists(_fichierLicence))
                return new LicenceInfo { EstActive = false, Message = "Aucune licence activee" };

            // The file is "signature|activation|expiration|…" as written by ActiverLicence or
            // ActiverDirectement; at least three fields are required.
            var parties = File.ReadAllText(_fichierLicence).Trim().Split('|');
            if (parties.Length < 3)
                return new LicenceInfo { EstActive = false, Message = "Fichier licence corrompu" };

            var cle = parties[0];
            // The dates were written as yyyy-MM-dd HH:mm:ss, so they parse back to whole seconds,
            // which is the precision CalculerCle formats them with.
            if (!DateTime.TryParse(parties[1], out var activation) || !DateTime.TryParse(parties[2], out var expiration))
                return new LicenceInfo { EstActive = false, Message = "Dates licence invalides" };

            // Editing either date in the file changes the recomputed signature, so the stored one
            // no longer matches.
            var attendue = CalculerCle(activation, expiration);
            if (cle != attendue)
                return new LicenceInfo { EstActive = false, Message = "Cle de licence invalide" };

            if (DateTime.Now > expiration)
            {
                var joursExpires = (DateTime.Now - expiration).Days;
                return new LicenceInfo
                {
                    EstActive = false,
                    DateActivation = activation,
                    DateExpiration = expiration,
                    JoursRestants = 0,
                    Message = $"Licence expiree depuis {joursExpires} jour(s)"
                };
            }

            // TimeSpan.Days truncates, so 4 days 23 hours left reports 4, and under one day
            // reports 0 while the licence is still active.
            var restants = (expiration - DateTime.Now).Days;
            return new LicenceInfo
            {
                EstActive = true,
                DateActivation = activation,
                DateExpiration = expiration,
                JoursRestants = restants,
                CleActive = FormatCleAffichage(cle),
                Message = $"Licence active — {restants} jour(s) restant(s)"
            };
        }
        catch (Exception ex)
        {
            return new LicenceInfo { EstActive = false, Message = "Erreur verification : " + ex.Message };
        }
    }

    public bool ExpireBientot()
    {
        var info = VerifierLicence();
        // Counts 0 to 5 remaining days, so it also warns on the last partial day; an expired or
        // invalid licence returns false.
        return info.EstActive && info.JoursRestants <= 5;
    }

    // ══════════════════════════════════════════════════════════
    // ACTIVATION
    // ══════════════════════════════════════════════════════════

    public bool ActiverLicence(string cle)
    {
        // The key is uppercased because the hash parts are uppercase hex, and the dashes and
        // spaces from the display format are removed.
        cle = cle.Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");
        if (cle.Length < 8) return false;

        try
        {
            var expiration = DecoderCle(cle);
            // A key that fails its hash check, or whose encoded hour has already passed, writes
            // nothing.
            if (!expiration.HasValue || expiration.Value <= DateTime.Now) return false;

            var activation = DateTime.Now;
            var signature = CalculerCle(activation, expiration.Value);
            var machine = GetMachineId();
            // The activation time gets a fresh signature, so one key activated twice produces
            // different files with the same expiry.
            var contenu = $"{signature}|{activation:yyyy-MM-dd HH:mm:ss}|{expiration.Value:yyyy-MM-dd HH:mm:ss}|{machine}";
            File.WriteAllText(_fichierLicence, contenu);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the exact expiration, but the returned key only encodes it to the hour, so decoding
    /// that key gives HH:59:59 rather than this value.
    /// </summary>
    public string ActiverDirectement(int dureeJours = 30)
    {
        var activation = DateTime.Now;
        var expiration = DateTime.Now.AddDays(dureeJours);
        var signature = CalculerCle(activation, expiration);
        var machine = GetMachineId();
        var contenu = $"{signature}|{activation:yyyy-MM-dd HH:mm:ss}|{expiration:yyyy-MM-dd HH:mm:ss}|{machine}";
        File.WriteAllText(_fichierLicence, contenu);
        return GenererCleExterne(expiration);
    }

    // ══════════════════════════════════════════════════════════
    // CLÉS
    // ══════════════════════════════════════════════════════════

    public static string GenererCle(int dureeJours = 30)
        => GenererCleExterne(DateTime.Now.AddDays(dureeJours));

    public static string GenererCleExterne(DateTime dateExpiration)
    {
        var code = dateExpiration.ToString("yyMMddHH");
        var source = "EDITEUR-" + code + "-CLE-MS";
        byte[] hash;
        using (var sha = SHA256.Create())
        {
            hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
        }
        var signature = BitConverter.ToString(hash).Replace("-", "").Substring(0, 8);
        var complet = code + signature;
        return $"{complet.Substring(0, 4)}-{complet.Substring(4, 4)}-{complet.Substring(8, 4)}-{complet.Substring(12, 4)}";
    }

    private DateTime? DecoderCle(string cle)
    {
        try
        {
            cle = cle.Replace("-", "").Replace(" ", "").ToUpperInvariant();
            // Exactly 16 characters are required, matching what GenererCleExterne produces once
            // dashes are removed.
            if (cle.Length != 16) return null;

            var code = cle.Substring(0, 8);
            var signature = cle.Substring(8, 8);
            var source = "EDITEUR-" + code + "-CLE-MS";
            byte[] hash;
            using (var sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
            }
            var attendue = BitConverter.ToString(hash).Replace("-", "").Substring(0, 8);
            if (signature != attendue) return null;

            // The two-digit year is offset by 2000; an out-of-range month, day or hour makes the
            // DateTime constructor throw, and the catch returns null.
            var annee = 2000 + int.Parse(code.Substring(0, 2));
            var mois = int.Parse(code.Substring(2, 2));
            var jour = int.Parse(code.Substring(4, 2));
            var heure = int.Parse(code.Substring(6, 2));
            // Minutes and seconds are set to 59, so the key stays valid until the end of its
            // encoded hour.
            return new DateTime(annee, mois, jour, heure, 59, 59);
        }
        catch
        {
            return null;
        }
    }

    private string CalculerCle(DateTime activation, DateTime expiration)
    {
        var source = $"{_cleSecrete}|{activation:yyyyMMddHHmmss}|{expiration:yyyyMMddHHmmss}";
        byte[] hash;
        using (var sha = SHA256.Create())
        {
            hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
        }
        // 32 hex characters are the first 16 bytes of the SHA-256 hash.
        return BitConverter.ToString(hash).Replace("-", "").Substring(0, 32);
    }

    // ══════════════════════════════════════════════════════════
    // HELPERS
    // ══════════════════════════════════════════════════════════

    private static string GetMachineId()
    {
        try
        {
            return Environment.MachineName + "-" + Environment.UserName;
        }
        catch
        {
            // Returned if reading the machine or user name throws.
            return "UNKNOWN";
        }
    }

    private static string FormatCleAffichage(string cle)
    {
        // A 32-character signature shows as its first 4 characters, "...", then its last 4;
        // anything of 8 characters or fewer shows as "****".
        if (cle.Length > 8)
            return cle.Substring(0, 4) + "..." + cle.Substring(cle.Length - 4);
        return "****";
    }

    /// <summary>
    /// Once the file is deleted, VerifierLicence reports that no licence is active.
    /// </summary>
    public void ResetLicence()
    {
        if (File.Exists(_fichierLicence))
            File.Delete(_fichierLicence);
    }
}
