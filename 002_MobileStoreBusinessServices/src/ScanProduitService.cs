using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;
using System.Text.RegularExpressions;

namespace MobileStore.Business.Services
{
    /// <summary>
    /// Sorts a scanned code in a fixed order: IMEI first, then structured QR, then barcode. The
    /// first rule that matches sets TypeDetection and ends the analysis.
    /// </summary>
    public class ScanProduitService
    {
        private readonly IUnitOfWork        _uow;
        private readonly ArticleService     _articleService;
        public ScanProduitService(IUnitOfWork uow, ArticleService articleService)
        { _uow = uow; _articleService = articleService; }

        // ── Point d'entrée principal ──────────────────────────────
        public async Task<ScanProduitResult> AnalyserEtVerifierAsync(string rawCode)
        {
            // rawCode must not be null, because Trim would throw. RawCode and every later lookup
            // use this trimmed text.
            rawCode = rawCode.Trim();

            var result = new ScanProduitResult { RawCode = rawCode };

            // 1. Extraire uniquement les chiffres
            var digits = Regex.Replace(rawCode, @"\D", "");

            // 2. Détecter IMEI (15 chiffres, Luhn)
            if (digits.Length == 15 && IsValidImei(digits))
            {
                // Digits are taken from the whole text, so 15 digits mixed with dashes, spaces or
                // even letters still count as an IMEI. A QR payload whose digits alone pass this
                // test is therefore treated as an IMEI, not parsed as QR.
                result.TypeDetection   = "IMEI";
                result.Imei            = digits;
                result.Data.Imei       = digits;
                result.Data.EstSmartphone = true;
                result.Data.NomCategorie  = "Smartphones";

                // Deviner la marque par le TAC (8 premiers chiffres)
                result.Data.NomMarque = DetecterMarqueDepuisTAC(digits);

                // Chercher IMEI existant dans la base
                var existingImei = await _uow.IMEIs
                    .FirstOrDefaultAsync(i => i.NumeroIMEI == digits);
                if (existingImei != null)
                {
                    result.ExisteDeja  = true;
                    result.ArticleTrouve = await _uow.Articles.GetByIdAsync(existingImei.ArticleId);
                }
                // Returns without ChercherArticleExistant, so Reference and CodeBarres stay unset
                // for an IMEI scan.
                return result;
            }

            // 3. Code QR structuré → parser les données embarquées
            if (rawCode.Contains(';') || rawCode.Contains('|') || rawCode.Contains('\n'))
            {
                // Any ';', '|' or newline makes the code count as QR. A single "KEY:value" with no
                // separator falls through to the barcode branch.
                result.TypeDetection = "QR";
                ParseQRData(rawCode, result);
                // Runs after parsing, on the EAN or REF read from the QR. When no article matches,
                // they are kept, and CodeBarres falls back to the raw text.
                await ChercherArticleExistant(result);
                return result;
            }

            // 4. Code-barres EAN/UPC (8–14 chiffres)
            result.TypeDetection = "BARCODE";
            result.CodeBarres    = rawCode;
            result.Data.NomCategorie = DetecterCategorieDepuisEAN(rawCode);
            await ChercherArticleExistant(result);

            return result;
        }

        // ── Chercher dans la base ─────────────────────────────────
        private async Task ChercherArticleExistant(ScanProduitResult result)
        {
            // The search uses the barcode, else the reference, read from a QR code, else the raw
            // text. Preference is an exact barcode match, then an exact reference match, then the
            // first search result of any kind.
            var code     = result.CodeBarres ?? result.Reference ?? result.RawCode;
            var articles = await _articleService.SearchAsync(code);
            var article  = articles.FirstOrDefault(a => a.CodeBarres == code)
                           ?? articles.FirstOrDefault(a => a.Reference == code)
                           ?? articles.FirstOrDefault();

            if (article != null)
            {
                result.ExisteDeja   = true;
                result.ArticleTrouve = article;
                result.Reference    = article.Reference;
                result.CodeBarres   = article.CodeBarres;
            }
            else
            {
                // Sans REF lue du QR, la référence reste vide : elle sera auto-générée
                result.CodeBarres ??= result.RawCode;
            }
        }

