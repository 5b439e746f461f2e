/*
 * Stores string-keyed values in a case-insensitive concurrent dictionary and exposes them through
 * IDictionary, while a separate list, KeysSequence, records keys in the order they pass through
 * Add. Add, Remove and Clear update both stores, but the indexer setter writes only the
 * dictionary, so keys set that way never enter KeysSequence. Enumeration comes from the
 * dictionary, not from the list. Dispose empties and then nulls both stores, so no member may be
 * used afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using Syvatec.Forms.Extensions;
using Syvatec.Forms.Helpers;

namespace Syvatec.Forms.Models
{
    public class DynamicObject: IDictionary<string, object>, IDisposable, IComparable, IRestData, IPropertyToDictionary
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "Name" and "name" address one entry, whereas
        /// KeysSequence is a plain List whose Remove compares case-sensitively.
        /// </summary>
        private ConcurrentDictionary<string, object> _items = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private bool disposed;

        /// <summary>
        /// Add appends on every call, so adding one key twice lists it twice while the dictionary
        /// holds a single entry.
        /// </summary>
        public List<string> KeysSequence { get; private set; } = new List<string>();

        public object this[string key] {
            // A missing key yields null instead of throwing KeyNotFoundException.
            get => _items.ContainsKey(key) ? _items[key] : null;
            set => _items[key] = value;
        }

        public ICollection<string> Keys => _items.Keys;
        public ICollection<object> Values => _items.Values;
        public ConcurrentDictionary<string, object> Items => _items;
        public int Count => _items.Count;
        public bool IsReadOnly => false;

        public void Add(string key, object value)
        {
            _items[key] = value;
            KeysSequence.Add(key);
        }
        public void Add(KeyValuePair<string, object> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            _items.Clear();
            KeysSequence.Clear();
        }

        public int CompareTo(object obj)
        {
            throw new NotSupportedException();
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            return ContainsKey(item.Key);
        }
        public bool ContainsKey(string key)
        {
            return _items.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
                Clear();
                _items = null;
                KeysSequence = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public bool Remove(string key)
        {
            if (_items.TryRemove(key, out object value))
            {
                KeysSequence.Remove(key);
                (value as IDisposable)?.Dispose();
                return true;
            }
            return false;
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            // Only the key is matched and the value is ignored; KeysSequence loses one occurrence
            // here and, if the dictionary held the key, another inside Remove(string).
            KeysSequence.Remove(item.Key);
            return Remove(item.Key);
        }

        public T[] ToArray<T>()
        {
            throw new NotSupportedException();
        }

        public T ToValue<T>()
        {
            throw new NotSupportedException();
        }

        public bool TryGetValue(string key, out object value)
        {
            if (_items.TryGetValue(key, out value))
            {
                return true;
            }
            value = null;
            return false;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
