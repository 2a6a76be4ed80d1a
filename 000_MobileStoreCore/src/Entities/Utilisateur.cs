/*
 * An application user: names, login, password hash and optional salt, role, active and lock state,
 * failed attempts, last login and contact details.
 */
using MobileStore.Core.Enums;

namespace MobileStore.Core.Entities;

public class Utilisateur : BaseEntity
{
    public string Nom { get; set; } = "";
    public string Prenom { get; set; } = "";
    public string Login { get; set; } = "";
    public string MotDePasseHash { get; set; } = "";
    public string? Salt { get; set; }
    public RoleUtilisateur Role { get; set; }
    public bool EstActif { get; set; } = true;
    public bool EstVerrouille { get; set; }
    public DateTime? DateVerrouillage { get; set; }
    public int TentativesEchouees { get; set; }
    public DateTime? DerniereConnexion { get; set; }
    public string? Email { get; set; }
    public string? Telephone { get; set; }
    /// <summary>
    /// Prenom then Nom, the reverse of Client.NomComplet, trimmed.
    /// </summary>
    public string NomComplet => $"{Prenom} {Nom}".Trim();
}
