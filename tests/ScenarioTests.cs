/*
 * Tests the scenario parts of a report: scenario and alternative hierarchies, scenario and
 * alternative difference tables, and the look-up lists an engine offers a template editor.
 * ScenarioModel builds a host with a node table (domain-coded TypeNo, a hidden column, extra
 * geometry for N5), an empty catchment table, and Base and Future scenarios whose network
 * alternatives differ. Tests store difference data in RecordedDifferences under a key built by
 * DataTableContainer.DifferenceKey, and the report reads it from there. ScenarioTemplate turns the
 * scenario description on, adds the default entries, then lets each test switch on the part it
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.SharedComponents;
using LANNOLOR.Amelia.Tools.ReportingEngine.Example;
using Xunit;

namespace LANNOLOR.Amelia.Tools.ReportingEngine.Tests
{
    public class ScenarioTests
    {
        /// <summary>
        /// Row payload for a row that exists in only one scenario; its properties supply that row's
        /// values in the difference table.
        /// </summary>
        public class NodeValues : RowValues
        {
            public string MUID { get; set; }
            public double Diameter { get; set; }
        }

        public class CatchmentValues : RowValues
        {
            public string MUID { get; set; }
        }

        private static Host ScenarioModel()
        {
            Host host = new Host("model.mdb");
            // N1 and N4 exist in the model; N5 does not, so N5 can only appear as an added row.
            MUTable nodes = host.AddTable("msm_Node", "MUID,TypeNo:Int32,Diameter:Double,GroundLevel:Double,Secret,GeomX:Double,GeomY:Double",
                new object[] { "N1", 1, 1.0, 12.0, "a", 100.0, 200.0 },
                new object[] { "N4", 2, 2.0, 9.0, "b", 400.0, 500.0 });
            // TypeNo 1 shows as "Manhole" and 2 as "Basin". The next lines hide Secret, which
            // keeps it out of every difference table, and give N5 a point at (150, 250), which the
            // added N5 row uses for GeomX.
            host.SetDomain(nodes, "TypeNo", "Manhole", "Basin");
            ((ColumnDefinition)nodes.Columns["Secret"]).IsHiddenColumn = true;
            ((GeomTable)nodes).Geometry["N5"] = new List<Point2D> { new Point2D(150, 250) };
            // Created without rows, so catchment rows can only come from difference data.
            host.AddTable("msm_Catchment", "MUID,GeomX:Double,GeomY:Double,GeomArea:Double");

            // Upgraded network derives from Base network; Future swaps it in while sharing Base
            // loads with the base scenario.
            Alternative network = new Alternative("Base network") { IsActive = true };
            Alternative upgraded = new Alternative("Upgraded network", network) { Comment = "Bigger pipes" };
            Alternative loads = new Alternative("Base loads") { IsActive = true };
            Scenario future = new Scenario("Future", "Future", host.BaseScenario) { Comment = "2050 planning" };
            host.BaseScenario.Alternatives.AddRange(new[] { network, loads });
            future.Alternatives.AddRange(new[] { upgraded, loads });
            // The Network group covers the node and link tables, and its name appears in
            // difference table names such as "Scenario differences - Network - msm_Node".
            AlternativeGroup networkGroup = new AlternativeGroup("Network", network);
            networkGroup.Tables.AddRange(new[] { "msm_Node", "msm_Link" });
            // The Catchments group's only alternative is used by no scenario, which the hierarchy
            // test relies on.
            AlternativeGroup catchments = new AlternativeGroup("Catchments", new Alternative("Base catchments"));
            catchments.Tables.Add("msm_Catchment");
            ScenarioManager manager = (ScenarioManager)host.Tables.DataSource.ScenarioManager;
            manager.AlternativeGroups.AddRange(new IAlternativeGroup[] { networkGroup, catchments, new AlternativeGroup("HD boundaries", loads) });
            return host;
        }

        /// <summary>
        /// Differences of Future (its values first) against Base: N1 changed, N5 only in Future, N4 only in Base.
        /// </summary>
        private static ScenarioDifferenceData Differences()
        {
            ScenarioDifferenceData data = new ScenarioDifferenceData();
            data.ChangedFields.Add(new ScenarioDifferenceItem { TableName = "msm_Node", MUID = "N1", FieldName = "Diameter", ValueInScenario1 = 1.5, ValueInScenario2 = 1.0 });
            data.RowsOnlyInScenario1.Add(new ScenarioDifferenceRow { TableName = "msm_Node", MUID = "N5", Data = new NodeValues { MUID = "N5", Diameter = 0.6 } });
            // N4 carries no payload; the test expects its values (Diameter 2.0, "Basin", GeomX
            // 400) taken from the model's own N4 row.
            data.RowsOnlyInScenario2.Add(new ScenarioDifferenceRow { TableName = "msm_Node", MUID = "N4" });
            return data;
        }

        /// <summary>
        /// AddDefault runs before the callback so that entries such as ScenarioList[0] and
        /// AlternativeList[0] already exist when it indexes them.
        /// </summary>
        private static Configuration ScenarioTemplate(Action<Configuration.ScenarioDescriptionClass> set)
        {
            Configuration configuration = TestModel.Template();
            configuration.ScenarioDescription.Enabled = true;
            configuration.ScenarioDescription.AddDefault();
            set(configuration.ScenarioDescription);
            return configuration;
        }

        private static Configuration ScenarioDifferenceTemplate(bool changedValuesOnly = false)
        {
            return ScenarioTemplate(d =>
            {
                Configuration.ScenarioDifference difference = d.Differences.ScenarioList[0];
                difference.Enabled = true;
                difference.CommentEnabled = true;
                difference.ChangedValuesOnly = changedValuesOnly;
                difference.Name1 = "Base";
                difference.Name2 = "Future";
                // The Catchments group is off unless a test turns it back on, so no catchment
                // difference table is made by default.
                difference.SetGroup("Catchments", false);
            });
        }

        [Fact]
        public void ScenarioHierarchyListsEachScenarioAfterItsParentWithTheAlternativesItHolds()
        {
            Host host = new Host("model.mdb");
            Alternative network = new Alternative("Base network") { IsActive = true };
            Alternative network2030 = new Alternative("Network 2030", network);
            Alternative network2050 = new Alternative("Network 2050", network);
            Alternative loads = new Alternative("Base loads") { IsActive = true };
            Alternative wet = new Alternative("Wet loads", loads);
            ScenarioManager manager = (ScenarioManager)host.Tables.DataSource.ScenarioManager;
            manager.AlternativeGroups.AddRange(new IAlternativeGroup[] { new AlternativeGroup("Network", network), new AlternativeGroup("Loads", loads) });
            // The tree is Base with children Design 2030 and Design 2050, each with one child of
            // its own.
            Scenario root = new Scenario("sc-000", "Base") { IsActive = true };
            Scenario design2030 = new Scenario("sc-101", "Design 2030", root);
            Scenario retrofit = new Scenario("sc-102", "2030 retrofit", design2030);
            Scenario design2050 = new Scenario("sc-201", "Design 2050", root);
            Scenario wet2050 = new Scenario("sc-202", "2050 wet", design2050);
            root.Alternatives.AddRange(new[] { network, loads });
            design2030.Alternatives.AddRange(new[] { network2030, loads });
            retrofit.Alternatives.AddRange(new[] { network2030, loads });
            design2050.Alternatives.AddRange(new[] { network2050, loads });
            wet2050.Alternatives.AddRange(new[] { network2050, wet });
            manager.BaseScenario = root;

            // Rows are expected depth-first, with each scenario right after its parent: Base,
            // Design 2030, 2030 retrofit, Design 2050, 2050 wet.
            DataTable table = host.Report(ScenarioTemplate(d => d.ScenarioHierarchyEnabled = true)).Tables["Scenario hierarchy"];

            Assert.Equal(new[] { "Scenario", "Active", "Parent", "Comment", "Network", "Loads" }, table.ColumnNames());
            // Active is text, and the root's Parent and Comment are empty strings rather than
            // nulls.
            Assert.Equal(new object[] { "Base", "True", "", "", "Base network", "Base loads" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "Base", "Design 2030", "2030 retrofit", "Design 2050", "2050 wet" }, table.Column("Scenario"));
            Assert.Equal(new object[] { "", "Base", "Design 2030", "Base", "Design 2050" }, table.Column("Parent"));
            Assert.Equal(new object[] { "Base network", "Network 2030", "Network 2030", "Network 2050", "Network 2050" }, table.Column("Network"));
            Assert.Equal(new object[] { "Base loads", "Base loads", "Base loads", "Base loads", "Wet loads" }, table.Column("Loads"));
            // The undo history is expected to be cleared exactly once while the report runs.
            Assert.Equal(1, host.UndoRedo.ClearCount);
        }

        [Fact]
        public void AlternativeHierarchyListsEachAlternativeWithItsScenarios()
        {
            DataSet report = ScenarioModel().Report(ScenarioTemplate(d => d.AlternativeHierarchyEnabled = true));

            DataTable network = report.Tables["Alternative hierarchy - Network"];
            // Rows hold alternative, active flag, parent, comment and the scenario using it; the
            // active Base network has no parent.
            Assert.Equal(new object[] { "Base network", "True", "", "", "Base" }, network.Rows[0].ItemArray);
            Assert.Equal(new object[] { "Upgraded network", "False", "Base network", "Bigger pipes", "Future" }, network.Rows[1].ItemArray);
            DataTable loads = report.Tables["Alternative hierarchy - HD boundaries"];
            Assert.Equal(new object[] { "Base", "Future" }, loads.Column("Scenario"));
            // An alternative used by no scenario still gets a row, with an empty Scenario cell.
            Assert.Equal(new object[] { "" }, report.Tables["Alternative hierarchy - Catchments"].Column("Scenario"));
        }

        [Fact]
        public void ScenarioDifferencesListChangedRowsInPairsAndMarkAddedAndMissingRows()
        {
            Host host = ScenarioModel();
            // The key names Future first, yet the table lists Base's row before Future's in each
            // changed pair.
            host.Tables.RecordedDifferences[DataTableContainer.DifferenceKey("Future", "Base")] = Differences();

            DataSet report = host.Report(ScenarioDifferenceTemplate());

            Assert.Equal(new object[] { "", "2050 planning" }, report.Tables["Scenario differences - Comment"].Column("Value"));
            DataTable nodes = report.Tables["Scenario differences - Network - msm_Node"];
            // Row comes first, and Secret is left out because it is hidden.
            Assert.Equal(new[] { "Row", "State", "MUID", "TypeNo", "Diameter", "GroundLevel", "GeomX", "GeomY" }, nodes.ColumnNames());
            // Expected order is changed pairs, then added rows, then missing rows.
            Assert.Equal(new object[] { "changed, Base", "changed, Future", "added to Future", "missing in Future" }, nodes.Column("State"));
            Assert.Equal(new object[] { "N1", "N1", "N5", "N4" }, nodes.Column("MUID"));
            Assert.Equal(new object[] { 1.0, 1.5, 0.6, 2.0 }, nodes.Column("Diameter"));
            // N5's TypeNo shows as "0", which matches no domain label.
            Assert.Equal(new object[] { "Manhole", "Manhole", "0", "Basin" }, nodes.Column("TypeNo"));
            // N5's 150 comes from the geometry set on the node table, not from its payload.
            Assert.Equal(new object[] { 100.0, 100.0, 150.0, 400.0 }, nodes.Column("GeomX"));
            // Worked: rows count from 1 and columns count from State as 0, so Diameter is column
            // 3; " 1,3; 2,3;" marks Diameter in the N1 pair, and rows 3 and 4 are the added and
            // missing rows.
            Assert.Equal(" 1,3; 2,3;", nodes.ExtendedProperties["HighlightChangedCells"]);
            Assert.Equal(" 3;", nodes.ExtendedProperties["HighlightAddedRows"]);
            Assert.Equal(" 4;", nodes.ExtendedProperties["HighlightDeletedRows"]);
            Assert.Equal("Differences between the scenarios Base and Future", nodes.ExtendedProperties["Description"]);
        }

        [Fact]
        public void ScenarioDifferenceBranches()
        {
            Host host = ScenarioModel();
            ScenarioDifferenceData data = new ScenarioDifferenceData();
            data.ChangedFields.Add(new ScenarioDifferenceItem { TableName = "msm_Node", MUID = "N1", FieldName = "Diameter", ValueInScenario1 = 1.5, ValueInScenario2 = 1.0 });
            // The changed fields are listed in order Diameter, TypeNo, GroundLevel, GeomX, and the
            // highlight string follows that order: columns 3, 2, 4, 5.
            data.ChangedFields.Add(new ScenarioDifferenceItem { TableName = "msm_Node", MUID = "N1", FieldName = "TypeNo", ValueInScenario1 = 2, ValueInScenario2 = 1 });
            data.ChangedFields.Add(new ScenarioDifferenceItem { TableName = "msm_Node", MUID = "N1", FieldName = "GroundLevel", ValueInScenario1 = null, ValueInScenario2 = 12.0 });
            data.ChangedFields.Add(new ScenarioDifferenceItem { TableName = "msm_Node", MUID = "N1", FieldName = "GeomX", ValueInScenario1 = 110.0, ValueInScenario2 = 100.0 });
            // N4's entries are a hidden column and a Diameter whose values match, and the test
            // expects no rows for N4.
            data.ChangedFields.Add(new ScenarioDifferenceItem { TableName = "msm_Node", MUID = "N4", FieldName = "Secret", ValueInScenario1 = "x", ValueInScenario2 = "y" });
            data.ChangedFields.Add(new ScenarioDifferenceItem { TableName = "msm_Node", MUID = "N4", FieldName = "Diameter", ValueInScenario1 = 2.0, ValueInScenario2 = 2.0 });
            host.Tables.RecordedDifferences[DataTableContainer.DifferenceKey("Future", "Base")] = data;

            DataTable nodes = host.Report(ScenarioDifferenceTemplate(true)).Tables["Scenario differences - Network - msm_Node"];

            Assert.Equal(new object[] { "N1", "N1" }, nodes.Column("MUID"));
            Assert.Equal(new object[] { "Manhole", "Basin" }, nodes.Column("TypeNo"));
            // Base's 12.0 comes first; Future's null shows as 0.0.
            Assert.Equal(new object[] { 12.0, 0.0 }, nodes.Column("GroundLevel"));
            Assert.Equal(new object[] { 100.0, 110.0 }, nodes.Column("GeomX"));
            // GeomY is unchanged, so both rows keep the model's 200 and it gets no highlight.
            Assert.Equal(new object[] { 200.0, 200.0 }, nodes.Column("GeomY"));
            Assert.Equal(" 1,3; 2,3; 1,2; 2,2; 1,4; 2,4; 1,5; 2,5;", nodes.ExtendedProperties["HighlightChangedCells"]);
        }

        [Fact]
        public void CatchmentRowGetsCentroidAndAreaFromItsPolygon()
        {
            Host host = ScenarioModel();
            ScenarioDifferenceData data = new ScenarioDifferenceData();
            // Square(1000, 2000, 1000) spans x 1000 to 2000 and y 2000 to 3000, giving centroid
            // (1500, 2500).
            data.RowsOnlyInScenario1.Add(new ScenarioDifferenceRow { TableName = "msm_Catchment", MUID = "C1", Data = new CatchmentValues { MUID = "C1", GeometryWKB = Square(1000, 2000, 1000) } });
            host.Tables.RecordedDifferences[DataTableContainer.DifferenceKey("Future", "Base")] = data;
            Configuration template = ScenarioDifferenceTemplate();
            template.ScenarioDescription.Differences.ScenarioList[0].SetGroup("Catchments", true);

            DataTable catchments = host.Report(template).Tables["Scenario differences - Catchments - msm_Catchment"];

            // Skip(2) passes over Row and State. The expected area is 1.0 for a square that covers
            // 1,000,000 square coordinate units.
            Assert.Equal(new object[] { "C1", 1500.0, 2500.0, 1.0 }, catchments.Rows[0].ItemArray.Skip(2));
        }

        [Fact]
        public void AlternativeDifferencesListTheGroupsTables()
        {
            Host host = ScenarioModel();
            // Alternative differences are keyed by group name, then the second and the first
            // alternative.
            host.Tables.RecordedDifferences[DataTableContainer.DifferenceKey("Network", "Upgraded network", "Base network")] = Differences();
            Configuration template = ScenarioTemplate(d =>
            {
                Configuration.AlternativeDifference difference = d.Differences.AlternativeList[0];
                difference.Enabled = true;
                difference.CommentEnabled = true;
                difference.GroupName = "Network";
                difference.Name1 = "Base network";
                difference.Name2 = "Upgraded network";
            });

            DataSet report = host.Report(template);

            // Base network has no comment, so its cell is empty; the upgraded one shows "Bigger
            // pipes".
            Assert.Equal(new object[] { "", "Bigger pipes" }, report.Tables["Alternative differences - Comment"].Column("Value"));
            DataTable nodes = report.Tables["Alternative differences - Network - msm_Node"];
            // State texts name alternatives here, in place of scenarios.
            Assert.Equal(new object[] { "changed, Base network", "changed, Upgraded network", "added to Upgraded network", "missing in Upgraded network" }, nodes.Column("State"));
            Assert.Equal("Differences between the alternatives Base network and Upgraded network", nodes.ExtendedProperties["Description"]);
        }

        [Fact]
        public void LookUpsOfATemplateEditor()
        {
            Host host = ScenarioModel();
            host.Selections.AddMember("Upstream", "msm_Node", "N1");
            ((BookmarkTable)host.Tables["m_Bookmark"]).Bookmarks.Add("Centre");
            ReportingEngine engine = host.Engine(TestModel.Template());

            Assert.Equal(new[] { "Base", "Future" }, engine.ScenarioNameList);
            Assert.Equal(new[] { "Base network", "Upgraded network" }, engine.AlternativeNameList("Network"));
            // An empty group name gives an empty list, while an unknown group name throws.
            Assert.Empty(engine.AlternativeNameList(""));
            Assert.Throws<ArgumentException>(() => engine.AlternativeNameList("Rivers"));
            Assert.Equal(new[] { "Upstream" }, engine.SelectionNames);
            Assert.Equal(new[] { "Centre" }, engine.Bookmarks);
            // Sorted here so the assertion does not depend on the order the engine lists tables
            // in.
            Assert.Equal(new[] { "msm_Catchment", "msm_Node" }, engine.Tables.Select(t => t.TableName).OrderBy(n => n));
            // A join column name is table name, underscore, column name; it resolves to the
            // column's definition, and an unknown column gives null.
            Assert.Equal(DbType.Double, engine.GetColumnDefinitionFromJoinColumnName("msm_Node_Diameter").DbType);
            Assert.Null(engine.GetColumnDefinitionFromJoinColumnName("msm_Node_Depth"));
        }

        /// <summary>
        /// Writes a header and then five corners, going round the square and ending on the starting
        /// corner again; the result is the GeometryWKB payload that the catchment test reads back.
        /// </summary>
        private static byte[] Square(double x, double y, double side)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((byte)1);
            writer.Write(3u);
            writer.Write(1u);
            writer.Write(5u);
            foreach (double[] point in new[] { new[] { x, y }, new[] { x + side, y }, new[] { x + side, y + side }, new[] { x, y + side }, new[] { x, y } })
            {
                writer.Write(point[0]);
                writer.Write(point[1]);
            }
            return stream.ToArray();
        }
    }
}
