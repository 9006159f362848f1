/*
 * A typed collection of CustomRegistrationField objects over WithEventsCollection, which
 * RegistrationLimit uses to hold its form fields. Lookup by name matches without regard to case,
 * and the other members pass straight through to the underlying List.
 */
using System;

namespace ZaltaVex.Licensing.Ui
{
    [Serializable()]
    internal sealed class CustomRegistrationFieldCollection : WithEventsCollection
    {
        public CustomRegistrationFieldCollection()
        {
        }

        public CustomRegistrationField this[int index]
        {
            // The "as" cast gives null when the slot holds a different type, rather than throwing.
            get { return this.List[index] as CustomRegistrationField; }
            set { this.List[index] = value; }
        }

        /// <summary>
        /// Compares names ignoring case and returns the first match, so with duplicate names the
        /// earlier one always wins. When nothing matches, the result is null.
        /// </summary>
        public CustomRegistrationField this[string name]
        {
            get
            {
                foreach (CustomRegistrationField check in this)
                {
                    if (String.Compare(check.Name, name, true) == 0)
                    {
                        return check;
                    }
                }

                return null;
            }
        }

        public void AddField(CustomRegistrationField value)
        {
            this.List.Add(value);
        }

        public void InsertField(int index, CustomRegistrationField value)
        {
            this.List.Insert(index, value);
        }

        public void RemoveField(CustomRegistrationField value)
        {
            this.List.Remove(value);
        }

        public void CopyFieldsTo(CustomRegistrationField[] array, int index)
        {
            this.List.CopyTo(array, index);
        }

        public int IndexOfField(CustomRegistrationField value)
        {
            return this.List.IndexOf(value);
        }

        public bool ContainsField(CustomRegistrationField value)
        {
            return this.List.Contains(value);
        }       
    }
}
