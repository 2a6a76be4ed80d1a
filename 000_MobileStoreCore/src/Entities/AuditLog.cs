/*
 * Holds two plain classes, an audit record and a key/value setting. Neither derives from
 * BaseEntity, so neither fits IRepository<T>.
 */
namespace MobileStore.Core.Entities;

public class AuditLog
{
    public int Id { get; set; }
    public DateTime DateAction { get; set; } = DateTime.Now;
    public string TableConcernee { get; set; } = "";
}

public class Parametre
{
    public int Id { get; set; }
    public string Cle { get; set; } = "";
    public string? Valeur { get; set; }
    public string? Groupe { get; set; }
    public string? Description { get; set; }
}
