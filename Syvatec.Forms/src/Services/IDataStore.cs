/*
 * Generic asynchronous CRUD store keyed by a string id. Each write reports success as a bool, and
 * GetItemsAsync takes an optional forceRefresh flag that defaults to false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Syvatec.Forms.Services
{
    public interface IDataStore<T>
    {
        Task<bool> AddItemAsync(T item);
        Task<bool> UpdateItemAsync(T item);
        Task<bool> DeleteItemAsync(string id);
        Task<T> GetItemAsync(string id);
        Task<IEnumerable<T>> GetItemsAsync(bool forceRefresh = false);
    }
}
