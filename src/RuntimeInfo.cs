using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using xcorebridge.Reflection;

namespace xcorebridge
{
    /// <summary>
    /// Describes one loadable .NET type: its reflected metadata plus the live instances handed out,
    /// keyed by their hash code.
    /// </summary>
    public class RuntimeInfo
    {
        private static int _globalRidLoadable = 0;

        private IDictionary<int, InstanceInfo> Instances { get; set; }

        public RuntimeInfo()
        {
            this.Instances = new ConcurrentDictionary<int, InstanceInfo>();
            // Each new RuntimeInfo takes the next value of a static counter, so the first gets 1.
            // The increment is atomic, so two new entries never share a Rid.
            Rid = System.Threading.Interlocked.Increment(ref _globalRidLoadable);
        }

        /// <summary>
        /// Name to be used in JavaScript require
        /// </summary>
        public string LoadableName { get; set; }

        public int Rid { get; private set; }

        public InfoType Metadata { get; set; }

        public Type ClrType { get; set; }

        /// <summary>
        /// The id returned is obj.GetHashCode(), so two distinct objects with equal hash codes
        /// share one entry and the second is never stored. ClrType is taken from the first object
        /// registered.
        /// </summary>
        public int AddOrUpdate(object obj)
        {
            var hash = obj.GetHashCode();
            if (ClrType == null) ClrType = obj.GetType();
            if (Instances.ContainsKey(hash))
            {
                return hash;
            }
            var instance = new InstanceInfo(obj, hash);
            Instances[hash] = instance;
            return instance.HashCode;
        }

        public InstanceInfo GetInstance(int id)
        {
            InstanceInfo val = null;
            Instances.TryGetValue(id, out val);
            return val;
        }

        public bool RemoveInstance(int id)
        {
            return Instances.Remove(id);
        }

        public int InstancesCount
        {
            get { return Instances.Count; }
        }

        /// <summary>
        /// Returns the first event with this Oid, or null. Events of one name share an Oid, and
        /// static events continue the numbering after the instance ones.
        /// </summary>
        public InfoEvent GetEventByOid(int oid)
        {
            return Metadata.Events.FirstOrDefault((e) => e.Oid == oid);
        }

    }
}
