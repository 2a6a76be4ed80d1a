/*
 * Carries a month's figures for the monthly PDF report: sales, total purchase cost, spending by
 * category and sales by payment mode. The classes only hold values.
 */
using MobileStore.Core.Enums;

namespace MobileStore.Core.DTOs.Rapport;

/// <summary>Chiffres d'un mois pour le rapport mensuel PDF.</summary>
public class RapportMensuelDto
{
    public int Mois { get; set; }
    public int Annee { get; set; }
    public decimal ChiffreAffairesTTC { get; set; }
    public decimal CoutTotalAchat { get; set; }
    public IEnumerable<DepenseCategorieDto> DepensesParCategorie { get; set; } = new List<DepenseCategorieDto>();
    public IEnumerable<VenteModePaiementDto> VentesParModePaiement { get; set; } = new List<VenteModePaiementDto>();
}

public class DepenseCategorieDto
{
    public decimal Montant { get; set; }
}

public class VenteModePaiementDto
{
    /// <summary>
    /// Uses the sale enum ModePaiement, not ModePaiementDepense.
    /// </summary>
    public ModePaiement ModePaiement { get; set; }
    public decimal Montant { get; set; }
}
