/*
 * The home page: an async Show, an Updating flag, and title view setup.
 */
using System.Threading.Tasks;

namespace Syvatec.Forms.Views
{
    public interface IHomePage
    {
        Task Show();

        bool Updating { get; set; }
        void SetTitleView();
    }
}
