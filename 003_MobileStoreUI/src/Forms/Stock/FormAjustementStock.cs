/*
 * A stock-movement dialog fixed to TypeMouvement.EntreeInventaire; all of its behaviour comes from
 * the FormMouvement base, which receives only the auth service and that type.
 */
using MobileStore.Business.Services;
using MobileStore.Core.Enums;
using MobileStore.UI.Services;

namespace MobileStore.UI.Forms.Stock
{
    /// <summary>Ajustement + : type EntreeInventaire, que l'écran compte avec les ajustements.</summary>
    public class FormAjustementStock : FormMouvement
    {
        public FormAjustementStock(AuthService authService, ParametreService parametreService, ReferenceOutilsNavigationService navigation)
            : base(authService, TypeMouvement.EntreeInventaire)
        {
        }
    }
}
