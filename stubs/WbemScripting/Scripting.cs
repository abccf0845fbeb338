// Stand-in for the Scripting.Dictionary COM class (scrrun.dll): keys compared as objects (binary), kept in the
// order they were added. Results are dynamic, as the embedded COM types give them to C#.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Scripting
{
    public class Dictionary
    {
        readonly List<KeyValuePair<object, object>> m_items = new List<KeyValuePair<object, object>>();

        int IndexOf(object key) => m_items.FindIndex(kv => Equals(kv.Key, key));

        public bool Exists(object Key) => IndexOf(Key) >= 0;

        public void Add(object Key, object Item)
        {
            if (Exists(Key)) throw new ArgumentException("This key is already associated with an element of this collection");
            m_items.Add(new KeyValuePair<object, object>(Key, Item));
        }

        // Null (Empty) for a missing key.
        public dynamic get_Item(object Key) { int i = IndexOf(Key); return i < 0 ? null : m_items[i].Value; }

        public dynamic Keys() => m_items.Select(kv => kv.Key).ToArray();
        public dynamic Items() => m_items.Select(kv => kv.Value).ToArray();
    }
}
