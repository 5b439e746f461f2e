/*
 * Lets callers hide the on-screen keyboard with a single Hide call.
 */
namespace Syvatec.Forms.Views
{
    public interface ISoftKeyboard
    {
        void Hide();
    }
}
