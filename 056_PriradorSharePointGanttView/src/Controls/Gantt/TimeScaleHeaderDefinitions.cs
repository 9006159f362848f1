using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// A collection for holding TimeScaleHeaderDefinition items.
    /// </summary>
    public class TimeScaleHeaderDefinitions : ObservableCollection<TimeScaleHeaderDefinition>
    {
        #region Initialization

        /// <summary>
        /// Creates an empty TimeScaleHeaderDefinitions collection.
        /// </summary>
        public TimeScaleHeaderDefinitions()
            : base()
        {
        }

        /// <summary>
        /// Creates a new TimeScaleHeaderDefinitions from the specified array of TimeScaleHeaderDefinition.
        /// </summary>
        /// <param name="items">array of header definitions.</param>
        public TimeScaleHeaderDefinitions(TimeScaleHeaderDefinition[] items)
        {
            // Null entries are added as they are; a null array throws.
            foreach (TimeScaleHeaderDefinition tsh in items)
            {
                this.Add(tsh);
            }
        }

        #endregion Initialization

        // Performs a deep copy of the header definitions and returns cloned header definitions.
        public TimeScaleHeaderDefinitions Clone()
        {
            TimeScaleHeaderDefinitions myClone = new TimeScaleHeaderDefinitions();
            // The new collection is already empty, so this clear has no effect.
            myClone.Clear();

            foreach (TimeScaleHeaderDefinition me in this)
            {
                // Each definition is cloned, so edits to the copy do not reach the original items.
                TimeScaleHeaderDefinition copy = me.Clone();
                myClone.Add(copy);
            }
            return myClone;
        }


        /// <summary>
        /// Adds the defined TimeScaleHeaderDefinition into the correct location
        /// given the TimeScaleType of this new definition.
        /// </summary>
        /// <remarks>
        /// The definition is inserted before the first definition whose TimeScaleType is lower.
        /// The underlying collection is manipulated directly thus that triggers the CollectionChanged event.
        /// </remarks>
        /// <exception cref="System.Exception">
        /// Thrown when the TimeScaleType of the header definition is TimeScaleType.Custom.
        /// </exception>
        /// <param name="def">The TimeScaleHeaderDefinition to add.</param>
        public void InsertInOrder(TimeScaleHeaderDefinition def)
        {
            TimeScaleType tsType = def.Type;
            if (tsType == TimeScaleType.Custom)
                throw new Exception("TimeScaleType of the TimeScaleHeaderDefinition cannot be Custom when using InsertInOrder.");

            // Relies on the enum's numeric order; the list is kept descending, and a new item goes
            // after any existing items of equal type.
            int i = (int)tsType;

            for (int j = 0; j < this.Count; j++)
            {
                TimeScaleHeaderDefinition def2 = this[j];
                if ((int)def2.Type < i)
                {
                    this.Insert(j, def);
                    return;
                }
            }
            this.Add(def);
        }

        /// <summary>
        /// Compare all contents
        /// </summary>
        public static bool IsContentEqual(TimeScaleHeaderDefinitions left, TimeScaleHeaderDefinitions right)
        {
            // Two null collections count as equal.
            if (left != null || right != null)
            {
                if ((left == null && right != null) ||
                    (left != null && right == null) ||
                    left.Count != right.Count)
                {
                    return false;
                }

                for (int i = 0; i < left.Count; i++)
                {
                    // Items are compared with the definition type's == operator, so item equality
                    // is decided there.
                    if (left[i] != right[i])
                        return false;
                }
            }
            return true;
        }

        public static bool operator ==(TimeScaleHeaderDefinitions left, TimeScaleHeaderDefinitions right)
        {
            // The casts to object stop the null checks from calling this operator recursively.
            object left2 = left;
            object right2 = right;

            if (left2 != null || right2 != null)
            {
                if (left2 == null || right2 == null)
                {
                    return false;
                }

                if (left.Count != right.Count)
                {
                    return false;
                }

                for (int i = 0; i < left.Count; i++)
                {
                    if (left[i] != right[i])
                        return false;
                }
            }

            return true;
        }

        public static bool operator !=(TimeScaleHeaderDefinitions left, TimeScaleHeaderDefinitions right)
        {
            return !(left == right);
        }



        /// <summary>
        /// Removes the first TimeScaleHeaderDefintion item that is of the specified type.
        /// </summary>
        public void RemoveType(TimeScaleType type)
        {
            if (type == TimeScaleType.Custom)
                throw new Exception("RemoveType is not supported for TimeScaleType.Custom type.");
            for (int i = 0; i < this.Count; i++)
            {
                TimeScaleHeaderDefinition def = this[i];
                if (def.Type == type)
                {
                    this.Remove(def);
                    return;
                }
            }
        }

        /// <summary>
        /// Gets the first TimeScaleHeaderDefinition with the specified type in this list.
        /// </summary>
        public TimeScaleHeaderDefinition this[TimeScaleType type]
        {
            get
            {
                foreach (TimeScaleHeaderDefinition me in this)
                {
                    if (me.Type == type) return me;
                }
                return null;
            }
        }

        public TimeScaleHeaderDefinition this[int index]
        {
            get
            {
                return base[index];
            }
        }

        /// <summary>
        /// The base hash is per instance, while Equals compares content, so two equal collections
        /// can hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj != null && obj is TimeScaleHeaderDefinitions)
            {
                // Compares content through the == operator; other types fall back to reference
                // equality.
                return (TimeScaleHeaderDefinitions)obj == this;
            }
            return base.Equals(obj);
        }
    }
}
