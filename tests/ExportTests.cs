/*
 * Tests exporting one finished report to XML, CSV, XLSX, HTML, Word and PDF, and the export's
 * error paths. Report builds a report through the host and engine and returns the path of its XML;
 * Export writes that file to a fresh temporary target; each test then reads the target back. XLSX
 * and Word targets are read as zip packages through ZipEntryText, PDF through an external
 * pdftotext run, the rest as plain text. ExportShowingMessage runs an export while a timer closes
 * whatever form it opens, so error paths can be checked without a user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LANNOLOR.Amelia.Tools.ReportingEngine.Example;
using Xunit;

namespace LANNOLOR.Amelia.Tools.ReportingEngine.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// A report with the model description, a table with a highlight, a summary and an image.
        /// </summary>
        private static string Report(Action<Configuration> set = null)
        {
            // The node model and node table come from ModelTableTests, so the values asserted
            // below (N1 is a Manhole with diameter 1 and status Surveyed) follow that fixture.
            Host host = ModelTableTests.NodeModel();
            Configuration.BaseTable nodes = ModelTableTests.NodeTable();
            // The comparison is strict: only N3's diameter of 2.0 exceeds 1.5, so only that cell
            // is marked Critical, while N2's 1.5 stays plain.
            nodes.ValuesHighlighted.Add(new Configuration.ValueHighlighted { Name = "Diameter", IsTableEffect = false, Value = 1.5, ValueHighlightedComparer = Configuration.ValueHighlightedComparerEnum.GreaterThan, ValueHighlightedType = Configuration.ValueHighlightedTypeEnum.Critical });
            // A second table on msm_Node under its own alias, with only the sum statistic on,
            // gives a summary table beside the row table.
            Configuration.BaseTable summary = ModelTableTests.NodeTable();
            summary.Alias = "Node summary";
            summary.Statistics.Sum = true;
            // A result map image needs no source file; it lets the tests check that an image shows
            // in HTML but adds no CSV line and no XLSX sheet.
            Configuration.ImageDefinition image = new Configuration.ImageDefinition { ImageSourceType = Configuration.ImageSourceTypeEnum.ResultMap, Name = "Result map", NameEnabled = true };
            Configuration configuration = TestModel.Template(nodes, summary, image);
            // The model description adds the "Model description" table that the CSV, XLSX and Word
            // tests expect ahead of the node tables.
            configuration.ModelSummary.Enabled = true;
            // Styling stays on because the error test expects an HTML export of an unstyled report
            // to fail with a message.
            configuration.UseStyle = true;
            // The callback runs after every default is set, so a test can override any of them, or
            // add tables, before the report is run.
            if (set != null)
            {
                set(configuration);
            }
            // Run returns the path of the written report XML, which every export reads from.
            return host.Engine(configuration).Run();
        }

        private static string Target(string extension)
        {
            // A random name in the temp folder keeps each export apart from others and from
            // earlier runs.
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + "." + extension);
        }

        private static string Export(string report, EnumExportTypes type, string extension)
        {
            string target = Target(extension);
            ReportingEngine.Export(report, target, type);
            return target;
        }

        private static string ZipEntryText(string file, string entry)
        {
            // GetEntry returns null for an absent part, so a misspelt entry name fails at Open
            // rather than returning empty text.
            using (ZipArchive zip = ZipFile.OpenRead(file))
            using (StreamReader reader = new StreamReader(zip.GetEntry(entry).Open()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Exports while a timer closes the message box that the export shows; gives its caption.
        /// </summary>
        private static string ExportShowingMessage(string report, string target, EnumExportTypes type)
        {
            // The caption stays null when no form opens before Export returns, which makes the
            // caller's assertion on the message caption fail.
            string caption = null;
            // A Windows Forms timer ticks only through the thread's message loop, which a modal
            // message box runs while Export waits on it.
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += (sender, e) =>
            {
                // The forms are copied to a list first because closing one changes
                // Application.OpenForms during the loop; the caption kept is that of the last form
                // closed.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    caption = form.Text;
                    form.Close();
                }
            };
            timer.Start();
            ReportingEngine.Export(report, target, type);
            // Stopping the timer keeps later ticks from closing forms that other tests open.
            timer.Stop();
            return caption;
        }

        [Fact]
        public void XmlIsTheReportItself()
        {
            string report = Report();

            // The XML export is expected to copy the report byte for byte.
            Assert.Equal(File.ReadAllBytes(report), File.ReadAllBytes(Export(report, EnumExportTypes.Xml, "xml")));
        }

        [Fact]
        public void CsvHoldsEachTableWithItsHeaderAndRows()
        {
            string[] lines = File.ReadAllLines(Export(Report(), EnumExportTypes.Csv, "csv"));

            // A position above zero means another table, the model description, comes before the
            // node table.
            int nodes = Array.IndexOf(lines, "Nodes");
            Assert.True(nodes > 0);
            // The header uses the aliases and leaves out GroundLevel and Description, which
            // NodeTable disables.
            Assert.Equal("Node,Type,Diameter,InvertLevel,Status", lines[nodes + 1]);
            // TypeNo 1 is written as its domain label Manhole, and Status 1 as the label of status
            // code 4:1.
            Assert.Equal("N1,Manhole,1,10,Surveyed", lines[nodes + 2]);
            // The summary header has no Group column because no group is set, and it keeps only
            // the aggregated numeric columns.
            Assert.Contains("Aggregation,Diameter,InvertLevel", lines);
            // The image adds no line of its own.
            Assert.DoesNotContain("Result map", lines);
        }

        [Fact]
        public void XlsxHoldsASheetForEachTableButTheImageWithTheColumnsTheReportShows()
        {
            // The two extra table aliases share a long prefix and are longer than Excel's
            // 31-character limit on sheet names.
            string target = Export(Report(configuration =>
            {
                foreach (string alias in new[] { "Network loads (discharges) summary by load type", "Network loads (discharges) summary by temporal variation" })
                {
                    Configuration.BaseTable table = ModelTableTests.NodeTable();
                    table.Alias = alias;
                    configuration.ModelSetupTables.Add(table);
                }
            }), EnumExportTypes.Xlsx, "xlsx");

            string workbook = ZipEntryText(target, "xl/workbook.xml");
            Assert.Contains("name=\"Model description\"", workbook);
            Assert.Contains("name=\"Nodes\"", workbook);
            Assert.Contains("name=\"Node summary\"", workbook);
            // Each long alias is expected to be cut to a name ending in a tilde and six
            // hexadecimal digits, and the two cut names must differ.
            Assert.Equal(2, Regex.Matches(workbook, "name=\"Network loads [^\"]*~[0-9A-F]{6}\"").Cast<Match>().Select(m => m.Value).Distinct().Count());
            // Five sheets: model description, Nodes, Node summary and the two load tables, with
            // none for the image. The optional x: prefix accepts either way of writing the
            // element.
            Assert.Equal(5, Regex.Matches(workbook, "<(x:)?sheet ").Count);
            // The third table part is expected to hold the node summary, whose columns are
            // aggregated values, so Diameter appears but the node id does not.
            string summary = ZipEntryText(target, "xl/tables/table3.xml");
            Assert.Contains("name=\"Diameter\"", summary);
            Assert.DoesNotContain("name=\"Node\"", summary);
        }

        [Fact]
        public void HtmlShowsTablesHighlightsAndPicture()
        {
            string html = File.ReadAllText(Export(Report(), EnumExportTypes.Html, "html"));

            Assert.Contains("<h2>Nodes</h2>", html);
            Assert.Contains("<th>InvertLevel</th>", html);
            // N3's diameter of 2 is above 1.5, so its cell carries the highlight class.
            Assert.Contains("<td class=\"Critical\">2</td>", html);
            Assert.Contains("<td>1.5</td>", html);
            // The picture is embedded as a data URI rather than linked to a file.
            Assert.Contains("<img src=\"data:image/png;base64,", html);
        }

        [Fact]
        public void WordDocumentHoldsTheTablesText()
        {
            string document = ZipEntryText(Export(Report(), EnumExportTypes.OpenXml, "docx"), "word/document.xml");

            Assert.Contains("Model description", document);
            Assert.Contains("Manhole", document);
            // Estimated is the status label of N2 and N4, which shows that status codes are
            // resolved in the Word output too.
            Assert.Contains("Estimated", document);
            Assert.Contains("<w:tbl>", document);
        }

        [Fact]
        public void PdfHoldsTheTablesText()
        {
            string pdf = Export(Report(), EnumExportTypes.Pdf, "pdf");
            // With "-" as its output file, pdftotext writes the extracted text to standard output;
            // the path is quoted so spaces in it survive.
            Process process = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
            // Standard output is read to the end before WaitForExit, so a full pipe cannot block
            // the child process while the test waits for it.
            string text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.StartsWith("%PDF-", File.ReadAllText(pdf));
            Assert.Contains("Node summary", text);
            Assert.Contains("Surveyed", text);
        }

        [Fact]
        public void ReportWithItsStylesheetBesideItExportsFromThere()
        {
            // A folder of its own, so that the copied stylesheet and the report can be found next
            // to each other.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string report = Report(c => { c.CopyStyleFileToTarget = true; c.TargetFileName = Path.Combine(folder, "nodes.xml"); });

            Assert.True(File.Exists(Path.Combine(folder, "MUReport.xsl")));
            // The report refers to the stylesheet by a relative name, which only resolves with the
            // copy beside it.
            Assert.Contains("href=\"MUReport.xsl\"", File.ReadAllText(report));
            Assert.Contains("<h2>Nodes</h2>", File.ReadAllText(Export(report, EnumExportTypes.Html, "html")));
        }

        [Fact]
        public void ErrorPathsShowAMessageAndWriteNothing()
        {
            string target = Target("html");
            // With styling off, the HTML export is expected to show a message captioned "Report
            // tool".
            Assert.Equal("Report tool", ExportShowingMessage(Report(c => c.UseStyle = false), target, EnumExportTypes.Html));
            // FileInfo.Length throws for a missing file, so this also requires the target to
            // exist, with nothing written to it.
            Assert.Equal(0, new FileInfo(target).Length);

            target = Target("html");
            // A style file at a path that does not exist should fail the same way.
            Assert.Equal("Report tool", ExportShowingMessage(Report(c => c.StyleFileName = "/nowhere/Missing.xsl"), target, EnumExportTypes.Html));
            Assert.Equal(0, new FileInfo(target).Length);

            target = Target("xml");
            // Opening the target with FileShare.None creates it empty and holds it locked, so the
            // XML export cannot write to it and must report the failure instead.
            using (new FileStream(target, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal("Report tool", ExportShowingMessage(Report(), target, EnumExportTypes.Xml));
            }
            // After the lock is released, the target still holds the zero bytes that the stream
            // created.
            Assert.Equal(0, new FileInfo(target).Length);
        }
    }
}
