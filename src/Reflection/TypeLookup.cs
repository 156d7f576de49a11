using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace xcorebridge.Reflection
{
    /// <summary>
    /// Per-reflection cache from loadable name to InfoType; it makes recursion stop at types
    /// already seen.
    /// </summary>
    internal class TypeLookup
    {
        private IDictionary<string, object> _map;
        public TypeLookup()
        {
            _map = new Dictionary<string, object>();
        }

        public void Add(InfoType infoType)
        {
            _map[infoType.LoadableName] = infoType;
        }

        public InfoType Get(string loadableName)
        {
            object o;
            if (_map.TryGetValue(loadableName, out o))
            {
                // Only InfoType values are ever stored, so this cast does not fail.
                return (InfoType)o;
            }
            return null;
        }
    }
}
