/*
 * Manages repair files: it opens a file with a generated number, advances its status with a
 * timestamp, adds parts that draw down stock through ArticleService, and queries files. Each write
 * method sets entity fields and then calls SaveChangesAsync once, at its end, on the shared unit
 * of work. A linked IMEI record is set to EnReparation when the file opens and goes back to
 * EnStock only when the file reaches Livre.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;

namespace MobileStore.Business.Services;

public class ReparationService
{
    private readonly IUnitOfWork _uow;
    private readonly ArticleService _articleService;

    public ReparationService(IUnitOfWork uow, ArticleService articleService)
    {
        _uow = uow;
        _articleService = articleService;
    }

    public async Task<Reparation> CreerDossierAsync(Reparation reparation)
    {
        // The number, status and deposit date always overwrite whatever the caller put on the
        // entity.
        reparation.NumeroDossier = await GenererNumeroDossierAsync();
        reparation.Statut = StatutReparation.Depose;
        reparation.DateDepot = DateTime.Now;

        // The IMEI is linked only when a matching record exists. An unknown number still creates
        // the file, with IMEIId left unset.
        if (!string.IsNullOrEmpty(reparation.NumeroIMEI))
        {
            var imei = await _uow.IMEIs.FirstOrDefaultAsync(i => i.NumeroIMEI == reparation.NumeroIMEI);
            if (imei is not null)
            {
                reparation.IMEIId = imei.Id;
                imei.Statut = StatutIMEI.EnReparation;
                await _uow.IMEIs.UpdateAsync(imei);
            }
        }

        await _uow.Reparations.AddAsync(reparation);
        await _uow.SaveChangesAsync();
        return reparation;
    }

    public async Task ChangerStatutAsync(int reparationId, StatutReparation nouveauStatut)
    {
        var reparation = await _uow.Reparations.GetByIdAsync(reparationId)
            ?? throw new InvalidOperationException("Dossier de réparation introuvable.");

        // Any status is accepted with no transition check. Only the four cases below stamp a date,
        // and other statuses such as Abandonne change just the status.
        reparation.Statut = nouveauStatut;

        switch (nouveauStatut)
        {
            case StatutReparation.EnDiagnostic:
                reparation.DateDiagnostic = DateTime.Now;
                break;
            case StatutReparation.EnCours:
                reparation.DateDebutReparation = DateTime.Now;
                break;
            case StatutReparation.Termine:
                reparation.DateFinReparation = DateTime.Now;
                break;
            case StatutReparation.Livre:
                reparation.DateLivraison = DateTime.Now;
                // Delivery is the only status that releases the linked IMEI back to stock.
                if (reparation.IMEIId.HasValue)
                {
                    var imei = await _uow.IMEIs.GetByIdAsync(reparation.IMEIId.Value);
                    if (imei is not null)
                    {
                        imei.Statut = StatutIMEI.EnStock;
                        await _uow.IMEIs.UpdateAsync(imei);
                    }
                }
                break;
        }

        await _uow.Reparations.UpdateAsync(reparation);
        await _uow.SaveChangesAsync();
    }

    public async Task AjouterPieceAsync(int reparationId, int articleId, int quantite, int utilisateurId)
    {
        var reparation = await _uow.Reparations.GetByIdAsync(reparationId)
            ?? throw new InvalidOperationException("Réparation introuvable.");
        var article = await _uow.Articles.GetByIdAsync(articleId)
            ?? throw new InvalidOperationException("Article introuvable.");

        // The unit price is copied from the article's current purchase price, so later price
        // changes leave this part's price as it is.
        var piece = new PieceReparation
        {
            ReparationId = reparationId,
            ArticleId = articleId,
            Quantite = quantite,
            PrixUnitaire = article.PrixAchatHT
        };

        await _articleService.UpdateStockAsync(articleId, quantite, TypeMouvement.SortieReparation, utilisateurId, $"Réparation {reparation.NumeroDossier}", reparation.NumeroDossier);
        await _uow.PiecesReparation.AddAsync(piece);

        // The cost accumulates per call: adding 2 parts at 15.50 raises CoutPieces by 31.00.
        reparation.CoutPieces += quantite * article.PrixAchatHT;
        await _uow.Reparations.UpdateAsync(reparation);
        await _uow.SaveChangesAsync();
    }

    public async Task<IEnumerable<Reparation>> GetEnCoursAsync()
    {
        // Open files are those in any status other than Livre or Abandonne.
        return await _uow.Reparations.FindAsync(r => r.Statut != StatutReparation.Livre && r.Statut != StatutReparation.Abandonne);
    }

    public async Task<IEnumerable<Reparation>> GetByClientAsync(int clientId)
    {
        return await _uow.Reparations.FindAsync(r => r.ClientId == clientId);
    }

    public async Task<IEnumerable<Reparation>> SearchByIMEIAsync(string imei)
    {
        // This is a substring match, so a partial IMEI finds every file whose number contains it.
        return await _uow.Reparations.FindAsync(r => r.NumeroIMEI != null && r.NumeroIMEI.Contains(imei));
    }

    private async Task<string> GenererNumeroDossierAsync()
    {
        // The count covers all repair files, not just this month's. With 41 files the suffix is
        // 00042, and it keeps growing across months.
        var count = await _uow.Reparations.CountAsync();
        return $"REP-{DateTime.Now:yyyyMM}-{(count + 1):D5}";
    }
}
