namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// A ObservableCollection of TimeScaleHeaderDefinition.
    /// </summary>
    public class TimeScaleHeaderDefinitions : ObservableCollection<TimeScaleHeaderDefinition>
    {
        /// <summary>
        /// Initializes a new instance of the TimeScaleHeaderDefinitions class.
        /// </summary>
        public TimeScaleHeaderDefinitions()
        {
        }

        /// <summary>
        /// Initializes a new instance of the TimeScaleHeaderDefinitions class.
        /// </summary>
        /// <param name="headers">The TimeScaleHeaderDefinition collection to initialize this collection with.</param>
        public TimeScaleHeaderDefinitions(TimeScaleHeaderDefinition[] headers)
        {
            // Adds in array order with no sorting, unlike InsertInOrder; a null array throws.
            foreach (TimeScaleHeaderDefinition def in headers)
                this.Add(def);
        }

        /// <summary>
        /// Returns a deep clone of the TimeScaleHeaderDefinitions collection.
        /// </summary>
        /// <returns>The cloned TimeScaleHeaderDefinitions.</returns>
        public TimeScaleHeaderDefinitions Clone()
        {
            TimeScaleHeaderDefinitions headers = new TimeScaleHeaderDefinitions();
            // The new collection is already empty, so this Clear has no effect.
            headers.Clear();

            foreach (TimeScaleHeaderDefinition def in this)
            {
                // Each definition is cloned so edits to the copy do not reach headers held by this
                // collection.
                TimeScaleHeaderDefinition newDef = def.Clone();
                headers.Add(newDef);
            }

            return headers;
        }

        /// <summary>
        /// Inserts a Time Scale Definition into the collection ordered by the nesting order of TimeScaleType. The 
        /// TimeScaleType must not be Custom. The types are nested in this order: Minutes15, Minutes30, Hours, Hours6, Hours12, 
        /// Day, Week, Month and Quarter.
        /// </summary>
        /// <param name="def">The definition to insert.</param>
        public void InsertInOrder(TimeScaleHeaderDefinition def)
        {
            TimeScaleType type = def.Type;

            // Custom has no place in the nesting order, so it is rejected before the enum value is
            // used as a level.
            if (type == TimeScaleType.Custom)
                throw new System.Exception("TimeScaleType of the TimeScaleHeaderDefinition cannot be Custom when using InsertInOrder.");

            // The enum value is used as the nesting level, so the collection keeps larger values
            // first. Example: with levels 5 and 3 present, inserting 4 lands at index 1, between
            // them.
            int nestingLevel = (int)def.Type;

            for (int i = 0; i < this.Count; i++)
            {
                TimeScaleHeaderDefinition currentHeader = this[i];

                // Inserts before the first header with a lower level; an equal level goes after
                // its peers, so duplicates of a type are allowed.
                if ((int)currentHeader.Type < nestingLevel)
                {
                    this.Insert(i, def);
                    return;
                }
            }
            this.Add(def);
        }

        /// <summary>
        /// Determines whether the content of two TimeScaleHeaderDefinitions collection is equal.
        /// </summary>
        /// <param name="left">A TimeScaleHeaderDefinitions collection on the left of the equation.</param>
        /// <param name="right">A TimeScaleHeaderDefinitions collection on the right of the equation.</param>
        /// <returns>A bool representing if the two TimeScaleHeaderDefinitions collections are equal.</returns>
        public static bool IsContentEqual(TimeScaleHeaderDefinitions left, TimeScaleHeaderDefinitions right)
        {
            // Two nulls count as equal. This must be true so the later Count checks only run when
            // at least one side is set.
            if (left != null || right != null)
            {
                if ((left == null && right != null) ||
                    (left != null && right == null) ||
                    (left.Count != right.Count))
                    return false;

                for (int i = 0; i < left.Count; i++)
                {
                    // Items are compared with the definition type's != operator, in order, so the
                    // same headers in another order are unequal.
                    if (left[i] != right[i])
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares whether two Time Scale Definitions are equal.
        /// </summary>
        /// <param name="left">The first Date.</param>
        /// <param name="right">The second Date.</param>
        /// <returns>A value that indicates whether the two Time Scale Definitions 
        /// are equal.</returns>
        public static bool operator ==(TimeScaleHeaderDefinitions left, TimeScaleHeaderDefinitions right)
        {
            // Casting to object makes the null checks use reference comparison; comparing the
            // typed values would call this operator again and recurse forever.
            object left_object = (object)left;
            object right_object = (object)right;

            if (left_object != null || right_object != null)
            {
                if (left_object == null || right_object == null)
                    return false;

                if (left.Count != right.Count)
                    return false;

                for (int i = 0; i < left.Count; i++)
                {
                    if (left[i] != right[i])
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Compares whether two Time Scale Definitions are not equal.
        /// </summary>
        /// <param name="left">The first Date.</param>
        /// <param name="right">The second Date.</param>
        /// <returns>A value that indicates whether the two Time Scale Definitions 
        /// are not equal.</returns>
        public static bool operator !=(TimeScaleHeaderDefinitions left, TimeScaleHeaderDefinitions right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Removes the specified time scale type from the collection. The TimeScaleType must not be Custom.
        /// </summary>
        /// <param name="type">The type to remove.</param>
        public void RemoveType(TimeScaleType type)
        {
            if (type == TimeScaleType.Custom)
                throw new System.Exception("RemoveType is not supported for TimeScaleType.Custom type.");

            // Removes only the first header of the given type; if there is none, nothing changes.
            for (int i = 0; i < this.Count; i++)
            {
                TimeScaleHeaderDefinition header = this[i];

                if (header.Type == type)
                {
                    this.Remove(header);
                    return;
                }
            }
        }
        /// <summary>
        /// Gets the header with the specified TimeScaleType.
        /// </summary>
        /// <param name="type">The type of the TimeScaleHeader.</param>
        /// <returns>The TimeScaleHeader with the specified TimeScaleType.</returns>
        public TimeScaleHeaderDefinition this[TimeScaleType type]
        {
            get
            {
                // Linear search that returns the first match, or null when no header has that
                // type.
                foreach (TimeScaleHeaderDefinition header in this)
                {
                    if (header.Type == type)
                        return header;
                }
                return null;
            }
        }
        /// <summary>
        /// Gets the TimeScaleHeader in the location specified by the input index.
        /// </summary>
        /// <param name="index">The location in the collection.</param>
        /// <returns>The TimeScaleHeader at the specified index.</returns>
        public new TimeScaleHeaderDefinition this[int index]
        {
            get
            {
                return base[index];
            }
        }
        /// <summary>
        /// Serves as a hash function for a particular type. GetHashCode is suitable for 
        /// use in hashing algorithms and data structures such as a hash table.
        /// </summary>
        /// <returns>A hash code for the current Object.</returns>
        public override int GetHashCode()
        {
            // The hash comes from the reference while Equals compares contents, so two equal
            // collections can hash differently.
            return base.GetHashCode();
        }
        /// <summary>
        /// Compares whether the object is a TimeScaleHeaderDefinitions and if so, whether it is equal to this TimeScaleHeaderDefinitions.
        /// </summary>
        /// <param name="obj">The object to compare.</param>
        /// <returns>A value indicating whether the objects are equal.</returns>
        public override bool Equals(object obj)
        {
            // Falls back to reference equality for objects that are not of this collection type.
            if (obj != null && obj is TimeScaleHeaderDefinitions)
                return (TimeScaleHeaderDefinitions)obj == this;
            else
                return base.Equals(obj);
        }
    }
}
