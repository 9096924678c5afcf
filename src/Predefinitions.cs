/*
 * Builds ready-made report configurations as static properties whose getters construct a new
 * Configuration object on every read, so a caller can change the result without affecting later
 * reads. BoundaryConditions defines five report tables over the same msm_BBoundary table, each
 * narrowed by a GroupNo filter expression, with its own selected columns, aliases and statistics.
 * Calibration adds one chart definition whose serialized chart is written into the definition, and
 * MetaData carries only a name and comment. DefaultStyle resolves a stylesheet path in the system
 * configuration folder, and PredefinitionList gathers two of the configurations into a new list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DevExpress.Utils;
using DevExpress.XtraCharts;

namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
    public static class Predefinitions
    {
        public static Configuration BoundaryConditions
        {
            get
            {
                // Every read of this property runs the whole builder again and returns a separate
                // instance.
                Configuration c = new Configuration(Configuration.ConfigurationTypeEnum.AmeliaSystem);
                c.Name = "Boundary conditions";
                c.Comment = "Creates a report of boundary conditions. Template will be used directly from boundary navigator tool.";
                // The model summary section is switched off here, while Calibration switches it
                // on.
                c.ModelSummary.Enabled = false;

                Configuration.BaseTable bt = new Configuration.BaseTable();
                bt.Name = "msm_BBoundary";
                bt.Alias = "Rainfall and Meteo Boundaries";
                bt.DescriptionEnabled = true;
                // All statistics are cleared first, so a table only gets the statistics turned on
                // explicitly afterwards, as the two summary tables below do with Sum.
                bt.Statistics.SetAll(false);
                // Keeps only rows whose GroupNo is '1'; each table below repeats this pattern of
                // an expression paired with ExpressionEnabled, using a different group value.
                bt.Expression = "[GroupNo] == '1'";
                bt.ExpressionEnabled = true;

                Configuration.BaseObject bo = new Configuration.BaseObject();
                bo.Name = "MUID";
                bo.Alias = "Boundary Condition ID";
                // Index gives the display order; this table uses 0 to 8 across its base columns
                // and its extra column together.
                bo.Index = 0;
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "TypeNo";
                bo.Alias = "Type";
                bo.Index = 1;
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "GroupNo";
                // GroupNo stays in the column list but disabled, and the filter expression above
                // still refers to it by name.
                bo.Enabled = false; 
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "ConnectionTypeNo";
                bo.Alias = "Connection Type";
                bo.Index = 2; 
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "CatchID";
                bo.Alias = "Location";
                bo.Index = 3;
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "VariationNo";
                bo.Alias = "Temporal Variation";
                bo.Index = 4;
                bt.Columns.Add(bo);

                // An extra column is computed from an expression rather than read from a stored
                // field, and it is added to ExtraColumns, not Columns.
                Configuration.ExtraColumn ec = new Configuration.ExtraColumn();
                ec.Name = "Value";
                ec.ColumnType = typeof(string);
                // Nested IF chooses the text by VariationNo: 'Constant' with ConstantValue 5 gives
                // 'Value = 5', 'Cyclic' gives 'Pattern = ' plus CyclicValue, 'Time series' with
                // TimeseriesName R1 gives 'Series = R1', and any other variation gives an empty
                // string.
                ec.Expression = "IF([VariationNo] == 'Constant', 'Value = ' + ToString([ConstantValue]),IF([VariationNo] == 'Cyclic', 'Pattern = ' + ToString([CyclicValue]),IF([VariationNo] == 'Time series', 'Series = ' + [TimeseriesName], '')))";
                // Index 5 puts the computed column between Temporal Variation (4) and Validity
                // (6).
                ec.Index = 5;
                bt.ExtraColumns.Add(ec);

                bo = new Configuration.BaseObject();
                bo.Name = "ValidityIntervalNo";
                bo.Alias = "Validity";
                bo.Index = 6;
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "ValidityBegin";
                bo.Alias = "Validity Start";
                bo.Index = 7;
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "ValidityEnd";
                bo.Alias = "Validity End";
                bo.Index = 8;
                bt.Columns.Add(bo);

                // The table is added before the variable is reused, so every table added to the
                // configuration remains a separate object.
                c.ModelSetupTables.Add(bt);

                // Second table over the same source, rows with GroupNo '3'; its columns set no
                // Index and DescriptionEnabled is not set.
                bt = new Configuration.BaseTable();
                bt.Name = "msm_BBoundary";
                bt.Alias = "Outlet levels";
                bt.Statistics.SetAll(false);
                bt.Expression = "[GroupNo] == '3'";
                bt.ExpressionEnabled = true;

                bo = new Configuration.BaseObject();
                bo.Name = "MUID";
                bo.Alias = "Boundary Condition ID";
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "GroupNo";
                bo.Enabled = false;
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "CatchID";
                bo.Alias = "Location";
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "VariationNo";
                bo.Alias = "Temporal Variation";
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "ValidityIntervalNo";
                bo.Alias = "Validity";
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "ValidityBegin";
                bo.Alias = "Validity Start";
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "ValidityEnd";
                bo.Alias = "Validity End";
                bt.Columns.Add(bo);

                c.ModelSetupTables.Add(bt);

                bt = new Configuration.BaseTable();
                bt.Name = "msm_BBoundary";
                // Rows with GroupNo '2'; the Location column here comes from NodeID instead of
                // CatchID.
                bt.Alias = "Network loads (discharges)"; 
                bt.Statistics.SetAll(false);
                bt.Expression = "[GroupNo] == '2'";
                bt.ExpressionEnabled = true;

                bo = new Configuration.BaseObject();
                bo.Name = "MUID";
                bo.Alias = "Boundary Condition ID";
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "TypeNo";
                bo.Alias = "Type";
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "GroupNo";
                bo.Enabled = false; 
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "ConnectionTypeNo";
                bo.Alias = "Connection Type";
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "NodeID";
                bo.Alias = "Location";                                                                           
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "VariationNo";
                bo.Alias = "Temporal Variation";
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "ValidityIntervalNo";
                bo.Alias = "Validity";
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "ValidityBegin";
                bo.Alias = "Validity Start";
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "ValidityEnd";
                bo.Alias = "Validity End";
                bt.Columns.Add(bo);

                c.ModelSetupTables.Add(bt);

                // First of two summary tables over the same GroupNo '2' rows; they differ only in
                // the column used for grouping.
                bt = new Configuration.BaseTable();
                bt.Name = "msm_BBoundary";
                bt.Alias = "Network loads (discharges) summary by load type";
                bt.Statistics.SetAll(false);
                bt.Expression = "[GroupNo] == '2'";
                bt.ExpressionEnabled = true;

                bo = new Configuration.BaseObject();
                bo.Name = "GroupNo";
                bo.Enabled = false;
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "LoadTypeNo";
                bt.Columns.Add(bo);

                // Sum is the only statistic re-enabled after SetAll(false) above.
                bt.Statistics.Sum = true;
                // The grouping column matches the enabled LoadTypeNo column added just above.
                bt.Statistics.Groups.Add(new Configuration.BaseObject("LoadTypeNo", true));

                c.ModelSetupTables.Add(bt);

                bt = new Configuration.BaseTable();
                bt.Name = "msm_BBoundary";
                bt.Alias = "Network loads (discharges) summary by temporal variation";
                bt.Statistics.SetAll(false);
                bt.Expression = "[GroupNo] == '2'";
                bt.ExpressionEnabled = true;

                bo = new Configuration.BaseObject();
                bo.Name = "GroupNo";
                bo.Enabled = false;
                bt.Columns.Add(bo);

                bo = new Configuration.BaseObject();
                bo.Name = "VariationNo";
                bt.Columns.Add(bo);

                bt.Statistics.Sum = true;
                // Same layout as the previous table, grouped by VariationNo instead of LoadTypeNo.
                bt.Statistics.Groups.Add(new Configuration.BaseObject("VariationNo", true));

                c.ModelSetupTables.Add(bt);

                // The five tables all share the name msm_BBoundary and are told apart only by
                // Alias and filter.
                return c;
            }
        }

        public static Configuration Calibration
        {
            get
            {
                Configuration c = new Configuration(Configuration.ConfigurationTypeEnum.AmeliaSystem);
                c.Name = "Calibration";
                c.Comment = "Creates a calibration report.";
                // The model summary is enabled here, unlike the boundary conditions report.
                c.ModelSummary.Enabled = true;

                // A single chart whose legend is visible, aligned left and placed below the chart
                // area.
                Configuration.ChartDefinition cd = new Configuration.ChartDefinition();
                cd.Name = "chart #1";
                cd.NameEnabled = true;
                cd.Description = "test";
                cd.DescriptionEnabled = true;
                cd.Chart.Legend.Visibility = DefaultBoolean.True;
                cd.Chart.Legend.AlignmentHorizontal = LegendAlignmentHorizontal.Left;
                cd.Chart.Legend.AlignmentVertical = LegendAlignmentVertical.BottomOutside;
                
                // The chart layout is serialized into an in-memory stream, which is then handed to
                // WriteDefinitionStream on the definition.
                MemoryStream ms = new MemoryStream();
                cd.Chart.SaveToStream(ms);
                cd.WriteDefinitionStream(ms);
                c.Charts.Add(cd);

                return c;
            }
        }

        public static Configuration MetaData
        {
            get
            {
                // No tables or charts are added, so the report holds whatever Configuration
                // includes by default besides its name and comment.
                Configuration c = new Configuration(Configuration.ConfigurationTypeEnum.AmeliaSystem);
                c.Name = "Meta data";
                c.Comment = "Summary, contains meta data of model only.";
                return c;
            }
        }

        /// <summary>
        /// Gets the default style.
        /// </summary>
        /// <value>
        /// The default style.
        /// </value>
        public static string DefaultStyle   
        {
            // Returns the full path of MUReport.xsl only when that file exists in the system
            // configuration folder; otherwise it returns an empty string rather than null, so
            // callers test for empty.
            get
            {
                string stylePath = Path.Combine(Helper.SystemConfigurationFolder, "MUReport.xsl");
                if (!File.Exists(stylePath))
                {
                    return string.Empty;
                }
                return stylePath;
            }
        }

        public static List<Configuration> PredefinitionList
        {
            get
            {
                // Only BoundaryConditions and MetaData are listed, and Calibration is left out;
                // since each getter builds a new object, every read of this list holds fresh
                // instances.
                return new List<Configuration>{BoundaryConditions, MetaData};
            }
        }
    }
}
