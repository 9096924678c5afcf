using System.Collections.Generic;
using System.Data;

namespace LANNOLOR.Amelia.Tools.Reporting.Interface
{
    /// <summary>
    /// A status table of a report: key-value rows written as one table.
    /// </summary>
    public interface IReportingStatusTable
    {
        /// <summary>
        /// Gets the type of the status table.
        /// </summary>
        StatusTable StatusTableType { get; }

        /// <summary>
        /// Gets the name of the table in the report.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Builds the data table of the given key-value items.
        /// </summary>
        DataTable GetData(IList<KeyValuePair<string, object>> items);
    }
}
