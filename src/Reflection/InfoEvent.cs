/*
 * Holds reflected metadata for one event: its handler type, its static flag, the EventInfo, and an
 * InfoMethod describing the handler delegate's Invoke signature. ToString gives the handler's
 * short type, then the event name.
 */
using System.Reflection;

namespace xcorebridge.Reflection
{
    public class InfoEvent
    {
        public InfoEvent()
        {
        }

        public string Name { get; set; }

        public int Oid { get; set; }

        public InfoType EventType { get; set; }

        public bool IsStatic { get; set; }

        /// <summary>
        /// Event handler Invoke method
        /// </summary>
        public InfoMethod InvokeMethod { get; set; }

        public EventInfo EventInfo { get; set; }

        public override string ToString()
        {
            return $@"{EventType.ToShortString()} {Name}";
        }
    }
}
