/*
 * An observable, ordered list of time-scale header definitions, with helpers keyed by
 * TimeScaleType: lookup of the first definition of a type, insertion that keeps types in
 * descending numeric order, removal of the first definition of a type, and an item-by-item copy.
 * Equality between two lists compares counts and then items pairwise with the item type's !=
 * operator, and Equals delegates to ==. The ordered insertion and removal helpers reject the
 * Custom type.
 */
namespace Prirador.ResourceUtilization.View.Controls.Gantt {
    using System.Collections.ObjectModel;
    
    
    public class TimeScaleHeaderDefinitions : System.Collections.ObjectModel.ObservableCollection<TimeScaleHeaderDefinition> {
        
        // Constructors
        
        public TimeScaleHeaderDefinitions() {
        }
        
        /// <summary>
        /// Adds items in array order, raising one collection-change notification per item; a null
        /// array throws when it is enumerated.
        /// </summary>
        public TimeScaleHeaderDefinitions(TimeScaleHeaderDefinition[] definitions) {
            foreach (TimeScaleHeaderDefinition definition in definitions) {
                this.Add(definition);
            }
        }
        
        // Methods
        
        public TimeScaleHeaderDefinitions Clone() {
            // Builds a new list that holds each item's own Clone result in the same order. What
            // each copy contains is decided by TimeScaleHeaderDefinition.Clone.
            TimeScaleHeaderDefinitions clone = new TimeScaleHeaderDefinitions();
            clone.Clear();
            System.Collections.Generic.IEnumerator<TimeScaleHeaderDefinition> enumerator = this.GetEnumerator();
            try {
                while (enumerator.MoveNext()) {
                    TimeScaleHeaderDefinition definition = enumerator.Current;
                    TimeScaleHeaderDefinition definitionClone = definition.Clone();
                    clone.Add(definitionClone);
                }
            }
            finally {
                if ((enumerator != null)) {
                    ((System.IDisposable)(enumerator)).Dispose();
                }
            }
            return clone;
        }
        
        /// <summary>
        /// Inserts before the first item whose Type has a smaller numeric value, so a list kept in
        /// descending order stays that way and a definition of an equal type goes after the
        /// existing ones. Example with values 4, 2, 1: inserting 3 lands at index 1, and inserting
        /// 0 falls through to Add.
        /// </summary>
        public void InsertInOrder(TimeScaleHeaderDefinition def) {
            if ((def.Type == TimeScaleType.Custom)) {
                throw new System.Exception("TimeScaleType of the TimeScaleHeaderDefinition cannot be Custom when using InsertInOrder.");
            }
            int typeOrder = ((int)(def.Type));
            for (int index = 0; (index < this.Count); index = (index + 1)) {
                TimeScaleHeaderDefinition existing = this[index];
                if ((((int)(existing.Type)) < typeOrder)) {
                    this.Insert(index, def);
                    return;
                }
            }
            this.Add(def);
        }
        
        /// <summary>
        /// Two nulls are equal and one null is not. Otherwise the counts must match and the items
        /// must compare equal position by position, so the same items in another order are unequal.
        /// Its null tests go through the == operator below, which gives the same answers.
        /// </summary>
        public static bool IsContentEqual(TimeScaleHeaderDefinitions left, TimeScaleHeaderDefinitions right) {
            if (((left != null) 
                        || (right != null))) {
                if ((((left == null) 
                            && (right != null)) 
                            || (((left != null) 
                                && (right == null)) 
                            || (left.Count != right.Count)))) {
                    return false;
                }
                for (int index = 0; (index < left.Count); index = (index + 1)) {
                    if ((left[index] != right[index])) {
                        return false;
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// The operands are cast to object so the null tests use reference comparison; comparing
        /// left to null directly would call this operator again and recurse without end.
        /// </summary>
        public static bool operator ==(TimeScaleHeaderDefinitions left, TimeScaleHeaderDefinitions right) {
            object leftObject = left;
            object rightObject = right;
            if (((leftObject != null) 
                        || (rightObject != null))) {
                if (((leftObject == null) 
                            || (rightObject == null))) {
                    return false;
                }
                if ((left.Count != right.Count)) {
                    return false;
                }
                for (int index = 0; (index < left.Count); index = (index + 1)) {
                    if ((left[index] != right[index])) {
                        return false;
                    }
                }
            }
            return true;
        }
        
        public static bool operator !=(TimeScaleHeaderDefinitions left, TimeScaleHeaderDefinitions right) {
            return !(left == right);
        }
        
        /// <summary>
        /// Removes only the first definition of that type and does nothing when none matches.
        /// </summary>
        public void RemoveType(TimeScaleType type) {
            if ((type == TimeScaleType.Custom)) {
                throw new System.Exception("RemoveType is not supported for TimeScaleType.Custom type.");
            }
            for (int index = 0; (index < this.Count); index = (index + 1)) {
                TimeScaleHeaderDefinition definition = this[index];
                if ((definition.Type == type)) {
                    this.Remove(definition);
                    return;
                }
            }
        }
        
        /// <summary>
        /// Returns the first definition of the given type in list order, or null when there is
        /// none.
        /// </summary>
        public TimeScaleHeaderDefinition this[TimeScaleType type] {
            get {
                System.Collections.Generic.IEnumerator<TimeScaleHeaderDefinition> enumerator = this.GetEnumerator();
                try {
                    while (enumerator.MoveNext()) {
                        TimeScaleHeaderDefinition definition = enumerator.Current;
                        if ((definition.Type == type)) {
                            return definition;
                        }
                    }
                }
                finally {
                    if ((enumerator != null)) {
                        ((System.IDisposable)(enumerator)).Dispose();
                    }
                }
                return null;
            }
        }
        
        /// <summary>
        /// Hides the base indexer with a get-only one; code that holds the list as a Collection or
        /// ObservableCollection can still assign by index.
        /// </summary>
        public new TimeScaleHeaderDefinition this[int index] {
            get {
                return base[index];
            }
        }
        
        public override int GetHashCode() {
            return base.GetHashCode();
        }
        
        /// <summary>
        /// Null and objects of any other type go to base.Equals, while another
        /// TimeScaleHeaderDefinitions is compared by content through ==.
        /// </summary>
        public override bool Equals(object obj) {
            if (((obj != null) 
                        && (obj is TimeScaleHeaderDefinitions))) {
                return (((TimeScaleHeaderDefinitions)(obj)) == this);
            }
            else {
                return base.Equals(obj);
            }
        }
    }
}
