namespace Prirador.KanbanTaskManager.Model.Dto
{
    /// <summary>
    /// Object describes client side filtration options
    /// </summary>
    public class ConnectionFilter
    {
        private string _filterClause;

        /// <summary>
        /// Simple CAML query clause
        /// </summary>
        public string connectionClause
        {
            // Property name differs from the field; the browser sends "connectionClause".
            get { return _filterClause; }
            set { _filterClause = value; }
        }
    }
}
