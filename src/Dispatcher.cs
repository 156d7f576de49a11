/*
 * Keeps one shared registry of RuntimeInfo entries, indexed both by loadable name and by Rid.
 * Lookup by name creates and registers an entry on first use. Lookup by Rid only finds entries
 * already created that way, and otherwise returns null.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace xcorebridge
{
    internal class Dispatcher
    {
        public static readonly Dispatcher Instance = new Dispatcher();
        private Dispatcher()
        {
            // Concurrent maps; GetRuntimeInfo locks its lookup-then-insert, so two callers never
            // each create an entry for the same name.
            RuntimeInfoMap = new ConcurrentDictionary<string, RuntimeInfo>();
            RidRuntimeInfoMap = new ConcurrentDictionary<int, RuntimeInfo>();
        }

        private IDictionary<string, RuntimeInfo> RuntimeInfoMap { get; set; }
        private IDictionary<int, RuntimeInfo> RidRuntimeInfoMap { get; set; }

        public int RuntimeInfoCount => RuntimeInfoMap.Count;

        public RuntimeInfo GetRuntimeInfo(string loadableName)
        {
            RuntimeInfo runtime = null;
            lock (RuntimeInfoMap)
            if (!RuntimeInfoMap.TryGetValue(loadableName, out runtime))
            {
                // first time we've attempted loading this runtime (loadableName)
                runtime = new RuntimeInfo { LoadableName = loadableName };
                RuntimeInfoMap[loadableName] = runtime;
                // The entry is indexed under the Rid read from the new RuntimeInfo, so the Rid
                // lookup below can reach it; both inserts happen inside the same lock.
                RidRuntimeInfoMap[runtime.Rid] = runtime;
            }
            return runtime;
        }

        public RuntimeInfo GetRuntimeInfo(int rid)
        {
            RuntimeInfo info = null;
            if (!RidRuntimeInfoMap.TryGetValue(rid, out info))
            {
                // An unknown rid yields null rather than an exception, and no entry is created
                // here.
                return null;
            }
            return info;
        }
    }
}
