using MobileStore.Business.Services;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.UserControls;

public class ScannerPanel : Panel
{
    private readonly ScannerService _scanner;

    private Label lblStatus = null!;
    private Label lblUrl = null!;
    private Label lblLastCode = null!;
    private Button btnStart = null!;
    private Button btnStop = null!;

    public event Action<string>? OnCodeReceived;

    public ScannerPanel(ScannerService scanner)
    {
        _scanner = scanner;
        BuildUI();
        // The scanner event can be raised off the UI thread. Invoke runs HandleCode on the UI
        // thread and waits for it, so the label update and OnCodeReceived subscribers always run
        // there.
        _scanner.OnCodeScanned += code =>
        {
            if (InvokeRequired) Invoke(() => HandleCode(code));
            else HandleCode(code);
        };
    }

    private void BuildUI()
    {
        Size = new Size(320, 180);
        BackColor = Color.White;
        Paint += (s, e) =>
        {
            using var pen = new Pen(UIHelper.CardBorder);
            // Width - 1 and Height - 1 keep the right and bottom edges inside the client area. The
            // 3 px blue strip is drawn afterwards and covers the top border line.
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            using var topBrush = new SolidBrush(UIHelper.Blue);
            e.Graphics.FillRectangle(topBrush, 0, 0, Width, 3);
        };

        Controls.Add(new Label
        {
            Text = "SCANNER CODE-BARRES",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = UIHelper.TextDark,
            Location = new Point(12, 10),
            AutoSize = true
        });

        lblStatus = new Label
        {
            Text = "Arrete",
            Font = new Font("Segoe UI", 9F),
            ForeColor = UIHelper.Red,
            Location = new Point(12, 32),
            AutoSize = true
        };
        Controls.Add(lblStatus);

        lblUrl = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 8F),
            ForeColor = UIHelper.Blue,
            Location = new Point(12, 52),
            Size = new Size(296, 18),
            Cursor = Cursors.Hand
        };
        lblUrl.Click += (s, e) =>
        {
            // ScanUrl is null until the scanner has started, so a click before then does nothing.
            if (_scanner.ScanUrl != null)
            {
                // UseShellExecute is needed so the URL opens in the default browser and is not
                // started as a program. If the launch fails, the error is swallowed and the click
                // has no effect.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_scanner.ScanUrl) { UseShellExecute = true }); } catch { }
            }
        };
        Controls.Add(lblUrl);

        lblLastCode = new Label
        {
            Text = "Dernier scan: -",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = UIHelper.Green,
            Location = new Point(12, 75),
            Size = new Size(296, 20)
        };
        Controls.Add(lblLastCode);

        btnStart = UIHelper.MakeButton("Demarrer", 12, 102, 140, UIHelper.Green);
        btnStart.Click += (s, e) => { StartScanner(); };
        Controls.Add(btnStart);

        btnStop = UIHelper.MakeButton("Arreter", 160, 102, 140, UIHelper.Red);
        btnStop.Click += (s, e) => { StopScanner(); };
        Controls.Add(btnStop);

        Controls.Add(new Label
        {
            Text = "Ouvrez l'URL ci-dessus sur votre\ntelephone (meme reseau WiFi)",
            Font = new Font("Segoe UI", 8F),
            ForeColor = Color.FromArgb(140, 150, 160),
            Location = new Point(12, 142),
            Size = new Size(296, 32)
        });
    }

    public void StartScanner()
    {
        try
        {
            // The labels switch to active only if Start returns without throwing. On failure the
            // URL label keeps whatever text it had.
            _scanner.Start();
            lblStatus.Text = "Actif - En ecoute...";
            lblStatus.ForeColor = UIHelper.Green;
            lblUrl.Text = "URL: " + _scanner.ScanUrl;
        }
        catch (Exception ex)
        {
            lblStatus.Text = "Erreur: " + ex.Message;
            lblStatus.ForeColor = UIHelper.Red;
        }
    }

    public void StopScanner()
    {
        _scanner.Stop();
        lblStatus.Text = "Arrete";
        lblStatus.ForeColor = UIHelper.Red;
        lblUrl.Text = "";
    }

    private void HandleCode(string code)
    {
        lblLastCode.Text = "Dernier scan: " + code;
        // The label is updated before subscribers run, and both happen on the UI thread.
        OnCodeReceived?.Invoke(code);
    }
}
