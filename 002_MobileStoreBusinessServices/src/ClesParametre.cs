/*
 * Declares the string keys of the store's settings, grouped by shop identity, tax, stock,
 * numbering, security and export. Each value is the same text as its constant's name. A setting
 * saved under a key's text would no longer match if that value were renamed.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;

namespace MobileStore.Business.Services
{
    // ═════════════════════════════════════════════════════════════
    // CLÉS DE PARAMÈTRES — toutes les clés disponibles
    // ═════════════════════════════════════════════════════════════
    public static class ClesParametre
    {
        // Boutique
        public const string NomBoutique         = "NomBoutique";
        /// <summary>
        /// These are compile-time constants, so their text is copied into the code that uses them,
        /// and changing a value means rebuilding every caller.
        /// </summary>
        public const string AdresseBoutique     = "AdresseBoutique";
        public const string TelephoneBoutique   = "TelephoneBoutique";
        public const string EmailBoutique       = "EmailBoutique";
        public const string SiteWeb             = "SiteWeb";
        public const string RCCM                = "RCCM";
        public const string NINEA               = "NINEA";
        public const string Slogan              = "Slogan";
        public const string MentionsLegales     = "MentionsLegales";
        public const string PiedDePageRecu      = "PiedDePageRecu";
        public const string CheminLogo          = "CheminLogo";

        // Fiscal
        public const string Devise              = "Devise";
        /// <summary>
        /// The tax rate and the tax on/off switch are separate keys, like the separate tvaActive
        /// and tauxTVAGlobal inputs of VenteService.CreerVenteAsync.
        /// </summary>
        public const string TauxTVA             = "TauxTVA";
        public const string TVAActive           = "TVAActive";
        public const string RegimeFiscal        = "RegimeFiscal";
        public const string RemiseMax           = "RemiseMax";

        // Stock
        public const string MethodeValorisation = "MethodeValorisation";
        public const string SeuilAlerteBas      = "SeuilAlerteBas";
        public const string JoursStockDormant   = "JoursStockDormant";

        // Numérotation
        public const string PrefixeFacture      = "PrefixeFacture";
        public const string PrefixeCommande     = "PrefixeCommande";
        public const string PrefixeReception    = "PrefixeReception";
        public const string PrefixeReparation   = "PrefixeReparation";

        // Sécurité
        public const string MaxTentativesLogin  = "MaxTentativesLogin";
        public const string TimeoutSessionMinutes = "TimeoutSessionMinutes";

        // Export
        public const string DossierExportPDF    = "DossierExportPDF";
        public const string DossierSauvegardes  = "DossierSauvegardes";
        public const string ImpressionAutoRecu  = "ImpressionAutoRecu";
    }
}
