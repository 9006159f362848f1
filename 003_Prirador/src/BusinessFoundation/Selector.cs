/*
 * Holds an ordered list of name parts, one for each dot-separated position, which ValidateFileName
 * compares position by position and BuildCacheKey serialises. Passing null to the constructor
 * yields an empty Items collection, never a null one.
 */
using System.Collections.ObjectModel;

namespace Prirador.BusinessFoundation
{
    /// <summary>
    /// Selector is a filter to search files by name
    /// </summary>
    public class Selector
    {
        private Collection<string> _items = new Collection<string>();

        public Selector (params string[] items)
        {
            if (items != null)
                _items = new Collection<string>(items);
            else
                _items = new Collection<string>();
        }

        public Collection<string> Items
        {
            get { return _items; }
        }
    }
}
