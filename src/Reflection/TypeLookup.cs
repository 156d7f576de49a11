/*
 * Maps loadable names to InfoType entries for one reflection pass. Add replaces any entry with the
 * same loadable name, and Get returns null for an unknown name instead of throwing.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace xcorebridge.Reflection
{
    internal class TypeLookup
    {
        private IDictionary<string, InfoType> _map;
        public TypeLookup()
        {
            _map = new Dictionary<string, InfoType>();
        }

        public void Add(InfoType infoType)
        {
            _map[infoType.LoadableName] = infoType;
        }

        public InfoType Get(string loadableName)
        {
            InfoType infoType;
            if (_map.TryGetValue(loadableName, out infoType))
            {
                return infoType;
            }
            return null;
        }
    }
}
