/*
 * Tests how report templates are built, saved, read back, copied and run. Rainfall makes a
 * time-series result from a temporary tab-separated file. FullTemplate builds a template with one
 * part of each kind around that result. ReportText runs a template on the node model and strips
 * its XML comments, so reports from different template objects can be compared as plain text. The
 * save, load and clone tests compare that text against the report of the original template. The
 * other tests check report and template file naming, style lookup, scenario description state,
 * column order and updates of user-defined columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.Tools.ReportingEngine.Example;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Services.TimeSeries;
using Xunit;

namespace LANNOLOR.Amelia.Tools.ReportingEngine.Tests
{
    public class TemplateTests
    {
        private static string TempFile(string extension)
        {
            // Only a path is made, not a file, so each caller writes the file itself.
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
        }

        private static ResultEntity Rainfall()
        {
            string file = TempFile(".txt");
            // A header line names the time column and one item with its unit, followed by two
            // timed values, each separated from its time by a tab.
            File.WriteAllLines(file, new[] { "Time\tRain|Rainfall|mm/h", "2026-06-01T12:00:00\t1.5", "2026-06-01T12:05:00\t2" });
            // AsResultEntity turns the file path into the result entity that the Result part of a
            // template points at.
            return new TsFileProperties { FilePath = file }.AsResultEntity();
        }

        /// <summary>
        /// A template with a part of each kind.
        /// </summary>
        private static Configuration FullTemplate(ResultEntity rainfall)
        {
            Configuration.BaseTable nodes = ModelTableTests.NodeTable("Upstream");
            // A computed column typed as double; the round-trip test checks that this type
            // survives writing and reading.
            nodes.ExtraColumns.Add(new Configuration.ExtraColumn("Depth", true) { Expression = "[GroundLevel] - [InvertLevel]", ColumnType = typeof(double) });
            // Marks Diameter values greater than 1.5; the round-trip test reads this 1.5 back.
            nodes.ValuesHighlighted.Add(new Configuration.ValueHighlighted { Name = "Diameter", IsTableEffect = false, Value = 1.5, ValueHighlightedComparer = Configuration.ValueHighlightedComparerEnum.GreaterThan });
            // A second node table, renamed, with every statistic on and grouped by TypeNo.
            Configuration.BaseTable summary = ModelTableTests.NodeTable();
            summary.Alias = "Node summary";
            summary.Statistics.SetAll(true);
            summary.Statistics.Groups.Add(new Configuration.BaseObject("TypeNo", true));
            // Joins links to nodes where msm_Link.FromNode equals msm_Node.MUID, reporting only
            // the link's MUID column and no statistics.
            Configuration.Join join = new Configuration.Join { Name = "Links", FromTable = "msm_Link", FromField = "FromNode", ToTable = "msm_Node", ToField = "MUID" };
            join.Columns.Add(new Configuration.BaseObject("msm_Link_MUID", true));
            join.Statistics.SetAll(false);
            Configuration.Result result = new Configuration.Result(rainfall) { Alias = "Rain" };
            result.Statistics.SetAll(false);
            // Reports the first global location of the rainfall entity, with the result's
            // statistics off.
            result.Locations.Add(new Configuration.Location(rainfall.GetLocations(ItemTypeEnum.Global)[0], ItemTypeEnum.Global, true));
            string picture = TempFile(".png");
            // An 8 by 8 PNG is written so that the image part points at a real file; the using
            // block disposes the bitmap once it is saved.
            using (Bitmap bitmap = new Bitmap(8, 8))
            {
                bitmap.Save(picture, ImageFormat.Png);
            }
            Configuration.ImageDefinition image = new Configuration.ImageDefinition { ImagePath = picture, Name = "Plan", NameEnabled = true };
            // The first predefined calibration chart; the round-trip test compares its definition
            // string after loading.
            Configuration.ChartDefinition chart = Predefinitions.Calibration.Charts[0];

            // Template sorts each part into the list for its type, and the options for the whole
            // report are then set on the returned configuration.
            Configuration configuration = TestModel.Template(new ReportingModelModules { Name = "Modules" }, nodes, summary, join, result, image, chart);
            configuration.Name = "Everything";
            configuration.UseStyle = true;
            configuration.ModelSummary.Enabled = true;
            configuration.ModelSummary.DateEnabled = false;
            configuration.ScenarioDescription.Enabled = true;
            configuration.ScenarioDescription.ScenarioHierarchyEnabled = true;
            // AddDefault fills the scenario and alternative lists inside the description.
            configuration.ScenarioDescription.AddDefault();
            return configuration;
        }

        /// <summary>
        /// The report's XML without the comments that name the template.
        /// </summary>
        private static string ReportText(Configuration configuration, ResultEntity rainfall)
        {
            ReportingEngine engine = ModelTableTests.NodeModel().Engine(configuration);
            engine.Results.Add(rainfall);
            // Run returns the path of the report. The lazy pattern removes each comment on its
            // own, so text between two comments is kept. Without RegexOptions.Singleline the dot
            // does not match a newline, so a comment that spans lines stays in the text.
            return Regex.Replace(File.ReadAllText(engine.Run()), "<!--.*?-->", "");
        }

        [Fact]
        public void ConfigurationsListPredefinedTemplatesAndTheUsersFiles()
        {
            // A uniquely named user template lets the test find exactly its own entry, and the
            // finally block deletes it even when an assertion fails.
            string file = Path.Combine(Helper.UserConfigurationFolder, "Test " + Guid.NewGuid() + ".xml");
            Configuration own = Predefinitions.MetaData;
            own.Name = Path.GetFileNameWithoutExtension(file);
            Helper.Write(file, own);
            try
            {
                List<Configuration> configurations = new ReportingEngine().Configurations;

                // The first two entries must be these predefined templates. The user file must
                // appear once, carrying its own path.
                Assert.Equal(new[] { "Boundary conditions", "Meta data" }, configurations.Take(2).Select(c => c.Name));
                Assert.Equal(file, configurations.Single(c => c.Name == own.Name).ConfigurationFileName);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SavedTemplateReadsBackAndRunsToTheSameReport()
        {
            ResultEntity rainfall = Rainfall();
            Configuration saved = FullTemplate(rainfall);
            // The template is saved two ways: WriteFile to its own file name, and Helper.Write to
            // a second file. Helper.Read and the Configuration constructor each read one of them
            // back.
            saved.ConfigurationFileName = TempFile(".xml");
            saved.WriteFile();
            string written = TempFile(".xml");
            Helper.Write(written, saved);

            // The report of the template that was never read back is the reference that both
            // read-back copies must reproduce.
            string expected = ReportText(saved, rainfall);
            Configuration read = Helper.Read(written);
            Configuration loaded = new Configuration(saved.ConfigurationFileName);

            // Checks that the double column type and the 1.5 threshold set in FullTemplate came
            // back unchanged.
            Assert.Equal(typeof(double), read.ModelSetupTables[0].ExtraColumns[0].ColumnType);
            Assert.Equal(1.5, read.ModelSetupTables[0].ValuesHighlighted[0].Value);
            Assert.Equal(saved.Charts[0].ChartDefinitionString, loaded.Charts[0].ChartDefinitionString);
            Assert.Equal(expected, ReportText(read, rainfall));
            Assert.Equal(expected, ReportText(loaded, rainfall));
            Assert.Equal(saved.ConfigurationFileName, loaded.ConfigurationFileName);
        }

        [Fact]
        public void StatusTablesAreSavedWithTheirType()
        {
            Configuration template = Predefinitions.MetaData;
            template.ReportingStatusTables.Add(new ReportingModelModules { Name = "Modules" });
            template.ReportingStatusTables.Add(new CommonStatusTable { Name = "Run" });
            string file = TempFile(".xml");

            Helper.Write(file, template);

            // Each status table must be recreated as its own concrete type and in the same order.
            Assert.Equal(new[] { typeof(ReportingModelModules), typeof(CommonStatusTable) }, Helper.Read(file).ReportingStatusTables.Select(t => t.GetType()));
        }

        [Fact]
        public void CloneIsAUserDefinedCopyThatRunsToTheSameReport()
        {
            ResultEntity rainfall = Rainfall();
            Configuration template = FullTemplate(rainfall);

            Configuration copy = template.Clone();

            // Clone prefixes the name with "Copy of" and marks the copy as user defined, yet its
            // report matches that of the source.
            Assert.Equal("Copy of Everything", copy.Name);
            Assert.Equal(Configuration.ConfigurationTypeEnum.UserDefined, copy.ConfigurationType);
            Assert.Equal(ReportText(template, rainfall), ReportText(copy, rainfall));
        }

        [Fact]
        public void StylesComeFromTheSystemFolder()
        {
            string style = Path.Combine(Helper.SystemConfigurationFolder, "MUReport.xsl");

            // Exactly these two style files are found; they are sorted by file name before
            // comparing.
            Assert.Equal(new[] { "MUReport.xsl", "MUReportCSV.xsl" }, Helper.Styles.Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(style, Predefinitions.DefaultStyle);
            // Once MUReport.xsl is renamed away, DefaultStyle gives an empty string. The finally
            // block moves the file back so later tests still find it.
            File.Move(style, style + ".away");
            try
            {
                Assert.Equal(string.Empty, Predefinitions.DefaultStyle);
            }
            finally
            {
                File.Move(style + ".away", style);
            }
        }

        [Fact]
        public void ReportFileNamesFollowTheTarget()
        {
            Host host = ModelTableTests.NodeModel();
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Configuration configuration = Predefinitions.MetaData;
            configuration.TargetFileName = Path.Combine(folder, "meta.xml");

            // Two runs with the same target return the same path, so the second run writes over
            // the first report.
            Assert.Equal(configuration.TargetFileName, host.Engine(configuration).Run());
            Assert.Equal(configuration.TargetFileName, host.Engine(configuration).Run());
            configuration.TargetFileNameKeepExisting = true;
            // With TargetFileNameKeepExisting set, the existing meta.xml is kept and the run picks
            // the next free name.
            Assert.Equal(Path.Combine(folder, "meta (1).xml"), host.Engine(configuration).Run());
            configuration.TargetFileName = string.Empty;
            // With no target name, each run gives a different file.
            string first = host.Engine(configuration).Run();
            Assert.NotEqual(first, host.Engine(configuration).Run());
            // GetDirectoryName drops the trailing separator that GetTempPath keeps, so one is
            // appended before comparing.
            Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(first) + Path.DirectorySeparatorChar);
        }

        [Fact]
        public void AFileThatIsNotATemplateIsRefused()
        {
            string file = TempFile(".xml");
            // The XML is well formed, but its root is not a template, so Helper.Read must throw
            // InvalidOperationException.
            File.WriteAllText(file, "<Model><Title>not a template</Title></Model>");

            Assert.Throws<InvalidOperationException>(() => Helper.Read(file));
        }

        [Fact]
        public void UniqueNamesAndPathsCountUp()
        {
            // Without a clash the name is kept. When "Report" and "Report (1)" are taken, the
            // count goes on to 2 through the given format.
            Assert.Equal("Report", Helper.MakeUniqueName(new List<string> { "Other" }, "Report", "{0} ({1})"));
            Assert.Equal("Report (2)", Helper.MakeUniqueName(new List<string> { "Report", "Report (1)" }, "Report", "{0} ({1})"));
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Assert.Equal(Path.Combine(folder, "a.xml"), Helper.MakeUniquePath(folder, "a.xml"));
            File.WriteAllText(Path.Combine(folder, "a.xml"), "");
            File.WriteAllText(Path.Combine(folder, "a (1).xml"), "");
            // With a.xml and a (1).xml on disk, the count goes before the extension and stops at
            // the first free path, a (2).xml.
            Assert.Equal(Path.Combine(folder, "a (2).xml"), Helper.MakeUniquePath(folder, "a.xml"));
        }

        [Fact]
        public void ScenarioDescriptionIsEmptyUntilSomethingIsAskedFor()
        {
            Configuration.ScenarioDescriptionClass description = new Configuration.ScenarioDescriptionClass();
            description.AddDefault();
            // The description stays empty while nothing inside it is selected, even once it is
            // enabled.
            Assert.True(description.IsEmpty());
            description.Enabled = true;
            Assert.True(description.IsEmpty());
            Assert.False(description.WouldClearUndoRedoBuffer);
            // Selecting a scenario makes it non-empty, but the undo/redo flag stays false.
            description.Data.ScenarioList[0].Enabled = true;
            Assert.False(description.IsEmpty());
            Assert.False(description.WouldClearUndoRedoBuffer);
            // Selecting an alternative under Differences sets WouldClearUndoRedoBuffer.
            description.Differences.AlternativeList[0].Enabled = true;
            Assert.True(description.WouldClearUndoRedoBuffer);
            // Disabling the description makes it empty and clears the flag again, even with
            // scenario and alternative still selected.
            description.Enabled = false;
            Assert.True(description.IsEmpty());
            Assert.False(description.WouldClearUndoRedoBuffer);
        }

        [Fact]
        public void ColumnsOrderedPlacesUnindexedColumnsAfterIndexedOnes()
        {
            Configuration.BaseTable table = new Configuration.BaseTable();
            table.Columns.Add(new Configuration.BaseObject("A", true));
            table.Columns.Add(new Configuration.BaseObject("B", true) { Index = 0 });
            table.Columns.Add(new Configuration.BaseObject("C", true) { Index = 1 });
            table.ExtraColumns.Add(new Configuration.ExtraColumn("X", true));

            // ColumnsOrdered gives indexed columns by index, then unindexed ones, then extra
            // columns.
            Assert.Equal(new[] { "B", "C", "A", "X" }, table.ColumnsOrdered.Select(c => c.Name));
            // After the call, A's index reads 2, the next index after B at 0 and C at 1.
            Assert.Equal(new[] { 2, 0, 1 }, table.Columns.Select(c => c.Index));
        }

        [Fact]
        public void UpdateUserDefinedColumnsAddsEachOnce()
        {
            MUTable nodes = (MUTable)ModelTableTests.NodeModel().Tables["msm_Node"];
            ((ColumnDefinition)nodes.Columns["Description"]).IsUserDefined = true;
            Configuration.BaseTable table = new Configuration.BaseTable(nodes);
            table.Columns.RemoveAll(c => c.Name == "Description");
            Configuration.Join join = new Configuration.Join();

            table.UpdateUserDefinedColumns(nodes);
            // The second call checks that the column is not added twice.
            table.UpdateUserDefinedColumns(nodes);
            join.UpdateUserDefinedColumns(nodes, true);

            Assert.Equal(1, table.Columns.Count(c => c.Name == "Description"));
            // The join gets only this column, named with the msm_Node prefix.
            Assert.Equal(new[] { "msm_Node_Description" }, join.Columns.Select(c => c.Name));
        }
    }
}
