/*
 * Status table of the common kind whose key-value entries live in Items, a list left out of XML
 * serialization.
 */
using System.Collections.Generic;
using LANNOLOR.Amelia.Tools.Reporting.Interface;
using LANNOLOR.Amelia.Tools.ReportingEngine.Properties;

namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
  [System.Serializable]
  public class CommonStatusTable : ReportingStatusTable
  {
    public CommonStatusTable()
    {
      // Starts empty, so Items is never null and entries can be added at once.
      Items = new List<KeyValuePair<string, object>>();
    }
    public override StatusTable StatusTableType { get { return StatusTable.Common; } }
    /// <summary>
    /// A list of key-value pair.
    /// </summary>
    /// <value>The items.</value>
    [System.Xml.Serialization.XmlIgnore]
    public IList<KeyValuePair<string, object>> Items { get; private set; }
  }
}
