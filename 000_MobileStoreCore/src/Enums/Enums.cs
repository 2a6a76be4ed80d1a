/*
 * Status, type and payment enums shared by the entities and services. Only StatutArticle gives a
 * member an explicit number and starts at 1. The other enums count from 0 in the order written, so
 * inserting a member shifts every later value.
 */
namespace MobileStore.Core.Enums;

public enum ModePaiement { Especes, OrangeMoney, Wave, MtnMoney, MoovMoney, MvolaMoney, CarteBancaire, Virement, Cheque, Credit }

/// <summary>
/// Not the same list as ModePaiement; it adds Encaissement, Banque, Autre and Topup.
/// </summary>
public enum TypePaiement { Encaissement, Especes, OrangeMoney, Wave, MtnMoney, Banque, Autre, Topup }

public enum TypeMouvement
{
    Entree, Sortie, Vente, RetourClient, RetourFournisseur, Transfert, Perte, Vol, PertOu_Casse,
    AjustementPositif, AjustementNegatif, Regularisation, CorrectionPositive, CorrectionNegative,
    EntreeInventaire, CorrectionInventaire, AjustementPerte, EntreeRetour, SortieRetour, SortieReparation
}

/// <summary>
/// EnRupture is 2. A Statut left unset holds 0, which names no member.
/// </summary>
public enum StatutArticle { EnStock = 1, EnRupture }

public enum StatutVente { BROUILLON, VALIDE, PAYE, PARTIEL, Annulee }

public enum StatutIMEI { EnStock, VENDU, EnReparation }

public enum StatutInventaire { EnCours, Valide, Annule }

public enum StatutReparation { Depose, EnDiagnostic, EnCours, Termine, Livre, Abandonne }

public enum StatutFacturation { NonFacturee, Facturee }

public enum StatutCommande { EnAttente, Receptionnee, Annulee }

public enum RoleUtilisateur { Administrateur, Gestionnaire, Vendeur, Technicien, LecteurSeulement }

public enum TypeClient { Particulier }

public enum ModeEncaissement { Inconnu }

public enum OperateurMobile { OrangeMoney, Wave, MtnMoney }

public enum StatutAchat { Annule }

public enum SystemeFiscal { AvecTva }
