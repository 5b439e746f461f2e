/*
 * Minimal notification hook: Show takes only a body string and no title.
 */
namespace Syvatec.Forms.Services
{
    public interface INotificationService
    {
        void Show(string body);

    }
}
