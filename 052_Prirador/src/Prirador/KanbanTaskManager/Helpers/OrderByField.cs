/*
 * Holds one CAML sort field, a field name and a direction that defaults to ascending, and renders
 * it as a FieldRef element.
 */
namespace Prirador.KanbanTaskManager.Helpers
{
    public class OrderByField
    {
        #region .ctor

        public OrderByField(string name) : this(name, true)
        {
        }

        public OrderByField(string name, bool ascending)
        {
            Name = name;
            Ascending = ascending;
        }

        #endregion

        #region Constants

        private const string _OrderByTemplate = "<FieldRef Name='{0}' Ascending='{1}' />";

        #endregion

        #region Properties

        private string _Name;

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private bool _Ascending;

        public bool Ascending
        {
            get { return _Ascending; }
            set { _Ascending = value; }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Ascending becomes "TRUE" or "FALSE" by upper-casing bool.ToString; for example new
        /// OrderByField("Title", false) gives &lt;FieldRef Name='Title' Ascending='FALSE' /&gt;.
        /// </summary>
        public override string ToString()
        {
            return string.Format(_OrderByTemplate, Name, Ascending.ToString().ToUpper());
        }

        #endregion
    }
}
