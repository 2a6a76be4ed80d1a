using MobileStore.Business.Services;
using MobileStore.Core.Enums;

namespace MobileStore.UI.Forms.Stock
{
    /// <summary>Perte / vol : type AjustementPerte, que l'écran compte avec les pertes.</summary>
    public class FormPerteVol : FormMouvement
    {
        public FormPerteVol(AuthService authService, ParametreService parametreService)
            : base(authService, TypeMouvement.AjustementPerte)
        {
        }
    }
}
