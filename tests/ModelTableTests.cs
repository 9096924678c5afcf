/*
 * Tests the tables that model data gives a report: boundary condition templates, user tables with
 * filters, selections, calculated columns and highlights, grouped statistics, status tables,
 * dynamic tables and joins. BoundaryModel and NodeModel build hosts with coded columns, domains
 * and named selections; NodeTable and Column build the table definitions that ExportTests also
 * uses. Each test runs a template through the host and checks the resulting tables by name and
 * column.
 */
using System;
using System.Data;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.Tools.ReportingEngine.Example;
using Xunit;

namespace LANNOLOR.Amelia.Tools.ReportingEngine.Tests
{
    public class ModelTableTests
    {
        private static Host BoundaryModel()
        {
            Host host = new Host("model.mdb");
            // Each column is given as a name with an optional type after a colon; each row lists
            // its values in that order, with null for an empty field.
            MUTable boundary = host.AddTable("msm_BBoundary",
                "MUID,TypeNo:Int32,GroupNo:Int32,ConnectionTypeNo:Int32,CatchID,NodeID,VariationNo:Int32,ConstantValue:Double,CyclicValue,TimeseriesName,ValidityIntervalNo:Int32,ValidityBegin:DateTime,ValidityEnd:DateTime,LoadTypeNo:Int32,Discharge:Double",
                new object[] { "Rain1", 1, 1, 1, "C1", null, 1, 2.5, null, null, 1, new DateTime(2026, 1, 1), new DateTime(2026, 2, 1), 1, 0.0 },
                new object[] { "Rain2", 1, 1, 1, "C2", null, 3, 0.0, null, "rain.dfs0", 1, new DateTime(2026, 1, 1), new DateTime(2026, 2, 1), 1, 0.0 },
                new object[] { "Load1", 2, 2, 2, null, "N1", 1, 0.5, null, null, 1, new DateTime(2026, 1, 1), new DateTime(2026, 2, 1), 1, 0.5 },
                new object[] { "Load2", 2, 2, 2, null, "N2", 2, 0.0, "Daily", null, 1, new DateTime(2026, 1, 1), new DateTime(2026, 2, 1), 2, 1.5 },
                new object[] { "Load3", 2, 2, 2, null, "N3", 1, 0.25, null, null, 1, new DateTime(2026, 1, 1), new DateTime(2026, 2, 1), 2, 2.0 },
                new object[] { "Out1", 3, 3, 2, null, "N9", 1, 1.2, null, null, 1, new DateTime(2026, 1, 1), new DateTime(2026, 2, 1), 1, 0.0 });
            // The domain labels are listed in code order, so TypeNo 1 reads Rainfall, 2 Discharge
            // and 3 Water level.
            host.SetDomain(boundary, "TypeNo", "Rainfall", "Discharge", "Water level");
            host.SetDomain(boundary, "GroupNo", "Rainfall and meteo", "Network loads", "Outlets");
            host.SetDomain(boundary, "ConnectionTypeNo", "Catchment", "Node");
            host.SetDomain(boundary, "VariationNo", "Constant", "Cyclic", "Time series");
            host.SetDomain(boundary, "ValidityIntervalNo", "Always", "Interval");
            host.SetDomain(boundary, "LoadTypeNo", "Flow", "Pollutant");
            return host;
        }

