/*
 * A product category that can sit under a parent through ParentId, with its subcategories and
 * articles. Ordre is an int position.
 */
namespace MobileStore.Core.Entities;

public class Categorie : BaseEntity
{
    public string Nom { get; set; } = "";
    public int Ordre { get; set; }
    public int? ParentId { get; set; }
    public Categorie? Parent { get; set; }
    public ICollection<Categorie> SousCategories { get; set; } = new List<Categorie>();
    public ICollection<Article> Articles { get; set; } = new List<Article>();
}
