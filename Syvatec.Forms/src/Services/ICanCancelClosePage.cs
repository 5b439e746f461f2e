/*
 * Lets a page be asked asynchronously whether it may close, answering true or false.
 */
using System.Threading.Tasks;

namespace Syvatec.Forms.Services
{
    public interface ICanCancelClosePage
    {
        Task<bool> CheckIfClose();
    }
}
