/*
 * Pairs a Resource with an allocation amount. Both are set once in a constructor and can't change
 * afterwards, because the setters are private.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data
{
    public class ResourceAssignment
    {
        private double allocationUnits;
        private Resource resource;

        /// <summary>
        /// Uses 100.0 units when no amount is given.
        /// </summary>
        public ResourceAssignment(Resource resource) : this(resource, 100.0)
        {
        }

        public ResourceAssignment(Resource resource, double allocationUnits)
        {
            this.Resource = resource;
            // Caps the amount at 100000.0, so 250000 is stored as 100000. Anything smaller,
            // negatives included, passes through unchanged.
            this.AllocationUnits = (allocationUnits < 100000.0) ? allocationUnits : 100000.0;
        }

        public double AllocationUnits
        {
            get
            {
                return this.allocationUnits;
            }
            private set
            {
                this.allocationUnits = value;
            }
        }

        public Resource Resource
        {
            get
            {
                return this.resource;
            }
            private set
            {
                this.resource = value;
            }
        }
    }
}