        [Fact]
        public void BoundaryConditionsTemplateSplitsGroupsAndSumsLoads()
        {
            Host host = BoundaryModel();
            // The predefined boundary template splits the table by GroupNo and adds load
            // summaries.
            DataSet report = host.Report(Predefinitions.BoundaryConditions);

            DataTable rainfall = report.Tables["Rainfall and Meteo Boundaries"];
            // Rain1 and Rain2 are the two rows in group 1, "Rainfall and meteo".
            Assert.Equal(new object[] { "Rain1", "Rain2" }, rainfall.Column("Boundary Condition ID"));
            Assert.Equal(new[] { "Boundary Condition ID", "Type", "Connection Type", "Location", "Temporal Variation", "Value", "Validity", "Validity Start", "Validity End" }, rainfall.ColumnNames());
            // The Value column reflects the variation: Rain1 is constant and shows its value 2.5,
            // while Rain2 uses a time series and shows the series' name.
            Assert.Equal(new object[] { "Value = 2.5", "Series = rain.dfs0" }, rainfall.Column("Value"));
            Assert.Equal(new object[] { "Out1" }, report.Tables["Outlet levels"].Column("Boundary Condition ID"));
            Assert.Equal(new object[] { "Load1", "Load2", "Load3" }, report.Tables["Network loads (discharges)"].Column("Boundary Condition ID"));

            DataTable byLoadType = report.Tables["Network loads (discharges) summary by load type"];
            // Load1 is a flow, Load2 and Load3 are pollutant loads; each group is summed, and a
            // Total row follows the groups.
            Assert.Equal(new object[] { "LoadTypeNo=Flow;", "LoadTypeNo=Pollutant;", "Total" }, byLoadType.Column("Group"));
            Assert.Equal(new object[] { "Sum", "Sum", "Sum" }, byLoadType.Column("Aggregation"));
            DataTable byVariation = report.Tables["Network loads (discharges) summary by temporal variation"];
            // Load1 and Load3 are constant and Load2 is cyclic; no load uses a time series, so
            // there is no such group.
            Assert.Equal(new object[] { "VariationNo=Constant;", "VariationNo=Cyclic;", "Total" }, byVariation.Column("Group"));
        }
    
        internal static Host NodeModel()
        {
            Host host = new Host("model.mdb");
            // Four nodes: N1 and N2 are manholes (type 1), N3 and N4 basins (type 2); status 1 and
            // 2 alternate.
            MUTable nodes = host.AddTable("msm_Node", "MUID,TypeNo:Int32,Diameter:Double,GroundLevel:Double,InvertLevel:Double,Description,Status:Int32",
                new object[] { "N1", 1, 1.0, 12.0, 10.0, "Inlet", 1 },
                new object[] { "N2", 1, 1.5, 11.0, 8.5, "Junction", 2 },
                new object[] { "N3", 2, 2.0, 10.0, 6.0, "Chamber", 1 },
                new object[] { "N4", 2, 0.8, 9.0, 7.0, "Outlet", 2 });
            host.SetDomain(nodes, "TypeNo", "Manhole", "Basin");
            ((ColumnDefinition)nodes.Columns["Status"]).StatusCodeType = 4;
            ((StatusCodeTable)host.Tables["m_StatusCode"]).Codes["4:1"] = "Surveyed";
            ((StatusCodeTable)host.Tables["m_StatusCode"]).Codes["4:2"] = "Estimated";
            // L4 starts at N9, which is not a node, so it has no partner in a join on FromNode.
            host.AddTable("msm_Link", "MUID,FromNode,ToNode,Length:Double",
                new object[] { "L1", "N1", "N2", 40.0 },
                new object[] { "L2", "N2", "N3", 8.0 },
                new object[] { "L3", "N3", "N4", 25.0 },
                new object[] { "L4", "N9", "N4", 30.0 });
            // Upstream holds N1 to N3 and Basins holds N3 and N4, so N3 is in both selections.
            host.Selections.AddMember("Upstream", "msm_Node", "N1");
            host.Selections.AddMember("Upstream", "msm_Node", "N2");
            host.Selections.AddMember("Upstream", "msm_Node", "N3");
            host.Selections.AddMember("Basins", "msm_Node", "N3");
            host.Selections.AddMember("Basins", "msm_Node", "N4");
            return host;
        }

        private static Configuration.BaseObject Column(string name, string alias = "", bool enabled = true)
        {
            return new Configuration.BaseObject(name, enabled) { Alias = alias };
        }

        internal static Configuration.BaseTable NodeTable(params string[] selections)
        {
            Configuration.BaseTable table = new Configuration.BaseTable { Name = "msm_Node", Alias = "Nodes" };
            // GroundLevel and Description are defined but disabled, so they are left out of the
            // output but can still be used in expressions.
            table.Columns.AddRange(new[] { Column("MUID", "Node"), Column("TypeNo", "Type"), Column("Diameter"), Column("GroundLevel", enabled: false), Column("InvertLevel"), Column("Description", enabled: false), Column("Status") });
            // All statistics are off, so the table lists rows rather than a summary.
            table.Statistics.SetAll(false);
            foreach (string selection in selections)
            {
                // Each name given adds a selection that restricts the table to that selection's
                // members.
                table.Selections.Add(new Configuration.Selection { Name = selection });
            }
            return table;
        }

