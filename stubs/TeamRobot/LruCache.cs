// Replaces part of the maker's TeamRobot library (no registry serves it): a least-recently-used cache.
using System.Collections.Generic;

namespace TeamRobot
{
    /// <summary>
    /// Keeps at most capacity entries; adding past that drops the entry used least recently.
    /// </summary>
    public class LruCache<T> where T : class
    {
        private readonly int _capacity;
        private readonly Dictionary<string, LinkedListNode<KeyValuePair<string, T>>> _map = new Dictionary<string, LinkedListNode<KeyValuePair<string, T>>>();
        private readonly LinkedList<KeyValuePair<string, T>> _order = new LinkedList<KeyValuePair<string, T>>();
        private readonly object _lock = new object();

        public LruCache(int capacity)
        {
            _capacity = capacity;
        }

        /// <summary>
        /// The value, now the most recently used, or null on a miss.
        /// </summary>
        public T Get(string key)
        {
            lock (_lock)
            {
                if (!_map.TryGetValue(key, out var node))
                {
                    return null;
                }
                _order.Remove(node);
                _order.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void Add(string key, T value)
        {
            lock (_lock)
            {
                if (_map.TryGetValue(key, out var existing))
                {
                    _order.Remove(existing);
                }
                var node = _order.AddFirst(new KeyValuePair<string, T>(key, value));
                _map[key] = node;
                while (_map.Count > _capacity)
                {
                    _map.Remove(_order.Last.Value.Key);
                    _order.RemoveLast();
                }
            }
        }
    }
}
