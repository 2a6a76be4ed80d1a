using System.Runtime.CompilerServices;

namespace MobileStore.UI;

/// <summary>
/// TextBox.PlaceholderText n'existe pas dans Windows Forms 4.8 : un libellé gris posé dans la
/// zone de saisie montre le texte indicatif tant que la zone est vide.
/// </summary>
public static class TexteIndicatif
{
    private static readonly ConditionalWeakTable<TextBox, Label> Libelles = new();

    extension(TextBox zone)
    {
        public string PlaceholderText
        {
            get => Libelles.TryGetValue(zone, out var libelle) ? libelle.Text : "";
            set
            {
                var libelle = Libelles.GetValue(zone, Creer);
                libelle.Text = value;
                libelle.Visible = zone.TextLength == 0;
            }
        }
    }

    private static Label Creer(TextBox zone)
    {
        var libelle = new Label
        {
            AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText,
            Font = zone.Font, BackColor = zone.BackColor, Cursor = Cursors.IBeam
        };
        libelle.Click += (_, _) => zone.Focus();
        zone.TextChanged += (_, _) => libelle.Visible = zone.TextLength == 0;
        zone.FontChanged += (_, _) => libelle.Font = zone.Font;
        zone.BackColorChanged += (_, _) => libelle.BackColor = zone.BackColor;
        zone.Controls.Add(libelle);
        return libelle;
    }
}
