/*
 * An IRestData that carries no fields, under the JSON object name "empty"; its Dispose has nothing
 * to release.
 */
using System;
using Newtonsoft.Json;
using Syvatec.Forms.Models;
namespace AlreRa.Forms.Models
{
    [JsonObject("empty")]
    public class jsonEmpty : IRestData
    {
        public void Dispose()
        {
        }

        public T[] ToArray<T>()
        {
            throw new NotImplementedException();
        }

        public T ToValue<T>()
        {
            throw new NotImplementedException();
        }
    }
}
