/*
 * Carries one day's figures for the daily PDF report: totals and counts, the sellers, one
 * DetailVenteDto per sale and one DetailCommissionDto per user. The classes only hold values and
 * compute nothing.
 */
using MobileStore.Core.Enums;

namespace MobileStore.Core.DTOs.Rapport;

/// <summary>Chiffres d'une journée pour le rapport journalier PDF.</summary>
public class RapportJournalierDto
{
    public DateTime Date { get; set; }
    public decimal ChiffreAffairesTTC { get; set; }
    public decimal ChiffreAffairesHT { get; set; }
    public int NombreVentes { get; set; }
    public int NombreVentesAnnulees { get; set; }
    public decimal TotalCommissionsAPayer { get; set; }
    /// <summary>
    /// Every list starts empty, so a day without sales or commissions yields empty sections rather
    /// than null.
    /// </summary>
    public IList<string> DetailVendeurs { get; set; } = new List<string>();
    public IEnumerable<DetailVenteDto> DetailVentes { get; set; } = new List<DetailVenteDto>();
    public IEnumerable<DetailCommissionDto> DetailCommissions { get; set; } = new List<DetailCommissionDto>();
}

public class DetailVenteDto
{
    public string NumeroFacture { get; set; } = "";
    public DateTime DateVente { get; set; }
    public string NomVendeur { get; set; } = "";
    /// <summary>
    /// Nullable, unlike NomVendeur, since a Vente may have no Client.
    /// </summary>
    public string? NomClient { get; set; }
    public ModePaiement ModePaiement { get; set; }
    public decimal TotalTTC { get; set; }
    public bool EstAnnulee { get; set; }
}

public class DetailCommissionDto
{
    public string NomUtilisateur { get; set; } = "";
    public decimal TauxCommission { get; set; }
    public decimal TotalVentesUser { get; set; }
    public decimal MontantCommission { get; set; }
}