        [Fact]
        public void UserTableFiltersSelectsCalculatesAndHighlights()
        {
            Configuration.BaseTable table = NodeTable("Upstream");
            table.ExpressionEnabled = true;
            table.Expression = "[Diameter] > 1";
            table.ExtraColumns.Add(new Configuration.ExtraColumn("Depth", true) { Expression = "[GroundLevel] - [InvertLevel]", ColumnType = typeof(double) });
            table.ValuesHighlighted.Add(new Configuration.ValueHighlighted { Name = "Diameter", IsTableEffect = false, Value = 1.5, ValueHighlightedComparer = Configuration.ValueHighlightedComparerEnum.GreaterThan, ValueHighlightedType = Configuration.ValueHighlightedTypeEnum.Critical });

            // Upstream keeps N1 to N3, and the filter Diameter > 1 drops N1 (1.0), leaving N2 and
            // N3.
            DataTable nodes = NodeModel().Report(TestModel.Template(table)).Tables["Nodes"];

            Assert.Equal(new[] { "Node", "Type", "Diameter", "InvertLevel", "Status", "Depth" }, nodes.ColumnNames());
            Assert.Equal(new object[] { "N2", "N3" }, nodes.Column("Node"));
            Assert.Equal(new object[] { "Manhole", "Basin" }, nodes.Column("Type"));
            // N2 has status 2 and N3 status 1, shown through the status codes.
            Assert.Equal(new object[] { "Estimated", "Surveyed" }, nodes.Column("Status"));
            // Depth uses the disabled columns: N2 is 11 - 8.5 = 2.5 and N3 is 10 - 6 = 4.
            Assert.Equal(new object[] { 2.5, 4.0 }, nodes.Column("Depth"));
            // The highlight text lists name, position, value, comparer and type; 3 matches
            // Diameter's one-based place after Node and Type.
            Assert.Equal("Diameter,3,1.5,GreaterThan,Critical;", nodes.ExtendedProperties["Highlight"]);
        }

        [Fact]
        public void HighlightOnACalculatedColumnFindsItsAlias()
        {
            // The highlight names the calculated column by its name Depth, while the output shows
            // it under its alias Cover.
            Configuration.ValueHighlighted highlight = new Configuration.ValueHighlighted { Name = "Depth", IsTableEffect = false, Value = 3.0, ValueHighlightedComparer = Configuration.ValueHighlightedComparerEnum.GreaterThan, ValueHighlightedType = Configuration.ValueHighlightedTypeEnum.Critical };
            Configuration.BaseTable table = NodeTable();
            Configuration.BaseTable summary = NodeTable();
            summary.Alias = "Node summary";
            summary.Statistics.Sum = true;
            Configuration.Join join = new Configuration.Join { Name = "Links and nodes", FromTable = "msm_Link", FromField = "FromNode", ToTable = "msm_Node", ToField = "MUID" };
            join.Columns.AddRange(new[] { Column("msm_Link_MUID"), Column("msm_Link_Length") });
            join.Statistics.SetAll(false);
            foreach (Configuration.BaseTable item in new[] { table, summary, join })
            {
                string expression = item == join ? "[msm_Link_Length] / 10" : "[GroundLevel] - [InvertLevel]";
                item.ExtraColumns.Add(new Configuration.ExtraColumn("Depth", true) { Alias = "Cover", Expression = expression, ColumnType = typeof(double) });
                item.ValuesHighlighted.Add(highlight);
            }

            DataSet report = NodeModel().Report(TestModel.Template(table, summary, join));

            // Cover follows five columns in Nodes, four in the summary (Aggregation, Diameter,
            // InvertLevel), and two in the join, so positions 6, 4 and 3.
            Assert.Equal("Cover,6,3,GreaterThan,Critical;", report.Tables["Nodes"].ExtendedProperties["Highlight"]);
            Assert.Equal("Cover,4,3,GreaterThan,Critical;", report.Tables["Node summary"].ExtendedProperties["Highlight"]);
            Assert.Equal("Cover,3,3,GreaterThan,Critical;", report.Tables["Links and nodes"].ExtendedProperties["Highlight"]);
        }

