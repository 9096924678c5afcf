// Stand-in for the host application's data module: the model's tables in memory, their domains
// and status codes, selections and bookmarks, the scenario tree, and the differences between
// scenarios or alternatives that the host records. Filled by the example and the tests.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOLOR.Amelia.SharedComponents;
using LANNOLOR.Math.Expression;

namespace LANNOLOR.Amelia.DataModule.Interface.Services
{
    public interface IDataTableContainer
    {
        IMUTable this[string tableName] { get; }
        DataSource DataSource { get; }
        IEnumerable<IMUTable> ActiveModelTables { get; }
        SortedList<int, string> GetDomain(string tableName, string fieldName);
        IMUTable GetCSTable(string tableName);
        IScenarioDifferenceData ScenarioDifferences(string scenarioId1, string scenarioId2);
        IScenarioDifferenceData AlternativeDifferences(string groupName, string alternative1, string alternative2);
    }

    public interface IMUTable
    {
        string TableName { get; }
        ColumnCollection Columns { get; }
        IDataTableContainer DataTables { get; }
        IEnumerable<string> GetMUIDs();
        List<string> GetMUIDs(string expression);
        IRowData GetRow(string muid);
        bool IsMuidExistInActive(string muid);
        T As<T>() where T : class;
    }

    public interface IColumnDefinition
    {
        string Field { get; }
        bool IsUserDefined { get; }
        int StatusCodeType { get; }
        bool IsDomain { get; }
        bool IsHiddenColumn { get; }
        DbType DbType { get; }
    }

    public interface IRowData
    {
        string[] Data { get; set; }
        string MUID { get; set; }
    }

    public interface IMStatusCode : IMUTable
    {
        string GetStatusCodeName(int type, int value);
    }

    public interface IMSSelectionTable : IMUTable
    {
        List<string> GetSelectionList();
        IEnumerable<string> GetTablesInSelection(string selection);
        IEnumerable<string> GetSelectionForTable(string selection, string tableName);
    }

    public interface IMSBookmarkTable : IMUTable
    {
        List<string> GetBookmarkList();
    }

    public interface IMUGeomTable : IMUTable
    {
        List<Point2D> GetGeometry(string muid);
    }

    public interface IMSMCatchmentTable : IMUTable
    {
        Point2D GetDerivedGeomInfo(byte[] wkb, out double area);
    }

    /// <summary>
    /// The model's tables by name, the domains of their fields, and the scenarios.
    /// </summary>
    public class DataTableContainer : IDataTableContainer
    {
        public DataTableContainer()
        {
            Tables = new Dictionary<string, IMUTable>();
            Domains = new Dictionary<string, SortedList<int, string>>();
            DataSource = new DataSource();
            RecordedDifferences = new Dictionary<string, IScenarioDifferenceData>();
            Add(new StatusCodeTable());
        }

        public Dictionary<string, IMUTable> Tables { get; private set; }

        /// <summary>
        /// The domain of each field, under "table.field".
        /// </summary>
        public Dictionary<string, SortedList<int, string>> Domains { get; private set; }

        /// <summary>
        /// The differences that the host's scenario engine found, under DifferenceKey of the names
        /// in the order of the calls below: the first scenario or alternative is the one whose
        /// values are ValueInScenario1 and whose own rows are RowsOnlyInScenario1.
        /// </summary>
        public Dictionary<string, IScenarioDifferenceData> RecordedDifferences { get; private set; }

        public DataSource DataSource { get; private set; }

        public IMUTable this[string tableName]
        {
            get { return GetCSTable(tableName); }
        }

        /// <summary>
        /// The model's tables; the status codes are the host's own.
        /// </summary>
        public IEnumerable<IMUTable> ActiveModelTables
        {
            get { return Tables.Values.Where(t => !(t is StatusCodeTable)); }
        }

        public T Add<T>(T table) where T : MUTable
        {
            table.DataTables = this;
            Tables[table.TableName] = table;
            return table;
        }

        public SortedList<int, string> GetDomain(string tableName, string fieldName)
        {
            SortedList<int, string> domain;
            return Domains.TryGetValue(tableName + "." + fieldName, out domain) ? domain : null;
        }

        public IMUTable GetCSTable(string tableName)
        {
            IMUTable table;
            return Tables.TryGetValue(tableName, out table) ? table : null;
        }

        public static string DifferenceKey(params string[] names)
        {
            return string.Join("|", names);
        }

        public IScenarioDifferenceData ScenarioDifferences(string scenarioId1, string scenarioId2)
        {
            return Recorded(DifferenceKey(scenarioId1, scenarioId2));
        }

        public IScenarioDifferenceData AlternativeDifferences(string groupName, string alternative1, string alternative2)
        {
            return Recorded(DifferenceKey(groupName, alternative1, alternative2));
        }

