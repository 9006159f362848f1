/*
 * Keeps an ordered list of custom registration fields on top of WithEventsCollection, exposing
 * typed add, insert, remove, search and copy members that work directly on the base InnerList.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Collections;

    [Serializable]
    internal sealed class CustomRegistrationFieldCollection : WithEventsCollection
    {
        public CustomRegistrationFieldCollection()
        {
        }

        public void Add(CustomRegistrationField value)
        {
            // Nothing here checks for an existing field with the same name, so duplicates can be
            // added.
            base.InnerList.Add(value);
        }

        public CustomRegistrationField this[int index]
        {
            get
            {
                return (base.InnerList[index] as CustomRegistrationField);
            }
            set
            {
                base.InnerList[index] = value;
            }
        }

        public CustomRegistrationField this[string name]
        {
            get
            {
                // A linear scan returns the first field whose Name matches case-insensitively, so
                // "Email" finds a field named "EMAIL". It returns null when no field matches, and
                // earlier entries win when names repeat.
                foreach (CustomRegistrationField field in (IEnumerable)this)
                {
                    if (string.Compare(field.Name, name, true) == 0)
                    {
                        return field;
                    }
                }
                return null;
            }
        }

        public void Insert(int index, CustomRegistrationField value)
        {
            base.InnerList.Insert(index, value);
        }

        public void Remove(CustomRegistrationField value)
        {
            base.InnerList.Remove(value);
        }

        public void CopyTo(CustomRegistrationField[] array, int index)
        {
            base.InnerList.CopyTo(array, index);
        }

        public int IndexOf(CustomRegistrationField value)
        {
            return base.InnerList.IndexOf(value);
        }

        public bool Contains(CustomRegistrationField value)
        {
            return base.InnerList.Contains(value);
        }
    }
}
