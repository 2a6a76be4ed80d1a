/*
 * Declares an empty internal class that has no members or behaviour.
 */
namespace MobileStore.UI.Forms
{
    internal class _MODIFICATIONS_FormMain
    {
    }
}
