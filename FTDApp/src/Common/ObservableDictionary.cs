/*
 * Wraps a plain Dictionary<string, object>, passing every read straight through and raising
 * MapChanged after each write that succeeds. Add raises ItemInserted, the indexer setter raises
 * ItemChanged, Remove raises ItemRemoved only when a key was actually removed, and Clear raises
 * Reset with a null key. Reads, Keys, Values and enumeration raise nothing.
 */
using System.Collections;
using System.Collections.Generic;
using Windows.Foundation.Collections;

namespace FTDApp.Common
{
    /// <summary>
    /// A string-keyed map that raises MapChanged on every change, so that the pages' XAML bindings
    /// through DefaultViewModel["Item"], ["Group"] and ["Groups"] follow it.
    /// </summary>
    public class ObservableDictionary : IObservableMap<string, object>
    {
        /// <summary>
        /// The change kind and key handed to MapChanged listeners; Key is null for a Reset.
        /// </summary>
        private class ObservableDictionaryChangedEventArgs : IMapChangedEventArgs<string>
        {
            public ObservableDictionaryChangedEventArgs(CollectionChange change, string key)
            {
                this.CollectionChange = change;
                this.Key = key;
            }

            public CollectionChange CollectionChange { get; private set; }
            public string Key { get; private set; }
        }

        private readonly Dictionary<string, object> dictionary = new Dictionary<string, object>();

        public event MapChangedEventHandler<string, object> MapChanged;

        /// <summary>
        /// With no subscribers no event args object is built.
        /// </summary>
        private void InvokeMapChanged(CollectionChange change, string key)
        {
            if (this.MapChanged != null)
            {
                this.MapChanged(this, new ObservableDictionaryChangedEventArgs(change, key));
            }
        }

        public object this[string key]
        {
            // Dictionary's getter throws KeyNotFoundException for a missing key; use TryGetValue
            // to probe.
            get { return this.dictionary[key]; }
            set
            {
                this.dictionary[key] = value;
                this.InvokeMapChanged(CollectionChange.ItemChanged, key);
            }
        }

        public void Add(string key, object value)
        {
            // A duplicate key throws ArgumentException here, before the event, so a failed Add
            // notifies nobody.
            this.dictionary.Add(key, value);
            this.InvokeMapChanged(CollectionChange.ItemInserted, key);
        }

        public void Add(KeyValuePair<string, object> item)
        {
            this.Add(item.Key, item.Value);
        }

        public bool Remove(string key)
        {
            // A missing key returns false with no event.
            if (this.dictionary.Remove(key))
            {
                this.InvokeMapChanged(CollectionChange.ItemRemoved, key);
                return true;
            }
            return false;
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            // Removes only when key and value both match: with {"Item": a}, the pair ("Item", b)
            // fails Contains and nothing is removed.
            return this.Contains(item) && this.Remove(item.Key);
        }

        public void Clear()
        {
            this.dictionary.Clear();
            // Reset tells listeners to reread the whole map rather than one key.
            this.InvokeMapChanged(CollectionChange.Reset, null);
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            object value;
            // The static object.Equals lets null values compare: a stored null matches a pair
            // whose value is null.
            return this.dictionary.TryGetValue(item.Key, out value) && Equals(item.Value, value);
        }

        public bool ContainsKey(string key)
        {
            return this.dictionary.ContainsKey(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            return this.dictionary.TryGetValue(key, out value);
        }

        public ICollection<string> Keys
        {
            get { return this.dictionary.Keys; }
        }

        public ICollection<object> Values
        {
            get { return this.dictionary.Values; }
        }

        public int Count
        {
            get { return this.dictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Copies straight from the dictionary, in its enumeration order.
        /// </summary>
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, object>>)this.dictionary).CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Changing the map while this enumerator is in use makes it throw
            // InvalidOperationException.
            return this.dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.dictionary.GetEnumerator();
        }
    }
}
