using MobileStore.Business.Services;
using MobileStore.UI.Helpers;

namespace MobileStore.UI.Forms.Auth;

/// <summary>Connexion : identifiant, mot de passe ; le message vient d'AuthService.ConnexionAsync.</summary>
public class FormConnexion : Form
{
    private readonly AuthService _authService;
    private readonly TextBox txtLogin;
    private readonly TextBox txtMotDePasse;
    private readonly Label lblMessage;

    public FormConnexion(AuthService authService)
    {
        _authService = authService;
        Text = "Mobile Store — Connexion";
        ClientSize = new Size(380, 300);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.White;

        Controls.Add(UIHelper.MakeLabel("MOBILE STORE", 30, 24, true, 16));
        Controls.Add(UIHelper.MakeFieldLabel("IDENTIFIANT", 30, 76));
        txtLogin = UIHelper.MakeTextBox(30, 96, 320);
        Controls.Add(txtLogin);
        Controls.Add(UIHelper.MakeFieldLabel("MOT DE PASSE", 30, 136));
        txtMotDePasse = UIHelper.MakeTextBox(30, 156, 320);
        txtMotDePasse.UseSystemPasswordChar = true;
        Controls.Add(txtMotDePasse);
        lblMessage = new Label { Location = new Point(30, 192), Size = new Size(320, 36), ForeColor = UIHelper.Red };
        Controls.Add(lblMessage);
        var btnConnexion = UIHelper.MakeButton("Se connecter", 30, 236, 320);
        btnConnexion.Click += async (_, _) => await ConnecterAsync();
        Controls.Add(btnConnexion);
        AcceptButton = btnConnexion;
    }

    public async Task ConnecterAsync()
    {
        var (succes, message) = await _authService.ConnexionAsync(txtLogin.Text, txtMotDePasse.Text);
        lblMessage.Text = message;
        if (!succes) return;
        DialogResult = DialogResult.OK;
        Close();
    }
}