        // ── Parser données QR structurées ─────────────────────────
        // Format: "NOM:Galaxy;REF:SM-G998;MODEL:S21;IMEI:123456;..."
        private void ParseQRData(string rawCode, ScanProduitResult result)
        {
            // RemoveEmptyEntries drops blank segments, such as the one after a trailing ';'.
            var pairs = rawCode.Split(new[] { ';', '|', '\n' },
                                      StringSplitOptions.RemoveEmptyEntries);
            foreach (var pair in pairs)
            {
                // Splits into at most two parts, so a value may itself contain ':' or '='. For
                // example, "DESC:6.1: OLED" gives key DESC and value "6.1: OLED".
                var kv = pair.Split(new[] { ':', '=' }, 2);
                // A segment with no ':' or '=' is ignored.
                if (kv.Length != 2) continue;
                var key = kv[0].Trim().ToUpperInvariant();
                var val = kv[1].Trim();

                // Keys are matched case-insensitively and unknown keys are ignored. If a key
                // repeats, the last value wins.
                switch (key)
                {
                    case "NOM": case "NAME": case "DESIGNATION":
                        result.Data.Nom = val; break;
                    case "REF": case "REFERENCE":
                        result.Reference = val; break;
                    case "MODELE": case "MODEL":
                        result.Data.Modele = val; break;
                    case "MARQUE": case "BRAND":
                        result.Data.NomMarque = val; break;
                    case "SERIAL": case "SERIE": case "SN":
                        result.Data.Serie = val; break;
                    // An IMEI from QR is not Luhn-checked, yet it still marks the item as a
                    // smartphone.
                    case "IMEI":
                        result.Data.Imei = val;
                        result.Imei      = val;
                        result.Data.EstSmartphone = true;
                        break;
                    case "COLOR": case "COULEUR":
                        result.Data.Couleur = val; break;
                    case "STOCKAGE": case "CAPACITY":
                        result.Data.Capacite = val; break;
                    case "RAM":
                        result.Data.Ram = val; break;
                    case "EAN": case "CB": case "BARCODE":
                        result.CodeBarres = val; break;
                    case "DESC": case "DESCRIPTION":
                        result.Data.Description = val; break;
                    case "CAT": case "CATEGORIE":
                        result.Data.NomCategorie = val; break;
                }
            }
        }

        // ── Détecter la marque depuis le TAC (8 premiers chiffres IMEI) ──
        // TAC = Type Allocation Code (identifie le modèle + fabricant)
        private static string? DetecterMarqueDepuisTAC(string imei)
        {
            // Mapping simplifié des préfixes les plus courants
            var prefixe = imei.Substring(0, 6);

            // Arms are tried top to bottom and the first matching prefix wins. Null is returned
            // when none match.
            return prefixe switch
            {
                _ when prefixe.StartsWith("35")  => "Samsung",
                _ when prefixe.StartsWith("01")  => "Apple",
                _ when prefixe.StartsWith("86")
                     || prefixe.StartsWith("87") => "Huawei",
                _ when prefixe.StartsWith("35")
                     || prefixe.StartsWith("49") => "Nokia",
                _ when prefixe.StartsWith("99")  => "Tecno",
                _ when prefixe.StartsWith("91")  => "Infinix",
                _ => null // Inconnu → l'utilisateur choisira
            };
        }

        // ── Détecter la catégorie depuis le préfixe EAN ──────────
        // EAN-13: les 2 premiers chiffres indiquent le pays, pas la catégorie
        // On retourne null → l'utilisateur choisira la catégorie
        private static string? DetecterCategorieDepuisEAN(string ean)
        {
            return ean.Length switch
            {
                8  => null, // EAN-8 = produits généraux
                13 => null, // EAN-13 = variable
                _  => null
            };
        }

        // ── Algorithme de Luhn pour valider l'IMEI ────────────────
        private static bool IsValidImei(string digits)
        {
            if (digits.Length != 15) return false;
            var sum = 0;
            // Only the first 14 digits enter the sum, and digit 15 is the check digit. Digits at
            // odd indexes are doubled, with 9 taken off above 9, so 7 becomes 14 and then 5.
            for (int i = 0; i < 14; i++)
            {
                var d = digits[i] - '0';
                if (i % 2 == 1) { d *= 2; if (d > 9) d -= 9; }
                sum += d;
            }
            // The check digit brings the sum up to a multiple of 10. A sum of 52 needs 8, and a
            // sum of 50 needs 0.
            return (10 - sum % 10) % 10 == digits[14] - '0';
        }
    }
}