        [Fact]
        public void SummaryGivesEachStatisticPerGroupAndTotal()
        {
            Configuration.BaseTable table = NodeTable();
            table.Statistics.SetAll(true);
            // Grouping by TypeNo gives one block of statistics each for Manhole and Basin, and
            // then a Total block.
            table.Statistics.Groups.Add(new Configuration.BaseObject("TypeNo", true));

            DataTable summary = NodeModel().Report(TestModel.Template(table)).Tables["Nodes"];

            Assert.Equal(new[] { "Aggregation", "Group", "Diameter", "InvertLevel" }, summary.ColumnNames());
            var rows = summary.Rows.Cast<DataRow>().ToDictionary(r => r["Group"] + " " + r["Aggregation"], r => (double)r["Diameter"]);
            // Manholes N1 and N2 have diameters 1.0 and 1.5: count 2, sum 2.5.
            Assert.Equal(2, rows["Type=Manhole; Count"]);
            Assert.Equal(2.5, rows["Type=Manhole; Sum"]);
            // Basins N3 and N4 have diameters 2.0 and 0.8: min 0.8, max 2.0.
            Assert.Equal(0.8, rows["Type=Basin; Min"]);
            Assert.Equal(2.0, rows["Type=Basin; Max"]);
            // The total average over all four nodes is (1.0 + 1.5 + 2.0 + 0.8) / 4 = 1.325.
            Assert.Equal(1.325, rows["Total Average"]);
        }

        [Fact]
        public void SummaryGroupsByTwoColumns()
        {
            Host host = NodeModel();
            Configuration.BaseTable table = NodeTable();
            // Description is enabled so that it can serve as the second grouping column.
            table.Columns.Find(c => c.Name == "Description").Enabled = true;
            table.Statistics.Sum = true;
            table.Statistics.Groups.Add(new Configuration.BaseObject("TypeNo", true));
            table.Statistics.Groups.Add(new Configuration.BaseObject("Description", true));

            DataTable summary = host.Report(TestModel.Template(table)).Tables["Nodes"];

            // Every pair of type and description is unique here, so each group holds one node.
            Assert.Equal(new object[] { "Type=Manhole; Description=Inlet;", "Type=Manhole; Description=Junction;", "Type=Basin; Description=Chamber;", "Type=Basin; Description=Outlet;", "Total" }, summary.Column("Group"));
            // Each group sums a single diameter; the total is 1.0 + 1.5 + 2.0 + 0.8 = 5.3.
            Assert.Equal(new object[] { 1.0, 1.5, 2.0, 0.8, 5.3 }, summary.Column("Diameter"));
        }

        [Fact]
        public void SeveralSelectionsGiveEachRowOnce()
        {
            DataTable nodes = NodeModel().Report(TestModel.Template(NodeTable("Upstream", "Basins"))).Tables["Nodes"];

            // N3 is in both selections but appears once. The order is sorted first because the
            // test does not fix the row order.
            Assert.Equal(new object[] { "N1", "N2", "N3", "N4" }, nodes.Column("Node").OrderBy(n => n));
        }

        [Fact]
        public void InvalidFilterLeavesTableWhole()
        {
            Configuration.BaseTable table = NodeTable();
            table.ExpressionEnabled = true;
            // The incomplete expression fails validation, and the table is then expected
            // unfiltered instead of empty.
            table.Expression = "[Diameter] > ";

            DataTable nodes = NodeModel().Report(TestModel.Template(table)).Tables["Nodes"];

            Assert.Equal(4, nodes.Rows.Count);
        }

