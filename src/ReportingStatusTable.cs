using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using LANNOLOR.Amelia.Tools.Reporting.Interface;
using LANNOLOR.Amelia.Tools.ReportingEngine.Properties;

namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
  /// <summary>
  /// Base for status tables; subclasses only choose the StatusTable type.
  /// </summary>
  [System.Serializable]
  [XmlInclude(typeof(CommonStatusTable)), XmlInclude(typeof(ReportingModelModules))]
  public abstract class ReportingStatusTable : Configuration.BaseObject, IReportingStatusTable
  {
    /// <summary>
    /// Gets the type.
    /// </summary>
    /// <value>The type.</value>
    public abstract StatusTable StatusTableType { get; }
    /// <summary>
    /// Gets or sets the name of the table.
    /// </summary>
    /// <value>The name of the table.</value>
    public string TableName { get; set; }

    /// <summary>
    /// Builds a key-value data table from the given items.
    /// </summary>
    /// <param name="items">Key-value pairs for the data table</param>
    /// <returns>DataTable of the status data.</returns>
    public virtual DataTable GetData(IList<KeyValuePair<string, object>> items)
    {
      DataTable dataTable = new DataTable
      {
        TableName = TableName
      };
      // Adding the same key twice throws, so each table instance must pass through this method
      // only once.
      dataTable.ExtendedProperties.Add("HideHeader", "true");
      dataTable.ExtendedProperties.Add("Name", dataTable.TableName);

      dataTable.Columns.Add("Key");
      dataTable.Columns.Add("Value");
      // A null item list still yields an empty table with both columns.
      if (items != null)
      {
        foreach (KeyValuePair<string, object> statusData in items)
        {
          // Rows are added in list order and duplicate keys are kept as separate rows.
          dataTable.Rows.Add(statusData.Key, statusData.Value);
        }
      }

      // Fill any null strings with blanks to avoid problems with display
      Helper.ReplaceStringNull(dataTable);

      // Marks all rows unchanged so the table carries no pending Added state.
      dataTable.AcceptChanges();
      return dataTable;
    }
  }
}
