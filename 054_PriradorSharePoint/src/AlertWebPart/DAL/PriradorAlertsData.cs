using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Prirador.SharePoint.AlertWebPart.DAL
{
    /// <summary>
    /// The SQL store of pending rows, used instead of the pending list when the web names a connection string;
    /// written from its callers (PendingList, PendingListHelper): one table, PriradorPending.
    /// </summary>
    public class PriradorAlertsDataDataContext : DataContext
    {
        public PriradorAlertsDataDataContext(string connection) : base(connection) { }

        public Table<PriradorPending> PriradorPendings
        {
            get { return GetTable<PriradorPending>(); }
        }
    }

    [Table(Name = "dbo.PriradorPending")]
    public class PriradorPending
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public int ID { get; set; }
        [Column] public int AlertID { get; set; }
        [Column] public string AlertType { get; set; }
        [Column] public string OldValues { get; set; }
        [Column] public string NewValues { get; set; }
        [Column] public string Schema { get; set; }
        [Column] public string ListID { get; set; }
        [Column] public int ItemID { get; set; }
        [Column] public DateTime DateCreated { get; set; }
        [Column] public bool Confirmed { get; set; }
    }
}
