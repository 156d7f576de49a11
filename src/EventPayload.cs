/*
 * Immutable pairing of a hash with the delegate subscribed under it; the constructor sets both
 * once.
 */
using System;

namespace xcorebridge
{
    public class EventPayload
    {
        public EventPayload(int hash, Delegate eventHandler)
        {
            Hash = hash;
            EventHandler = eventHandler;
        }

        public int Hash { get; private set; }
        public Delegate EventHandler { get; private set; }
    }
}
