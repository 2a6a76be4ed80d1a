/*
 * A brand with an optional country and its articles.
 */
namespace MobileStore.Core.Entities;

public class Marque : BaseEntity
{
    public string Nom { get; set; } = "";
    public string? Pays { get; set; }
    public ICollection<Article> Articles { get; set; } = new List<Article>();
}