        private IScenarioDifferenceData Recorded(string key)
        {
            IScenarioDifferenceData data;
            return RecordedDifferences.TryGetValue(key, out data) ? data : new ScenarioDifferenceData();
        }
    }

    /// <summary>
    /// The data source of the model.
    /// </summary>
    public class DataSource
    {
        public DataSource()
        {
            ScenarioManager = new ScenarioManager();
        }

        public IScenarioManager ScenarioManager { get; set; }
    }

    /// <summary>
    /// A field of a table.
    /// </summary>
    public class ColumnDefinition : IColumnDefinition
    {
        public ColumnDefinition(string field, DbType dbType)
        {
            Field = field;
            DbType = dbType;
            StatusCodeType = -1;
        }

        public string Field { get; set; }
        public bool IsUserDefined { get; set; }
        public int StatusCodeType { get; set; }
        public bool IsDomain { get; set; }
        public bool IsHiddenColumn { get; set; }
        public DbType DbType { get; set; }
    }

    /// <summary>
    /// The fields of a table, in their order.
    /// </summary>
    public class ColumnCollection : List<IColumnDefinition>
    {
        public IColumnDefinition this[string field]
        {
            get { return this.FirstOrDefault(c => c.Field == field); }
        }

        public int GetIndex(string field)
        {
            return FindIndex(c => c.Field == field);
        }
    }

    /// <summary>
    /// The stored values of a row, as text, one for each field.
    /// </summary>
    public class RowData : IRowData
    {
        public string[] Data { get; set; }
        public string MUID { get; set; }
    }

    /// <summary>
    /// A table of the model: typed fields, and rows under their MUID.
    /// </summary>
    public class MUTable : IMUTable
    {
        public MUTable(string tableName)
        {
            TableName = tableName;
            Columns = new ColumnCollection();
            Rows = new List<RowData>();
        }

        public string TableName { get; private set; }
        public ColumnCollection Columns { get; private set; }
        public IDataTableContainer DataTables { get; set; }
        protected List<RowData> Rows { get; private set; }

        public void AddRow(string muid, params string[] data)
        {
            Rows.Add(new RowData { MUID = muid, Data = data });
        }

        public IEnumerable<string> GetMUIDs()
        {
            return Rows.Select(r => r.MUID).ToList();
        }

        /// <summary>
        /// The rows for which the expression is true, on their stored values: domain and status
        /// code fields as their stored text, the others as their type.
        /// </summary>
        public List<string> GetMUIDs(string expression)
        {
            ExpressionFactory factory = new ExpressionFactory();
            MathExpression mathExpression = new MathExpression(expression);
            mathExpression.Parse();
            foreach (string name in mathExpression.ExpressionVariables)
            {
                IColumnDefinition column = Columns[name];
                if (column == null)
                {
                    throw new ArgumentException("Unknown field " + name);
                }
                mathExpression.AddVariable(CreateVariable(factory, column));
            }

            List<string> muids = new List<string>();
            foreach (RowData row in Rows)
            {
                foreach (KeyValuePair<string, IVariable> pair in mathExpression.Variables)
                {
                    pair.Value.Value = ParseValue(Columns[pair.Key], row.Data[Columns.GetIndex(pair.Key)]);
                }
                if (Equals(mathExpression.Evaluate(), true))
                {
                    muids.Add(row.MUID);
                }
            }
            return muids;
        }

        public IRowData GetRow(string muid)
        {
            RowData row = Rows.Find(r => r.MUID == muid);
            return new RowData { MUID = muid, Data = row == null ? new string[Columns.Count] : (string[])row.Data.Clone() };
        }

        public bool IsMuidExistInActive(string muid)
        {
            return Rows.Any(r => r.MUID == muid);
        }

        public T As<T>() where T : class
        {
            return this as T;
        }

        private static bool IsText(IColumnDefinition column)
        {
            return column.IsDomain || column.StatusCodeType > -1;
        }

        private static IVariable CreateVariable(ExpressionFactory factory, IColumnDefinition column)
        {
            switch (IsText(column) ? DbType.String : column.DbType)
            {
                case DbType.Double:
                    return factory.CreateVariable<double>(column.Field);
                case DbType.Int32:
                    return factory.CreateVariable<int>(column.Field);
                case DbType.DateTime:
                case DbType.Time:
                    return factory.CreateVariable<DateTime>(column.Field);
                case DbType.Boolean:
                    return factory.CreateVariable<bool>(column.Field);
                default:
                    return factory.CreateVariable<string>(column.Field);
            }
        }

        private static object ParseValue(IColumnDefinition column, string text)
        {
            if (IsText(column) || string.IsNullOrEmpty(text))
            {
                return text;
            }
            switch (column.DbType)
            {
                case DbType.Double:
                    return double.Parse(text, CultureInfo.InvariantCulture);
                case DbType.Int32:
                    return int.Parse(text, CultureInfo.InvariantCulture);
                case DbType.DateTime:
                case DbType.Time:
                    return DateTime.Parse(text, CultureInfo.InvariantCulture);
                case DbType.Boolean:
                    return bool.Parse(text);
                default:
                    return text;
            }
        }
    }

