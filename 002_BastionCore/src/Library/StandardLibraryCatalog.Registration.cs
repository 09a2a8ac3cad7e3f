/*
 * Adds a component definition to the shared catalog under a lock, replacing any entry whose Id
 * matches ignoring case instead of adding a duplicate.
 */
namespace Bastion.Core.Library
{
    using System;

    public static partial class StandardLibraryCatalog
    {
        public static void RegisterComponent(ComponentDefinition def)
        {
            lock (_catalog)
            {
                int index = _catalog.FindIndex(c => c.Id.Equals(def.Id, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    _catalog[index] = def;
                    return;
                }
                _catalog.Add(def);
            }
        }
    }
}
