/*
 * Tests the predefined "Meta data" report, run directly through a ReportingEngine on the host's
 * work item, not through the host's report helper. The project's title comes from the setup's
 * description node and the file path from the host; the resulting XML is loaded into a DataSet and
 * read as key and value pairs.
 */
using System.Data;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.ProjectNodeData.SetupCommon;
using LANNOLOR.Amelia.Tools.ReportingEngine.Example;
using Xunit;

namespace LANNOLOR.Amelia.Tools.ReportingEngine.Tests
{
    public class MetaDataTest
    {
        [Fact]
        public void MetaDataReportHoldsTitleAndActiveScenario()
        {
            Host host = new Host("/models/town.mdb");
            host.Setup.Nodes["Description"] = new ProjectDescriptionData { Title = "Town network", Description = "Storm water" };
            ReportingEngine engine = new ReportingEngine { WorkItem = host.WorkItem };
            // The configuration is picked by its name from the engine's own list, so Single fails
            // if the name changes or appears twice.
            engine.Configuration = engine.Configurations.Single(c => c.Name == "Meta data");

            DataSet report = new DataSet();
            // Run returns the path of the report XML; ReadXml loads its tables.
            report.ReadXml(engine.Run());

            DataTable description = report.Tables["Model description"];
            // ToDictionary throws on a repeated key, so each key may appear only once in the
            // description table.
            var rows = description.Rows.Cast<DataRow>().ToDictionary(r => (string)r["Key"], r => (string)r["Value"]);
            Assert.Equal("Town network", rows["Project title"]);
            // No scenario is set in the test, so "Base" comes from the host's own setup.
            Assert.Equal("Base", rows["Active scenario"]);
            Assert.Equal("/models/town.mdb", rows["Project file"]);
        }
    }
}