    /// <summary>
    /// The status codes of the model: the name of each value of each status code type.
    /// </summary>
    public class StatusCodeTable : MUTable, IMStatusCode
    {
        public StatusCodeTable()
            : base("m_StatusCode")
        {
            Codes = new Dictionary<string, string>();
        }

        /// <summary>
        /// The names under "type:value".
        /// </summary>
        public Dictionary<string, string> Codes { get; private set; }

        public string GetStatusCodeName(int type, int value)
        {
            string name;
            return Codes.TryGetValue(type + ":" + value, out name) ? name : null;
        }
    }

    /// <summary>
    /// The selections of the model: rows of SelectionName, TableName and MUID.
    /// </summary>
    public class SelectionTable : MUTable, IMSSelectionTable
    {
        public SelectionTable()
            : base("m_Selection")
        {
            Columns.Add(new ColumnDefinition("SelectionName", DbType.String));
            Columns.Add(new ColumnDefinition("TableName", DbType.String));
            Columns.Add(new ColumnDefinition("MUID", DbType.String));
        }

        public void AddMember(string selection, string tableName, string muid)
        {
            AddRow(Rows.Count.ToString(CultureInfo.InvariantCulture), selection, tableName, muid);
        }

        public List<string> GetSelectionList()
        {
            return Rows.Select(r => r.Data[0]).Distinct().ToList();
        }

        public IEnumerable<string> GetTablesInSelection(string selection)
        {
            return Rows.Where(r => r.Data[0] == selection).Select(r => r.Data[1]).Distinct().ToList();
        }

        public IEnumerable<string> GetSelectionForTable(string selection, string tableName)
        {
            return Rows.Where(r => r.Data[0] == selection && r.Data[1] == tableName).Select(r => r.Data[2]).ToList();
        }
    }

    /// <summary>
    /// The map bookmarks of the model.
    /// </summary>
    public class BookmarkTable : MUTable, IMSBookmarkTable
    {
        public BookmarkTable()
            : base("m_Bookmark")
        {
            Bookmarks = new List<string>();
        }

        public List<string> Bookmarks { get; private set; }

        public List<string> GetBookmarkList()
        {
            return new List<string>(Bookmarks);
        }
    }

    /// <summary>
    /// A table whose rows have a geometry, such as the nodes.
    /// </summary>
    public class GeomTable : MUTable, IMUGeomTable
    {
        public GeomTable(string tableName)
            : base(tableName)
        {
            Geometry = new Dictionary<string, List<Point2D>>();
        }

        public Dictionary<string, List<Point2D>> Geometry { get; private set; }

        public List<Point2D> GetGeometry(string muid)
        {
            List<Point2D> points;
            return Geometry.TryGetValue(muid, out points) ? points : null;
        }
    }

    /// <summary>
    /// The catchments, whose centroid and area come from their polygon.
    /// </summary>
    public class CatchmentTable : MUTable, IMSMCatchmentTable
    {
        public CatchmentTable()
            : base("msm_Catchment")
        {
        }

        /// <summary>
        /// The centroid and the area of the outer ring of a WKB polygon; null for another geometry.
        /// </summary>
        public Point2D GetDerivedGeomInfo(byte[] wkb, out double area)
        {
            area = 0;
            if (wkb == null || wkb.Length < 9)
            {
                return null;
            }
            using (BinaryReader reader = new BinaryReader(new MemoryStream(wkb)))
            {
                bool littleEndian = reader.ReadByte() == 1;
                Func<byte[], byte[]> order = bytes =>
                {
                    if (littleEndian != BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(bytes);
                    }
                    return bytes;
                };
                Func<uint> readUInt = () => BitConverter.ToUInt32(order(reader.ReadBytes(4)), 0);
                Func<double> readDouble = () => BitConverter.ToDouble(order(reader.ReadBytes(8)), 0);
                if (readUInt() != 3 || readUInt() == 0)
                {
                    return null;
                }
                uint count = readUInt();
                double[] x = new double[count];
                double[] y = new double[count];
                for (int i = 0; i < count; i++)
                {
                    x[i] = readDouble();
                    y[i] = readDouble();
                }

                double twiceArea = 0, cx = 0, cy = 0;
                for (int i = 0; i < count; i++)
                {
                    int j = (i + 1) % (int)count;
                    double cross = x[i] * y[j] - x[j] * y[i];
                    twiceArea += cross;
                    cx += (x[i] + x[j]) * cross;
                    cy += (y[i] + y[j]) * cross;
                }
                if (twiceArea == 0)
                {
                    return null;
                }
                area = System.Math.Abs(twiceArea / 2);
                return new Point2D(cx / (3 * twiceArea), cy / (3 * twiceArea));
            }
        }
    }
}
