/*
 * Makes Json.NET empty an existing collection just before deserializing into it, so that
 * populating an object that already holds items replaces the items instead of adding to them.
 * CreateArrayContract attaches an OnDeserializing callback to each non-array collection contract.
 * Types that implement IList get the non-generic callback. Other generic types get a
 * ClearGenericCollectionCallback<T> that is closed by reflection over the contract's item type.
 * Both callbacks leave arrays and read-only collections untouched, since those cannot be cleared.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Syvatec.Forms.Helpers
{
    /// <summary>
    /// Collection clearing contract resolver.
    /// </summary>
    public class CollectionClearingContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Clears the list callback.
        /// </summary>
        private static SerializationCallback ClearListCallback =
            (obj, streamingContext) => {
                // The cast gives null when the object is not an IList, and the callback then does
                // nothing.
                var iList = obj as System.Collections.IList;
                // Arrays implement IList, but their Clear resets elements instead of removing
                // them. A read-only list would throw on Clear, so both are skipped.
                if (iList == null || iList is Array || iList.IsReadOnly)
                    return;
                iList.Clear();
            }
        ;

        /// <summary>
        /// Clears the generic collection callback.
        /// </summary>
        /// <param name="obj">Object.</param>
        private static void ClearGenericCollectionCallback<T>(
            object obj, System.Runtime.Serialization.StreamingContext _)
        {
            // A generic type that is not an ICollection<T> of the item type, such as a plain
            // IEnumerable<T>, casts to null here and is left as is.
            var generic = obj as System.Collections.Generic.ICollection<T>;
            if (generic == null || generic is Array || generic.IsReadOnly)
                return;
            generic.Clear();
        }

        /// <summary>
        /// Create the array contract.
        /// </summary>
        /// <returns>The array contract.</returns>
        /// <param name="objectType">Object type.</param>
        protected override JsonArrayContract CreateArrayContract(Type objectType)
        {
            JsonArrayContract contract = base.CreateArrayContract(objectType);
            // Arrays get no callback at all: Json.NET builds a new array instead of filling an
            // existing one.
            if (!objectType.IsArray)
            {
                // IList is tested first, so List<T> takes the non-generic callback. Only generic
                // collections without IList, such as HashSet<int>, reach the reflection branch
                // below.
                if (typeof(System.Collections.IList).IsAssignableFrom(objectType))
                    contract.OnDeserializingCallbacks.Add(ClearListCallback);
                else if (objectType.IsGenericType)
                {
                    // NonPublic and Static are needed to find the private static method. Example:
                    // for HashSet<int> the item type is int, so the delegate wraps
                    // ClearGenericCollectionCallback<int>.
                    var methodInfo = typeof(CollectionClearingContractResolver).GetMethod("ClearGenericCollectionCallback", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    var genericMethod = methodInfo.MakeGenericMethod(contract.CollectionItemType);
                    // The closed method takes (object, StreamingContext), which matches
                    // SerializationCallback, so CreateDelegate can bind it without a target
                    // instance.
                    contract.OnDeserializingCallbacks.Add(
                        (SerializationCallback)Delegate.CreateDelegate(
                            typeof(SerializationCallback),
                            genericMethod
                    ));
                }
            }
            return contract;
        }
    }
}
