/*
 * Holds a dot-separated hierarchical number such as 1.2.3 together with a sequence and a revision.
 * Static helpers increment, shift, take the parent of and test descent between such number
 * strings. Equality compares number, part count, sequence and revision, and the == and !=
 * operators go through object.Equals, so two null operands are equal and one null operand is
 * unequal.
 */
using System;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Prirador.Licensing.Helpers;
using Prirador.Licensing;
using System.Linq;
using ZaltaVex.Licensing.v3;
namespace Prirador.SharePoint.ResourceUtilization
{
    class HierarchicalNumber
    {
        string _id;
        int _level;
        int _order;

        public HierarchicalNumber()
        {
        }

        public string Number
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Get the count of dot-separated parts of the number
        /// </summary>
        public int PartCount
        {
            get {
                // Throws when Number is null. "1.2.3" gives 3, and an empty string gives 1.
                return Number.Split('.').Length; 
            }
        }

        public int Sequence
        {
            get { return _order; }
            set { _order = value; }
        }

        public int Revision
        {
            get { return _level; }
            set { _level = value; }
        }

        /// <summary>
        /// Adds one to the last dot-separated part: "4" gives "5" and "1.2.9" gives "1.2.10".
        /// Throws a FormatException when that part is not an integer.
        /// </summary>
        public static string IncrementNumber(string id)
        {
            if (id == null) throw new ArgumentNullException("number");
            int i = id.LastIndexOf('.');
            if (i == -1)
            {
                int result = int.Parse(id) + 1;
                return result.ToString();
            }
            else
            {
                return string.Concat(id.Substring(0, i + 1), (int.Parse(id.Substring(i + 1)) + 1).ToString());
            }
        }
        public override string ToString()
        {
            // Example: sequence 3, revision 1 and number "2.4" give "[#3:1] 2.4".
            return string.Format("[#{0}:{3}] {2}", Sequence, PartCount, Number, Revision); 
        }

        public override bool Equals(object obj)
        {
            HierarchicalNumber other = obj as HierarchicalNumber;
            if (other == null) return false;
            return this.Number == other.Number && (this.Number == null || other.PartCount == this.PartCount) && this.Sequence == other.Sequence &&
                this.Revision == other.Revision;
        }
        public static bool operator ==(HierarchicalNumber x, HierarchicalNumber y)
        {
            return object.Equals(x, y);
        }
        public static bool operator !=(HierarchicalNumber x, HierarchicalNumber y)
        {
            return !(object.Equals(x,y));
        }
        public override int GetHashCode()
        {
            if (Number == null) return Sequence.GetHashCode() | Revision.GetHashCode();
            else return PartCount.GetHashCode() | Number.GetHashCode() | Sequence.GetHashCode() | Revision.GetHashCode();
        }

        /// <summary>
        /// "1.2.3" gives "1.2". A number without a dot, null or empty gives an empty string, which
        /// IsChildOf treats as the root.
        /// </summary>
        internal static string ParentNumber(string id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            int i = id.LastIndexOf('.');
            if (i != -1)
            {
                return id.Substring(0, i);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds level to the part at 1-based position step: AddToPart("1.2.3", 2, 2) gives "1.4.3".
        /// step must be between 1 and the part count, or the array index throws.
        /// </summary>
        internal static string AddToPart(string id, int level, int step)
        {
            string[] tasks = id.Split('.');
            tasks[step - 1] = (int.Parse(tasks[step - 1]) + level).ToString();
            return string.Join(".", tasks);
        }


        /// <summary>
        /// An empty parent stands for the root and matches every number. Otherwise the task must
        /// start with the parent followed by a dot, so "1.2" and "1.2.3" are children of "1", but
        /// "12" is not and a number is not its own child.
        /// </summary>
        internal static bool IsChildOf(string parentIdNumber, string taskNumber)
        {
            if (taskNumber == null) throw new ArgumentNullException("taskNumber");
            if (parentIdNumber == null) throw new ArgumentNullException("parentIdNumber");
            if (string.IsNullOrEmpty(parentIdNumber)) return true;
            if (taskNumber.StartsWith(parentIdNumber + '.')) return true;
            return false;
        }

    }
}
