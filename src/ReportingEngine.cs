/*
 * Builds report XML from a configuration and converts it to other formats. Run walks the
 * configuration's enabled objects in order and hands each one to a writer method, which adds one
 * or more DataTables to a single DataSet. Names, descriptions, highlights and image data travel as
 * extended properties on those tables. The DataSet is written with its schema, optionally after an
 * xml-stylesheet instruction. Export later reads that file back and either copies it, transforms
 * it with XSLT, strips image tables for a workbook, or renders the stylesheet's HTML through a
 * rich-edit server. Project, scenario and table data come from services of the injected WorkItem,
 * and the WorkItem setter also fills the shared Helper.DataTables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Text.RegularExpressions;

using Microsoft.Practices.CompositeUI;

using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraCharts;

using LANNOLOR.Amelia.MapView.Interface.Services;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.Infrastructure.Interface;
using LANNOLOR.Amelia.Navigator.Interface.Services;
using LANNOLOR.Amelia.ProjectLoaderPFS.Interface.Service;
using LANNOLOR.Amelia.ProjectLoaderPFS.Interface.Services;
using LANNOLOR.Amelia.ProjectNodeData.Interface;
using LANNOLOR.Amelia.ProjectNodeData.SetupCommon;
using LANNOLOR.Amelia.ProjectNodeData.HD;
using LANNOLOR.Amelia.Tools.Reporting.Interface;
using LANNOLOR.Math.Expression;
using LANNOLOR.ResultPresenter.ResultDataService.Interface;
using LANNOLOR.ResultPresenter.ResultDataService;
using LANNOLOR.Services.Provider.OpenXML;

namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
    /// <summary>
    /// Report generator behind IReportingEngine. Most members read services from WorkItem. Only
    /// ProjectTitle, ProjectDescription and Modules have a path for a null WorkItem, where they
    /// read the project file instead. Tables, SelectionTable, SelectionNames and Bookmarks return
    /// an empty list or null when WorkItem is missing. Every other WorkItem-based member needs it
    /// to be set first.
    /// </summary>
    public class ReportingEngine : IReportingEngine
    {
        #region Private fields

        /// <summary>
        /// Holds the predefined configurations followed by the customized ones, gathered once in
        /// the constructor. Configurations exposes this same list instance, so anything a caller
        /// adds to it is seen by every later reader.
        /// </summary>
        private readonly List<Configuration> _configurations;
        /// <summary>
        /// Backing field for WorkItem. ProjectTitle, ProjectDescription and Modules test it for
        /// null to choose between the setup accessor and the project file.
        /// </summary>
        private WorkItem _workItem;
        /// <summary>
        /// Created on first use by ProjectFileOper and reused for the engine's lifetime without
        /// being read again.
        /// </summary>
        private IProjectFileOperations _projectFileOper;

        #endregion

        #region Constructors

        /// <summary>
        /// Starts with an empty Configuration and an empty result list. The configuration list
        /// holds the predefinitions first, then the customized ones, in that order.
        /// </summary>
        public ReportingEngine()
        {
            Configuration = new Configuration();
            Results = new List<ResultEntity>();

            _configurations = new List<Configuration>();
            _configurations.AddRange(Predefinitions.PredefinitionList);
            _configurations.AddRange(Helper.ConfigurationsCustomized);
        }

        /// <summary>
        /// Chains to the default constructor so the configuration list is still filled, then
        /// replaces the empty Configuration with the given one.
        /// </summary>
        public ReportingEngine(Configuration configuration)
            : this()
        {
            Configuration = configuration;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Set through service dependency injection. The setter also publishes the container's
        /// IDataTableContainer to the static Helper.DataTables, so every engine shares whichever
        /// container was injected last. Assigning null fails inside the setter, because Services is
        /// read from the new value. Passing true to Get asks for a service that must be present.
        /// </summary>
        [ServiceDependency]
        public WorkItem WorkItem
        {
            get { return _workItem; }
            set
            {
                _workItem = value;
                Helper.DataTables = _workItem.Services.Get<IDataTableContainer>(true);
            }
        }

        /// <summary>
        /// Reads the path from the root WorkItem's project file service on every call, so it needs
        /// WorkItem to be set.
        /// </summary>
        public string ProjectFilePath
        {
            get
            {
                var projectFileOper = WorkItem.RootWorkItem.Services.Get<IProjectFileOperations>(true);
                return projectFileOper.ProjectFilePath;
            }
        }

        /// <summary>
        /// Describes the project database as text. An Access database gives "type, file path", a
        /// SQL database gives "type, server, database", and any other type gives an empty string.
        /// </summary>
        public string ProjectDB
        {
            get
            {
                var projectFileOper = WorkItem.RootWorkItem.Services.Get<IProjectFileOperations>(true);
                var db = projectFileOper.ProjectRootNodeData.ModuleData;
                switch (db.DBType)
                {
                    case DBTypes.AmeliaAccessDBtype:
                        return string.Format("{0}, {1}", db.DBType, db.DBFilePath);
                    case DBTypes.AmeliaSQLDBtype:
                        return string.Format("{0}, {1}, {2}", db.DBType, db.ServerName, db.DBName);
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Takes the title from one of two sources. With a WorkItem it uses the setup accessor's
        /// "Description" node, cast directly to ProjectDescriptionData, so a node of another type
        /// throws. Without a WorkItem it uses the HD reader of the project file that
        /// ProjectFileOper loads. The result is empty when the accessor is missing, the file has no
        /// HD reader, or the node holds no description data.
        /// </summary>
        public string ProjectTitle
        {
            get
            {
                if (_workItem != null)
                {
                    var setupDataAccessor = _workItem.Services.Get<ISetupDataAccessor>();
                    if (setupDataAccessor != null)
                    {
                        var projectData = setupDataAccessor.GetBackNodeData("Description");
                        return ((ProjectDescriptionData)projectData).Title;
                    }
                }
                else
                {
                    // The guard makes sure the HD reader exists before the dictionary is indexed,
                    // since indexing with a missing key would throw.
                    if (ProjectFileOper.ProjectModulesReaders.Count == 0 ||
                        !ProjectFileOper.ProjectModulesReaders.ContainsKey(ProjectFileReaderEnum.HD)) return string.Empty;

                    var projectDescription = ProjectFileOper.ProjectModulesReaders[ProjectFileReaderEnum.HD].ActiveRootNode.Nodes["Description"]
                        .ProjectData as ProjectDescriptionData;
                    if (projectDescription == null) return string.Empty;

                    return projectDescription.Title;
                }

                return string.Empty;
            }            
        }

        /// <summary>
        /// Same two-source lookup as ProjectTitle, returning the description text instead of the
        /// title.
        /// </summary>
        public string ProjectDescription
        {
            get
            {
                if (_workItem != null)
                {
                    var setupDataAccessor = _workItem.Services.Get<ISetupDataAccessor>();
                    if (setupDataAccessor != null)
                    {
                        var projectData = setupDataAccessor.GetBackNodeData("Description");
                        return ((ProjectDescriptionData)projectData).Description;
                    }
                }
                else
                {
                    if (ProjectFileOper.ProjectModulesReaders.Count == 0 ||
                        !ProjectFileOper.ProjectModulesReaders.ContainsKey(ProjectFileReaderEnum.HD)) return string.Empty;

                    var projectDescription = ProjectFileOper.ProjectModulesReaders[ProjectFileReaderEnum.HD].ActiveRootNode.Nodes["Description"]
                        .ProjectData as ProjectDescriptionData;
                    if (projectDescription == null) return string.Empty;

                    return projectDescription.Description;
                }

                return string.Empty;
            }            
        }

        /// <summary>
        /// Returns (group, sub-module) pairs. For each enabled group, a pair with an empty value
        /// comes first, then one pair per enabled sub-module under the same group label.
        /// Sub-modules are listed only when their group is enabled. Example: collection system on,
        /// with water quality and real-time control on and rainfall off, gives three pairs: (CS,
        /// empty), (CS, AD), (CS, RTC).
        /// </summary>
        public List<KeyValuePair<string, object>> Modules
        {
            get
            {
                var simulationModuleList = new List<KeyValuePair<string, object>>();

                // Stays null when the WorkItem lacks the setup accessor or the node is not a
                // ProjectSimulationModule. In that case the list comes back empty.
                ProjectSimulationModule projectModules = null;
                if (_workItem != null)
                {
                    var setupDataAccessor = _workItem.Services.Get<ISetupDataAccessor>();
                    if (setupDataAccessor != null)
                        projectModules = setupDataAccessor.GetBackNodeData("Modules") as ProjectSimulationModule;
                }
                else
                {
                    if (ProjectFileOper.ProjectModulesReaders.Count == 0 ||
                        !ProjectFileOper.ProjectModulesReaders.ContainsKey(ProjectFileReaderEnum.HD)) return simulationModuleList;

                    projectModules = ProjectFileOper.ProjectModulesReaders[ProjectFileReaderEnum.HD].ActiveRootNode.Nodes["Modules"]
                        .ProjectData as ProjectSimulationModule;
                }

                if (projectModules != null && projectModules.EnableCollectionSystem)
                {
                    simulationModuleList.Add(new KeyValuePair<string, object>(Properties.Resources.ReportToolModuleCS, string.Empty));
                    if (projectModules.EnableWaterQuality)
                        simulationModuleList.Add(new KeyValuePair<string, object>(Properties.Resources.ReportToolModuleCS, Properties.Resources.ReportToolModuleAD));
                    if (projectModules.EnableProcessDesc)
                        simulationModuleList.Add(new KeyValuePair<string, object>(Properties.Resources.ReportToolModuleCS, Properties.Resources.ReportToolModuleEcoLAB));
                    if (projectModules.EnableLongTimeStat)
                        simulationModuleList.Add(new KeyValuePair<string, object>(Properties.Resources.ReportToolModuleCS, Properties.Resources.ReportToolModuleLTS));
                    if (projectModules.EnableRealTimeControl)
                        simulationModuleList.Add(new KeyValuePair<string, object>(Properties.Resources.ReportToolModuleCS, Properties.Resources.ReportToolModuleRTC));
                    if (projectModules.EnableSedTransport)
                        simulationModuleList.Add(new KeyValuePair<string, object>(Properties.Resources.ReportToolModuleCS, Properties.Resources.ReportToolModuleST));
                    if (projectModules.Enable2DOverland)
                        simulationModuleList.Add(new KeyValuePair<string, object>(Properties.Resources.ReportToolModuleCS, Properties.Resources.ReportToolModule2DOverlandFlow));
                }

                if (projectModules != null && projectModules.EnableRainFall)
                {
                    simulationModuleList.Add(new KeyValuePair<string, object>(Properties.Resources.ReportToolModuleRR, string.Empty));
                    if (projectModules.EnableSurfaceRunoff)
                        simulationModuleList.Add(new KeyValuePair<string, object>(Properties.Resources.ReportToolModuleRR, Properties.Resources.ReportToolModuleSRQ));
                }

                return simulationModuleList;
            }
        }

        /// <summary>
        /// Name of the container's active scenario. It needs both WorkItem and an active scenario.
        /// </summary>
        public string ScenarioName
        {
            get
            {
                var dataTableContainer = WorkItem.Services.Get<IDataTableContainer>(true);
                return dataTableContainer.DataSource.ScenarioManager.ActiveScenario.Name;
            }
        }

        /// <summary>
        /// All scenario names in the order the scenario manager returns them; needs WorkItem.
        /// </summary>
        public List<string> ScenarioNameList
        {
            get
            {
                var dataTableContainer = WorkItem.Services.Get<IDataTableContainer>(true);
                return dataTableContainer.DataSource.ScenarioManager.GetScenarios();
            }
        }

        /// <summary>
        /// Returns the active model tables, minus the six internal tables named below and any null
        /// entries. A missing WorkItem gives an empty list. A new list is built on every access.
        /// WriteModelTable, WriteJoinTable, ScenarioReportDifference and
        /// GetColumnDefinitionFromJoinColumnName find tables by name in this list, so none of them
        /// can reach an excluded table.
        /// </summary>
        public List<IMUTable> Tables
        {
            get
            {
                var tables = new List<IMUTable>();
                if (WorkItem == null) return tables;

                var dataTableContainer = WorkItem.Services.Get<IDataTableContainer>(true);
                foreach (var table in dataTableContainer.ActiveModelTables)
                {
                    if (table.TableName == "NullTable") continue;
                    if (table.TableName == "msm_HDProject") continue;
                    if (table.TableName == "m_Selection") continue;
                    if (table.TableName == "m_Bookmark") continue;
                    if (table.TableName == "m_Configuration") continue;
                    if (table.TableName == "msm_RRProject") continue;

                    tables.Add(table);
                }

                return tables.Where(t => t != null).ToList();
            }
        }

        /// <summary>
        /// The "m_Selection" table, which Tables leaves out. The cast throws if the container
        /// returns another type. QueryBySelection uses it to restrict rows.
        /// </summary>
        public IMSSelectionTable SelectionTable
        {
            get
            {
                if (WorkItem == null) return null;

                var dataTableContainer = WorkItem.Services.Get<IDataTableContainer>(true);
                return (IMSSelectionTable) dataTableContainer.GetCSTable("m_Selection");
            }
        }

        /// <summary>
        /// Names of the stored selections; without a WorkItem the list is empty.
        /// </summary>
        public List<string> SelectionNames
        {
            get
            {
                if (WorkItem == null) return new List<string>();

                var dataTableContainer = WorkItem.Services.Get<IDataTableContainer>(true);
                var selectionTable = (IMSSelectionTable) dataTableContainer.GetCSTable("m_Selection");
                return selectionTable.GetSelectionList();
            }
        }

        /// <summary>
        /// Bookmark names. The list is empty when there is no WorkItem or when "m_Bookmark" is not
        /// a bookmark table.
        /// </summary>
        public List<string> Bookmarks
        {
            get
            {
                if (WorkItem == null) return new List<string>();

                var dataTableContainer = WorkItem.Services.Get<IDataTableContainer>(true);
                var bookmarkTable = dataTableContainer.GetCSTable("m_Bookmark") as IMSBookmarkTable;
                if (bookmarkTable == null) return new List<string>();

                return bookmarkTable.GetBookmarkList();
            }
        }

        /// <summary>
        /// Result entities that WriteResultTable and WriteJoinTable look up by name. The list
        /// starts empty and is filled by callers.
        /// </summary>
        public List<ResultEntity> Results { get; private set; }

        /// <summary>
        /// The configuration that Run renders. It can be replaced at any time, and Run reads it
        /// afresh on each call.
        /// </summary>
        public Configuration Configuration { get; set; }

        public List<Configuration> Configurations
        {
            get { return _configurations; }
        }

        /// <summary>
        /// Creates the project file service on first use, registers the HD loader, then reads. The
        /// loader must be added before Read so that ProjectModulesReaders holds an HD entry
        /// afterwards. Later calls return the cached instance without reading again.
        /// </summary>
        private IProjectFileOperations ProjectFileOper
        {
            get
            {
                if (_projectFileOper == null)
                {
                    _projectFileOper = ServicesFactory.CreateProjectFileOper();
                    _projectFileOper.AddModuleLoader(ProjectFileReaderEnum.HD);
                    _projectFileOper.Read("FilePath");
                }
                return _projectFileOper;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Converts a report file written by Run into the chosen format. The target is checked
        /// first; if it is in use, a warning is shown and nothing is written. Detected problems,
        /// such as a missing XSL file or a report without a stylesheet instruction, also show a
        /// warning and return. The caller gets no exception or status back for these.
        /// </summary>
        public static void Export(string sourceFn, string targetFn, EnumExportTypes type)
        {
            if (Helper.FileInUse(targetFn))
            {
                var message = string.Format(Properties.Resources.ReportToolExportFileInUseMessagePattern, targetFn) + "\n" +
                              Properties.Resources.ReportToolExportAbortedMessage;
                MessageBox.Show(message, Properties.Resources.ReportToolTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            switch (type)
            {
                // Raw report: the source is copied, overwriting any existing target.
                case EnumExportTypes.Xml:
                    File.Copy(sourceFn, targetFn, true);
                    break;
                case EnumExportTypes.Csv:
                    // CSV uses a fixed stylesheet from the system configuration folder, not the
                    // one named inside the report.
                    var fn = Path.Combine(Helper.SystemConfigurationFolder, "MUReportCSV.xsl");
                    if (!File.Exists(fn))
                    {
                        var message = string.Format(Properties.Resources.ReportToolExportWrongXslPathMessagePattern, fn) + "\n" +
                                      Properties.Resources.ReportToolExportAbortedMessage;
                        MessageBox.Show(message, Properties.Resources.ReportToolTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Plain XSLT load with default settings; the output goes straight to the
                    // target file.
                    var transform = new XslCompiledTransform();
                    transform.Load(fn);
                    transform.Transform(sourceFn, targetFn);
                    break;
                case EnumExportTypes.Xlsx:
                    SaveAsExcel(sourceFn, targetFn);
                    break;
                // Document formats need an xml-stylesheet instruction in the report, which Run
                // writes when UseStyle is set. The stylesheet's HTML output is loaded into a
                // rich-edit server and saved in the requested format. XmlResolver is cleared so
                // that loading the report resolves no external resources.
                default:
                    var doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(sourceFn);

                    // Collects the href of each top-level xml-stylesheet processing instruction;
                    // nested nodes are not scanned. An instruction without an href yields an empty
                    // string. For data "type=\"text/xsl\" href=\"MyStyle.xsl\"" the match gives
                    // "MyStyle.xsl".
                    var list = (from childNode in doc.ChildNodes.Cast<XmlNode>()
                                where childNode.NodeType == XmlNodeType.ProcessingInstruction && childNode.Name == "xml-stylesheet"
                                select (XmlProcessingInstruction)childNode).Select(procNode => Regex.Match(procNode.Data, "href=\"(?<url>.*?)\"").Groups["url"].Value).ToList();

                    if (list.Count == 0)
                    {
                        var message = string.Format(Properties.Resources.ReportToolExportEmptyXslMessagePattern, sourceFn) + "\n" +
                                      Properties.Resources.ReportToolExportAbortedMessage;
                        MessageBox.Show(message, Properties.Resources.ReportToolTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Only the first instruction counts. A path not found as given, which for a
                    // relative path means relative to the current directory, is retried as the
                    // same file name in the source's folder. This matches Run, which writes a bare
                    // file name when it copies the style file beside the report.
                    var xslFn = list[0];
                    if (!File.Exists(xslFn))
                    {
                        xslFn = Path.Combine(Path.GetDirectoryName(sourceFn), Path.GetFileName(xslFn));
                    }

                    if (!File.Exists(xslFn))
                    {
                        var message = string.Format(Properties.Resources.ReportToolExportWrongXslPathMessagePattern, xslFn) + "\n" + Properties.Resources.ReportToolExportAbortedMessage;
                        MessageBox.Show(message, Properties.Resources.ReportToolTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    using (var documentServer = new RichEditDocumentServer())
                    {
                        //load the custom-format or XML file.
                        var xPathDoc = new XPathDocument(sourceFn);
                        var myXslt = new XslCompiledTransform();
                        // EnableScript lets script blocks inside the stylesheet run. The URL
                        // resolver lets the stylesheet load imported or included files.
                        var xsltSet = new XsltSettings { EnableScript = true };
                        myXslt.Load(xslFn, xsltSet, new XmlUrlResolver()); //Xml file path +the transform file path 
                        var stream = new MemoryStream();
                        // The transform writes into memory and the HTML is loaded from that
                        // stream. Closing the reader afterwards also closes the memory stream.
                        myXslt.Transform(xPathDoc, null, stream);// let xml transform html and transfrom to the rich edit control 
                        stream.Position = 3;
                        var streamReader = new StreamReader(stream);
                        documentServer.BeginUpdate();
                        documentServer.LoadDocument(streamReader.BaseStream, DocumentFormat.Html);
                        documentServer.EndUpdate();
                        streamReader.Close();

                        switch (type)
                        {
                            case EnumExportTypes.OpenXml:

                                // Tables are converted for Word compatibility only before the
                                // OpenXml save; the other formats keep them as loaded.
                                foreach (var table in documentServer.Document.Tables)
                                {
                                    table.MakeWordCompatible();
                                }
                                documentServer.SaveDocument(targetFn, DocumentFormat.OpenXml);

                                break;
                            case EnumExportTypes.Rtf:
                                documentServer.SaveDocument(targetFn, DocumentFormat.Rtf);
                                break;
                            case EnumExportTypes.Html:
                                documentServer.SaveDocument(targetFn, DocumentFormat.Html);
                                break;
                            case EnumExportTypes.OpenDocument:
                                documentServer.SaveDocument(targetFn, DocumentFormat.OpenDocument);
                                break;
                            case EnumExportTypes.Pdf:
                                // PDF output is uncompressed and its images are not converted to
                                // JPEG. The application and title metadata come from resources.
                                // The target file is created or truncated, and the stream is
                                // closed after the export.
                                var pdfExportOptions = new PdfExportOptions();
                                pdfExportOptions.Compressed = false;
                                pdfExportOptions.ConvertImagesToJpeg = false;
                                pdfExportOptions.ImageQuality = PdfJpegImageQuality.Highest;
                                pdfExportOptions.DocumentOptions.Application = Properties.Resources.ReportToolExportPdfApplication;
                                pdfExportOptions.DocumentOptions.Title = Properties.Resources.ReportToolExportPdfTitle;
                                var fileStream = File.Open(targetFn, FileMode.Create);
                                documentServer.ExportToPdf(fileStream, pdfExportOptions);
                                fileStream.Close();

                                break;
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Lists a group's alternatives: the base first, then every descendant in depth-first
        /// pre-order. A null or empty name gives an empty list, and an unknown name throws
        /// ArgumentException. For a base A with children B (which has child D) and C, the result is
        /// A, B, D, C.
        /// </summary>
        public List<string> AlternativeNameList(string groupName)
        {
            if (string.IsNullOrEmpty(groupName)) return new List<string>();

            var dataTableContainer = WorkItem.Services.Get<IDataTableContainer>(true);
            var group = dataTableContainer.DataSource.ScenarioManager.AlternativeGroups.Find(ag => ag.Name == groupName);

            if (group == null) throw new ArgumentException("Invalid group name " + groupName);

            var result = new List<string> { group.BaseAlternative.Name };
            ScenarioAlternativeHierarchy(result, group.BaseAlternative);

            return result;
        }

        /// <summary>
        /// Builds the report DataSet from the enabled configuration objects, in their configured
        /// order, and writes it to TargetFileNameCurrent, returning that path. The culture's list
        /// and decimal separators and the title are stored as data-set extended properties for the
        /// stylesheet to use. Tables are appended in dispatch order, so the report's section order
        /// follows ObjectsOrdered.
        /// </summary>
        public string Run()
        {
            var sw = new Stopwatch();
            sw.Start();

            var dataSet = new DataSet { DataSetName = "AmeliaReport" };
            dataSet.ExtendedProperties.Add("ListSeparator", CultureInfo.CurrentCulture.TextInfo.ListSeparator);
            dataSet.ExtendedProperties.Add("DecimalSeparator", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            dataSet.ExtendedProperties.Add("Title", Configuration.Title);

            var fileName = Configuration.TargetFileNameCurrent;
            // Each object goes to at most one writer, and objects of other types are skipped. The
            // exclusions send Join and Result objects, which are BaseTables as their
            // CreateSummaryTable calls show, to their own writers instead of WriteModelTable. They
            // also keep ChartDefinition out of WriteImageTableDef.
            foreach (var item in Configuration.ObjectsOrdered.Where(o => o.Enabled))
            {
                if (item is Configuration.ModelSummaryClass)
                {
                    WriteDescription(dataSet, item as Configuration.ModelSummaryClass);
                    continue;
                }

                if (item is Configuration.BaseTable && !(item is Configuration.Join) && !(item is Configuration.Result))
                {
                    WriteModelTable(dataSet, item as Configuration.BaseTable);
                    continue;
                }

                if(item is Configuration.Result)
                {
                    WriteResultTable(dataSet, item as Configuration.Result);
                    continue;
                }

                if(item is Configuration.Join)
                {
                    WriteJoinTable(dataSet, item as Configuration.Join);
                    continue;
                }

                if (item is Configuration.ImageDefinition && !(item is Configuration.ChartDefinition))
                {
                    WriteImageTableDef(dataSet, item as Configuration.ImageDefinition);
                    continue;
                }

                if (item is Configuration.ChartDefinition)
                {
                    WriteChartTableDef(dataSet, item as Configuration.ChartDefinition);
                    continue;
                }

                if (item is Configuration.DynamicTableDefinition)
                {
                    WriteDynamicTableDef(dataSet, item as Configuration.DynamicTableDefinition);
                    continue;
                }

                if (item is IReportingStatusTable)
                {
                    WriteStatusTable(dataSet, item as IReportingStatusTable);
                    continue;
                }

                if (item is Configuration.ScenarioDescriptionClass)
                {
                    WriteScenarioSection(dataSet);
                    continue;
                }
            }

            // CloseOutput closes the file when the writer is disposed. Two XML comments record the
            // template name and, if set, its comment ahead of the data.
            var settings = new XmlWriterSettings { CloseOutput = true, Indent = true };
            using (var writer = XmlWriter.Create(fileName, settings))
            {
                writer.WriteComment(string.Format("Template Name: {0}", Configuration.Name));
                if (!string.IsNullOrEmpty(Configuration.Comment))
                    writer.WriteComment(string.Format("Template Comment: {0}", Configuration.Comment));
                // With UseStyle set, a stylesheet instruction points at StyleFileName. When
                // CopyStyleFileToTarget is set, the file is copied beside the report only if no
                // file of that name exists there, so an existing one is kept. The href then
                // becomes the bare file name, relative to the report, which Export resolves the
                // same way.
                if (Configuration.UseStyle)
                {
                    var styleFn = Configuration.StyleFileName;
                    if (Configuration.CopyStyleFileToTarget)
                    {
                        var destFn = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileName(styleFn));
                        if (!File.Exists(destFn)) File.Copy(styleFn, destFn);
                        styleFn = Path.GetFileName(styleFn);
                    }

                    var processingInstruction = string.Format("type=\"text/xsl\" href=\"{0}\"", styleFn);
                    writer.WriteProcessingInstruction("xml-stylesheet", processingInstruction);
                }

                // WriteSchema embeds the schema. This keeps column types and the tables' extended
                // properties, such as Name, Description, Highlight and Image, which SaveAsExcel
                // relies on when it reads the file back with ReadXml.
                dataSet.WriteXml(writer, XmlWriteMode.WriteSchema);
                writer.Flush();
            }

            // The creation time in milliseconds is logged at verbose level only when a WorkItem
            // exists; the file name is returned either way.
            if (WorkItem != null)
            {
                var logService = WorkItem.Services.Get<ILogService>();
                logService.AddToView(string.Format("ReportingEngine: creation time: {0}", sw.ElapsedMilliseconds), TraceEventType.Verbose);
            }
            return fileName;
        }

        /// <summary>
        /// Fills every row of column by evaluating expression against the other columns of the same
        /// table. Variables found by parsing must name existing columns of type string, double, int
        /// or DateTime; otherwise an exception is thrown before any row is touched. For "Diameter *
        /// 2" in a double column, a row with Diameter 0.3 gets 0.6, and a DBNull Diameter is read
        /// as 0, giving 0.
        /// </summary>
        public void CalculateColumn(DataColumn column, string expression)
        {
            var factory = new ExpressionFactory();
            var parser = new MathExpression(expression);
            parser.Parse();

            var variables = parser.ExpressionVariables;
            // An expression without variables gets the target column itself registered as a
            // variable, typed like the column. An unsupported column type throws here.
            if (variables.Count == 0)
            {
                var type = column.DataType;
                if (type == typeof(string))
                {
                    parser.AddVariable(factory.CreateVariable<string>(column.ColumnName));
                }
                else if (type == typeof(double))
                {
                    parser.AddVariable(factory.CreateVariable<double>(column.ColumnName));
                }
                else if (type == typeof(int))
                {
                    parser.AddVariable(factory.CreateVariable<int>(column.ColumnName));
                }
                else if (type == typeof(DateTime))
                {
                    parser.AddVariable(factory.CreateVariable<DateTime>(column.ColumnName));
                }
                else
                {
                    throw new Exception("Unsupported data type: " + type);
                }
            }

            // Each parsed variable is registered with the DataType of the column of the same name;
            // a name with no such column throws.
            foreach (var variable in variables)
            {
                if (column.Table.Columns[variable] != null)
                {
                    var type = column.Table.Columns[variable].DataType;
                    if (type == typeof(string))
                    {
                        parser.AddVariable(factory.CreateVariable<string>(variable));
                    }
                    else if (type == typeof(double))
                    {
                        parser.AddVariable(factory.CreateVariable<double>(variable));
                    }
                    else if (type == typeof(int))
                    {
                        parser.AddVariable(factory.CreateVariable<int>(variable));
                    }
                    else if (type == typeof(DateTime))
                    {
                        parser.AddVariable(factory.CreateVariable<DateTime>(variable));
                    }
                    else
                    {
                        throw new Exception("Unsupported data type: " + type);
                    }
                }
                else
                {
                    throw new Exception("Property '" + variable + "' not available");
                }
            }
            // Compile runs once, after all variables are registered; for each row only the
            // variable values change.
            parser.Compile();

            // Before each evaluation, every registered variable takes its value from the current
            // row. DBNull becomes an empty string, 0 or DateTime.MinValue according to the column
            // type. Registration only allows these four types, so every null case is covered.
            foreach (DataRow row in column.Table.Rows)
            {
                foreach (var variable in parser.Variables)
                {
                    var fieldType = column.Table.Columns[variable.Key].DataType;
                    if (row[variable.Key] is DBNull)
                    {
                        if (fieldType == typeof (string))
                            variable.Value.Value = string.Empty;
                        else if (fieldType == typeof (double) || fieldType == typeof (int))
                            variable.Value.Value = 0;
                        else if (fieldType == typeof (DateTime))
                            variable.Value.Value = DateTime.MinValue;
                    }
                    else
                        variable.Value.Value = row[variable.Key];
                }

                // The result is evaluated in the column's own type. A target column of any other
                // type keeps its cells unchanged when the expression has variables.
                var type = column.DataType;
                if (type == typeof(string))
                {
                    row[column] = parser.Evaluate<string>();
                }
                else if (type == typeof(double))
                {
                    row[column] = parser.Evaluate<double>();
                }
                else if (type == typeof(int))
                {
                    row[column] = parser.Evaluate<int>();
                }
                else if (type == typeof(DateTime))
                {
                    row[column] = parser.Evaluate<DateTime>();
                }
            }
        }

        /// <summary>
        /// Splits a join column name of the form "table_column", as WriteJoinTable builds them, at
        /// successive underscores. It stops when the left part names a table in Tables that has a
        /// column named by the right part. For "msm_Node_Diameter", the first split tries table
        /// "msm" with column "Node_Diameter"; if that fails, the next tries "msm_Node" with
        /// "Diameter". Null means no split matched, including names without an underscore.
        /// </summary>
        public IColumnDefinition GetColumnDefinitionFromJoinColumnName(String joinColumnName)
        {
            IMUTable table = null;
            int i = -1;
            string colName = string.Empty;
            // The loop also continues when the table exists but lacks the column, so table names
            // that themselves contain underscores can still be reached.
            while (table == null || table.Columns[colName] == null)
            {
                i = joinColumnName.IndexOf('_', i + 1);
                if (i < 0) return null;

                var tableName = joinColumnName.Substring(0, i);
                colName = joinColumnName.Substring(i + 1, joinColumnName.Length - i - 1);
                // Tables rebuilds its list on each access, so every split attempt queries the
                // container again.
                table = Tables.Find(t => t.TableName == tableName);
            }

            return table.Columns[colName];
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds a statistics table from dataView. For each group, and then for a final "Total"
        /// bucket over all rows, it writes one row per enabled aggregation. Column 0 holds the
        /// aggregation label, column 1 holds the group label when groups are enabled, and the
        /// remaining columns keep the source layout with the statistic in each numeric column. The
        /// name is made unique against tableNames, and highlights use the same Highlight property
        /// format as plain tables.
        /// </summary>
        private static DataTable CreateSummaryTable(DataView dataView, Configuration.BaseTable reportingBaseTable, List<string> tableNames)
        {
            // For model and join tables, each source column is hidden unless it is enabled and
            // numeric, renamed to its alias, and moved to its configured index, capped at the last
            // position. Result tables are taken as they are. Iterating over a copied column list
            // lets SetOrdinal and renaming run without disturbing the loop.
            if (!(reportingBaseTable is Configuration.Result))
            {
                foreach (var dataColumn in dataView.Table.Columns.Cast<DataColumn>().ToList())
                {
                    var column = reportingBaseTable.ColumnsOrdered.Find(c => c.Name == dataColumn.ColumnName) ?? reportingBaseTable.ColumnsOrdered.Find(c => c.Alias == dataColumn.ColumnName);
                    if (column == null || !column.Enabled || !dataColumn.IsNumeric())
                    {
                        dataColumn.ColumnMapping = MappingType.Hidden;
                    }
                    else if (!string.IsNullOrEmpty(column.Alias))
                        dataColumn.ColumnName = column.Alias;

                    if (column != null && column.Index > -1)
                        dataColumn.SetOrdinal(System.Math.Min(column.Index, dataView.Table.Columns.Count-1));
                }
            }

            // dt holds the data. np is an empty copy with the same columns and receives the
            // statistics rows.
            var dt = dataView.ToTable();
            var np = dataView.ToTable();
            np.Rows.Clear();

            var dc = new DataColumn("Aggregation", typeof(string));
            dc.ExtendedProperties.Add("Name", "Aggregation");
            np.Columns.Add(dc);
            dc.SetOrdinal(0);

            IEnumerable<IGrouping<object, DataRow>> iGroupedTable = null;
            var groupcMapping = new List<string>();
            // Group names that are no longer column names, because the column was renamed to its
            // alias, are mapped to that alias.
            var list = reportingBaseTable.GetEnabledGroups().Select(g => g.Name).ToList();
            for(int ii=0;ii<list.Count;ii++)
                if (dt.Columns[list[ii]] == null)
                    list[ii] = reportingBaseTable.Columns.Find(c => c.Name == list[ii]).Alias;

            // Rows are grouped by the first group column, with one label "Column=Value;" per
            // group, for example "Type=2;". Each further group column is applied through the
            // GroupBy extension, which also receives the label list by reference.
            if (list.Count > 0)
            {
                dc = new DataColumn("Group", typeof(string));
                dc.ExtendedProperties.Add("Name", "Group");
                np.Columns.Add(dc);
                dc.SetOrdinal(1);

                iGroupedTable = (from r in dt.AsEnumerable() group r by r.Field<object>(list[0]));
                groupcMapping = new List<string>();
                // iGroupedTable is a deferred query, so each ToList call runs the grouping again.
                for (int i = 0; i < iGroupedTable.ToList().Count; i++)
                {
                    groupcMapping.Add(string.Format("{0}={1};", list[0], iGroupedTable.ToList()[i].Key));
                }
                for (int i = 1; i < list.Count; i++)
                {
                    iGroupedTable = iGroupedTable.GroupBy(list[i], ref groupcMapping);
                }
            }

            // The "Total" bucket always comes last. Its index is at or past the number of groups,
            // so it aggregates the whole column. With no groups every bucket does the same, and
            // the table holds only Total rows.
            groupcMapping.Add("Total");

            for (int i = 0; i < groupcMapping.Count; i++)
            {
                var valuesDictionary = new Dictionary<Configuration.AggregationEnum, Dictionary<string, object>>();
                foreach (DataColumn column in dt.Columns)
                {
                    if (column.IsNumeric())
                    {
                        IEnumerable<double> values;
                        if (iGroupedTable == null || i >= iGroupedTable.Count())
                            values = column.ValuesAsDouble().ToList();
                        else
                            values = column.ValuesAsDouble(iGroupedTable.ToList()[i].ToList()).ToList();
                        var count = values.Count();

                        // Count and Sum are stored even for an empty bucket, as 0 and 0. Min, Max
                        // and Average are skipped when there are no values, because those LINQ
                        // operators throw on an empty sequence.
                        if (reportingBaseTable.Statistics.Count)
                        {
                            if (!valuesDictionary.ContainsKey(Configuration.AggregationEnum.Count)) valuesDictionary[Configuration.AggregationEnum.Count] = new Dictionary<string, object>();
                            valuesDictionary[Configuration.AggregationEnum.Count][column.ColumnName] = count;
                        }

                        if (reportingBaseTable.Statistics.Sum)
                        {
                            if (!valuesDictionary.ContainsKey(Configuration.AggregationEnum.Sum)) valuesDictionary[Configuration.AggregationEnum.Sum] = new Dictionary<string, object>();
                            valuesDictionary[Configuration.AggregationEnum.Sum][column.ColumnName] = values.Sum();
                        }

                        if (count == 0) continue;

                        if (reportingBaseTable.Statistics.Min)
                        {
                            if (!valuesDictionary.ContainsKey(Configuration.AggregationEnum.Min)) valuesDictionary[Configuration.AggregationEnum.Min] = new Dictionary<string, object>();
                            valuesDictionary[Configuration.AggregationEnum.Min][column.ColumnName] = values.Min();
                        }

                        if (reportingBaseTable.Statistics.Max)
                        {
                            if (!valuesDictionary.ContainsKey(Configuration.AggregationEnum.Max)) valuesDictionary[Configuration.AggregationEnum.Max] = new Dictionary<string, object>();
                            valuesDictionary[Configuration.AggregationEnum.Max][column.ColumnName] = values.Max();
                        }

                        if (reportingBaseTable.Statistics.Average)
                        {
                            if (!valuesDictionary.ContainsKey(Configuration.AggregationEnum.Average)) valuesDictionary[Configuration.AggregationEnum.Average] = new Dictionary<string, object>();
                            valuesDictionary[Configuration.AggregationEnum.Average][column.ColumnName] = values.Average();
                        }
                    }
                }

                // One row is added per aggregation that collected at least one column value, so a
                // disabled statistic produces no row. With two groups plus Total, and Sum and Max
                // enabled, up to six rows result.
                foreach (var func in valuesDictionary.Keys)
                {
                    var row = np.Rows.Add();

                    switch (func)
                    {
                        case Configuration.AggregationEnum.Average:
                            row[0] = Properties.Resources.ReportToolTableStatisticsAverage;
                            break;
                        case Configuration.AggregationEnum.Count:
                            row[0] = Properties.Resources.ReportToolTableStatisticsCount;
                            break;
                        case Configuration.AggregationEnum.Max:
                            row[0] = Properties.Resources.ReportToolTableStatisticsMax;
                            break;
                        case Configuration.AggregationEnum.Min:
                            row[0] = Properties.Resources.ReportToolTableStatisticsMin;
                            break;
                        case Configuration.AggregationEnum.Sum:
                            row[0] = Properties.Resources.ReportToolTableStatisticsSum;
                            break;
                    }

                    if (list.Count > 0) row[1] = groupcMapping[i];
                    foreach (var stats in valuesDictionary[func].Keys)
                    {
                        // DateTime columns cannot hold a numeric statistic. Average, Sum and Count
                        // are written as DateTime.MinValue, while Min and Max are turned back into
                        // a date by treating the double as a tick count.
                        if (row.Table.Columns[stats].DataType == typeof (DateTime))
                        {
                            switch (func)
                            {
                                case Configuration.AggregationEnum.Average:
                                case Configuration.AggregationEnum.Sum:
                                case Configuration.AggregationEnum.Count:
                                    row[stats] = DateTime.MinValue;
                                    break;
                                default:
                                    row[stats] = new DateTime((long)Convert.ToDouble(valuesDictionary[func][stats]));
                                    break;
                            }
                        }
                        else
                            row[stats] = valuesDictionary[func][stats];
                    }
                }
            }

            // The name is the alias, or else the configured name. It is then made unique against
            // the names already in the data set, using the pattern "{0} ({1})".
            np.TableName = string.IsNullOrEmpty(reportingBaseTable.Alias) ? reportingBaseTable.Name : reportingBaseTable.Alias;
            np.TableName = Helper.MakeUniqueName(tableNames, np.TableName, "{0} ({1})");
            np.ExtendedProperties.Add("Name", np.TableName);

            if (reportingBaseTable.DescriptionEnabled && !string.IsNullOrEmpty(reportingBaseTable.Description))
                np.ExtendedProperties.Add("Description", reportingBaseTable.Description);

            // Highlight is one string of semicolon-terminated entries. A column entry is
            // "column,position,value,comparer,type;", where position is the 1-based index among
            // non-hidden columns. A whole-table entry is ",-1,value,comparer,type;". Concatenating
            // onto a missing property starts from an empty string.
            foreach (var valueHighlighted in reportingBaseTable.ValuesHighlighted)
            {
                if (valueHighlighted.Enabled && valueHighlighted.Value != null)
                {
                    //Table
                    if (valueHighlighted.IsTableEffect)
                    {
                        np.ExtendedProperties["Highlight"] = np.ExtendedProperties["Highlight"] + ",";
                        np.ExtendedProperties["Highlight"] = np.ExtendedProperties["Highlight"] + "-1,";
                    }
                    //Column & Highlight
                    else
                    {
                        var columnNamevh = valueHighlighted.Name;
                        // A highlight configured under the field name is mapped to the alias when
                        // the column was renamed.
                        if (np.Columns[columnNamevh] == null)
                            columnNamevh = reportingBaseTable.ColumnsOrdered.Find(c => c.Name == columnNamevh).Alias;

                        np.ExtendedProperties["Highlight"] = np.ExtendedProperties["Highlight"] + columnNamevh + ",";
                        var columns = (from DataColumn c in np.Columns where c.ColumnMapping != MappingType.Hidden select c).ToList();
                        np.ExtendedProperties["Highlight"] = (string)np.ExtendedProperties["Highlight"] + (columns.FindIndex(c => c.ColumnName == columnNamevh) + 1) + ",";
                    }
                    np.ExtendedProperties["Highlight"] = (string)np.ExtendedProperties["Highlight"] + valueHighlighted.Value + ",";
                    np.ExtendedProperties["Highlight"] = (string)np.ExtendedProperties["Highlight"] + valueHighlighted.ValueHighlightedComparer + ",";
                    np.ExtendedProperties["Highlight"] = (string)np.ExtendedProperties["Highlight"] + valueHighlighted.ValueHighlightedType + ";";
                }
            }
            return np;
        }

        /// <summary>
        /// Restricts rows to those whose MUID is in any of the given selections. With no
        /// selections, or when the selection table has no entry for this table name, the whole
        /// table is returned. The name is embedded in a filter expression with single quotes
        /// doubled, so "a'b" becomes 'a''b'.
        /// </summary>
        private static DataView QueryBySelection(DataTable dataTable, IMSSelectionTable selectionTable, List<Configuration.Selection> selections)
        {
            if (selections.Count == 0 || selectionTable.AsDataTable().Select(string.Format("TableName = '{0}'", dataTable.TableName.Replace("'", "''"))).Length == 0)
                return dataTable.AsDataView();

            // With a single selection, the view's rows come from dataTable itself. Its Table is
            // therefore still dataTable, and column changes a caller makes through the view affect
            // the original.
            if (selections.Count == 1)
            {
                var selectionMuids = selectionTable.GetSelectionForTable(selections[0].Name, dataTable.TableName);
                var dataRows1 = from row in dataTable.AsEnumerable() where selectionMuids.Contains(row.Field<string>("MUID")) select row;
                return dataRows1.AsDataView();
            }

            // With several selections, matches are concatenated, and Distinct drops rows that
            // appear in more than one selection (the same DataRow instance). The remaining rows
            // are copied into a new table. CopyToDataTable throws when no row matches.
            var dataRows = new List<DataRow>();
            foreach (var selection in selections)
            {
                var selectionMuids = selectionTable.GetSelectionForTable(selection.Name, dataTable.TableName);
                var enumerableRows = from row in dataTable.AsEnumerable()
                                     where selectionMuids.Contains(row.Field<string>("MUID"))
                                     select row;
                dataRows.AddRange(enumerableRows.ToList());
            }

            dataRows = dataRows.Distinct().ToList();
            return dataRows.CopyToDataTable().AsDataView();
        }

        /// <summary>
        /// Inner join by nested loops: each t1 row is paired with every t2 row for which all
        /// predicates hold, and t1 rows without a match are dropped. The result columns are those
        /// of t1 then t2. A name present in both is kept once, with t1's type, and filled last from
        /// t2. With 3 t1 rows each matching one t2 row, the result has 3 rows; cost grows with t1
        /// rows times t2 rows.
        /// </summary>
        private static DataTable JoinDataTables(DataTable t1, DataTable t2, params Func<DataRow, DataRow, bool>[] joinOn)
        {
            DataTable result = new DataTable();
            foreach (DataColumn col in t1.Columns)
                if (result.Columns[col.ColumnName] == null)
                    result.Columns.Add(col.ColumnName, col.DataType);
            foreach (DataColumn col in t2.Columns)
                if (result.Columns[col.ColumnName] == null)
                    result.Columns.Add(col.ColumnName, col.DataType);
            foreach (DataRow row1 in t1.Rows)
            {
                var joinRows = t2.AsEnumerable().Where(row2 =>
                {
                    foreach (var parameter in joinOn)
                    {
                        if (!parameter(row1, row2)) return false;
                    }
                    return true;
                });
                foreach (DataRow row2 in joinRows)
                {
                    var newRow = result.NewRow();
                    foreach (DataColumn col1 in t1.Columns)
                    {
                        newRow[col1.ColumnName] = row1[col1.ColumnName];
                    }
                    foreach (DataColumn col2 in t2.Columns)
                    {
                        newRow[col2.ColumnName] = row2[col2.ColumnName];
                    }
                    result.Rows.Add(newRow);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the report back with its embedded schema and drops the image and chart tables,
        /// which carry the "Image" extended property. The rest is saved as a workbook, one sheet
        /// per table. Removal happens in a second loop because a collection cannot change while it
        /// is being enumerated. Table names pass through AsValidSheetName before saving.
        /// </summary>
        private static void SaveAsExcel(string sourceFn, string destination)
        {
            var ds = new DataSet();
            ds.ReadXml(sourceFn);

            var imageTables = new List<DataTable>();
            foreach (DataTable dt in ds.Tables)
            {
                if (dt.ExtendedProperties.ContainsKey("Image"))
                    imageTables.Add(dt);
            }
            foreach (var dt in imageTables)
            {
                ds.Tables.Remove(dt);
            }
            foreach (DataTable dt in ds.Tables)
            {
                dt.TableName = dt.TableName.AsValidSheetName();
            }
            ds.SaveAsXlsx(destination);
        }

        /// <summary>
        /// Gives a placeholder for a null value by database type: 0 for Double and Int32, a default
        /// DateTime for DateTime and Time, and an empty string for String. Any other type throws.
        /// The dynamic return type lets callers store the value in a DataRow cell or a
        /// List&lt;dynamic&gt; alike.
        /// </summary>
        private static dynamic GetNullValue(DbType dbtype)
        {
            switch (dbtype)
            {
                case DbType.Double:
                case DbType.Int32:
                    return 0;
                case DbType.DateTime:
                case DbType.Time:
                    return new DateTime();
                case DbType.String:
                    return string.Empty;
                default:
                    throw new Exception("unsupported data type");
            }
        }

        /// <summary>
        /// Appends the names of all descendants of alternative in depth-first pre-order; the caller
        /// adds the alternative itself.
        /// </summary>
        private void ScenarioAlternativeHierarchy(ICollection<string> names, IAlternative alternative)
        {
            foreach (var child in alternative.Children)
            {
                names.Add(child.Name);
                ScenarioAlternativeHierarchy(names, child);
            }
        }

        /// <summary>
        /// Returns the image for a map-based image definition. It returns null when there is no
        /// WorkItem or the source type is neither Map nor ResultMap. Without a map layer service,
        /// and for ResultMap, it returns a blank 100 by 100 bitmap. With a bookmark, the current
        /// extent is saved, the map zooms to the bookmark for the capture, then returns to the
        /// saved extent so the user's view is restored. The capture must happen between the two
        /// zooms.
        /// </summary>
        private Bitmap GetMap(Configuration.ImageDefinition imageDefinition)
        {
            if (WorkItem == null) return null;

            if (imageDefinition.ImageSourceType == Configuration.ImageSourceTypeEnum.Map)
            {
                if (WorkItem.Services.Get<IMapViewLayers>() == null)
                {
                    return new Bitmap(100, 100);
                }

                Bitmap map;
                if (imageDefinition.BookmarkEnabled)
                {
                    var mapBookmarkManager = WorkItem.RootWorkItem.Services.Get<IMapBookmarkManager>();
                    var extent = mapBookmarkManager.GetExtent();
                    mapBookmarkManager.ZoomTo(imageDefinition.Bookmark);
                    map = WorkItem.Services.Get<IMapViewLayers>().Bitmap as Bitmap;
                    mapBookmarkManager.ZoomTo(extent);
                }
                else
                {
                    map = WorkItem.Services.Get<IMapViewLayers>().Bitmap as Bitmap;
                }

                return map;
            }
            if (imageDefinition.ImageSourceType == Configuration.ImageSourceTypeEnum.ResultMap)
            {
                var map = new Bitmap(100, 100);
                return map;
            }

            return null;
        }

        /// <summary>
        /// Builds a table of differences for one model table: a Row counter and a State label, then
        /// the table's visible fields. A changed record gets two rows, labelled with name2 first
        /// and name1 second. Each holds the record's values read from the table, with the changed
        /// field replaced by that side's value. A record present on only one side gets one row.
        /// Returns null when the difference holds nothing for the table. Styling positions are
        /// recorded in HighlightChangedCells, HighlightAddedRows and HighlightDeletedRows.
        /// </summary>
        private DataTable ScenarioReportDifference(string name2, string name1, IScenarioDifferenceData difference, string tableName, bool changedValuesOnly = false)
        {
            var dataTableContainer = WorkItem.Services.Get<IDataTableContainer>(true);
            // Missing difference lists count as empty.
            var changes = difference.ChangedFields == null ? new List<IScenarioDifferenceItem>() : difference.ChangedFields.FindAll(t => t.TableName == tableName);
            var rows2 = difference.RowsOnlyInScenario2 == null ? new List<IScenarioDifferenceRow>() : difference.RowsOnlyInScenario2.FindAll(t => t.TableName == tableName);
            var rows1 = difference.RowsOnlyInScenario1 == null ? new List<IScenarioDifferenceRow>() : difference.RowsOnlyInScenario1.FindAll(t => t.TableName == tableName);

            if (changes.Count == 0 && rows2.Count == 0 && rows1.Count == 0) return null;

            var result = new DataTable(tableName);
            result.Columns.Add("Row", typeof(int));
            var column = result.Columns.Add("State");
            column.ExtendedProperties["Name"] = column.ColumnName;
            var table = Tables.Find(t => t.TableName == tableName);
            // Domain fields, and fields whose status code type is 0 or more, become string
            // columns. Other fields are typed by their DbType, and an unsupported DbType throws.
            for (int i = 0; i < table.Columns.Count; i++)
            {
                if (!table.Columns[i].IsHiddenColumn)
                {
                    var vType = typeof(string);
                    if (!table.Columns[i].IsDomain && table.Columns[i].StatusCodeType < 0)
                    {
                        switch (table.Columns[i].DbType)
                        {
                            case DbType.Double:
                                vType = typeof(double);
                                break;
                            case DbType.Int32:
                                vType = typeof(int);
                                break;
                            case DbType.DateTime:
                            case DbType.Time:
                                vType = typeof(DateTime);
                                break;
                            case DbType.String:
                                vType = typeof(string);
                                break;
                            default:
                                throw new Exception("unsupported data type");
                        }
                    }

                    column = result.Columns.Add(table.Columns[i].Field, vType);
                    column.ExtendedProperties["Name"] = column.ColumnName;
                }
            }

            // count numbers the output rows from 1 across changes, additions and removals. dict
            // maps an MUID to the indexes of its two rows, so further changed fields of the same
            // record update those rows instead of adding new ones.
            var count = 1;
            var dict = new Dictionary<string, List<int>>();
            foreach (var change in changes.FindAll(t => t.TableName == tableName))
            {
                if (table.Columns[change.FieldName] == null || table.Columns[change.FieldName].IsHiddenColumn) continue;

                // With changedValuesOnly set, a change whose two values compare equal under
                // Comparer.Default is left out.
                if (changedValuesOnly && Comparer.Default.Compare(change.ValueInScenario1, change.ValueInScenario2) == 0)
                    continue;

                string nameValueInScenario1 = null;
                string nameValueInScenario2 = null;
                // Domain codes are translated to their names where the domain has them; otherwise
                // the raw value is written.
                if (table.Columns[change.FieldName].IsDomain)
                {
                    var domain = dataTableContainer.GetDomain(table.TableName, change.FieldName);
                    if (domain != null && domain.ContainsKey(Convert.ToInt32(change.ValueInScenario1)))
                        nameValueInScenario1 = domain[Convert.ToInt32(change.ValueInScenario1)];
                    if(domain != null && domain.ContainsKey(Convert.ToInt32(change.ValueInScenario2)))
                        nameValueInScenario2 = domain[Convert.ToInt32(change.ValueInScenario2)];
                }

                if (dict.ContainsKey(change.MUID))
                {
                    var rowIndex = dict[change.MUID][0];
                    if (change.ValueInScenario2 == null)
                        result.Rows[rowIndex][change.FieldName] = GetNullValue(table.Columns[change.FieldName].DbType);
                    else
                        result.Rows[rowIndex][change.FieldName] = nameValueInScenario2 ?? change.ValueInScenario2;
                    // Each entry is " row,column;", with the row 1-based and the column index
                    // reduced by one. A field at index 5 of result in the second row is recorded
                    // as " 2,4;".
                    result.ExtendedProperties["HighlightChangedCells"] = result.ExtendedProperties["HighlightChangedCells"] + string.Format(" {0},{1};", rowIndex + 1, result.Columns.IndexOf(change.FieldName) - 1);

                    rowIndex = dict[change.MUID][1];
                    if (change.ValueInScenario1 == null)
                        result.Rows[rowIndex][change.FieldName] = GetNullValue(table.Columns[change.FieldName].DbType);
                    else
                        result.Rows[rowIndex][change.FieldName] = nameValueInScenario1 ?? change.ValueInScenario1;
                    result.ExtendedProperties["HighlightChangedCells"] = result.ExtendedProperties["HighlightChangedCells"] + string.Format(" {0},{1};", rowIndex + 1, result.Columns.IndexOf(change.FieldName) - 1);
                    continue;
                }

                var values = table.GetRow(change.MUID);

                // The field index is shifted by two because Row and State come before the fields.
                // A field at position 3 of the model table lands at index 5 of the list.
                var row = new List<dynamic> { count++, "changed, " + name2 };
                row.AddRange(values.Data.AsTypedList(table));
                if (change.ValueInScenario2 == null)
                    row[table.Columns.GetIndex(change.FieldName) + 2] = GetNullValue(table.Columns[change.FieldName].DbType);
                else
                    row[table.Columns.GetIndex(change.FieldName) + 2] = nameValueInScenario2 ?? change.ValueInScenario2;
                result.Rows.Add(row.AsVisibleList(table));
                result.ExtendedProperties["HighlightChangedCells"] = result.ExtendedProperties["HighlightChangedCells"] + string.Format(" {0},{1};", result.Rows.Count, result.Columns.IndexOf(change.FieldName) - 1);

                row = new List<dynamic> { count++, "changed, " + name1 };
                row.AddRange(values.Data.AsTypedList(table));
                if (change.ValueInScenario1 == null)
                    row[table.Columns.GetIndex(change.FieldName) + 2] = GetNullValue(table.Columns[change.FieldName].DbType);
                else
                    row[table.Columns.GetIndex(change.FieldName) + 2] = nameValueInScenario1 ?? change.ValueInScenario1;
                result.Rows.Add(row.AsVisibleList(table));
                result.ExtendedProperties["HighlightChangedCells"] = result.ExtendedProperties["HighlightChangedCells"] + string.Format(" {0},{1};", result.Rows.Count, result.Columns.IndexOf(change.FieldName) - 1);
                // The two new rows are the last two added: index Count-2 for the name2 side and
                // Count-1 for the name1 side.
                dict.Add(change.MUID, new List<int> { result.Rows.Count - 2, result.Rows.Count - 1 });
            }

            // Records found only on the scenario-1 side are labelled "added to" name1. When the
            // record is not in the active model, its values are blanked except for the MUID in the
            // first field. The difference's own row data is used when present.
            foreach (var row in rows1.FindAll(t => t.TableName == tableName))
            {
                var values = table.GetRow(row.MUID);
                if (!table.IsMuidExistInActive(row.MUID))
                {
                    values.Data = new string[values.Data.Length];
                    values.Data[0] = row.MUID;
                    values.MUID = row.MUID;
                }

                var aRow = new List<dynamic> { count++, string.Format("added to {0}", name1) };
                aRow.AddRange(row.Data != null ? row.AsTypedList(table) : values.Data.AsTypedList(table));
                result.Rows.Add(aRow.AsVisibleList(table));
                result.ExtendedProperties["HighlightAddedRows"] = result.ExtendedProperties["HighlightAddedRows"] + string.Format(" {0};", result.Rows.Count);
            }

            // Records found only on the scenario-2 side are labelled "missing in" name1 and listed
            // in HighlightDeletedRows. Lookup and blanking work as for additions.
            foreach (var row in rows2.FindAll(t => t.TableName == tableName))
            {
                var values = table.GetRow(row.MUID);
                if (!table.IsMuidExistInActive(row.MUID))
                {
                    values.Data = new string[values.Data.Length];
                    values.Data[0] = row.MUID;
                    values.MUID = row.MUID;
                }

                var aRow = new List<dynamic> { count++, string.Format("missing in {0}", name1) };
                aRow.AddRange(row.Data != null ? row.AsTypedList(table) : values.Data.AsTypedList(table));
                result.Rows.Add(aRow.AsVisibleList(table));
                result.ExtendedProperties["HighlightDeletedRows"] = result.ExtendedProperties["HighlightDeletedRows"] + string.Format(" {0};", result.Rows.Count);
            }

            result.ReplaceStringNull();
            result.AcceptChanges();
            return result;
        }

        /// <summary>
        /// Adds a status table built by the table object itself: from the module list for
        /// ModelModules, and from its own items for Common. Any other type, or a null result, adds
        /// nothing. A configured name replaces both the table name and its Name property.
        /// </summary>
        private void WriteStatusTable(DataSet dataSet, IReportingStatusTable statusTable)
        {
            if (statusTable == null) return;

            DataTable dt = null;
            switch (statusTable.StatusTableType)
            {
                case StatusTable.ModelModules:
                    dt = statusTable.GetData(Modules);
                    break;
                case StatusTable.Common:
                    var table = statusTable as CommonStatusTable;
                    dt = statusTable.GetData(table.Items);
                    break;
            }

            if (dt == null) return;

            if (!string.IsNullOrEmpty(statusTable.Name))
            {
                dt.TableName = statusTable.Name;
                dt.ExtendedProperties["Name"] = statusTable.Name;
            }

            dataSet.Tables.Add(dt);
        }

        /// <summary>
        /// Adds a two-column key/value summary table with the header hidden. Project and scenario
        /// details are copied into the description object before its items are generated, so
        /// GetItems sees current values. The "Comment" item is left out, because an enabled comment
        /// is carried as the table's Description property instead. Needs WorkItem, since
        /// ProjectFilePath, ProjectDB and ScenarioName read its services.
        /// </summary>
        private void WriteDescription(DataSet dataSet, Configuration.ModelSummaryClass description)
        {
            var buffer = Properties.Resources.ReportToolModelDescriptionTitle;

            var dt = new DataTable(buffer);
            dt.ExtendedProperties.Add("Name", dt.TableName);
            if (description.CommentEnabled && !string.IsNullOrEmpty(description.Comment))
                dt.ExtendedProperties.Add("Description", description.Comment);
            dt.ExtendedProperties.Add("HideHeader", "true");

            dt.Columns.Add("Key");
            dt.Columns.Add("Value");

            description.ProjectFilePath = ProjectFilePath;
            description.ProjectDB = ProjectDB;
            description.ProjectTitle = ProjectTitle;
            description.ProjectDescription = ProjectDescription;
            description.ScenarioName = ScenarioName;

            foreach (var keyValuePair in description.GetItems(Modules))
            {
                if(keyValuePair.Key == "Comment") continue;
                dt.Rows.Add(keyValuePair.Key, keyValuePair.Value);
            }

            dt.ReplaceStringNull();
            dt.AcceptChanges();
            dataSet.Tables.Add(dt);
        }

        /// <summary>
        /// Renders one model table. Rows are filtered by the configured expression and by
        /// selections, extra computed columns are added, disabled columns are removed, and the rest
        /// are ordered, aliased and named. Then either the plain table is added or, when IsSummary
        /// is set, only its statistics table.
        /// </summary>
        private void WriteModelTable(DataSet dataSet, Configuration.BaseTable reportingBaseTable)
        {
            // Precondition: reportingBaseTable.Name must name a table in Tables.
            var table = Tables.Find(t => { return t.TableName == reportingBaseTable.Name; });

            // Field types used to validate expressions. Only visible fields are included, and
            // domain fields are checked as strings.
            var dict = new Dictionary<string, DbType>();
            for (var i2 = 0; i2 < table.Columns.Count; i2++)
            {
                if (table.Columns[i2].IsHiddenColumn) continue;
                dict.Add(table.Columns[i2].Field, table.Columns[i2].IsDomain ? DbType.String : table.Columns[i2].DbType);
            }

            DataTable dt;
            // The row filter applies only when the expression is set, enabled and validates as a
            // boolean over these fields; otherwise every row is kept.
            if (string.IsNullOrEmpty(reportingBaseTable.Expression) || !reportingBaseTable.ExpressionEnabled || !reportingBaseTable.Expression.ValidateExpression(dict, typeof(bool)))
                dt = table.AsDataTable();
            else
            {
                var muids = table.GetMUIDs(reportingBaseTable.Expression);
                dt = table.AsDataTable(muids);
            }

            // Extra columns whose expression validates are computed row by row through
            // CalculateColumn; the others are skipped and do not appear.
            foreach (var column in reportingBaseTable.ExtraColumns.Where(c => c.Enabled && !string.IsNullOrEmpty(c.Expression)))
            {
                if (column.Expression.ValidateExpression(dict))
                {
                    var dataColumn = new DataColumn(column.Name, column.ColumnType);
                    dt.Columns.Add(dataColumn);
                    CalculateColumn(dataColumn, column.Expression);
                }
            }
            dt.AcceptChanges();

            // When the selection step returns a view over dt itself, the column removals and
            // reorderings below change dt directly. dt is reassigned from the view afterwards in
            // either case.
            var dataView = QueryBySelection(dt, SelectionTable, reportingBaseTable.GetEnabledSelections());
            foreach (var column in reportingBaseTable.Columns)
            {
                var dataColumn1 = dataView.Table.Columns[column.Name];
                if (!column.Enabled && dataColumn1 != null)
                    dataView.Table.Columns.Remove(dataColumn1);
            }
            // The index is clamped to the range from 0 to the last column. For example, index 10
            // with 6 columns moves the column to position 5. Later moves can shift columns placed
            // earlier.
            foreach (var column in reportingBaseTable.ColumnsOrdered)
            {
                var dataColumn2 = dataView.Table.Columns[column.Name];
                if (dataColumn2 != null)
                    dataColumn2.SetOrdinal(System.Math.Min(System.Math.Max(0, column.Index), dataView.Table.Columns.Count-1));
            }

            // Columns that are not configured, or are disabled, are hidden rather than removed. An
            // alias already used by another column gets the loop index appended: alias "Length" at
            // position 4, when "Length" already exists, becomes "Length4".
            for (var i = 0; i < dataView.Table.Columns.Count; i++)
            {
                var dataColumn = dataView.Table.Columns[i] as DataColumn;
                Configuration.BaseObject field = reportingBaseTable.Columns.Find(c => c.Name == dataColumn.ColumnName);
                if (field == null)
                    field = reportingBaseTable.ExtraColumns.Find(c => c.Name == dataColumn.ColumnName);
                if (field == null || !field.Enabled)
                    dataColumn.ColumnMapping = MappingType.Hidden;
                else if (!string.IsNullOrEmpty(field.Alias))
                    dataColumn.ColumnName = dataView.Table.Columns[field.Alias] == null ? field.Alias : string.Format("{0}{1}", field.Alias, i);

                // The Name property carries the display name, the alias or else the field name,
                // for the stylesheet.
                if (field != null)
                {
                    if (string.IsNullOrEmpty(field.Alias))
                        dataColumn.ExtendedProperties["Name"] = field.Name;
                    else
                        dataColumn.ExtendedProperties["Name"] = field.Alias;
                }
            }

            dt = dataView.ToTable();
            dt.TableName = string.IsNullOrEmpty(reportingBaseTable.Alias) ? reportingBaseTable.Name : reportingBaseTable.Alias;

            {
                // A summary replaces the plain table instead of being added beside it.
                if (!reportingBaseTable.IsSummary)
                {
                    dt.ReplaceStringNull();
                    dt.TableName = Helper.MakeUniqueName(dataSet.Tables.Cast<DataTable>().Select(t => t.TableName).ToList(), dt.TableName, "{0} ({1})");
                    dt.ExtendedProperties.Add("Name", dt.TableName);
                    if (reportingBaseTable.DescriptionEnabled && !string.IsNullOrEmpty(reportingBaseTable.Description))
                        dt.ExtendedProperties.Add("Description", reportingBaseTable.Description);

                    foreach (var valueHighlighted in reportingBaseTable.ValuesHighlighted)
                    {
                        if (valueHighlighted.Enabled && valueHighlighted.Value != null)
                        {
                            //Table Highlight
                            if (valueHighlighted.IsTableEffect)
                            {
                                dt.ExtendedProperties["Highlight"] = dt.ExtendedProperties["Highlight"] + ",";
                                dt.ExtendedProperties["Highlight"] = dt.ExtendedProperties["Highlight"] + "-1,";
                            }
                            //Column & Highlight
                            else
                            {
                                var columnNamevh = valueHighlighted.Name;
                                if (dt.Columns[columnNamevh] == null)
                                    columnNamevh = reportingBaseTable.ColumnsOrdered.Find(c => c.Name == columnNamevh).Alias;
                                dt.ExtendedProperties["Highlight"] = dt.ExtendedProperties["Highlight"] + columnNamevh + ",";
                                // Here the position is the 1-based index among all columns, hidden
                                // ones included. The summary table counts only visible columns.
                                dt.ExtendedProperties["Highlight"] = (string)dt.ExtendedProperties["Highlight"] + (dt.Columns.IndexOf(columnNamevh) + 1) + ",";
                            }
                            dt.ExtendedProperties["Highlight"] = (string)dt.ExtendedProperties["Highlight"] + valueHighlighted.Value + ",";
                            dt.ExtendedProperties["Highlight"] = (string)dt.ExtendedProperties["Highlight"] + valueHighlighted.ValueHighlightedComparer + ",";
                            dt.ExtendedProperties["Highlight"] = (string)dt.ExtendedProperties["Highlight"] + valueHighlighted.ValueHighlightedType + ";";
                        }
                    }
                    dataSet.Tables.Add(dt);
                }

                if (reportingBaseTable.IsSummary)
                {
                    dataSet.Tables.Add(CreateSummaryTable(dataView, reportingBaseTable, dataSet.Tables.Cast<DataTable>().Select(t => t.TableName).ToList()));
                }
            }
        }

        /// <summary>
        /// Adds a result table built by the named result entry and filtered through the selection
        /// table; the result must be in Results. Highlights are written only as whole-table
        /// entries, ",-1,value,comparer,type;". With IsSummary set, the plain table is replaced by
        /// its statistics, and the DateTime column is dropped from them.
        /// </summary>
        private void WriteResultTable(DataSet dataSet, Configuration.Result result)
        {
            var resultEntry = Results.Find(r => r.Name == result.Name);

            var dt = resultEntry.AsDataTable(result, SelectionTable);
            dt.TableName = string.IsNullOrEmpty(result.Alias) ? result.Name : result.Alias;

            if (!result.IsSummary)
            {
                dt.TableName = Helper.MakeUniqueName(dataSet.Tables.Cast<DataTable>().Select(t => t.TableName).ToList(), dt.TableName, "{0} ({1})");
                dt.ExtendedProperties.Add("Name", dt.TableName);
                if (result.DescriptionEnabled && !string.IsNullOrEmpty(result.Description))
                    dt.ExtendedProperties.Add("Description", result.Description);

                foreach (var valueHighlighted in result.ValuesHighlighted)
                {
                    if (valueHighlighted.Enabled && valueHighlighted.Value != null)
                    {
                        dt.ExtendedProperties["Highlight"] = dt.ExtendedProperties["Highlight"] + ",";
                        dt.ExtendedProperties["Highlight"] = dt.ExtendedProperties["Highlight"] + "-1,";
                        dt.ExtendedProperties["Highlight"] = (string)dt.ExtendedProperties["Highlight"] + valueHighlighted.Value + ",";
                        dt.ExtendedProperties["Highlight"] = (string)dt.ExtendedProperties["Highlight"] + valueHighlighted.ValueHighlightedComparer + ",";
                        dt.ExtendedProperties["Highlight"] = (string)dt.ExtendedProperties["Highlight"] + valueHighlighted.ValueHighlightedType + ";";
                    }
                }
                dataSet.Tables.Add(dt);
            }

            if (result.IsSummary)
            {
                dt = CreateSummaryTable(dt.AsDataView(), result, dataSet.Tables.Cast<DataTable>().Select(t => t.TableName).ToList());
                if (dt.Columns.Contains("DateTime"))
                    dt.Columns.Remove("DateTime");
                dataSet.Tables.Add(dt);
            }
        }

        /// <summary>
        /// Joins a model table either with another model table (ToTable) or with a result
        /// (ToResult). It then filters, computes, orders and aliases columns much as
        /// WriteModelTable does. Every source column is first renamed "Table_Column", so both sides
        /// stay distinct and GetColumnDefinitionFromJoinColumnName can split the names back. A
        /// ToTable join with IsSummary adds only its statistics; a ToResult join is always added as
        /// a plain table.
        /// </summary>
        private void WriteJoinTable(DataSet dataSet, Configuration.Join join)
        {
            var fromTable = Tables.Find(t => t.TableName == join.FromTable);
            var dataView = QueryBySelection(fromTable.AsDataTable(), SelectionTable, join.GetEnabledSelections());

            for (int i = 0; i < dataView.Table.Columns.Count; i++)
            {
                DataColumn column = dataView.Table.Columns[i];
                column.ColumnName = string.Format("{0}_{1}", fromTable.TableName, column.ColumnName);
            }
            var t1 = dataView.ToTable();
            t1.TableName = fromTable.TableName;

            DataTable t2;
            // For ToTable, rows match when both key fields are non-null and their string forms are
            // equal, so an int 5 matches a string "5".
            if (join.JoinType == Configuration.JoinTypeEnum.ToTable)
            {
                var toTable = Tables.Find(t => t.TableName == join.ToTable);
                dataView = QueryBySelection(toTable.AsDataTable(), SelectionTable, join.GetEnabledSelections());
                for (int i = 0; i < dataView.Table.Columns.Count; i++)
                {
                    DataColumn column = dataView.Table.Columns[i];
                    column.ColumnName = string.Format("{0}_{1}", toTable.TableName, column.ColumnName);
                }
                t2 = dataView.ToTable();
                t2.TableName = toTable.TableName;
                dataView = JoinDataTables(t1, t2, (row1, row2) => row1.Field<object>(string.Format("{0}_{1}", t1.TableName, join.FromField)) != null && row2.Field<object>(string.Format("{0}_{1}", t2.TableName, join.ToField)) != null && row1.Field<object>(string.Format("{0}_{1}", t1.TableName, join.FromField)).ToString() == row2.Field<object>(string.Format("{0}_{1}", t2.TableName, join.ToField)).ToString()).AsDataView();
            }
            else
            {
                // For ToResult, pump and weir MUID values are prefixed "Pump:" or "Weir:" before
                // matching. A pump "P1" is therefore compared as "Pump:P1" against the result's
                // "Result ID" when FromField is MUID. Other tables are compared unchanged.
                var fileFromResult = join.FromTable;
                switch (fileFromResult)
                {
                    case "msm_Pump":
                        var colName = string.Format("{0}_{1}", "msm_Pump", "MUID");
                        foreach (DataRow r in t1.Rows)
                        {
                            r[colName] = "Pump:" + r[colName];
                        }
                        break;
                    case "msm_Weir":
                        colName = string.Format("{0}_{1}", "msm_Weir", "MUID");
                        foreach (DataRow r in t1.Rows)
                        {
                            r[colName] = "Weir:" + r[colName];
                        }
                        break;
                }

                var resultEntry = Results.Find(r => r.Name == join.ToTable);

                t2 = resultEntry.AsDataTable(join);
                t2.TableName = resultEntry.Name;

                dataView = JoinDataTables(t1, t2, (row1, row2) => row1.Field<object>(string.Format("{0}_{1}", t1.TableName, join.FromField)).ToString() == row2.Field<object>("Result ID").ToString()).AsDataView();
            }


            // Expression field types come from the join's configured column names, split back into
            // table and column. Names that do not resolve, such as result columns, are left out.
            var dict = new Dictionary<string, DbType>();
            for (var i2 = 0; i2 < join.Columns.Count; i2++)
            {
                var column = GetColumnDefinitionFromJoinColumnName(join.Columns[i2].Name);
                if (column != null)
                    dict.Add(join.Columns[i2].Name, column.IsDomain ? DbType.String : column.DbType);
            }

            // Filter returns a new table, so from here on the view no longer refers to the joined
            // table.
            if (!string.IsNullOrEmpty(join.Expression) && join.ExpressionEnabled && join.Expression.ValidateExpression(dict, typeof(bool)))
                dataView = dataView.Table.Filter(join.Expression).AsDataView();

            foreach (var column in join.ExtraColumns.Where(c => c.Enabled && !string.IsNullOrEmpty(c.Expression)))
            {
                if (column.Expression.ValidateExpression(dict))
                {
                    var dataColumn = new DataColumn(column.Name, column.ColumnType);
                    dataView.Table.Columns.Add(dataColumn);
                    CalculateColumn(dataColumn, column.Expression);
                }
            }

            dataView.Table.AcceptChanges();
            if (!string.IsNullOrEmpty(join.Name))
                dataView.Table.TableName = join.Name;

            foreach (var column in join.Columns)
            {
                var dataColumn1 = dataView.Table.Columns[column.Name];
                if (!column.Enabled && dataColumn1 != null)
                    dataView.Table.Columns.Remove(dataColumn1);
            }

            foreach (var column in join.ColumnsOrdered)
            {
                var dataColumn2 = dataView.Table.Columns[column.Name];
                if (dataColumn2 != null)
                    dataColumn2.SetOrdinal(System.Math.Min(System.Math.Max(0, column.Index), dataView.Table.Columns.Count-1));
            }

            // For a result join, each result column is moved to the end in t2's order, so the
            // result values follow the model fields.
            if (join.JoinType == Configuration.JoinTypeEnum.ToResult)
            {
                foreach (DataColumn column in t2.Columns)
                {
                    var dataColumn = dataView.Table.Columns[column.ColumnName] as DataColumn;
                    if (dataColumn != null)
                    {
                        dataColumn.SetOrdinal(dataView.Table.Columns.Count - 1);
                    }
                }
            }

            // Unlike model tables, columns are also matched by alias. Hiding applies only to
            // ToTable joins, and never to columns present in t2.
            for (int i = 0; i < dataView.Table.Columns.Count; i++)
            {
                var dataColumn = dataView.Table.Columns[i] as DataColumn;
                Configuration.BaseObject field = join.Columns.Find(c => c.Name == dataColumn.ColumnName);
                if (field == null)
                    field = join.ExtraColumns.Find(c => c.Name == dataColumn.ColumnName);
                if (field == null)
                    field = join.Columns.Find(c => c.Alias == dataColumn.ColumnName);

                if ((field == null || !field.Enabled) && join.JoinType != Configuration.JoinTypeEnum.ToResult && t2.Columns[dataColumn.ColumnName] == null)
                    dataColumn.ColumnMapping = MappingType.Hidden;
                else if (field != null && !string.IsNullOrEmpty(field.Alias))
                    dataColumn.ColumnName = field.Alias;

                if (field == null)
                    dataColumn.ExtendedProperties["Name"] = dataColumn.ColumnName;
                else if (string.IsNullOrEmpty(field.Alias))
                    dataColumn.ExtendedProperties["Name"] = field.Name;
                else
                    dataColumn.ExtendedProperties["Name"] = field.Alias;
            }

            var dt = dataView.ToTable();

            if (!join.IsSummary || join.JoinType == Configuration.JoinTypeEnum.ToResult)
            {
                dt.ReplaceStringNull();
                dt.TableName = Helper.MakeUniqueName(dataSet.Tables.Cast<DataTable>().Select(t => t.TableName).ToList(), dt.TableName, "{0} ({1})");
                dt.ExtendedProperties.Add("Name", dt.TableName);
                if (join.DescriptionEnabled && !string.IsNullOrEmpty(join.Description))
                    dt.ExtendedProperties.Add("Description", join.Description);

                foreach (var valueHighlighted in join.ValuesHighlighted)
                {
                    if (valueHighlighted.Enabled && valueHighlighted.Value != null)
                    {
                        //Table Highlight
                        if (valueHighlighted.IsTableEffect)
                        {
                            dt.ExtendedProperties["Highlight"] = dt.ExtendedProperties["Highlight"] + ",";
                            dt.ExtendedProperties["Highlight"] = dt.ExtendedProperties["Highlight"] + "-1,";
                        }
                        //Column & Highlight
                        else
                        {
                            var columnNamevh = valueHighlighted.Name;
                            if (dt.Columns[columnNamevh] == null)
                                columnNamevh = join.ColumnsOrdered.Find(c => c.Name == columnNamevh).Alias;
                            dt.ExtendedProperties["Highlight"] = dt.ExtendedProperties["Highlight"] + columnNamevh + ",";
                            dt.ExtendedProperties["Highlight"] = (string)dt.ExtendedProperties["Highlight"] + (dt.Columns.IndexOf(columnNamevh) + 1) + ",";
                        }
                        dt.ExtendedProperties["Highlight"] = (string)dt.ExtendedProperties["Highlight"] + valueHighlighted.Value + ",";
                        dt.ExtendedProperties["Highlight"] = (string)dt.ExtendedProperties["Highlight"] + valueHighlighted.ValueHighlightedComparer + ",";
                        dt.ExtendedProperties["Highlight"] = (string)dt.ExtendedProperties["Highlight"] + valueHighlighted.ValueHighlightedType + ";";
                    }
                }
                dataSet.Tables.Add(dt);
            }

            if (join.IsSummary && join.JoinType != Configuration.JoinTypeEnum.ToResult)
            {
                dataSet.Tables.Add(CreateSummaryTable(dataView, join, dataSet.Tables.Cast<DataTable>().Select(t => t.TableName).ToList()));
            }
        }

        /// <summary>
        /// Adds an empty table flagged "Image" that carries the chart as a PNG data URI, plus its
        /// width and height. The chart control is reloaded from its stored definition and resized
        /// before export, so the image reflects the definition at Run time. SaveAsExcel drops these
        /// tables.
        /// </summary>
        private void WriteChartTableDef(DataSet dataSet, Configuration.ChartDefinition chartDefinition)
        {
            var di = new DataTable("");
            di.ExtendedProperties.Add("Image", true);
            if (chartDefinition.NameEnabled && !string.IsNullOrEmpty(chartDefinition.Name))
                di.ExtendedProperties.Add("Name", chartDefinition.Name);
            if (chartDefinition.DescriptionEnabled && !string.IsNullOrEmpty(chartDefinition.Description))
                di.ExtendedProperties.Add("Description", chartDefinition.Description);  

            chartDefinition.Chart.LoadFromStream(chartDefinition.ReadDefinitionStream());
            chartDefinition.Chart.Width = chartDefinition.Width;
            chartDefinition.Chart.Height = chartDefinition.Height;
            var imageStream = new MemoryStream();
            chartDefinition.Chart.ExportToImage(imageStream, System.Drawing.Imaging.ImageFormat.Png);
            di.ExtendedProperties.Add("ImageData", string.Format("data:image/png;base64,{0}", Convert.ToBase64String(imageStream.ToArray())));
            di.ExtendedProperties.Add("ImageWidth", chartDefinition.Width.ToString());
            di.ExtendedProperties.Add("ImageHeight", chartDefinition.Height.ToString());
            dataSet.Tables.Add(di);
        }

        /// <summary>
        /// Adds an image table in the same form as WriteChartTableDef. The picture comes from
        /// ImagePath for File sources, or from GetMap, written to a temporary file, for map
        /// sources. The bytes are read from that file and base64 encoded. Width and height are
        /// "auto" when their Auto flags are set.
        /// </summary>
        private void WriteImageTableDef(DataSet dataSet, Configuration.ImageDefinition imageDefinition)
        {
            var imageFileName = string.Empty;
            var di = new DataTable("");
            di.ExtendedProperties.Add("Image", true);
            if (imageDefinition.NameEnabled && !string.IsNullOrEmpty(imageDefinition.Name))
                di.ExtendedProperties.Add("Name", imageDefinition.Name);
            if (imageDefinition.DescriptionEnabled && !string.IsNullOrEmpty(imageDefinition.Description))
                di.ExtendedProperties.Add("Description", imageDefinition.Description);

            switch (imageDefinition.ImageSourceType)
            {
                case Configuration.ImageSourceTypeEnum.File:
                    imageFileName = imageDefinition.ImagePath;
                    break;
                case Configuration.ImageSourceTypeEnum.Map:
                case Configuration.ImageSourceTypeEnum.ResultMap:
                    imageFileName = GetMap(imageDefinition).WriteToTempFile();
                    break;
            }

            var imageData = Convert.ToBase64String(File.ReadAllBytes(imageFileName));
            var base64Data = string.Format("data:image/png;base64,{0}", imageData);
            di.ExtendedProperties.Add("ImageData", base64Data);

            di.ExtendedProperties.Add("ImageWidth", imageDefinition.AutoWidth ? "auto" : imageDefinition.Width.ToString());
            di.ExtendedProperties.Add("ImageHeight", imageDefinition.AutoHeight ? "auto" : imageDefinition.Height.ToString());

            if (!string.IsNullOrEmpty(imageDefinition.Name))
                di.ExtendedProperties.Add("ImageName", imageDefinition.Name);
            dataSet.Tables.Add(di);
        }

        /// <summary>
        /// Adds the definition's own DataTable to the report. The display name is the alias, else
        /// the definition name, else the table name. A DataTable can belong to only one DataSet, so
        /// this table must not already be in another one. Its Name and Description properties are
        /// overwritten in place.
        /// </summary>
        private void WriteDynamicTableDef(DataSet dataSet, Configuration.DynamicTableDefinition dynamicTableDefinition)
        {
            if (dynamicTableDefinition == null || dynamicTableDefinition.DataTable == null) return;

            var dt = dynamicTableDefinition.DataTable;
            var name = dynamicTableDefinition.Alias;
            if (string.IsNullOrEmpty(name))
                name = dynamicTableDefinition.Name;
            if (string.IsNullOrEmpty(name))
                name = dt.TableName;
            dt.ExtendedProperties["Name"] = name;

            if (dynamicTableDefinition.DescriptionEnabled && !string.IsNullOrEmpty(dynamicTableDefinition.Description))
                dt.ExtendedProperties["Description"] = dynamicTableDefinition.Description;

            dt.ReplaceStringNull();
            dataSet.Tables.Add(dt);
        }

        /// <summary>
        /// Adds the scenario tables selected in ScenarioDescription. These are the scenario
        /// hierarchy, one alternative hierarchy per group, and the differences between two
        /// scenarios and between two alternatives of a group. Only the first entries of
        /// Differences.ScenarioList and AlternativeList are read, so both lists must hold at least
        /// one entry.
        /// </summary>
        private void WriteScenarioSection(DataSet dataSet)
        {
            var dataTableContainer = WorkItem.Services.Get<IDataTableContainer>(true);
            var scenarioManager = dataTableContainer.DataSource.ScenarioManager;

            var undoRedoManager = WorkItem.Services.Get<IAmlUndoRedoManager>(true);
            if (undoRedoManager != null)
                undoRedoManager.ClearUndoRedoBuffer(); //to avoid errors (when autogenerating reports on close)

            // The hierarchy table has four fixed columns plus one per alternative group. The base
            // scenario's row lists each group's base alternative, and its descendants follow in
            // depth-first order.
            if (Configuration.ScenarioDescription.ScenarioHierarchyEnabled)
            {
                var buffer = Properties.Resources.ReportToolScenarioHierarchy;

                var dt = new DataTable(buffer);
                dt.ExtendedProperties.Add("Name", dt.TableName);
                dt.ExtendedProperties.Add("Description", Properties.Resources.ReportToolScenarioHierarchyDescription);

                var column = dt.Columns.Add(Properties.Resources.ReportToolScenario);
                column.ExtendedProperties["Name"] = column.ColumnName;
                column = dt.Columns.Add(Properties.Resources.ReportToolScenarioActivated);
                column.ExtendedProperties["Name"] = column.ColumnName;
                column = dt.Columns.Add(Properties.Resources.ReportToolScenarioParent);
                column.ExtendedProperties["Name"] = column.ColumnName;
                column = dt.Columns.Add(Properties.Resources.ReportToolScenarioComment);
                column.ExtendedProperties["Name"] = column.ColumnName;

                var tempList = new List<dynamic> { scenarioManager.BaseScenario.Name, scenarioManager.BaseScenario.IsActive, string.Empty, scenarioManager.BaseScenario.Comment };
                foreach (var group in scenarioManager.AlternativeGroups)
                {
                    column = dt.Columns.Add(group.Name);
                    column.ExtendedProperties["Name"] = column.ColumnName;
                    tempList.Add(group.BaseAlternative.Name);
                }

                dt.Rows.Add(tempList.ToArray());
                ScenarioHierarchy(dt, scenarioManager.AlternativeGroups, scenarioManager.BaseScenario);
                dt.ReplaceStringNull();
                dt.AcceptChanges();
                dataSet.Tables.Add(dt);
            }

            if (Configuration.ScenarioDescription.AlternativeHierarchyEnabled)
            {
                foreach (var group in scenarioManager.AlternativeGroups)
                {
                    dataSet.Tables.Add(ScenarioAlternativeHierarchy(scenarioManager, group.Name));
                }
            }

            // The difference is computed with scenario 2's id first. ScenarioReportDifference
            // receives scenario 1's name as its first name argument.
            if (Configuration.ScenarioDescription.Differences.ScenarioList[0].Enabled)
            {
                var scenario1 = scenarioManager.FindScenarioByName(Configuration.ScenarioDescription.Differences.ScenarioList[0].Name1);
                var scenario2 = scenarioManager.FindScenarioByName(Configuration.ScenarioDescription.Differences.ScenarioList[0].Name2);

                //Add table whit comentaries
                if (Configuration.ScenarioDescription.Differences.ScenarioList[0].CommentEnabled)
                {
                    //Add table whit comentaries
                    var buffer = string.Format("{0} - {1}", Properties.Resources.ReportToolScenarioDifferences,
                        Properties.Resources.ReportToolScenarioComment);

                    var dt = new DataTable(buffer);
                    dt.ExtendedProperties.Add("HideHeader", "true");
                    dt.ExtendedProperties.Add("Name", dt.TableName);
                    dt.Columns.Add("Key");
                    dt.Columns.Add("Value");
                    dt.Rows.Add(scenario1.Name, scenario1.Comment);
                    dt.Rows.Add(scenario2.Name, scenario2.Comment);
                    dt.ReplaceStringNull();
                    dt.AcceptChanges();
                    dataSet.Tables.Add(dt);
                }

                var difference = dataTableContainer.ScenarioDifferences(scenario2.Id, scenario1.Id);

                foreach (var group in scenarioManager.AlternativeGroups)
                {
                    // Only groups flagged true in GroupNames contribute. Each of their tables with
                    // any difference yields one table, named "differences - group - table".
                    if (Configuration.ScenarioDescription.Differences.ScenarioList[0].GroupNames.Find(g => g.Key == group.Name).Value)
                    {
                        foreach (var tableName in group.Tables)
                        {
                            var dt = ScenarioReportDifference(scenario1.Name, scenario2.Name, difference, tableName, Configuration.ScenarioDescription.Differences.ScenarioList[0].ChangedValuesOnly);
                            if (dt == null) continue;

                            dt.TableName = string.Format("{0} - {1} - {2}", Properties.Resources.ReportToolScenarioDifferences, group.Name, dt.TableName);
                            dt.ExtendedProperties.Add("Name", dt.TableName);
                            dt.ExtendedProperties.Add("Description", string.Format(Properties.Resources.ReportToolScenarioDifferencesDescriptionPattern, scenario1.Name, scenario2.Name));
                            dataSet.Tables.Add(dt);
                        }
                    }
                }
            }

            // Alternatives are looked up by name: the base alternative if its name matches,
            // otherwise a search among its children.
            if (Configuration.ScenarioDescription.Differences.AlternativeList[0].Enabled)
            {
                var groupName = Configuration.ScenarioDescription.Differences.AlternativeList[0].GroupName;
                var alternative1 = Configuration.ScenarioDescription.Differences.AlternativeList[0].Name1;
                var alternative2 = Configuration.ScenarioDescription.Differences.AlternativeList[0].Name2;

                //Add table whit comentaries
                if (Configuration.ScenarioDescription.Differences.AlternativeList[0].CommentEnabled)
                {
                    //Add table whit comentaries
                    var tempAlternavite1 = scenarioManager.AlternativeGroups.Find(g => g.Name == groupName).BaseAlternative;
                    if (tempAlternavite1.Name != alternative1)
                        tempAlternavite1 = tempAlternavite1.FindInChildren(alternative1);

                    var tempAlternavite2 = scenarioManager.AlternativeGroups.Find(g => g.Name == groupName).BaseAlternative;
                    if (tempAlternavite2.Name != alternative2)
                        tempAlternavite2 = tempAlternavite2.FindInChildren(alternative2);

                    var buffer = string.Format("{0} - {1}", Properties.Resources.ReportToolScenarioAlternativeDifferences, Properties.Resources.ReportToolScenarioComment);

                    var dt = new DataTable(buffer);
                    dt.ExtendedProperties.Add("HideHeader", "true");
                    dt.ExtendedProperties.Add("Name", dt.TableName);
                    dt.Columns.Add("Key");
                    dt.Columns.Add("Value");
                    dt.Rows.Add(alternative1, tempAlternavite1.Comment);
                    dt.Rows.Add(alternative2, tempAlternavite2.Comment);
                    dt.ReplaceStringNull();
                    dt.AcceptChanges();
                    dataSet.Tables.Add(dt);
                }

                var difference = dataTableContainer.AlternativeDifferences(groupName, alternative2, alternative1);

                // One table per table of the group that has any difference, with names passed in
                // the same order as for scenarios.
                foreach (var tableName in scenarioManager.AlternativeGroups.Find(g => g.Name == groupName).Tables)
                {
                    var dt = ScenarioReportDifference(alternative1, alternative2, difference, tableName, Configuration.ScenarioDescription.Differences.AlternativeList[0].ChangedValuesOnly);
                    if (dt == null) continue;

                    dt.TableName = string.Format("{0} - {1} - {2}", Properties.Resources.ReportToolScenarioAlternativeDifferences, groupName, dt.TableName);
                    dt.ExtendedProperties.Add("Name", dt.TableName);
                    dt.ExtendedProperties.Add("Description", string.Format(Properties.Resources.ReportToolScenarioAlternativeDifferencesDescriptionPattern, alternative1, alternative2));
                    dataSet.Tables.Add(dt);
                }
            }
        }

        /// <summary>
        /// Adds one row per descendant scenario in depth-first pre-order. Each row holds the
        /// parent's name and, for every group, the name of the alternative the scenario holds.
        /// </summary>
        private void ScenarioHierarchy(DataTable table, List<IAlternativeGroup> alternativeGroups, IScenario scenario)
        {
            foreach (var scc in scenario.Children)
            {
                var row = new List<dynamic> { scc.Name, scc.IsActive, scc.Parent == null ? string.Empty : scc.Parent.Name, scc.Comment };

                foreach (var group in alternativeGroups)
                {
                    row.Add(HeldAlternative(scc, group.BaseAlternative));
                }

                table.Rows.Add(row.ToArray());
                ScenarioHierarchy(table, alternativeGroups, scc);
            }
        }

        /// <summary>
        /// Finds the first alternative in the group's tree, searched in pre-order, that the
        /// scenario contains; returns null when there is none.
        /// </summary>
        private static string HeldAlternative(IScenario scenario, IAlternative alternative)
        {
            if (scenario.ContainsAlternative(alternative)) return alternative.Name;
            return alternative.Children.Select(child => HeldAlternative(scenario, child)).FirstOrDefault(name => name != null);
        }

        /// <summary>
        /// Builds one group's alternative table. An alternative gets one row per scenario that
        /// contains it, so an alternative in three scenarios gives three rows. When no scenario
        /// contains it, it gets one row with an empty scenario cell. Descendants follow
        /// recursively. GetScenarios is queried once per alternative.
        /// </summary>
        private DataTable ScenarioAlternativeHierarchy(IScenarioManager scenarioManager, string alternativeGroupName)
        {
            var dataTable = new DataTable(string.Format("{0} - {1}", Properties.Resources.ReportToolScenarioAlternativeHierarchy, alternativeGroupName));
            dataTable.ExtendedProperties.Add("Name", dataTable.TableName);

            var column = dataTable.Columns.Add(Properties.Resources.ReportToolScenarioAlternative);
            column.ExtendedProperties["Name"] = column.ColumnName;
            column = dataTable.Columns.Add(Properties.Resources.ReportToolScenarioActivated);
            column.ExtendedProperties["Name"] = column.ColumnName;
            column = dataTable.Columns.Add(Properties.Resources.ReportToolScenarioParent);
            column.ExtendedProperties["Name"] = column.ColumnName;
            column = dataTable.Columns.Add(Properties.Resources.ReportToolScenarioComment);
            column.ExtendedProperties["Name"] = column.ColumnName;
            column = dataTable.Columns.Add(Properties.Resources.ReportToolScenario);
            column.ExtendedProperties["Name"] = column.ColumnName;

            var baseAlternative = scenarioManager.AlternativeGroups.Find(g => g.Name == alternativeGroupName).BaseAlternative;
            var resultBool = false;
            foreach (var scsName in scenarioManager.GetScenarios())
            {
                var sce = scenarioManager.FindScenarioByName(scsName);
                if (sce.ContainsAlternative(baseAlternative))
                {
                    var row = new List<dynamic>
                                  {
                                      baseAlternative.Name,
                                      baseAlternative.IsActive,
                                      string.Empty,
                                      baseAlternative.Comment,
                                      sce.Name
                                  };
                    dataTable.Rows.Add(row.ToArray());
                    resultBool = true;
                }
            }

            if (!resultBool)
            {
                var row = new List<dynamic>
                              {
                                  baseAlternative.Name,
                                  baseAlternative.IsActive,
                                  string.Empty,
                                  baseAlternative.Comment,
                                  string.Empty
                              };
                dataTable.Rows.Add(row.ToArray());
            }

            ScenarioAlternativeHierarchy(dataTable, scenarioManager, baseAlternative);

            dataTable.ReplaceStringNull();
            dataTable.AcceptChanges();
            return dataTable;
        }

        /// <summary>
        /// Recursive step for the children, following the same row rules with the parent's name
        /// filled in.
        /// </summary>
        private void ScenarioAlternativeHierarchy(DataTable dataTable, IScenarioManager scenarioManager, IAlternative alternative)
        {
            foreach (var child in alternative.Children)
            {
                var resultBool = false;
                foreach (var scsName in scenarioManager.GetScenarios())
                {
                    var sce = scenarioManager.FindScenarioByName(scsName);
                    if (sce.ContainsAlternative(child))
                    {
                        var row = new List<dynamic>
                                      {
                                          child.Name,
                                          child.IsActive,
                                          child.Parent.Name,
                                          child.Comment,
                                          sce.Name 
                                      };
                        dataTable.Rows.Add(row.ToArray());
                        resultBool = true;
                    }
                }
                if (!resultBool)
                {
                    var row = new List<dynamic>
                                  {
                                      child.Name,
                                      child.IsActive,
                                      child.Parent.Name,
                                      child.Comment,
                                      string.Empty
                                  };
                    dataTable.Rows.Add(row.ToArray());
                }

                ScenarioAlternativeHierarchy(dataTable, scenarioManager, child);
            }
        }

        #endregion
    }
}
