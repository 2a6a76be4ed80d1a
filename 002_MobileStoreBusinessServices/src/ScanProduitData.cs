/*
 * Plain property bag describing the product behind a scanned code: ten string fields and a
 * smartphone flag, with no defaults or validation, so every string starts null.
 */
namespace MobileStore.Business.Services
{
    /// <summary>
    /// ScanProduitResult creates one by default in its Data property, so a result always holds this
    /// object even when none of its fields are filled.
    /// </summary>
    public class ScanProduitData
    {
        /// <summary>Nom du produit.</summary>
        public string Nom { get; set; }

        /// <summary>Description du produit.</summary>
        public string Description { get; set; }

        /// <summary>Modèle du produit.</summary>
        public string Modele { get; set; }

        /// <summary>Numéro de série.</summary>
        public string Serie { get; set; }

        /// <summary>IMEI du produit.</summary>
        public string Imei { get; set; }

        /// <summary>Capacité de stockage.</summary>
        public string Capacite { get; set; }

        /// <summary>RAM.</summary>
        public string Ram { get; set; }

        /// <summary>Couleur.</summary>
        public string Couleur { get; set; }

        /// <summary>Nom de la marque.</summary>
        public string NomMarque { get; set; }

        /// <summary>Nom de la catégorie.</summary>
        public string NomCategorie { get; set; }

        /// <summary>True si le produit est un smartphone.</summary>
        public bool EstSmartphone { get; set; }
    }
}
