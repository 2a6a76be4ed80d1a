using MobileStore.Business.Services;
using MobileStore.Core.Enums;

namespace MobileStore.UI.Forms.Stock
{
    /// <summary>Entrée de stock : le stock augmente de la quantité saisie.</summary>
    public class FormEntreeStock : FormMouvement
    {
        public FormEntreeStock(AuthService authService, ParametreService parametreService)
            : base(authService, TypeMouvement.Entree)
        {
        }
    }
}
