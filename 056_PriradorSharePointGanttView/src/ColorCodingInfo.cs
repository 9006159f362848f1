/*
 * Data for color-coding rules: a ColorCodingInfo names a rule, lists the field conditions it
 * matches on and carries optional colors and a flag. Conditions start as an empty list, and each
 * condition defaults to an Equal comparison with empty field name and value.
 */
using Prirador.SharePoint.GanttView.Filters;
using System.Collections.Generic;

namespace Prirador.SharePoint.GanttView
{
    public class ColorCodingCondition
    {
        public string FieldName { get; set;}
        public string FieldType { get; set;}
        public FilterOperatorType FilterOperator { get; set; }
        public string FilterValue { get; set; }

        public ColorCodingCondition()
        {
            FieldName = string.Empty;
            FilterOperator = FilterOperatorType.Equal;
            FilterValue = string.Empty;
        }
    }

    public class ColorCodingInfo
    {
        internal FilterExpressionCollection Filter { get; set; }
        public string Name { get; set; }
        public List<ColorCodingCondition> Conditions { get; set; }
        public int? TaskColor { get; set; }
		public int? TaskProgressColor { get; set; }
        public int? BackgroundColor { get; set; }
        public int? ForegroundColor { get; set; }
		public FlagType Flag { get; set; }
		/// <summary>
		/// NotSet gives an empty string; any other flag gives "/Images/flag_" plus the enum member
		/// name plus ".png".
		/// </summary>
		public string FlagUrl
		{
			get
			{
				if (this.Flag == FlagType.NotSet)
					return string.Empty;
				return string.Format("/Images/flag_{0}.png", this.Flag);
			}
		}

        public ColorCodingInfo()
        {
            Name = string.Empty;
            Conditions = new List<ColorCodingCondition>();
        }
       
    }
}
