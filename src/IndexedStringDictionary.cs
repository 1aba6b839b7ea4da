/*
 * Stores string-keyed values in a dictionary for lookup, with a parallel key list that records
 * order, so entries can be read by key or by position. Each adding or removing member updates both
 * collections so they stay matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VeldaTor
{
    [Serializable()]
    public class IndexedStringDictionary<TValue>
    {
        private Dictionary<string, TValue> dictionary = new Dictionary<string, TValue>();
        private List<string> list = new List<string>();

        public TValue this[string key]
        {
            get
            {
                return dictionary[key];
            }
            set
            {
                // Only a new key is appended, so reassigning an existing key keeps its position.
                if (!dictionary.ContainsKey(key)) { list.Add(key); }
                dictionary[key] = value;
            }
        }

        public TValue this[int index]

        {
            get
            {
                return dictionary[list[index]];
            }
            set
            {
                // This replaces a value but cannot add a key; an index outside the list throws.
                dictionary[list[index]] = value;
            }
        }
        public int Count { get { return list.Count(); } }
        /// <summary>
        /// Returns the live list, so edits made through it bypass the dictionary.
        /// </summary>
        public List<string> Keys { get { return list; } }
        public IEnumerable<TValue> Values { get { return dictionary.Values; } }

        public bool ContainsKey(string key)
        {
            return dictionary.ContainsKey(key);
        }

        public void Add(string key, TValue value)
        {
            dictionary.Add(key, value);
            list.Add(key);
        }

        public void InsertAt(string key, TValue value, int index)
        {
            // A duplicate key throws here, before the list is changed.
            dictionary.Add(key, value);
            list.Insert(index, key);
        }

        public void Remove(string key)
        {
            dictionary.Remove(key);
            list.Remove(key);
        }

        public void RemoveAt(int index)
        {
            dictionary.Remove(list[index]);
            list.RemoveAt(index);
        }

        public string KeyAtIndex(int index)
        {
            return list[index];
        }
    }

}
