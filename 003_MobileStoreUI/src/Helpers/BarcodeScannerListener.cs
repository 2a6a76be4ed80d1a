using System.Diagnostics;

namespace MobileStore.UI.Helpers;

/// <summary>
/// Ecoute les entrees rapides du clavier (scanners code-barres USB).
/// Un scanner envoie les caractères en &lt; 50ms, suivi de Enter.
/// </summary>
public class BarcodeScannerListener : IDisposable
{
    private readonly Form _form;
    private readonly Stopwatch _stopwatch = new();
    private string _buffer = "";

    private const int MaxDelaiEntreCaracteres_Ms = 50;
    private const int LongueurMinCode = 4;       // ignore les frappes trop courtes

    /// <summary>Evenement declenche quand un code-barres est detecte.</summary>
    public event EventHandler<string>? BarcodeScanned;

    public BarcodeScannerListener(Form form)
    {
        _form = form;
    }

    /// <summary>Demarre l'ecoute des evenements clavier sur la Form parent.</summary>
    public void Start()
    {
        _form.KeyPreview = true; // intercepter les touches avant les controles enfants
        // Each Start adds another handler. Calling it twice raises BarcodeScanned twice per scan.
        _form.KeyPress += OnKeyPress;
    }

    /// <summary>Arrete l'ecoute des evenements clavier.</summary>
    public void Stop()
    {
        _form.KeyPress -= OnKeyPress;
    }

    private void OnKeyPress(object? sender, KeyPressEventArgs e)
    {
        // detection de vitesse : si le caractere arrive trop tard, on reinitialise le buffer
        if (_stopwatch.IsRunning && _stopwatch.ElapsedMilliseconds > MaxDelaiEntreCaracteres_Ms)
        {
            // A gap over 50 ms means typing by hand. The collected text is dropped so slow
            // keystrokes never prefix a scan. For example, keys at 0, 20 and 40 ms are kept, but a
            // key at 120 ms starts a new buffer.
            _buffer = "";
        }
        // The timer restarts on every key, Enter included, so it always measures the gap since the
        // previous key.
        _stopwatch.Restart();

        if (e.KeyChar == (char)13 || e.KeyChar == (char)10)
        {
            // fin de code-barres
            if (_buffer.Length >= LongueurMinCode)
            {
                // Spaces count toward the 4-character minimum, so the trimmed code can be shorter
                // than 4.
                var codeScanne = _buffer.Trim();
                _buffer = "";
                // Only accepted scans are marked handled. A short Enter still reaches the focused
                // control.
                e.Handled = true;
                BarcodeScanned?.Invoke(this, codeScanne);
            }
            else
            {
                _buffer = "";
            }
            return;
        }

        // accumuler les caractères imprimables uniquement
        if (!char.IsControl(e.KeyChar))
        {
            // The key is not marked handled, so scanned characters also reach the focused control.
            _buffer += e.KeyChar;
        }
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }
}
