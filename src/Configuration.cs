/*
 * Holds every setting needed to build one report as a tree of nested classes that is saved to and
 * loaded from XML. The file-name constructor loads a stored configuration through Helper.Read and
 * copies its sections, while WriteFile saves the current instance back to ConfigurationFileName.
 * Almost every report item derives from BaseObject, which supplies Enabled, Index, Name and Alias,
 * and each subtype overrides IsEmpty to decide whether it adds anything. ObjectsOrdered flattens
 * all sections into one list sorted by Index, and BaseTable.ColumnsOrdered does the same for
 * columns, first assigning indices to columns that have none. Members marked XmlIgnore are runtime
 * values that are rebuilt or set after loading instead of being stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using DevExpress.XtraCharts;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.Tools.ReportingEngine.Properties;
using LANNOLOR.Mike1D.Generic;

namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
    /// <summary>
    /// Contains configuration for the Reporting Engine used for generating a report
    /// </summary>
    [Serializable]
    public class Configuration : IConfiguration
    {
        /// <summary>
        /// ENUM: Move file flags
        /// </summary>
        internal enum MoveFileFlags
        {
            /// <summary>
            /// Bit values matching the Win32 MoveFileEx flags, so they can be combined with a
            /// bitwise OR; in this class only MOVEFILE_DELAY_UNTIL_REBOOT is passed, by
            /// TargetFileNameCurrent.
            /// </summary>
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008,
            MOVEFILE_CREATE_HARDLINK = 0x00000010,
            MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020
        }

        /// <summary>
        /// Moves or schedules the deletion of a file
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "MoveFileEx")]
        internal static extern bool MoveFileEx(string existingFileName, string newFileName, MoveFileFlags flags);

        /// <summary>
        /// ENUM: Configuration type
        /// </summary>
        public enum ConfigurationTypeEnum
        {
            AmeliaSystem,
            UserDefined
        }

        /// <summary>
        /// Gets the alternative holders.
        /// </summary>
        /// <value> The alternative holder names. </value>
        public static List<string> AlternativeGroupNames
        {
            // Builds a fresh list of seven group names on each read, so callers may change the
            // returned list without affecting later reads; ScenarioData and ScenarioDifference use
            // it to seed their GroupNames.
            get { return new List<string> { "Network", "HD boundaries", "Catchments", "2D overland", "Water quality", "RTC data", "LTS data" }; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Configuration"/> class
        /// </summary>
        public Configuration()
        {
            // Each new configuration gets its own Guid, an empty target file name (so
            // TargetFileNameCurrent falls back to a temporary file) and empty section lists;
            // ChartsEnabled, ImagesEnabled and CopyStyleFileToTarget keep the bool default of
            // false.
            Guid = Guid.NewGuid();
            Title = "MIKE URBAN report";
            ModelSummary = new ModelSummaryClass();
            TablesEnabled = true;
            ReportingStatusTables = new List<ReportingStatusTable>();
            ModelSetupTables = new List<BaseTable>();
            Results = new List<Result>();
            Joins = new List<Join>();
            Charts = new List<ChartDefinition>();
            Images = new List<ImageDefinition>();
            DynamicTables = new List<DynamicTableDefinition>();
            ScenarioDescription = new ScenarioDescriptionClass();
            UseStyle = true;
            StyleFileName = Predefinitions.DefaultStyle;
            TargetFileName = string.Empty;
            TargetFileNameKeepExisting = false;
            Name = Resources.ReportToolItemNameNewTemplate;
            Comment = string.Empty;
            ConfigurationFileName = string.Empty;
            ConfigurationType = ConfigurationTypeEnum.AmeliaSystem;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Configuration"/> class
        /// </summary>
        /// <param name="configurationType">Type of configuration</param>
        public Configuration(ConfigurationTypeEnum configurationType)
            : this()
        {
            // Runs after the parameterless constructor, so the result differs from a default
            // configuration only in its type.
            ConfigurationType = configurationType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Configuration"/> class
        /// </summary>
        /// <param name="fileName">File name</param>
        public Configuration(string fileName)
            : this()
        {
            // The parameterless constructor has already run, so any property not copied below
            // keeps its default: Guid stays newly generated, Title stays the default text and
            // DynamicTables stays an empty list. Section lists are taken over by reference from
            // the loaded object, not copied item by item.
            Configuration config = Helper.Read(fileName);
            ModelSummary = config.ModelSummary;
            ReportingStatusTables = config.ReportingStatusTables;
            TablesEnabled = config.TablesEnabled;
            ModelSetupTables = config.ModelSetupTables;
            Results = config.Results;
            Joins = config.Joins;
            ChartsEnabled = config.ChartsEnabled;
            Charts = config.Charts;
            ImagesEnabled = config.ImagesEnabled;
            Images = config.Images;
            ScenarioDescription = config.ScenarioDescription;
            UseStyle = config.UseStyle;
            StyleFileName = config.StyleFileName;
            CopyStyleFileToTarget = config.CopyStyleFileToTarget;
            TargetFileName = config.TargetFileName;
            TargetFileNameKeepExisting = config.TargetFileNameKeepExisting;
            Name = config.Name;
            Comment = config.Comment;
            // Taken from the argument instead of the loaded object because ConfigurationFileName
            // is XmlIgnore and never stored; setting it here lets a later WriteFile save to the
            // same file.
            ConfigurationFileName = fileName;
            ConfigurationType = config.ConfigurationType;
        }

        public string Title { get; set; }
        public Guid Guid { get; set; }
        public ConfigurationTypeEnum ConfigurationType { get; set; }
        public ModelSummaryClass ModelSummary { get; set; }
        public bool TablesEnabled { get; set; }
        public List<ReportingStatusTable> ReportingStatusTables { get; set; }
        public List<BaseTable> ModelSetupTables { get; set; }
        public List<Result> Results { get; set; }
        public List<Join> Joins { get; set; }
        public List<DynamicTableDefinition> DynamicTables { get; set; }
        public ScenarioDescriptionClass ScenarioDescription { get; set; }
        public bool ImagesEnabled { get; set; }
        public List<ImageDefinition> Images { get; set; }
        public bool ChartsEnabled { get; set; }
        public List<ChartDefinition> Charts { get; set; }
        public bool UseStyle { get; set; }
        public string StyleFileName { get; set; }
        public bool CopyStyleFileToTarget { get; set; }
        public string TargetFileName { get; set; }
        public bool TargetFileNameKeepExisting { get; set; }
        public string Name { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Not stored in the XML; the file-name constructor sets it, and WriteFile uses it as the
        /// target path, so a configuration built in memory needs it assigned before WriteFile is
        /// called.
        /// </summary>
        [XmlIgnore]
        public string ConfigurationFileName { get; set; }

        /// <summary>
        /// Gets the file name the report is written to
        /// </summary>
        [XmlIgnore]
        public string TargetFileNameCurrent
        {
            get
            {
                // Picks the output path: with no TargetFileName the report goes to a new temporary
                // file, otherwise TargetFileName is used as given or passed through
                // Helper.MakeUniquePath when TargetFileNameKeepExisting is set. Each read with an
                // empty TargetFileName produces a different random path, so callers should read it
                // once and keep the value.
                string fileName = TargetFileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    // Path.GetRandomFileName returns a random name with a three-letter extension,
                    // e.g. "k2mf0xqa.3bd", so the temp path plus that name becomes
                    // ".../k2mf0xqa.xml" after ChangeExtension below.
                    fileName = Path.GetTempPath() + Path.GetRandomFileName();
                    fileName = Path.ChangeExtension(fileName, "xml");
                    // A null new name together with MOVEFILE_DELAY_UNTIL_REBOOT asks Windows to
                    // delete the path at the next restart, so the temporary report does not stay
                    // on disk for good; the file is only registered here, not created.
                    MoveFileEx(fileName, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                }
                else if (TargetFileNameKeepExisting)
                {
                    // Splits the configured path into directory and file name for
                    // Helper.MakeUniquePath and returns its result in place of TargetFileName.
                    fileName = Helper.MakeUniquePath(Path.GetDirectoryName(fileName), Path.GetFileName(fileName));
                }
                return fileName;
            }
        }

        /// <summary>
        /// Gets an ordered collection of all the report objects
        /// </summary>
        public List<BaseObject> ObjectsOrdered
        {
            get
            {
                // Collects every report section into one list, ModelSummary first and
                // ScenarioDescription last, so sections can be handled in one pass; unlike
                // ColumnsOrdered it does not assign indices, so objects still at -1 sort ahead of
                // any positioned ones.
                List<BaseObject> objects = new List<BaseObject> { ModelSummary };
                objects.AddRange(ReportingStatusTables);
                objects.AddRange(ModelSetupTables);
                objects.AddRange(Joins);
                objects.AddRange(Results);
                objects.AddRange(DynamicTables);
                objects.AddRange(Charts);
                objects.AddRange(Images);
                objects.Add(ScenarioDescription);
                // OrderBy is a stable sort, so objects with equal Index, such as several left at
                // -1, keep the order in which they were added above.
                return objects.OrderBy(c => c.Index).ToList();
            }
        }

        /// <summary>
        /// Creates a user defined copy of the configuration
        /// </summary>
        public Configuration Clone()
        {
            // Built through the UserDefined constructor, so the copy gets a new Guid and is user
            // defined whatever the source type was. ModelSummary and ScenarioDescription go
            // through their copy constructors, and Name is formatted from a resource pattern with
            // the source name. Settings not set here, such as ChartsEnabled, ImagesEnabled, style
            // and target file, keep the constructor defaults.
            Configuration config = new Configuration(ConfigurationTypeEnum.UserDefined)
            {
                ModelSummary = new ModelSummaryClass(ModelSummary),
                TablesEnabled = TablesEnabled,
                ScenarioDescription = new ScenarioDescriptionClass(ScenarioDescription),
                Name = string.Format(Resources.ReportToolItemNameCopyPattern, Name),
                Comment = Comment
            };
            // The new lists receive the same item objects as the source lists, so editing a table,
            // join, chart or image in the copy also changes it in the original; only list
            // membership is independent.
            config.ReportingStatusTables.AddRange(ReportingStatusTables);
            config.ModelSetupTables.AddRange(ModelSetupTables);
            config.Results.AddRange(Results);
            config.Joins.AddRange(Joins);
            config.Charts.AddRange(Charts);
            config.Images.AddRange(Images);
            return config;
        }

        /// <summary>
        /// Writes the configuration to its file
        /// </summary>
        public void WriteFile()
        {
            // Hands this instance and ConfigurationFileName to Helper.Write; with an empty
            // ConfigurationFileName the path given to Helper.Write is empty.
            Helper.Write(ConfigurationFileName, this);
        }

        /// <summary>
        /// Struct: KeyValuePair2 (Key, Value)
        /// </summary>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <typeparam name="TValue">value type</typeparam>
        [Serializable]
        [XmlType(TypeName = "KeyValuePair2")]
        public struct KeyValuePair2<TKey, TValue>
        {
            /// <summary>
            /// A mutable struct with settable Key and Value so XmlSerializer can write and read the
            /// pairs, which it cannot do with the read-only properties of
            /// System.Collections.Generic.KeyValuePair. Chaining to this() zeroes the struct before
            /// the auto-properties are set, as the language requires.
            /// </summary>
            public KeyValuePair2(TKey key, TValue val)
                : this()
            {
                Key = key;
                Value = val;
            }

            public TKey Key { get; set; }
            public TValue Value { get; set; }
        }

        /// <summary>
        /// A base object
        /// </summary>
        [Serializable]
        public class BaseObject
        {
            /// <summary>
            /// New objects start enabled, with empty names and an Index of -1.
            /// </summary>
            public BaseObject()
            {
                Enabled = true;
                Index = -1;//-1 means the index should be updated when ordered
                Name = string.Empty;
                Alias = string.Empty;
            }

            /// <summary>
            /// Keeps the Index of -1 and empty Alias from the parameterless constructor and only
            /// replaces Enabled and Name.
            /// </summary>
            public BaseObject(string name, bool enabled)
                : this()
            {
                Enabled = enabled;
                Name = name;
            }

            /// <summary>
            /// Gets or sets value indicating whether the object is enabled
            /// </summary>
            public bool Enabled { get; set; }

            /// <summary>
            /// Gets or sets sorting index
            /// </summary>
            public int Index { get; set; }

            /// <summary>
            /// Gets or sets internal name (MIKE ZERO Id)
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets display name (description)
            /// </summary>
            public string Alias { get; set; }

            /// <summary>
            /// Gets a value indicating whether the object is empty
            /// </summary>
            public virtual bool IsEmpty()
            {
                // The base rule: an object counts as empty exactly when it is disabled; subclasses
                // add their own content checks on top.
                return !Enabled;
            }
        }

        /// <summary>
        /// ModelSummary parameters
        /// </summary>
        [Serializable]
        public class ModelSummaryClass : BaseObject
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ModelSummaryClass"/> class
            /// </summary>
            public ModelSummaryClass()
            {
                // Every part of the summary starts switched on except the module list, which
                // GetItems adds only when ProjectModulesEnabled is true and a module list is
                // supplied.
                Name = "Description";
                Enabled = true;
                DateEnabled = true;
                ProjectFilePath = string.Empty;
                ProjectFilePathEnabled = true;
                ProjectDB = string.Empty;
                ProjectDBEnabled = true;
                ProjectTitle = string.Empty;
                ProjectTitleEnabled = true;
                ProjectDescription = string.Empty;
                ProjectDescriptionEnabled = true;
                ProjectModulesEnabled = false;
                ScenarioName = string.Empty;
                ScenarioNameEnabled = true;
                Comment = string.Empty;
                CommentEnabled = true;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="ModelSummaryClass"/> class
            /// </summary>
            /// <param name="description"></param>
            public ModelSummaryClass(ModelSummaryClass description)
                : this()
            {
                // Copies the values and enable flags one by one; Index and Alias are not copied
                // and keep the defaults from this(), so a cloned summary starts with Index -1.
                Name = description.Name;
                Enabled = description.Enabled;
                DateEnabled = description.DateEnabled;
                ProjectFilePath = description.ProjectFilePath;
                ProjectFilePathEnabled = description.ProjectFilePathEnabled;
                ProjectDB = description.ProjectDB;
                ProjectDBEnabled = description.ProjectDBEnabled;
                ProjectTitle = description.ProjectTitle;
                ProjectTitleEnabled = description.ProjectTitleEnabled;
                ProjectDescription = description.ProjectDescription;
                ProjectDescriptionEnabled = description.ProjectDescriptionEnabled;
                ProjectModulesEnabled = description.ProjectModulesEnabled;
                ScenarioName = description.ScenarioName;
                ScenarioNameEnabled = description.ScenarioNameEnabled;
                Comment = description.Comment;
                CommentEnabled = description.CommentEnabled;
            }
            /// <summary>
            /// Evaluated at each read, so the date in a report is the moment GetItems runs; being
            /// XmlIgnore, it is never stored.
            /// </summary>
            [XmlIgnore]
            public DateTime Date => DateTime.Now;
            public bool DateEnabled { get; set; }
            /// <summary>
            /// This and the other XmlIgnore strings below are not stored in the file; only their
            /// Enabled flags and the Comment text are kept, so the values must be filled in at
            /// runtime before GetItems is called.
            /// </summary>
            [XmlIgnore]
            public string ProjectFilePath { get; set; }
            public bool ProjectFilePathEnabled { get; set; }
            [XmlIgnore]
            public string ProjectDB { get; set; }
            public bool ProjectDBEnabled { get; set; }
            [XmlIgnore]
            public string ProjectTitle { get; set; }
            public bool ProjectTitleEnabled { get; set; }
            [XmlIgnore]
            public string ProjectDescription { get; set; }
            public bool ProjectDescriptionEnabled { get; set; }
            public bool ProjectModulesEnabled { get; set; }
            [XmlIgnore]
            public string ScenarioName { get; set; }
            public bool ScenarioNameEnabled { get; set; }
            public string Comment { get; set; }
            public bool CommentEnabled { get; set; }

            /// <summary>
            /// Gets a collection of qualities and values
            /// </summary>
            /// <param name="modules">Modules with qualities and values</param>
            public List<KeyValuePair<string, object>> GetItems(List<KeyValuePair<string, object>> modules)
            {
                // Builds the summary rows in a fixed order: date, project file path, database,
                // title, description, modules, scenario name, comment. A disabled part is left out
                // entirely instead of being added with an empty value.
                List<KeyValuePair<string, object>> items = new List<KeyValuePair<string, object>>();
                if (DateEnabled)
                {
                    // The "o" round-trip format gives ISO 8601 text with fractional seconds and
                    // the local offset, for example "2024-01-31T14:05:09.1234567+01:00".
                    items.Add(new KeyValuePair<string, object>(Resources.ReportToolModelDescriptionDate, Date.ToString("o")));
                }
                if (ProjectFilePathEnabled)
                {
                    items.Add(new KeyValuePair<string, object>(Resources.ReportToolModelDescriptionProjectFilePath, ProjectFilePath));
                }
                if (ProjectDBEnabled)
                {
                    items.Add(new KeyValuePair<string, object>(Resources.ReportToolModelDescriptionProjectDB, ProjectDB));
                }
                if (ProjectTitleEnabled)
                {
                    items.Add(new KeyValuePair<string, object>("Project title", ProjectTitle));
                }
                if (ProjectDescriptionEnabled)
                {
                    items.Add(new KeyValuePair<string, object>("Project description", ProjectDescription));
                }
                // Module pairs are inserted as given, between the project description and the
                // active scenario; a null list with the flag set adds nothing.
                if (ProjectModulesEnabled && modules != null)
                {
                    items.AddRange(modules);
                }
                if (ScenarioNameEnabled)
                {
                    items.Add(new KeyValuePair<string, object>("Active scenario", ScenarioName));
                }
                if (CommentEnabled)
                {
                    items.Add(new KeyValuePair<string, object>(Resources.ReportToolModelDescriptionComment, Comment));
                }
                return items;
            }
            /// <summary>
            /// Gets value indicating whether the object is empty
            /// </summary>
            public override bool IsEmpty()
            {
                // The summary is empty when it is disabled or when every part flag is off; for
                // example Enabled true with all eight flags false gives true, while switching on
                // only CommentEnabled gives false.
                return !(Enabled && (DateEnabled || ProjectFilePathEnabled || ProjectDBEnabled || ProjectTitleEnabled || ProjectDescriptionEnabled || ProjectModulesEnabled || ScenarioNameEnabled || CommentEnabled));
            }
        }

        /// <summary>
        /// An extra column
        /// </summary>
        [Serializable]
        public class ExtraColumn : BaseObject
        {
            /// <summary>
            /// Backing field shared by ColumnType and ColumnTypeName, so either property reads and
            /// writes the same type.
            /// </summary>
            Type _columnType;

            public ExtraColumn()
            {
                // Both constructors start the column as typed object with an empty expression.
                ColumnType = typeof(object);
                Expression = string.Empty;
            }

            public ExtraColumn(string name, bool enabled)
                : base(name, enabled)
            {
                ColumnType = typeof(object);
                Expression = string.Empty;
            }

            public string Expression { get; set; }
            [XmlIgnore]
            public Type ColumnType
            {
                get { return _columnType; }
                // Stores the type and then assigns ColumnTypeName, which resolves the
                // assembly-qualified name back through Type.GetType; a null value makes
                // AssemblyQualifiedName throw NullReferenceException.
                set
                {
                    _columnType = value;
                    ColumnTypeName = value.AssemblyQualifiedName;
                }
            }

            /// <summary>
            /// The stored form of ColumnType, since ColumnType itself is XmlIgnore; on load the
            /// assembly-qualified name is resolved back to a Type. Type.GetType returns null for a
            /// name it cannot resolve, which leaves ColumnType null.
            /// </summary>
            public string ColumnTypeName
            {
                get { return _columnType.AssemblyQualifiedName; }
                set { _columnType = Type.GetType(value); }
            }
        }

        /// <summary>
        /// Configuration is serialized in this form
        /// </summary>
        [Serializable]
        public class BaseTable : BaseObject
        {
            public BaseTable()
            {
                // Statistics starts with all five aggregations on, so IsSummary is true for a new
                // table until they are switched off, for example with Statistics.SetAll(false).
                Columns = new List<BaseObject>();
                ExtraColumns = new List<ExtraColumn>();
                ValuesHighlighted = new List<ValueHighlighted>();
                ExpressionEnabled = false;
                Expression = string.Empty;
                Selections = new List<Selection>();
                Statistics = new Statistics();
                DescriptionEnabled = false;
                Description = string.Empty;
            }

            public BaseTable(IMUTable table)
                : this()
            {
                // Creates one enabled column per table column, in table order, named by its Field;
                // these columns keep Index -1 until ColumnsOrdered assigns positions.
                Name = table.TableName;
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    Columns.Add(new BaseObject(table.Columns[c].Field, true));
                }
            }

            public BaseTable(IMUTable table, IEnumerable<string> muids)
                : this(table)
            {
                // Wraps the given ids in a single enabled Selection; MUIDList is XmlIgnore, so
                // these ids are not stored when the configuration is saved.
                Selection selection = new Selection();
                selection.MUIDList.AddRange(muids);
                Selections.Add(selection);
            }
            public List<BaseObject> Columns { get; set; }
            public List<ExtraColumn> ExtraColumns { get; set; }
            public List<ValueHighlighted> ValuesHighlighted { get; set; }
            public bool ExpressionEnabled { get; set; }
            public string Expression { get; set; }
            public List<Selection> Selections { get; set; }
            public Statistics Statistics { get; set; }
            public bool DescriptionEnabled { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Gets value indicating whether the table defined as summary or not
            /// </summary>
            public bool IsSummary => !Statistics.IsEmpty;

            /// <summary>
            /// Gets an ordered collection of all the columns and extra columns
            /// </summary>
            public List<BaseObject> ColumnsOrdered
            {
                // This getter writes Index values back into the columns, so reading it once fixes
                // the positions of previously unplaced columns for later reads and for saving.
                get
                {
                    //updating index if it was not already defined before
                    for (int i = 0; i < Columns.Count; i++)
                    {
                        // Each unplaced column takes the count of already placed columns and extra
                        // columns as its position, so it goes after them. Example: three columns
                        // all at -1 and no placed extras get 0, 1 and 2 in turn, because each
                        // assignment raises the count for the next one. With columns at 5 and -1,
                        // the second gets 1.
                        if (Columns[i].Index < 0)
                        {
                            //Placing at the end of final table as default
                            Columns[i].Index = Columns.Count(c => c.Index > -1) + ExtraColumns.Count(c => c.Index > -1);
                        }
                    }
                    //updating index if it was not already defined before
                    for (int i = 0; i < ExtraColumns.Count; i++)
                    {
                        // Unplaced extra columns go after all regular columns by position in their
                        // list, e.g. with three columns the extras get 3 and 4; this may equal an
                        // index already used, which the stable sort below resolves.
                        if (ExtraColumns[i].Index < 0)
                        {
                            //Placing at the end of final table as default
                            ExtraColumns[i].Index = Columns.Count + i;
                        }
                    }

                    List<BaseObject> columns = new List<BaseObject>();
                    columns.AddRange(Columns);
                    columns.AddRange(ExtraColumns);
                    // OrderBy is stable, so columns with equal Index keep the regular-before-extra
                    // order in which they were added.
                    return columns.OrderBy(c => c.Index).ToList();
                }
            }

            /// <summary>
            /// Gets a value indicating whether the object is empty
            /// </summary>
            public override bool IsEmpty()
            {
                // A table is empty when disabled or when no regular column is enabled; extra
                // columns are not counted, so a table with only extra columns enabled is still
                // empty.
                return (base.IsEmpty() || GetEnabledColumns().Count == 0);
            }

            /// <summary>
            /// Updates list of user defined columns
            /// </summary>
            public virtual void UpdateUserDefinedColumns(IMUTable table, bool useTableName = false)
            {
                // Adds each user-defined column of the table that is not yet listed, enabled and
                // with Index -1; existing columns are never removed or changed here, so repeated
                // calls only add new user-defined fields.
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    IColumnDefinition column = table.Columns[i];
                    if (column.IsUserDefined)
                    {
                        // With useTableName set the column name gets the table name as a prefix,
                        // so table "T" with field "F" gives "T_F"; otherwise the field name "F" is
                        // used as is.
                        string columnName = useTableName ? string.Format("{0}_{1}", table.TableName, column.Field) : column.Field;
                        // Matching is by exact name, so a column that is already present, enabled
                        // or not, is not added a second time.
                        if (Columns.Find(c => c.Name == columnName) == null)
                        {
                            Columns.Add(new BaseObject(columnName, true));
                        }
                    }
                }
            }
            /// <summary>
            /// Gets a list of enabled columns
            /// </summary>
            /// <returns>A list of colums</returns>
            public List<BaseObject> GetEnabledColumns()
            {
                // Keeps the list order of Columns, not the Index order that ColumnsOrdered
                // produces.
                return Columns.Where(c => c.Enabled).ToList();
            }

            /// <summary>
            /// Gets an ordered collection of enabled selections
            /// </summary>
            public List<Selection> GetEnabledSelections()
            {
                // Keeps the stored order of Selections; disabled selections are filtered out.
                return Selections.Where(s => s.Enabled).ToList();
            }

            /// <summary>
            /// Gets a list of enabled groups
            /// </summary>
            public List<BaseObject> GetEnabledGroups()
            {
                // A table that is not a summary has no grouping, so an empty list is returned even
                // if Statistics.Groups holds enabled entries.
                return !IsSummary ? new List<BaseObject>() : Statistics.Groups.Where(s => s.Enabled).ToList();
            }

            /// <summary>
            /// Non-generic comparer for sorts such as ArrayList.Sort that compares BaseObjects by
            /// Index in ascending order.
            /// </summary>
            public class BaseObjectSorter : IComparer
            {
                /// <summary>
                /// Compares the index between two base objects
                /// </summary>
                public int Compare(object x, object y)
                {
                    BaseObject baseObject1 = x as BaseObject;
                    BaseObject baseObject2 = y as BaseObject;
                    // Any argument that is not a BaseObject, including null, compares as equal to
                    // the other, so such items are not moved relative to each other by this
                    // comparer.
                    if (baseObject1 == null || baseObject2 == null)
                    {
                        return 0;
                    }
                    return baseObject1.Index.CompareTo(baseObject2.Index);
                }
            }
        }

        /// <summary>
        /// Statistics
        /// </summary>
        [Serializable]
        public class Statistics
        {
            /// <summary>
            /// All five aggregations start on, which makes IsEmpty false and any owning table a
            /// summary by default.
            /// </summary>
            public Statistics()
            {
                Groups = new List<BaseObject>();
                Count = true;
                Sum = true;
                Min = true;
                Max = true;
                Average = true;
            }
            public List<BaseObject> Groups { get; set; }
            public bool Count { get; set; }
            public bool Sum { get; set; }
            public bool Min { get; set; }
            public bool Max { get; set; }
            public bool Average { get; set; }

            /// <summary>
            /// Gets value indicating whether no statistics element is enabled
            /// </summary>
            public bool IsEmpty => !(Count || Sum || Min || Max || Average);

            /// <summary>
            /// Sets an enable value on all the statistics elements
            /// </summary>
            public void SetAll(bool b)
            {
                // Switches all five aggregations at once; SetAll(false) makes IsEmpty true and so
                // turns the owning table's IsSummary off.
                Count = b;
                Sum = b;
                Min = b;
                Max = b;
                Average = b;
            }
        }

        /// <summary>
        /// An aggregation element
        /// </summary>
        public enum AggregationEnum
        {
            Count,
            Sum,
            Min,
            Max,
            Average
        }

        /// <summary>
        /// Selections in a Result
        /// </summary>
        [Serializable]
        public class Selection : BaseObject
        {
            public Selection()
            {
                // The id list is created once here and cannot be replaced from outside because of
                // the private setter; callers add ids to the existing list, as the BaseTable
                // constructor does.
                MUIDList = new List<string>();
            }

            /// <summary>
            /// Gets muids
            /// </summary>
            [XmlIgnore]
            public List<string> MUIDList { get; private set; }
        }

        /// <summary>
        /// A result
        /// </summary>
        [Serializable]
        public class Result : BaseTable
        {
            public Result()
            {
                // Adds quantity and location lists on top of the table setup; the BaseTable
                // parameterless constructor has already run, so columns, statistics and selections
                // are set up too.
                Quantities = new List<BaseObject>();
                Locations = new List<Location>();
            }

            public Result(ResultEntity result)
                : this()
            {
                // Copies the result name and turns each quantity into an enabled BaseObject named
                // by its Id with its Description as Alias; Locations stays empty.
                Name = result.Name;
                BaseObject quantity;
                foreach (IQuantity q in result.Quantities)
                {
                    quantity = new BaseObject(q.Id, true)
                    {
                        Alias = q.Description,
                    };
                    Quantities.Add(quantity);
                }
            }
            public List<BaseObject> Quantities { get; set; }
            public List<Location> Locations { get; set; }

            /// <summary>
            /// Gets a list of locations with a specific item type
            /// </summary>
            /// <param name="type">The item type</param>
            /// <returns>A list of locations</returns>
            public List<Location> GetLocations(ItemTypeEnum type)
            {
                // Returns a new list of the locations whose LocationType equals the given type, in
                // stored order; disabled locations are included, and no match gives an empty list.
                List<Location> locations = new List<Location>();
                foreach (Location location in Locations)
                {
                    if (location.LocationType == type)
                    {
                        locations.Add(location);
                    }
                }
                return locations;
            }
        }

        /// <summary>
        /// A location
        /// </summary>
        [Serializable]
        public class Location : BaseObject
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Location"/> class
            /// </summary>
            public Location()
            {
                // A location created without arguments is of the Global item type, enabled, with
                // an empty name.
                LocationType = ItemTypeEnum.Global;
            }

            public Location(string name, ItemTypeEnum type, bool enabled)
                : base(name, enabled)
            {
                LocationType = type;
            }

            public ItemTypeEnum LocationType { get; set; }
        }

        /// <summary>
        /// ENUM: JoinTypeEnum
        /// </summary>
        public enum JoinTypeEnum
        {
            ToTable,
            ToResult
        }

        /// <summary>
        /// A join
        /// </summary>
        [Serializable]
        public class Join : BaseTable
        {
            public Join()
            {
                // A new join starts with the resource name for new joins, empty table and field
                // names on both sides, and joins to a table rather than to a result.
                Name = Resources.ReportToolItemNameNewJoin;
                FromTable = string.Empty;
                FromField = string.Empty;
                ToTable = string.Empty;
                ToField = string.Empty;
                JoinType = JoinTypeEnum.ToTable;
            }
            public string FromTable { get; set; }
            public string FromField { get; set; }
            public string ToTable { get; set; }
            public string ToField { get; set; }
            public JoinTypeEnum JoinType { get; set; }
        }

        /// <summary>
        /// ENUM: Value highlighted comparer
        /// </summary>
        public enum ValueHighlightedComparerEnum
        {
            LessThan,
            LessThanEqualTo,
            EqualTo,
            GreaterThanEqualTo,
            GreaterThan,
            NotEqualTo,
            Contains,
            ContainsNot
        };

        /// <summary>
        /// ENUM: Value highlighted type
        /// </summary>
        public enum ValueHighlightedTypeEnum
        {
            Highlight,
            Good,
            Critical
        }

        /// <summary>
        /// Filter for highlighting cells
        /// </summary>
        [Serializable]
        public class ValueHighlighted : BaseObject
        {
            public ValueHighlighted()
            {
                // A new highlight rule applies to the table, tests for equality and uses the plain
                // highlight style; Value stays null until it is set.
                IsTableEffect = true;
                ValueHighlightedComparer = ValueHighlightedComparerEnum.EqualTo;
                ValueHighlightedType = ValueHighlightedTypeEnum.Highlight;
            }
            public bool IsTableEffect { get; set; }
            public object Value { get; set; }
            public ValueHighlightedTypeEnum ValueHighlightedType { get; set; }
            public ValueHighlightedComparerEnum ValueHighlightedComparer { get; set; }
        }

        /// <summary>
        /// Base class for both image and chart definition
        /// </summary>
        [Serializable]
        public abstract class ImageDefinitionBase : BaseObject
        {
            protected ImageDefinitionBase()
            {
                // Shared defaults for images and charts: resource name for a new image, title and
                // description hidden, 100 by 100 size. ChartDefinition overrides name and size
                // after this constructor has run.
                Name = Resources.ReportToolItemNameNewImage;
                NameEnabled = false;
                DescriptionEnabled = false;
                Description = string.Empty;
                Width = 100;
                Height = 100;
            }
            public bool NameEnabled { get; set; }
            public bool DescriptionEnabled { get; set; }
            public string Description { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        /// <summary>
        /// ENUM: Image source types
        /// </summary>
        public enum ImageSourceTypeEnum
        {
            File,
            Map,
            ResultMap
        }

        /// <summary>
        /// Image definition
        /// </summary>
        [Serializable]
        public class ImageDefinition : ImageDefinitionBase
        {
            public ImageDefinition()
            {
                // A new image is read from a file path, has no bookmark, and has automatic width
                // and height switched on.
                ImageSourceType = ImageSourceTypeEnum.File;
                ImagePath = string.Empty;
                BookmarkEnabled = false;
                Bookmark = string.Empty;
                AutoWidth = true;
                AutoHeight = true;
            }
            public ImageSourceTypeEnum ImageSourceType { get; set; }
            public string ImagePath { get; set; }
            public bool BookmarkEnabled { get; set; }
            public string Bookmark { get; set; }
            public bool AutoWidth { get; set; }
            public bool AutoHeight { get; set; }
        }

        /// <summary>
        /// Chart definition
        /// </summary>
        [Serializable]
        public class ChartDefinition : ImageDefinitionBase
        {
            public ChartDefinition()
            {
                // Runs after the ImageDefinitionBase constructor, so the chart resource name and
                // the 500 by 300 size replace the image defaults.
                Name = Resources.ReportToolItemNameNewChart;
                Width = 500;
                Height = 300;
                Series = new List<ChartSeries>();
                ChartDefinitionString = string.Empty;
                // Every chart definition creates its own chart control; it is XmlIgnore, so the
                // chart layout is kept through ChartDefinitionString instead.
                Chart = new ChartControl();
            }
            public List<ChartSeries> Series { get; set; }
            public string ChartDefinitionString { get; set; }

            /// <summary>
            /// Gets or sets chart control
            /// </summary>
            [XmlIgnore]
            public ChartControl Chart { get; set; }

            /// <summary>
            /// Reads definition stream
            /// </summary>
            public Stream ReadDefinitionStream()
            {
                // Returns a new in-memory stream over the UTF-8 bytes of the stored definition; a
                // null definition gives an empty stream instead of an exception. The caller owns
                // and disposes the stream.
                return new MemoryStream(Encoding.UTF8.GetBytes(ChartDefinitionString ?? string.Empty));
            }

            /// <summary>
            /// Writes definition stream
            /// </summary>
            /// <param name="stream">Definition stream</param>
            public void WriteDefinitionStream(Stream stream)
            {
                // Rewinds first so a stream the chart layout was just written to is read from its
                // start; this needs a seekable stream.
                stream.Position = 0;
                // The reader is not disposed, which would also close the stream, so the caller's
                // stream stays open. The reader detects a byte order mark and otherwise reads
                // UTF-8, matching ReadDefinitionStream.
                StreamReader sr = new StreamReader(stream);
                ChartDefinitionString = sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Series in a Chart
        /// </summary>
        [Serializable]
        public class ChartSeries : BaseObject
        {
            public ChartSeries()
            {
                FileName = string.Empty;
                Location = string.Empty;
                Item = string.Empty;
            }
            public string FileName { get; set; }
            public string Location { get; set; }
            public string Item { get; set; }
        }

        /// <summary>
        /// Dynamic table definition
        /// </summary>
        public class DynamicTableDefinition : BaseObject
        {
            public DynamicTableDefinition()
            {
                // Enabled is already true from BaseObject; DataTable stays null until it is
                // assigned.
                Enabled = true;
                Description = string.Empty;
            }
            public DataTable DataTable { get; set; }
            public bool DescriptionEnabled { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Scenario description
        /// </summary>
        [Serializable]
        public class ScenarioDescriptionClass : BaseObject
        {
            public ScenarioDescriptionClass()
            {
                // The scenario description is off by default, so it is empty and does not count
                // for WouldClearUndoRedoBuffer until switched on.
                Enabled = false;
            }

            public ScenarioDescriptionClass(ScenarioDescriptionClass scenario)
            {
                // Copies the flags but takes Data and Differences by reference, so a clone and its
                // source share the same scenario and alternative lists. Name, Alias and Index are
                // not copied and keep the BaseObject defaults, with Index -1.
                Enabled = scenario.Enabled;
                ScenarioHierarchyEnabled = scenario.ScenarioHierarchyEnabled;
                AlternativeHierarchyEnabled = scenario.AlternativeHierarchyEnabled;
                Data = scenario.Data;
                Differences = scenario.Differences;
            }
            public bool ScenarioHierarchyEnabled { get; set; }
            public bool AlternativeHierarchyEnabled { get; set; }
            public Data Data { get; set; }
            public Differences Differences { get; set; }
            public bool WouldClearUndoRedoBuffer
            {
                get
                {
                    // A disabled description is false at once; otherwise this expects Differences
                    // and both of its lists to be set, as AddDefault ensures, and is true when any
                    // scenario or alternative difference is enabled.
                    if (!Enabled) return false;
                    return Differences.ScenarioList.Any(s => s.Enabled) || Differences.AlternativeList.Any(a => a.Enabled);
                }
            }

            /// <summary>
            /// Checks if this is an empty description which means no
            /// data loaded and no differences checked
            /// </summary>
            public override bool IsEmpty()
            {
                // Checks run from cheapest to deepest and stop at the first sign of content:
                // disabled means empty, either hierarchy flag means not empty, then any enabled
                // data entry, then any enabled difference entry.
                if (!Enabled) return true;

                // Either hierarchy option alone is enough content, even when no data or difference
                // entry is enabled.
                if (ScenarioHierarchyEnabled || AlternativeHierarchyEnabled) return false;

                // check data
                if (Data != null && Data.ScenarioList != null)
                {
                    if (Data.ScenarioList.Any(s => s.Enabled)) return false;
                }
                if (Data != null && Data.AlternativeList != null)
                {
                    if (Data.AlternativeList.Any(a => a.Enabled)) return false;
                }

                // check differences
                if (Differences != null && Differences.ScenarioList != null)
                {
                    if (Differences.ScenarioList.Any(s => s.Enabled)) return false;
                }
                if (Differences != null && Differences.AlternativeList != null)
                {
                    if (Differences.AlternativeList.Any(a => a.Enabled)) return false;
                }
                return true;
            }

            /// <summary>
            /// Adds default objects if configuration does not already contain them
            /// </summary>
            public void AddDefault()
            {
                // Each of the four lists is filled with one default entry only when it is null or
                // empty; lists that already hold entries are left unchanged. For a new
                // description, Data is created by the first call and reused by the second, and the
                // same holds for Differences.
                if (Data == null || Data.ScenarioList == null || !Data.ScenarioList.Any()) AddScenarioData();
                if (Data == null || Data.AlternativeList == null || !Data.AlternativeList.Any()) AddAlternativeData();
                if (Differences == null || Differences.ScenarioList == null || !Differences.ScenarioList.Any()) AddScenarioDifference();
                if (Differences == null || Differences.AlternativeList == null || !Differences.AlternativeList.Any()) AddAlternativeDifference();
            }

            /// <summary>
            /// Adds an ScenarioData item
            /// </summary>
            public void AddScenarioData()
            {
                // Creates missing containers before adding, so this can be called on a description
                // without Data; each call appends one more entry, with all seven group names
                // switched on.
                if (Data == null) Data = new Data();
                if (Data.ScenarioList == null) Data.ScenarioList = new List<ScenarioData>();
                Data.ScenarioList.Add(new ScenarioData(true));
            }
            /// <summary>
            /// Adds an AlternativeData item
            /// </summary>
            public void AddAlternativeData()
            {
                // Appends an alternative entry with empty name and group name; like the other Add
                // methods it creates Data and the list when they are missing.
                if (Data == null) Data = new Data();
                if (Data.AlternativeList == null) Data.AlternativeList = new List<AlternativeData>();
                Data.AlternativeList.Add(new AlternativeData());
            }

            /// <summary>
            /// Adds an ScenarioDifference item
            /// </summary>
            public void AddScenarioDifference()
            {
                // Appends one scenario difference with all seven groups switched on, creating
                // Differences and its list first when they are missing.
                if (Differences == null) Differences = new Differences();
                if (Differences.ScenarioList == null) Differences.ScenarioList = new List<ScenarioDifference>();
                Differences.ScenarioList.Add(new ScenarioDifference(true));
            }

            /// <summary>
            /// Adds an AlternativeDifference item
            /// </summary>
            public void AddAlternativeDifference()
            {
                // Appends an alternative difference with empty names and group name, creating the
                // containers when they are missing.
                if (Differences == null) Differences = new Differences();
                if (Differences.AlternativeList == null) Differences.AlternativeList = new List<AlternativeDifference>();
                Differences.AlternativeList.Add(new AlternativeDifference());
            }
        }

        /// <summary>
        /// Data
        /// </summary>
        [Serializable]
        public class Data
        {
            public List<ScenarioData> ScenarioList { get; set; }
            public List<AlternativeData> AlternativeList { get; set; }
        }

        #region Scenario description internal classes

        /// <summary>
        /// Scenario base
        /// </summary>
        [Serializable]
        public class ScenarioBase
        {
            public bool Enabled { get; set; }
            public bool CommentEnabled { get; set; }
        }

        /// <summary>
        /// Comparing data base
        /// </summary>
        [Serializable]
        public class DataBase : ScenarioBase
        {
            public DataBase()
            {
                Name = string.Empty;
            }
            public string Name { get; set; }
        }

        /// <summary>
        /// Scenario Data
        /// </summary>
        [Serializable]
        public class ScenarioData : DataBase
        {
            public ScenarioData()
            {
                // The parameterless constructor, used when loading, leaves the group list empty so
                // stored entries are not mixed with defaults.
                GroupNames = new List<KeyValuePair2<string, bool>>();
            }
            public ScenarioData(bool addGroups)
                : this()
            {
                // With addGroups set, one entry per name from AlternativeGroupNames is added, each
                // switched on, in the order of that list.
                if (addGroups)
                {
                    foreach (string groupName in AlternativeGroupNames)
                    {
                        GroupNames.Add(new KeyValuePair2<string, bool>(groupName, true));
                    }
                }
            }
            public List<KeyValuePair2<string, bool>> GroupNames { get; set; }

            /// <summary>
            /// Sets the value for a group
            /// </summary>
            public void SetGroup(string name, bool value)
            {
                // Updates every entry whose key equals the name, so duplicate keys are all
                // changed; an unknown name changes nothing and adds no entry.
                for (int i = 0; i < GroupNames.Count; i++)
                {
                    KeyValuePair2<string, bool> group = GroupNames[i];
                    if (group.Key == name)
                    {
                        // The list indexer returns a copy of the struct, so setting Value on it
                        // would not reach the list; the entry is replaced with a new pair instead.
                        GroupNames[i] = new KeyValuePair2<string, bool>(GroupNames[i].Key, value);
                    }
                }
            }

            /// <summary>
            /// Sets the value for all groups
            /// </summary>
            public void SetAllGroups(bool value)
            {
                // Replaces every entry with the same key and the new value; the list length and
                // order stay the same.
                for (int i = 0; i < GroupNames.Count; i++)
                {
                    GroupNames[i] = new KeyValuePair2<string, bool>(GroupNames[i].Key, value);
                }
            }
        }

        /// <summary>
        /// Alternative Data
        /// </summary>
        [Serializable]
        public class AlternativeData : DataBase
        {
            public AlternativeData()
            {
                GroupName = string.Empty;
            }
            public string GroupName { get; set; }
        }

        /// <summary>
        /// Differences
        /// </summary>
        [Serializable]
        public class Differences
        {
            public List<ScenarioDifference> ScenarioList { get; set; }
            public List<AlternativeDifference> AlternativeList { get; set; }
        }

        /// <summary>
        /// Difference base
        /// </summary>
        [Serializable]
        public class DifferenceBase : ScenarioBase
        {
            /// <summary>
            /// Both scenario or alternative names being compared start empty; the three option
            /// flags start false.
            /// </summary>
            public DifferenceBase()
            {
                Name1 = string.Empty;
                Name2 = string.Empty;
            }
            public string Name1 { get; set; }
            public string Name2 { get; set; }
            public bool ChangedValuesOnly { get; set; }
            public bool IncludeSequenceModification { get; set; }
            public bool IncludeAllData { get; set; }
        }

        /// <summary>
        /// ScenarioDifference
        /// </summary>
        [Serializable]
        public class ScenarioDifference : DifferenceBase
        {
            /// <summary>
            /// Starts with an empty group list; the bool constructor fills it the same way as
            /// ScenarioData does.
            /// </summary>
            public ScenarioDifference()
            {
                GroupNames = new List<KeyValuePair2<string, bool>>();
            }
            public ScenarioDifference(bool addGroups)
                : this()
            {
                // With addGroups set, adds all seven names from AlternativeGroupNames, each
                // switched on.
                if (addGroups)
                {
                    foreach (string groupName in AlternativeGroupNames)
                    {
                        GroupNames.Add(new KeyValuePair2<string, bool>(groupName, true));
                    }
                }
            }
            public List<KeyValuePair2<string, bool>> GroupNames { get; set; }

            /// <summary>
            /// Sets the value for a group
            /// </summary>
            public void SetGroup(string name, bool value)
            {
                // Changes every entry with a matching key; a name that is not listed leaves the
                // list unchanged.
                for (int i = 0; i < GroupNames.Count; i++)
                {
                    KeyValuePair2<string, bool> group = GroupNames[i];
                    if (group.Key == name)
                    {
                        // Replaces the whole struct, because changing the copy returned by the
                        // indexer would leave the stored entry unchanged.
                        GroupNames[i] = new KeyValuePair2<string, bool>(GroupNames[i].Key, value);
                    }
                }
            }

            /// <summary>
            /// Sets the value for all groups
            /// </summary>
            public void SetAllGroups(bool value)
            {
                // Sets the same value on every group, keeping keys and order.
                for (int i = 0; i < GroupNames.Count; i++)
                {
                    GroupNames[i] = new KeyValuePair2<string, bool>(GroupNames[i].Key, value);
                }
            }
        }

        /// <summary>
        /// AlternativeDifference
        /// </summary>
        [Serializable]
        public class AlternativeDifference : DifferenceBase
        {
            public AlternativeDifference()
            {
                // Only the group name is set here; the names and flags come from DifferenceBase
                // and ScenarioBase.
                GroupName = string.Empty;
            }
            public string GroupName { get; set; }
        }

        #endregion
    }
}
