/*
 * Builds an in-memory host for the reporting engine and fills it from a model file. The
 * constructor creates the data tables, setup nodes, project file, base scenario, bookmarks, map
 * view, log and undo/redo objects, and registers each one under its interface in a work item. Load
 * then reads a DataSet XML file and sends each table to its place: selections go to the selection
 * table, the description and module flags become setup nodes, and every other table becomes a
 * model table through AddTable. AddTable maps column types through AsDbType and stores each row's
 * values as invariant-culture text under its MUID. Load always starts from a fresh Host, because
 * it fills the objects that the constructor made.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.Infrastructure.Interface;
using LANNOLOR.Amelia.MapView.Interface.Services;
using LANNOLOR.Amelia.Navigator.Interface.Services;
using LANNOLOR.Amelia.ProjectLoaderPFS.Interface.Services;
using LANNOLOR.Amelia.ProjectNodeData.HD;
using LANNOLOR.Amelia.ProjectNodeData.Interface;
using LANNOLOR.Amelia.ProjectNodeData.SetupCommon;
using Microsoft.Practices.CompositeUI;

namespace LANNOLOR.Amelia.Tools.ReportingEngine.Example
{
    /// <summary>
    /// The host's part: the stand-in services of the application, filled from a model file.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// The project file path also serves as the database file path, with an Access database
        /// type. The "Base" scenario is both the base and the active scenario. The cast to
        /// ScenarioManager holds because DataSource creates a ScenarioManager in its constructor.
        /// </summary>
        public Host(string projectFilePath)
        {
            Tables = new DataTableContainer();
            Tables.Add(new SelectionTable());
            Tables.Add(new BookmarkTable());
            Setup = new SetupDataAccessor();
            Setup.Nodes["Description"] = new ProjectDescriptionData();
            ProjectFile = new ProjectFileOperations { ProjectFilePath = projectFilePath };
            ProjectFile.ProjectRootNodeData.ModuleData.DBType = DBTypes.AmeliaAccessDBtype;
            ProjectFile.ProjectRootNodeData.ModuleData.DBFilePath = projectFilePath;
            BaseScenario = new Scenario("Base", "Base") { IsActive = true };
            ScenarioManager scenarios = (ScenarioManager)Tables.DataSource.ScenarioManager;
            scenarios.BaseScenario = BaseScenario;
            scenarios.ActiveScenario = BaseScenario;
            Bookmarks = new MapBookmarkManager();
            MapView = new MapViewLayers(Bookmarks, 400, 300);
            Log = new LogService();
            UndoRedo = new UndoRedoManager();

            // The work item has a parent, so RootWorkItem resolves to that parent. The project
            // file and the bookmark manager therefore sit in the root's services, and the other
            // services sit in the child's own; a consumer must look for the first two on
            // RootWorkItem.
            WorkItem = new WorkItem(new WorkItem());
            WorkItem.RootWorkItem.Services.Add<IProjectFileOperations>(ProjectFile);
            WorkItem.RootWorkItem.Services.Add<IMapBookmarkManager>(Bookmarks);
            WorkItem.Services.Add<IDataTableContainer>(Tables);
            WorkItem.Services.Add<ISetupDataAccessor>(Setup);
            WorkItem.Services.Add<IMapViewLayers>(MapView);
            WorkItem.Services.Add<ILogService>(Log);
            WorkItem.Services.Add<IAmlUndoRedoManager>(UndoRedo);
        }

        public WorkItem WorkItem { get; private set; }
        public DataTableContainer Tables { get; private set; }
        public SetupDataAccessor Setup { get; private set; }
        public ProjectFileOperations ProjectFile { get; private set; }
        public Scenario BaseScenario { get; private set; }
        public MapBookmarkManager Bookmarks { get; private set; }
        public MapViewLayers MapView { get; private set; }
        public LogService Log { get; private set; }
        public UndoRedoManager UndoRedo { get; private set; }

        public SelectionTable Selections
        {
            get { return (SelectionTable)Tables["m_Selection"]; }
        }

        /// <summary>
        /// Loads a model file: a DataSet XML file with its inline schema. Each table is a model
        /// table keyed by its MUID, but m_Selection (SelectionName, TableName, MUID), Description
        /// (Title, Description) and Modules (one row of the Enable... flags).
        /// </summary>
        public static Host Load(string modelFile)
        {
            Host host = new Host(modelFile);
            DataSet dataSet = new DataSet();
            // ReadSchema takes the inline schema, so columns keep their declared types (double,
            // int, DateTime and so on) for AsDbType to map later.
            dataSet.ReadXml(modelFile, XmlReadMode.ReadSchema);
            foreach (DataTable table in dataSet.Tables)
            {
                switch (table.TableName)
                {
                    case "m_Selection":
                        foreach (DataRow row in table.Rows)
                        {
                            // Each row adds one member, and AddMember numbers the rows itself. The
                            // casts require all three cells to be non-null text.
                            host.Selections.AddMember((string)row["SelectionName"], (string)row["TableName"], (string)row["MUID"]);
                        }
                        break;
                    case "Description":
                        // Only the first row is read; a Description table without rows makes
                        // Rows[0] throw.
                        DataRow description = table.Rows[0];
                        // The as operator turns DBNull cells into null titles or descriptions
                        // instead of throwing.
                        host.Setup.Nodes["Description"] = new ProjectDescriptionData { Title = description["Title"] as string, Description = description["Description"] as string };
                        break;
                    case "Modules":
                        ProjectSimulationModule modules = new ProjectSimulationModule();
                        foreach (DataColumn column in table.Columns)
                        {
                            // Every column name must match a property of ProjectSimulationModule,
                            // or GetProperty returns null and SetValue throws. A flag is true only
                            // when the first row's cell is a boolean true; DBNull or a non-boolean
                            // value gives false.
                            typeof(ProjectSimulationModule).GetProperty(column.ColumnName).SetValue(modules, table.Rows[0][column] is bool && (bool)table.Rows[0][column]);
                        }
                        host.Setup.Nodes["Modules"] = modules;
                        break;
                    default:
                        // Every other name goes here, including msm_Node and msm_Catchment, which
                        // AddTable gives their own table types.
                        host.AddTable(table);
                        break;
                }
            }
            return host;
        }

        /// <summary>
        /// Adds a model table with the columns and rows of a data table; the nodes have a
        /// geometry, the catchments a polygon.
        /// </summary>
        public MUTable AddTable(DataTable table)
        {
            // msm_Node becomes a GeomTable, msm_Catchment a CatchmentTable, and any other name a
            // plain MUTable. Tables.Add replaces an existing table of the same name and links the
            // new table to the container.
            MUTable muTable = Tables.Add(table.TableName == "msm_Node" ? new GeomTable(table.TableName)
                : table.TableName == "msm_Catchment" ? new CatchmentTable() : new MUTable(table.TableName));
            foreach (DataColumn column in table.Columns)
            {
                muTable.Columns.Add(new ColumnDefinition(column.ColumnName, AsDbType(column.DataType)));
            }
            foreach (DataRow row in table.Rows)
            {
                // Values stay in column order, so the MUID column is part of the data as well.
                // DBNull becomes null, and everything else is written in the invariant culture:
                // 1.5 stays "1.5" rather than "1,5", which matches the invariant parsing when the
                // table is later filtered by an expression.
                string[] data = row.ItemArray.Select(v => v is DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture)).ToArray();
                // The table needs a MUID column with text in every row, or the cast throws.
                muTable.AddRow((string)row["MUID"], data);
            }
            return muTable;
        }

        /// <summary>
        /// Collapses numeric widths: float and decimal map to Double; short and long map to Int32.
        /// Bool maps to Boolean and DateTime to DateTime; any other type, such as byte or Guid,
        /// falls through to String.
        /// </summary>
        private static DbType AsDbType(Type type)
        {
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                return DbType.Double;
            }
            if (type == typeof(int) || type == typeof(short) || type == typeof(long))
            {
                return DbType.Int32;
            }
            if (type == typeof(DateTime))
            {
                return DbType.DateTime;
            }
            return type == typeof(bool) ? DbType.Boolean : DbType.String;
        }
    }
}
