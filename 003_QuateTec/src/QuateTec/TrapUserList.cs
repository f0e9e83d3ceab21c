namespace QuateTec
{
    using System.Collections.Generic;

    /// <summary>
    /// Provides a collection of users for received notifications.
    /// </summary>
    [System.Serializable]
    public class TrapUserList : System.Collections.Generic.List<User>
    {
        /// <summary>
        /// Cache of users keyed by user name and engine ID, built on the first lookup.
        /// </summary>
        public Dictionary<string, User> OptimizedCache = default;

        /// <summary>
        /// The key joins the name with the engine ID in hex, for example "bob" and {0x80,0x01} give
        /// "bob_80-01"; an empty engine ID gives "bob_".
        /// </summary>
        private string CacheKey(string name, byte[] engineId)
        {
            // A null engineId makes BitConverter.ToString throw.
            return name + "_" + System.BitConverter.ToString(engineId);
        }
        internal User FindUser(byte[] engineId, string name)
        {
            lock (this.SyncRoot)
            {
                // The cache is built once from the list contents, so users added or removed
                // afterwards are not reflected until OptimizedCache is set to null.
                if (OptimizedCache == null)
                {
                    OptimizedCache = new Dictionary<string, User>();
                    foreach (var user in this)
                        OptimizedCache[CacheKey(user.Name, user.EngineId)] = user;
                }
                User value = null;
                OptimizedCache.TryGetValue(CacheKey(name, engineId), out value);
                // A user stored with an empty engine ID acts as a wildcard, matching that name
                // under any engine.
                if (value == null)
                    OptimizedCache.TryGetValue(CacheKey(name, new byte[0]), out value);
                return value;
            }
        }
        /// <summary>
        /// Initializes a TrapUserList instance.
        /// </summary>
        public TrapUserList()
        {
            this.SyncRoot = new object();
        }

        /// <summary>
        /// Returns synchronized system object while accessing this instance.
        /// </summary>
        public object SyncRoot { get; private set; }
        /// <summary>
        /// Returns deep clone of this instance.
        /// </summary>
        /// <returns></returns>
        public TrapUserList Clone()
        {
            var clone = new TrapUserList();
            User[] users;
            // Only the snapshot is taken under the lock; cloning each user happens outside it.
            lock (this.SyncRoot)
                users = ToArray();
            foreach (var user in users)
                clone.Add(user.Clone());
            return clone;
        }
    }
}
