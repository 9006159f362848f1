/*
 * Keeps objects, mainly DataTables, in the ASP.NET application cache and serves filtered, sorted
 * pages of a cached table. Entries are stored with no absolute or sliding expiration, so they stay
 * until Remove is called or the cache evicts them. Every method reads HttpContext.Current, so it
 * needs a live request.
 */
using Microsoft.SharePoint;
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Caching;
using _LayoutsHelper = Microsoft.SharePoint.WebControls.LayoutsPageBase;

namespace Prirador.SharePoint.WorkflowMonitor.GridViewHelper
{
    public class CacheHelper
    {
        public static bool isRecordsCached(string cacheKey)
        {
            var cache = System.Web.HttpContext.Current.Cache;
            if ((cache[cacheKey]) == null)
                return false;
            else
                return true;
        }
        /// <summary>
        /// Cache.Add does not overwrite an entry that already has the key, so any old entry is
        /// removed first and the new value always wins.
        /// </summary>
        public static void Add(string key, object value)
        {
            if (isRecordsCached(key))
                Remove(key);
            var cache = System.Web.HttpContext.Current.Cache;
            cache.Add(key, value, null, Cache.NoAbsoluteExpiration,
              Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
        }
        public static object Get(string key)
        {
            var cache = System.Web.HttpContext.Current.Cache;
            return cache[key];
        }
        public static object Remove(string key)
        {
            var cache = System.Web.HttpContext.Current.Cache;
            return cache.Remove(key);
        }
        /// <summary>
        /// Returns null when the key is absent. Otherwise it filters the cached table by status,
        /// sorts it, and copies one page of rows into an empty clone with the same columns.
        /// startRowIndex is 1-based.
        /// </summary>
        public static DataTable GetData(string cacheKey, int startRowIndex, int maximumRowNumber, string status, string sortExpression, string sortDirection)
        {
            var cache = System.Web.HttpContext.Current.Cache;
            if (cache[cacheKey] != null)
            {
                var data = cache[cacheKey] as DataTable;
                var returnData = data.Clone();
                data = DataWorker.FilterDataTable(data, status);
                data = GetSortedData(data, sortExpression, sortDirection).ToTable();

                var rows = data.Select();
                if (rows != null && rows.Count() > 0)
                {

                    // A start past the end jumps to the last full page. With 25 rows, start 31 and
                    // page size 10, start becomes 16 and rows 16 to 25 are returned. With 5 rows
                    // and size 10 the start would be -4, so it becomes 1 and the size becomes 5.
                    if (startRowIndex > rows.Count())
                    {
                        startRowIndex = rows.Count() - maximumRowNumber + 1;
                        if (startRowIndex < 1)
                        {
                            startRowIndex = 1;
                            maximumRowNumber = rows.Count();
                        }
                    }

                    for (var iter = startRowIndex - 1; iter < (startRowIndex) + maximumRowNumber - 1; iter++)
                    {
                        // Stops the copy at the last row when the page runs past the end of the
                        // data.
                        if (iter < rows.Count())
                        {
                            returnData.ImportRow(rows[iter]);
                        }
                    }
                    return returnData;
                }
                else
                {
                    return returnData;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts the whole cached table before any status filtering. Returns 0 when nothing is
        /// cached under the key.
        /// </summary>
        public static int GetCountRecords(string cacheKey)
        {
            var cache = System.Web.HttpContext.Current.Cache;
            if (cache[cacheKey] != null)
            {
                var data = cache[cacheKey] as DataTable;
                return data.Rows.Count;
            }
            return 0;
        }
        /// <summary>
        /// The sort text is the expression and the direction joined by a space, for example "Name
        /// DESC". An empty or null expression keeps the table's order.
        /// </summary>
        static DataView GetSortedData(DataTable dataTable, string SortExpression, string SortDirection)
        {
            if (dataTable != null)
            {
                DataView dataView = new DataView(dataTable);
                if (SortExpression != "" && SortExpression != null)
                {
                    dataView.Sort = SortExpression + " " + SortDirection;
                }
                return dataView;
            }
            else
            {
                return null;
            }
        }
      }
}
