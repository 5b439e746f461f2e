using System;

namespace Syvatec.Forms.Models
{
    /// <summary>
    /// Marks the types that JsonInterfaceConverter resolves by name.
    /// </summary>
    public interface IRestInterface
    {
    }

    /// <summary>
    /// The "data" of a server reply: a typed json class, a DynamicObject or a wrapped value.
    /// </summary>
    public interface IRestData : IRestInterface, IDisposable
    {
        T[] ToArray<T>();
        T ToValue<T>();
    }
}
