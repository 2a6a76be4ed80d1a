using MobileStore.Business.Services;
using MobileStore.Core.Enums;

namespace MobileStore.UI.Forms.Stock
{
    /// <summary>Sortie de stock : le stock baisse de la quantité saisie, jamais sous zéro.</summary>
    public class FormSortieStock : FormMouvement
    {
        public FormSortieStock(AuthService authService, ParametreService parametreService)
            : base(authService, TypeMouvement.Sortie)
        {
        }
    }
}
