namespace Syvatec.Forms.Models
{
    /// <summary>
    /// HTTP verb of a queued OfflineREST request; its name is what OfflineREST.Verb stores.
    /// </summary>
    public enum RESTVerbsEnum
    {
        GET,
        POST,
        PUT,
        PATCH,
        DELETE
    }
}
