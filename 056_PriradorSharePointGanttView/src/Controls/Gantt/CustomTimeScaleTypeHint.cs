using System;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// Provides a measurement hint for conversion of a time band's time scale to a supported type.
    /// </summary>
    public class CustomTimeScaleTypeHint
    {
        /// <summary>
        /// Both fields are set only by the constructors and Clone, so a hint never changes after
        /// creation.
        /// </summary>
        private TimeScaleType equivalentType;
        private int equivalentUnits;

        /// <summary>
        /// For DeepCopy
        /// </summary>
        private CustomTimeScaleTypeHint()
        {
        }

        /// <summary>
        /// Constructs a new CustomTimeScaleTypeHint with the specified equivalent number of days and unit to TimeScaleType.
        /// </summary>
        public CustomTimeScaleTypeHint(int equivalentUnits, TimeScaleType equivalentType)
        {
            // A custom hint must map to a concrete scale, since working-time checks use
            // EquivalentType.
            if (equivalentType == TimeScaleType.Custom)
                throw new Exception("Cannot specify TimeScaleType.Custom in CustomTimeScaleTypeHint constructor.");
            this.EquivalentType = equivalentType;
            this.EquivalentUnits = equivalentUnits;
        }

        /// <summary>
        /// Creates a deep copy of this entity.
        /// </summary>
        public CustomTimeScaleTypeHint Clone()
        {
            // The private constructor skips the Custom check, which the source hint has already
            // passed.
            CustomTimeScaleTypeHint copy = new CustomTimeScaleTypeHint();
            copy.EquivalentType = this.EquivalentType;
            copy.EquivalentUnits = this.EquivalentUnits;
            return copy;
        }


        public static bool operator ==(CustomTimeScaleTypeHint left, CustomTimeScaleTypeHint right)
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
                if (left.EquivalentType != right.EquivalentType)
                {
                    return false;
                }

                if (left.EquivalentUnits != right.EquivalentUnits)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool operator !=(CustomTimeScaleTypeHint left, CustomTimeScaleTypeHint right)
        {
            return !(left == right);
        }
        
        /// <summary>
        /// Gets the 'EquivalentType' of this hint.
        /// </summary>
        public TimeScaleType EquivalentType
        {
            get { return equivalentType; }
            private set { equivalentType = value; }
        }

        /// <summary>
        /// Gets the number of 'EquivalentType' equal to one unit (day, hour) of time of this hint.
        /// </summary>
        public int EquivalentUnits
        {
            get { return equivalentUnits; }
            private set { equivalentUnits = value;
            }
        }

        public override int GetHashCode()
        {
            // Combining with bitwise AND gives many collisions but stays consistent with ==, which
            // compares the same two fields.
            return this.EquivalentUnits.GetHashCode() & this.EquivalentType.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj != null && obj is CustomTimeScaleTypeHint)
            {
                return (CustomTimeScaleTypeHint)obj == this;
            }
            return base.Equals(obj);
        }
    }
}
