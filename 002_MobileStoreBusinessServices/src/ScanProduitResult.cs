/*
 * Carries the outcome of a scanned code: the raw text, barcode, reference and IMEI fields, the
 * detection type and whether an existing Article matched. Only RawCode, TypeDetection ("BARCODE")
 * and Data start non-null; the other strings and ArticleTrouve stay null until set.
 */
using MobileStore.Core.Entities;
using System;

namespace MobileStore.Business.Services
{
    /// <summary>
    /// Nothing here ties ExisteDeja to ArticleTrouve; each is set on its own.
    /// </summary>
    public class ScanProduitResult
    {
        /// <summary>Code brut scanné depuis le code-barres ou QR code.</summary>
        public string RawCode { get; set; } = "";

        /// <summary>Code-barres produit.</summary>
        public string CodeBarres { get; set; }

        /// <summary>Référence produit.</summary>
        public string Reference { get; set; }

        /// <summary>IMEI, si applicable.</summary>
        public string Imei { get; set; }

        /// <summary>Type de code détecté, BARCODE par défaut.</summary>
        public string TypeDetection { get; set; } = "BARCODE";

        /// <summary>Indique si un article existant a été trouvé.</summary>
        public bool ExisteDeja { get; set; }

        /// <summary>Article existant trouvé, null si non trouvé.</summary>
        public Article ArticleTrouve { get; set; }

        /// <summary>Données associées au code scanné.</summary>
        public ScanProduitData Data { get; set; } = new ScanProduitData();
    }
}
