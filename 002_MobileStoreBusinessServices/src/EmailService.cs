using System.Net.Mail;
using MobileStore.Core.Entities;

namespace MobileStore.Business.Services;

/// <summary>
/// Envoi d'un reçu par e-mail, par le serveur SMTP et l'expéditeur du fichier de configuration
/// (system.net/mailSettings).
/// </summary>
public class EmailService
{
    public async Task<(bool Succes, string Message)> EnvoyerRecuVenteReelAsync(
        Vente vente, Client client, IEnumerable<LigneVente> lignes, string pdfPath, string? copie)
    {
        try
        {
            using var message = new MailMessage
            {
                Subject = $"Reçu {vente.NumeroFacture}",
                Body = $"Bonjour {client.NomComplet},\n\nVeuillez trouver ci-joint le reçu de la vente {vente.NumeroFacture} " +
                       $"({lignes.Sum(l => l.Quantite)} article(s), {vente.MontantTTC:N0}).\n"
            };
            message.To.Add(client.Email!);
            if (!string.IsNullOrWhiteSpace(copie)) message.CC.Add(copie!);
            message.Attachments.Add(new Attachment(pdfPath));
            using var smtp = new SmtpClient();
            await smtp.SendMailAsync(message);
            return (true, "Reçu envoyé.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
