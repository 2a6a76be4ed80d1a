namespace MobileStore.Business.Services;

/// <summary>
/// Journal des mouvements et marges par produit : les cartes de l'écran Rapports les demandent
/// ici ; ce sont les rapports HTML imprimables de PdfService, écrits dans le dossier des rapports.
/// </summary>
public partial class RapportPdfService
{
    /// <summary>Mouvements de stock entre debut et fin (fin exclue, comme les autres rapports de période).</summary>
    public async Task<string> GenererRapportJournalMouvements(DateTime? debut = null, DateTime? fin = null)
        => await new PdfService(_uow).GenererRapportMouvementsAsync(GetDossierRapports(await ResolveParamsAsync()), debut, fin?.AddTicks(-1));

    public async Task<string> GenererRapportMarges()
        => await new PdfService(_uow).GenererRapportMargesAsync(GetDossierRapports(await ResolveParamsAsync()));
}
