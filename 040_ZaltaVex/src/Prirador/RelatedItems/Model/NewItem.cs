/*
 * Holds an item's fields as a list and finds them by name, treating Title and LinkTitle as the
 * same field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prirador.RelatedItems.Model
{
    public class NewItem
    {
        public int Id { get; set; }
        public List<FieldData> Fields { get; set; }
        public NewItem()
        {
            Id = 0;
            Fields = new List<FieldData>();
        }

        /// <summary>
        /// For Title or LinkTitle, a field named Title is returned if there is one, otherwise
        /// LinkTitle. Other keys must match a field name exactly, including case, and the result is
        /// null when none does.
        /// </summary>
        public FieldData this[string key]
        {
            get
            {
                if (key == "Title" || key == "LinkTitle")
                {
                    var field = Fields.FirstOrDefault(f => f.Name == "Title");
                    if (field != null)
                        return field;
                    field = Fields.FirstOrDefault(f => f.Name == "LinkTitle");
                    return field;
                }

                return Fields.FirstOrDefault(f => f.Name == key);
            }
        }

        /// <summary>
        /// Unlike the indexer, the match ignores case. A request for title or linktitle first tries
        /// the exact name, then title, then linktitle, so asking for LinkTitle when only Title
        /// exists returns Title's index. The result is -1 when nothing matches.
        /// </summary>
        public int FindFieldIndex(string lowerKey)
        {
            int index = Fields.FindIndex(f => f.Name.Equals(lowerKey, StringComparison.InvariantCultureIgnoreCase));
            if (lowerKey.Equals("title", StringComparison.InvariantCultureIgnoreCase) ||
                lowerKey.Equals("linktitle", StringComparison.InvariantCultureIgnoreCase))
            {
                if (index == -1)
                    index = Fields.FindIndex(f => f.Name.Equals("title", StringComparison.InvariantCultureIgnoreCase));
                if (index == -1)
                    index = Fields.FindIndex(f => f.Name.Equals("linktitle", StringComparison.InvariantCultureIgnoreCase));
            }
            return index;
        }

        /// <summary>
        /// The list then holds the same FieldData objects as data, not copies of them. Id is left
        /// unchanged.
        /// </summary>
        public void Assign(NewItem data)
        {
            Fields.Clear();
            Fields.AddRange(data.Fields);
        }
    }
}
