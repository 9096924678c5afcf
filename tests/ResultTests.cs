/*
 * Tests how two kinds of result source become ResultEntity objects: a tab-separated time-series
 * text file and an in-memory network result. It also tests how the reporting engine turns those
 * entities into time-step tables, statistic summaries and joins against model tables. The builder
 * helpers assemble a three-step network result with two nodes, a plain reach, a pump reach and a
 * weir reach. PumpModel wraps a result in a Host that holds pump and node tables and a "Pumps"
 * selection, builds the engine from a configuration, and only then adds the result to it. Each
 * test builds its own data, so only the static start time and quantities are shared.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.Tools.ReportingEngine.Example;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.Services.TimeSeries;
using Xunit;

namespace LANNOLOR.Amelia.Tools.ReportingEngine.Tests
{
    public class ResultTests
    {
        /// <summary>
        /// First time step of every source here; all later steps are five-minute offsets from it,
        /// and the assertions compare against those offsets.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 6, 1, 12, 0, 0);
        private static readonly Quantity WaterLevel = new Quantity("WaterLevel", "Water level", "m");
        private static readonly Quantity Discharge = new Quantity("Discharge", "Discharge", "m^3/s");

        private static string TimeSeriesFile()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".txt");
            // Each header column after "Time" reads location|quantity name|unit, which the test
            // expects to become locations Rain and Tide and quantity ids Rainfall and "Water
            // level". The second data row leaves the rain cell empty on purpose.
            File.WriteAllLines(file, new[]
            {
                "Time\tRain|Rainfall|mm/h\tTide|Water level|m",
                "2026-06-01T12:00:00\t1.5\t0.25",
                "2026-06-01T12:05:00\t\t0.5",
                "2026-06-01T12:10:00\t3\t0.75"
            });
            return file;
        }

        /// <summary>
        /// Each params array becomes one time step, appended in order, and should hold `elements`
        /// values. The weir passes an empty array for its middle step, which is how the statistics
        /// test gets a step with no value.
        /// </summary>
        private static DataItem Item(Quantity quantity, int elements, params float[][] steps)
        {
            DataItem item = new DataItem(false) { Quantity = quantity, TimeData = new TimeDataVector(elements) };
            foreach (float[] step in steps)
            {
                item.TimeData.Add(step);
            }
            return item;
        }

        private static T DataSet<T>(T dataSet, params DataItem[] items) where T : Res1DDataSet
        {
            foreach (DataItem item in items)
            {
                dataSet.DataItems.Add(item);
            }
            return dataSet;
        }

        /// <summary>
        /// Every reach gets one plain grid point; a non-null structure adds a structure grid point
        /// carrying that name. The tests show that "Pump" puts the reach under ItemTypeEnum.Pump,
        /// "Overflow Weir" puts it under Weir, and null leaves it a Reach.
        /// </summary>
        private static Res1DReach Reach(string id, string name, string structure, params DataItem[] items)
        {
            Res1DReach reach = DataSet(new Res1DReach { Id = id, Name = name }, items);
            reach.GridPoints.Add(new Res1DGridPoint());
            if (structure != null)
            {
                reach.GridPoints.Add(new Res1DStructureGridPoint(structure));
            }
            return reach;
        }

        /// <summary>
        /// Three steps at 0, 5 and 10 minutes: N1 levels 10, 10.5, 11; N2 levels 8, 9, 8.5; L1 has
        /// two elements per step; P1 flows 0, 0.05, 0.1; W1 has values 0, nothing, 1.
        /// </summary>
        private static ResultData NetworkResults()
        {
            ResultData data = new ResultData("/results/network.res1d");
            data.TimesList.Add(Start);
            data.TimesList.Add(Start.AddMinutes(5));
            data.TimesList.Add(Start.AddMinutes(10));
            data.Quantities.Add(WaterLevel);
            data.Quantities.Add(Discharge);
            data.DataSets.Add(DataSet(new Res1DNode { Id = "N1" }, Item(WaterLevel, 1, new[] { 10f }, new[] { 10.5f }, new[] { 11f })));
            data.DataSets.Add(DataSet(new Res1DNode { Id = "N2" }, Item(WaterLevel, 1, new[] { 8f }, new[] { 9f }, new[] { 8.5f })));
            data.DataSets.Add(Reach("L1", "L1", null, Item(Discharge, 2, new[] { 0.1f, 0.2f }, new[] { 0.3f, 0.4f }, new[] { 0.5f, 0.6f })));
            data.DataSets.Add(Reach("P1", "Pump:P1", "Pump", Item(Discharge, 1, new[] { 0f }, new[] { 0.05f }, new[] { 0.1f })));
            data.DataSets.Add(Reach("W1", "Weir:W1", "Overflow Weir", Item(Discharge, 1, new[] { 0f }, new float[0], new[] { 1f })));
            return data;
        }

        /// <summary>
        /// P1 starts at N1 with capacity 0.2, and P2 has no result behind it. The selection holds
        /// only P1, and the result is added after the engine is created from the configuration.
        /// </summary>
        private static Host PumpModel(ResultEntity result, out ReportingEngine engine, Configuration configuration)
        {
            Host host = new Host("model.mdb");
            host.AddTable("msm_Pump", "MUID,FromNode,Capacity:Double", new object[] { "P1", "N1", 0.2 }, new object[] { "P2", "N2", 0.4 });
            host.AddTable("msm_Node", "MUID,GroundLevel:Double", new object[] { "N1", 12.0 }, new object[] { "N2", 9.5 });
            host.Selections.AddMember("Pumps", "msm_Pump", "P1");
            engine = host.Engine(configuration);
            engine.Results.Add(result);
            return host;
        }

        [Fact]
        public void TimeSeriesFileBecomesGlobalItemsWithTheirSteps()
        {
            string file = TimeSeriesFile();
            TsFileProperties properties = new TsFileProperties { FilePath = file };

            ResultEntity result = properties.AsResultEntity();

            Assert.Equal(file, result.Name);
            // One entry per data row of the file, in file order.
            Assert.Equal(new[] { Start, Start.AddMinutes(5), Start.AddMinutes(10) }, result.ListDateTimes);
            Assert.Equal(new[] { "Rainfall", "Water level" }, result.Quantities.Select(q => q.Id));
            Assert.Equal(new[] { "Rain", "Tide" }, result.GetLocations(ItemTypeEnum.Global));
            ITimeData rain = result.Items[ItemTypeEnum.Global].First().DataItems[0].TimeData;
            Assert.Equal(3, rain.NumberOfTimeSteps);
            // The empty cell reads as NaN rather than zero, so step 1 has no rain value.
            Assert.True(float.IsNaN(rain.GetValue(1, 0)));
            Assert.Equal(3f, rain.GetValue(2, 0));
            Assert.Equal(new[] { "Rain", "Tide" }, Helper.GetDfs0Items(file));
        }

        [Fact]
        public void NetworkResultsGoToTheirItemTypes()
        {
            ResultEntity result = NetworkResults().AsResultEntity();

            Assert.Equal("/results/network.res1d", result.Name);
            Assert.Equal(new[] { "N1", "N2" }, result.GetLocations(ItemTypeEnum.Node));
            Assert.Equal(new[] { "L1" }, result.GetLocations(ItemTypeEnum.Reach));
            Assert.Equal(new[] { "P1" }, result.GetLocations(ItemTypeEnum.Pump));
            Assert.Equal(new[] { "W1" }, result.GetLocations(ItemTypeEnum.Weir));
            // With no catchments there is no Catchment key at all, yet GetLocations still returns
            // an empty list for that type.
            Assert.False(result.Items.ContainsKey(ItemTypeEnum.Catchment));
            Assert.Empty(result.GetLocations(ItemTypeEnum.Catchment));
        }

        [Fact]
        public void ResultDefinitionListsTheResultsQuantities()
        {
            Configuration.Result definition = new Configuration.Result(NetworkResults().AsResultEntity());

            Assert.Equal("/results/network.res1d", definition.Name);
            // Quantity ids become Name and their descriptions become Alias, in the order the
            // result lists them.
            Assert.Equal(new[] { "WaterLevel", "Discharge" }, definition.Quantities.Select(q => q.Name));
            Assert.Equal(new[] { "Water level", "Discharge" }, definition.Quantities.Select(q => q.Alias));
        }

        [Fact]
        public void ResultTableHasAColumnPerLocationQuantityAndElementThenSelectionMembers()
        {
            ResultEntity entity = NetworkResults().AsResultEntity();
            Configuration.Result result = new Configuration.Result(entity) { Alias = "Levels and flows" };
            // With every statistic off, the sheet lists one row per time step instead of
            // aggregated rows.
            result.Statistics.SetAll(false);
            // Locations are added out of order; the expected columns put nodes first, sorted N1
            // then N2, ahead of the reach, so insertion order does not decide column order.
            result.Locations.Add(new Configuration.Location("L1", ItemTypeEnum.Reach, true));
            result.Locations.Add(new Configuration.Location("N2", ItemTypeEnum.Node, true));
            result.Locations.Add(new Configuration.Location("N1", ItemTypeEnum.Node, true));
            // The false flag keeps W1 out of the table entirely.
            result.Locations.Add(new Configuration.Location("W1", ItemTypeEnum.Weir, false));
            // The "Pumps" selection holds P1, which adds the pump column after the listed
            // locations.
            result.Selections.Add(new Configuration.Selection { Name = "Pumps" });
            result.ExpressionEnabled = true;
            // Only steps later than Start pass the filter, so the first step drops out and two
            // rows remain.
            result.Expression = "[DateTime] > #2026/06/01 12:00:00#";
            ReportingEngine engine;
            PumpModel(entity, out engine, TestModel.Template(result));

            DataTable table = TestModel.Read(engine.Run()).Tables["Levels and flows"];

            Assert.Equal(new[] { "DateTime", "Node 'N1' - Water level [m]", "Node 'N2' - Water level [m]", "Reach 'L1' - Discharge [m^3/s]", "Reach 'L1' - Discharge [m^3/s] (1)", "Pump 'P1' - Discharge [m^3/s]" }, table.ColumnNames());
            Assert.Equal(new object[] { Start.AddMinutes(5), Start.AddMinutes(10) }, table.Column("DateTime"));
            // L1's second element gets the "(1)" suffix; 0.4 and 0.6 are its values at steps 1 and
            // 2, rounded because float values widened to double are not exact.
            Assert.Equal(new[] { 0.4, 0.6 }, table.Column("Reach 'L1' - Discharge [m^3/s] (1)").Select(v => System.Math.Round((double)v, 3)));
            Assert.Equal(new[] { 0.05, 0.1 }, table.Column("Pump 'P1' - Discharge [m^3/s]").Select(v => System.Math.Round((double)v, 3)));
        }

        [Fact]
        public void ResultSummaryLeavesTheTimeOutAndGivesEachGroupOnlyItsOwnValues()
        {
            ResultData data = NetworkResults();
            // N3 has only two steps against the result's three.
            data.DataSets.Add(DataSet(new Res1DNode { Id = "N3" }, Item(WaterLevel, 1, new[] { 7f }, new[] { 7.5f })));
            ResultEntity entity = data.AsResultEntity();
            Configuration.Result result = new Configuration.Result(entity) { Alias = "Levels" };
            result.Locations.Add(new Configuration.Location("N1", ItemTypeEnum.Node, true));
            Configuration.Result byStep = new Configuration.Result(entity) { Alias = "Levels by step" };
            byStep.Locations.Add(new Configuration.Location("N3", ItemTypeEnum.Node, true));
            // Grouping by DateTime gives one block of five aggregation rows per step; Skip(10)
            // jumps over the first two blocks to reach the third step.
            byStep.Statistics.Groups.Add(new Configuration.BaseObject("DateTime", true));
            ReportingEngine engine;
            PumpModel(entity, out engine, TestModel.Template(result, byStep));

            DataSet report = TestModel.Read(engine.Run());

            DataTable summary = report.Tables["Levels"];
            Assert.Equal(new[] { "Aggregation", "Node 'N1' - Water level [m]" }, summary.ColumnNames());
            Assert.Equal(new object[] { "Count", "Sum", "Min", "Max", "Average" }, summary.Column("Aggregation"));
            // Worked: N1 has 3 values summing to 10 + 10.5 + 11 = 31.5, with min 10, max 11 and
            // average 31.5 / 3 = 10.5.
            Assert.Equal(new object[] { 3.0, 31.5, 10.0, 11.0, 10.5 }, summary.Column("Node 'N1' - Water level [m]"));
            // N3's series ends a step early, so the last step's group has no value to show.
            object[] lastStep = report.Tables["Levels by step"].Column("Node 'N3' - Water level [m]").Skip(10).Take(5).ToArray();
            Assert.Equal(new object[] { 0.0, 0.0, DBNull.Value, DBNull.Value, DBNull.Value }, lastStep);
        }

        [Fact]
        public void JoinToResultPutsEachRowBesideItsElementsStatistics()
        {
            ResultEntity entity = NetworkResults().AsResultEntity();
            // A ToResult join matches msm_Pump rows on MUID against the named result's elements.
            Configuration.Join join = new Configuration.Join { Name = "Pump flows", FromTable = "msm_Pump", FromField = "MUID", ToTable = entity.Name, JoinType = Configuration.JoinTypeEnum.ToResult };
            join.Columns.Add(new Configuration.BaseObject("msm_Pump_MUID", true));
            join.Columns.Add(new Configuration.BaseObject("msm_Pump_Capacity", true));
            join.Statistics.SetAll(false);
            join.Statistics.Max = true;
            ReportingEngine engine;
            PumpModel(entity, out engine, TestModel.Template(join));

            DataTable table = TestModel.Read(engine.Run()).Tables["Pump flows"];

            // FromNode appears even though only MUID and Capacity were chosen, and the result
            // columns follow the model columns.
            Assert.Equal(new[] { "msm_Pump_MUID", "msm_Pump_Capacity", "msm_Pump_FromNode", "Result ID", "Result Name", "Result Max" }, table.ColumnNames());
            // One row only, and its MUID shows the reach name "Pump:P1", not "P1"; P2 has no
            // matching result and is left out.
            Assert.Equal(new object[] { "Pump:P1" }, table.Column("msm_Pump_MUID"));
            Assert.Equal(new object[] { "Pump 'Pump:P1' - Discharge [m^3/s]" }, table.Column("Result Name"));
            // 0.1 is P1's largest discharge, reached at the last step.
            Assert.Equal(0.1, (double)table.Rows[0]["Result Max"], 6);
        }

        [Fact]
        public void ResultStatisticsSkipAStepWithNoValue()
        {
            ResultEntity entity = NetworkResults().AsResultEntity();
            Configuration.BaseTable statistics = new Configuration.BaseTable();

            // Default statistics give one row per element: N1, N2, two for L1, P1 and W1, which
            // makes six.
            DataTable table = entity.AsDataTable(statistics);

            DataRow weir = table.Rows.Cast<DataRow>().Single(r => (string)r["Result ID"] == "Weir:W1");
            // Worked: W1 has values 0 and 1 at steps 0 and 2 and nothing at step 1, so count 2,
            // sum 1, average 1 / 2 = 0.5.
            Assert.Equal(2.0, weir["Result Count"]);
            Assert.Equal(1.0, weir["Result Sum"]);
            Assert.Equal(0.5, weir["Result Average"]);
            Assert.Equal(6, table.Rows.Count);
        }
    }
}