        [Fact]
        public void StatusTablesGiveModulesAndOwnItems()
        {
            Host host = NodeModel();
            // The collection system and real time control modules are both switched on in the
            // setup.
            host.Setup.Nodes["Modules"] = new LANNOLOR.Amelia.ProjectNodeData.HD.ProjectSimulationModule { EnableCollectionSystem = true, EnableRealTimeControl = true };
            CommonStatusTable common = new CommonStatusTable { Name = "Run status" };
            common.Items.Add(new System.Collections.Generic.KeyValuePair<string, object>("Simulation", "finished"));

            DataSet report = host.Report(TestModel.Template(new ReportingModelModules { Name = "Modules" }, common));

            // Both rows carry the key "Collection system"; the second row's value names the real
            // time control module, and the first row's value is empty.
            Assert.Equal(new object[] { "Collection system", "Collection system" }, report.Tables["Modules"].Column("Key"));
            Assert.Equal(new object[] { "", "Real time control" }, report.Tables["Modules"].Column("Value"));
            Assert.Equal(new object[] { "finished" }, report.Tables["Run status"].Column("Value"));
        }

        [Fact]
        public void DynamicTableIsWrittenUnderItsAlias()
        {
            DataTable data = new DataTable("Computed");
            data.Columns.Add("Item");
            data.Rows.Add("pumps checked");
            Configuration.DynamicTableDefinition definition = new Configuration.DynamicTableDefinition { DataTable = data, Alias = "Checks" };

            // The table is found by the DataTable's own name, Computed, while the alias goes to
            // the Name property.
            DataTable table = NodeModel().Report(TestModel.Template(definition)).Tables["Computed"];

            Assert.Equal("Checks", table.ExtendedProperties["Name"]);
            Assert.Equal(new object[] { "pumps checked" }, table.Column("Item"));
        }

        [Fact]
        public void JoinToTablePairsMatchingRowsWithItsOwnFilterColumnsAndSummary()
        {
            // Links are joined to nodes on FromNode and filtered on length above 10: L2 (8) fails,
            // and L4 passes but has no node N9, so only L1 and L3 remain.
            Configuration.Join join = new Configuration.Join { Name = "Links and nodes", FromTable = "msm_Link", FromField = "FromNode", ToTable = "msm_Node", ToField = "MUID", ExpressionEnabled = true, Expression = "[msm_Link_Length] > 10" };
            // Joined columns are named by table and field; msm_Node_GroundLevel is shown under the
            // alias Ground.
            join.Columns.AddRange(new[] { Column("msm_Link_MUID"), Column("msm_Link_Length"), Column("msm_Node_MUID"), Column("msm_Node_GroundLevel", "Ground") });
            join.ExtraColumns.Add(new Configuration.ExtraColumn("Fall", true) { Expression = "[msm_Node_GroundLevel] - [msm_Link_Length] / 10", ColumnType = typeof(double) });
            join.Statistics.SetAll(false);
            Configuration.Join summary = new Configuration.Join { Name = "Link lengths", FromTable = "msm_Link", FromField = "FromNode", ToTable = "msm_Node", ToField = "MUID" };
            summary.Columns.Add(Column("msm_Link_Length"));
            summary.Statistics.SetAll(false);
            summary.Statistics.Sum = true;

            DataSet report = NodeModel().Report(TestModel.Template(join, summary));

            DataTable joined = report.Tables["Links and nodes"];
            // Only the first five columns are fixed: the chosen columns in order, then the
            // calculated Fall.
            Assert.Equal(new[] { "msm_Link_MUID", "msm_Link_Length", "msm_Node_MUID", "Ground", "Fall" }, joined.ColumnNames().Take(5));
            Assert.DoesNotContain("msm_Link_ToNode", joined.ColumnNames());
            Assert.Equal(new object[] { "L1", "L3" }, joined.Column("msm_Link_MUID"));
            Assert.Equal(new object[] { "N1", "N3" }, joined.Column("msm_Node_MUID"));
            // Fall is ground level minus a tenth of the length: N1 gives 12 - 40 / 10 = 8, N3
            // gives 10 - 25 / 10 = 7.5.
            Assert.Equal(new object[] { 8.0, 7.5 }, joined.Column("Fall"));
            // The summary has no filter but still only the matched links: 40 + 8 + 25 = 73,
            // without L4's 30.
            Assert.Equal(new object[] { 73.0 }, report.Tables["Link lengths"].Column("msm_Link_Length"));
        }
    }
}
