/*
 * Shows or hides the FAB on a page. internal_set defaults to true.
 */
namespace Syvatec.Forms.ViewModels
{
    public interface IFABPage
    {
        void ShowFAB(bool visible, bool internal_set = true);
    }
}
