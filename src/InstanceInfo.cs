using System.Collections.Generic;

namespace xcorebridge
{
    /// <summary>
    /// A class that manages the subscription of events on a per-instance basis
    /// </summary>
    public class InstanceInfo
    {
        /// <summary>
        /// The dictionary of inner dictionaries of EventPayload instances which
        /// means subscriptions is...
        ///     map["eventOid"] = map["hash"] = EventPayload
        /// </summary>
        private IDictionary<int, IDictionary<int, EventPayload>> subscriptions;

        /// <summary>
        /// Initializes a new InstanceInfo instance
        /// </summary>
        /// <param name="instance">The CLR instance object</param>
        /// <param name="hashCode">The JavaScript hashCode of the object</param>
        public InstanceInfo(object instance, int hashCode)
        {
            Instance = instance;
            HashCode = hashCode;
            // Two levels keyed by event oid, then by hash; an inner map is never left empty.
            subscriptions = new Dictionary<int, IDictionary<int, EventPayload>>();
        }

        /// <summary>
        /// The CLR instance object
        /// </summary>
        public object Instance { get; private set; }
        /// <summary>
        /// The hashCode of instance as known by the client in JavaScript
        /// </summary>
        public int HashCode { get; private set; }

        /// <summary>
        /// Adds an event subscription if it does not exist yet.
        /// </summary>
        /// <param name="eventOid">The event oid.</param>
        /// <param name="hash">The hash.</param>
        /// <param name="eventPayload">The payload to store for the subscription.</param>
        /// <returns>
        /// true if the event subscription was added; otherwise, false.
        /// </returns>
        public bool AddSubscription(int eventOid, int hash, EventPayload eventPayload)
        {
            IDictionary<int, EventPayload> map;
            EventPayload found;
            // On first subscription for an event oid, the inner map is created holding this entry.
            if (!subscriptions.TryGetValue(eventOid, out map))
            {
                map = new Dictionary<int, EventPayload> { { hash, eventPayload } };
                subscriptions.Add(eventOid, map);
                return true;
            }
            else if (!map.TryGetValue(hash, out found))
            {
                // The payload is stored only when the hash is new for this oid.
                map[hash] = eventPayload;
                return true;
            }
            else
            {
                // An existing payload for the same oid and hash is kept and the new one is
                // discarded.
                return false;
            }
        }

        /// <summary>
        /// Removes the subscription from the list.
        /// </summary>
        /// <param name="eventOid">The event oid.</param>
        /// <param name="hash">The hash.</param>
        /// <returns>
        /// The removed EventPayload; otherwise, null.
        /// </returns>
        public EventPayload RemoveSubscription(int eventOid, int hash)
        {
            IDictionary<int, EventPayload> map;
            if (!subscriptions.TryGetValue(eventOid, out map))
            {
                return null;
            }

            EventPayload found;
            if (!map.TryGetValue(hash, out found))
            {
                return null;
            }

            // Emptied inner maps are removed so that an oid key only exists while it has
            // subscribers.
            map.Remove(hash);
            if (map.Count == 0)
                subscriptions.Remove(eventOid);

            return found;
        }
    }
}
