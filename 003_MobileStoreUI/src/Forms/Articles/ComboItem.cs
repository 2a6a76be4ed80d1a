namespace MobileStore.UI.Forms.Articles;

/// <summary>Entrée de liste déroulante : un identifiant et le texte affiché.</summary>
public class ComboItem
{
    public int Id { get; }
    public string Label { get; }
    public ComboItem(int id, string label) { Id = id; Label = label; }
    public override string ToString() => Label;
}
