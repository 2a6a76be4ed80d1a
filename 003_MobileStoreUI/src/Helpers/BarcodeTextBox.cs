using System.Diagnostics;

namespace MobileStore.UI.Helpers;

/// <summary>
/// TextBox configuree pour recevoir les scans code-barres automatiquement.
/// Quand un code est scanne (rapide + Enter), declenche l'evenement CodeValidated.
/// </summary>
public class BarcodeTextBox : TextBox
{
    public event EventHandler<(string Code, bool IsFromScanner)>? CodeValidated;

    private readonly Stopwatch _inputStopwatch = new();
    private int _rapidKeyCount = 0;

    private const int SeuilRapidite_Ms = 50;      // intervalle max entre 2 touches = scanner
    private const int SeuilNbTouchesRapides = 5;  // minimum de touches rapides avant confirmation

    public BarcodeTextBox()
    {
        Font = new Font("Consolas", 13, FontStyle.Bold);
        BackColor = Color.FromArgb(255, 255, 240); // jaune tres pale
        BorderStyle = BorderStyle.FixedSingle;
        this.PlaceholderText = "Scanner ou saisir le code-barres...";
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // Enter = fin de scan ou validation manuelle
        if (e.KeyChar == (char)13 || e.KeyChar == (char)10)
        {
            // This keeps Enter from being added to the text.
            e.Handled = true;
            if (!string.IsNullOrWhiteSpace(Text))
            {
                // The first key always sets the count to 0, so this needs at least 6 keys with
                // gaps under 50 ms. For example, "ABCDEF" at 10 ms gaps gives 5 and counts as a
                // scanner.
                var isScanner = _rapidKeyCount >= SeuilNbTouchesRapides;
                var code = Text.Trim();
                CodeValidated?.Invoke(this, (code, isScanner));
                // Clearing is posted to run after the key event, so handlers can still read Text.
                // Whitespace-only input keeps both the text and the count.
                BeginInvoke(() => { Text = ""; _rapidKeyCount = 0; });
            }
            return;
        }

        // detection de vitesse (scanner vs frappe manuelle)
        if (_inputStopwatch.IsRunning && _inputStopwatch.ElapsedMilliseconds < SeuilRapidite_Ms)
            _rapidKeyCount++;
        else
            _rapidKeyCount = 0;

        _inputStopwatch.Restart();
        base.OnKeyPress(e);
    }
}
