/*
 * Status table of the model-modules kind; it adds nothing beyond reporting that kind.
 */
using LANNOLOR.Amelia.Tools.Reporting.Interface;
using LANNOLOR.Amelia.Tools.ReportingEngine.Properties;

namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
  public class ReportingModelModules : ReportingStatusTable
  {
    public override StatusTable StatusTableType { get { return StatusTable.ModelModules; } }
  }
}
