/*
 * Plain data holders for chart output. Each ChartData names a user and a chart and carries a list
 * of ChartFieldData, and each of those pairs a field name with a numeric value.
 */
using System.Collections.Generic;

namespace Prirador.KanbanTaskManager.Api
{
    public class ChartData
    {
        private string _userId;
        private string _name;
        private List<ChartFieldData> _fieldData;

        public string userId
        {
            get { return _userId; }
            set { _userId = value; }
        }
        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Nothing here creates the list, so it is null until a caller assigns one.
        /// </summary>
        public List<ChartFieldData> fieldData
        {
            get { return _fieldData; }
            set { _fieldData = value; }
        }

    }

    public class ChartFieldData
    {
        private string _field;
        private double _fieldValue;

        public string field
        {
            get { return _field; }
            set { _field = value; }
        }

        public double fieldvalue
        {
            get { return _fieldValue; }
            set { _fieldValue = value;}
        }


    }

}
