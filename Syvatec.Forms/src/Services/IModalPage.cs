/*
 * Modal pages implement OnBackButton to handle the back button themselves.
 */
namespace Syvatec.Forms.Services
{
    public interface IModalPage
    {
        void OnBackButton();
    }
}
