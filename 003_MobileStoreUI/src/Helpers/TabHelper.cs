/*
 * Prints a grid, or exports it to CSV, using only the text columns the user can see, in the order
 * shown on screen. Colonnes chooses those columns and Lignes turns every real row into strings in
 * the same order. The printout and the CSV file therefore always have the same columns.
 * PrintDataGridView splits the rows into pages inside a print preview. ExportToCsv asks for a file
 * name and then writes the rows as semicolon-separated lines.
 */
using System.Drawing.Printing;
using System.Text;

namespace MobileStore.UI.Helpers;

/// <summary>
/// Impression et export CSV des lignes visibles d'une grille.
/// </summary>
public static class TabHelper
{
    /// <summary>
    /// Check-box, image and other non-text columns are left out even when visible; DisplayIndex
    /// gives the order after the user drags columns.
    /// </summary>
    private static List<DataGridViewColumn> Colonnes(DataGridView dgv) =>
        dgv.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible && c is DataGridViewTextBoxColumn).OrderBy(c => c.DisplayIndex).ToList();

    /// <summary>
    /// Skips the new-row placeholder of an editable grid, and a null cell gives an empty string.
    /// Cells are read by Index in the order of colonnes.
    /// </summary>
    private static IEnumerable<string[]> Lignes(DataGridView dgv, List<DataGridViewColumn> colonnes) =>
        dgv.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
            .Select(r => colonnes.Select(c => r.Cells[c.Index].Value?.ToString() ?? "").ToArray());

    /// <summary>Aperçu avant impression de la grille, une ligne par rangée, sur autant de pages qu'il faut.</summary>
    public static void PrintDataGridView(DataGridView dgv)
    {
        var colonnes = Colonnes(dgv);
        var lignes = Lignes(dgv, colonnes).ToList();
        int suivante = 0;
        using var doc = new PrintDocument { DocumentName = "Impression" };
        doc.DefaultPageSettings.Landscape = true;
        // suivante survives between PrintPage calls. The reset makes a second print run, such as
        // printing after the preview was drawn, start again at row 0.
        doc.BeginPrint += (s, e) => suivante = 0;
        doc.PrintPage += (s, e) =>
        {
            using var police = new Font("Segoe UI", 8f);
            using var gras = new Font("Segoe UI", 8f, FontStyle.Bold);
            var zone = e.MarginBounds;
            // MarginBounds is in hundredths of an inch, so 900 wide over 4 columns gives 225 each.
            // Max avoids a division by zero when no column qualifies.
            float largeur = (float)zone.Width / Math.Max(1, colonnes.Count);
            float y = zone.Top;
            void Ecrire(string[] cellules, Font f)
            {
                for (int i = 0; i < cellules.Length; i++)
                    e.Graphics!.DrawString(cellules[i], f, Brushes.Black, new RectangleF(zone.Left + i * largeur, y, largeur - 4, f.Height));
                y += f.Height + 4;
            }
            Ecrire(colonnes.Select(c => c.HeaderText).ToArray(), gras);
            // The header repeats on every page. A row is added only while a full line still fits
            // above the bottom margin.
            while (suivante < lignes.Count && y + police.Height < zone.Bottom)
                Ecrire(lignes[suivante++], police);
            e.HasMorePages = suivante < lignes.Count;
        };
        using var apercu = new PrintPreviewDialog { Document = doc, Width = 1000, Height = 700 };
        apercu.ShowDialog(dgv.FindForm());
    }

    /// <summary>Enregistre la grille en CSV (séparateur ;, UTF-8) là où l'utilisateur le choisit.</summary>
    public static void ExportToCsv(DataGridView dgv, string nom)
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "Fichier CSV (*.csv)|*.csv",
            FileName = $"{nom}_{DateTime.Now:yyyyMMdd_HHmm}.csv"
        };
        if (dlg.ShowDialog(dgv.FindForm()) != DialogResult.OK) return;
        EcrireCsv(dgv, dlg.FileName);
        MessageBox.Show($"Export terminé :\n{dlg.FileName}", "Export CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void EcrireCsv(DataGridView dgv, string chemin)
    {
        // A field holding ;, a quote or a line feed is quoted, with inner quotes doubled: 12"5
        // becomes "12""5".
        static string Champ(string v) => v.IndexOfAny(new[] { ';', '"', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        var colonnes = Colonnes(dgv);
        var texte = new StringBuilder();
        texte.AppendLine(string.Join(";", colonnes.Select(c => Champ(c.HeaderText))));
        foreach (var ligne in Lignes(dgv, colonnes))
            texte.AppendLine(string.Join(";", ligne.Select(Champ)));
        // UTF8Encoding(true) writes a byte-order mark so spreadsheet programs read accented text
        // as UTF-8.
        File.WriteAllText(chemin, texte.ToString(), new UTF8Encoding(true));
    }
}
