// Stand-in for System.Data.DataSetExtensions' AsDataView, which Mono's framework does not
// implement (it throws PlatformNotSupportedException). Declared in the engine's namespace, where
// the engine's calls find it before the framework's.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
    public static class DataViewExtensions
    {
        /// <summary>
        /// A view of all the rows of the table.
        /// </summary>
        public static DataView AsDataView(this DataTable table)
        {
            return new DataView(table);
        }

        /// <summary>
        /// A view of the rows of a query over a table, in a copy of that table holding just them.
        /// </summary>
        public static DataView AsDataView<T>(this EnumerableRowCollection<T> source) where T : DataRow
        {
            List<T> rows = source.ToList();
            DataTable table = rows.Count > 0 ? rows[0].Table
                : (DataTable)typeof(EnumerableRowCollection).GetProperty("Table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(source, null);
            DataTable copy = table.Clone();
            foreach (T row in rows)
            {
                copy.ImportRow(row);
            }
            return new DataView(copy);
        }
    }
}
