namespace MobileStore.Core.Entities;

/// <summary>Identifiant, dates et suppression logique (EstSupprime) communs aux entités.</summary>
public abstract class BaseEntity
{
    public int Id { get; set; }
    public DateTime DateCreation { get; set; } = DateTime.Now;
    public DateTime DateModification { get; set; } = DateTime.Now;
    public bool EstSupprime { get; set; }
}
