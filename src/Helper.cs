/*
 * Supports a reporting engine by turning project tables, simulation result files and time-series
 * files into ADO.NET DataTables, and by reading and writing report configurations as XML. Result
 * sources are first wrapped as a ResultEntity by the AsResultEntity overloads, which group data
 * sets by item type. The AsDataTable overloads then build statistics tables or time-step tables
 * from that entity. The time-step tables can be narrowed with Filter, which compiles a math
 * expression against column values. Project-table conversion reads the static DataTables
 * container, so it must be assigned before AsTypedList or AsDataTable(IMUTable) is called.
 */
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.ProjectNodeData.Interface.Services;
using LANNOLOR.Amelia.SharedComponents;
using LANNOLOR.DHIfl;
using LANNOLOR.Math.Expression;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.ResultPresenter.ResultDataService;
using LANNOLOR.ResultPresenter.ResultDataService.Interface;
using LANNOLOR.Services.TimeSeries;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Configuration = LANNOLOR.Amelia.Tools.ReportingEngine.Configuration;

namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
    public static class Helper
    {
        /// <summary>
        /// Shared variable factory used by ValidateExpression; Filter creates its own factory per
        /// call instead.
        /// </summary>
        private static readonly ExpressionFactory Factory = new ExpressionFactory();

        /// <summary>
        /// Write-only from outside; read by the project-table conversions to look up the
        /// "m_StatusCode" table, and a NullReferenceException follows if it was never assigned.
        /// </summary>
        public static IDataTableContainer DataTables { private get; set; }

        public static string SystemConfigurationFolder
        {
            get
            {
                string text;
                // The lookup writes the candidate template folder into text; it is used only when
                // that directory really exists.
                LANNOLORConfigFiles.GetProgramPath(LANNOLORProductAreas.Amelia200, "Templates\\MIKE URBAN", out text);
                if (Directory.Exists(text))
                {
                    return text;
                }

                // Falls back to the folder holding the executing assembly, so a style or
                // configuration search still has a directory to scan.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        public static string UserConfigurationFolder
        {
            get
            {
                // Builds the per-user template path under the Personal (Documents) folder.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                path = Path.Combine(path, "MIKE Zero Projects", "Templates", "MIKE URBAN");
                // Reading this property creates the folder when it is missing, so callers can
                // enumerate or write into it without their own existence check.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public static List<Configuration> ConfigurationsCustomized
        {
            get
            {
                List<Configuration> configurations = new List<Configuration>();
                // Each XML file in the user folder is deserialized. A file that fails to parse
                // makes Read throw, which ends the whole listing with that exception rather than
                // skipping the file.
                foreach (string file in Directory.GetFiles(UserConfigurationFolder, "*.xml"))
                {
                    Configuration c = Read(file);
                    if (c != null)
                    {
                        // Remembers where each configuration came from so it can later be saved
                        // back to the same file.
                        c.ConfigurationFileName = file;
                        configurations.Add(c);
                    }
                }
                return configurations;
            }
        }

        public static List<string> Styles
        {
            get
            {
                string path = SystemConfigurationFolder;

                // Returns an empty list instead of throwing when the folder cannot be found.
                if (Directory.Exists(path))
                {
                    return new List<string>(Directory.GetFiles(path, "*.xsl"));
                }

                return new List<string>();
            }
        }

        public static void Write(string xmlFile, Configuration reportConfiguration)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Configuration));
            // The file is created or overwritten and written as UTF-16 with indentation; disposing
            // the writer closes the file.
            using (XmlTextWriter writer = new XmlTextWriter(xmlFile, System.Text.Encoding.Unicode)
            {
                Formatting = Formatting.Indented
            })
            {
                serializer.Serialize(writer, reportConfiguration);
                writer.Flush();
            }
        }

        public static Configuration Read(string xmlFile)
        {
            // Setting XmlResolver to null stops the reader from resolving external DTDs or
            // entities referenced by the file.
            using (XmlReader reader = new XmlTextReader(xmlFile) { XmlResolver = null })
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Configuration));
                // Deserialize throws on malformed XML; the as-cast returns null only when the root
                // object is not a Configuration.
                return serializer.Deserialize(reader) as Configuration;
            }
        }

        /// <summary>
        /// Tries name first and then pattern-formatted variants numbered from 1 until one is
        /// absent. For example, with pattern "{0} ({1})" and a collection holding "A" and "A (1)",
        /// the result is "A (2)". The pattern must use {0} and {1}; if it ignores {1}, the loop can
        /// never end.
        /// </summary>
        public static string MakeUniqueName(ICollection<string> collection, string name, string pattern)
        {
            string uniqueName = name;
            int i = 1;
            while (collection.Contains(uniqueName))
            {
                uniqueName = string.Format(pattern, name, i);
                i++;
            }

            return uniqueName;
        }

        /// <summary>
        /// Keeps the extension after the counter. For example, when "report.xml" and "report
        /// (1).xml" both exist in the directory, the result is "report (2).xml". Only existence is
        /// checked, so the returned path is not reserved.
        /// </summary>
        public static string MakeUniquePath(string directory, string fileName)
        {
            const string pattern = "{0} ({1}){2}";
            string extension = Path.GetExtension(fileName);
            string path = Path.Combine(directory, fileName);
            fileName = Path.GetFileNameWithoutExtension(fileName);
            int i = 1;
            while (File.Exists(path))
            {
                path = Path.Combine(directory, string.Format(pattern, fileName, i, extension));
                i++;
            }
            return path;
        }

        public static ResultEntity AsResultEntity(this TsFileProperties properties)
        {
            ResultDatasetDfs0 dataset = new ResultDatasetDfs0(properties.FilePath);
            // When no date times were supplied, they are loaded from the file and stored back into
            // properties, so the caller's object is changed.
            if (!properties.DateTimes.Any())
            {
                properties.DateTimes = dataset.GetDateTimes(false);
            }

            ResultEntity r = new ResultEntity(properties.DateTimes)
            {
                Name = properties.FilePath
            };
            // Distinct keeps each quantity once even when several items in the file share it.
            r.Quantities.AddRange(dataset.GetTsItemSet().Select(item => item.Q).Distinct());

            List<IRes1DDataSet> items = new List<IRes1DDataSet>();
            foreach (TsItemSet timeData in dataset.GetTsItemSet())
            {
                // Each file item becomes a single-element data item (TimeDataVector(1)) that
                // carries its quantity.
                DataItem p = new DataItem(false) { TimeData = new TimeDataVector(1), Quantity = timeData.Q };
                foreach (double? value in dataset.TsDataService.Get(timeData.Id).Data.Values)
                {
                    // Values are narrowed from double to float. Null values go through the
                    // parameterless Add overload instead of being skipped.
                    if (value != null)
                    {
                        p.TimeData.Add((float)value);
                    }
                    else
                    {
                        p.TimeData.Add();
                    }
                }

                // Every item is wrapped as a global data set keyed by its item id, and all of them
                // are registered under ItemTypeEnum.Global.
                IRes1DDataSet info = new Res1DGlobalData { Id = timeData.Id };
                info.DataItems.Add(p);
                items.Add(info);
            }

            r.Items.Add(ItemTypeEnum.Global, items);
            return r;
        }

        /// <summary>
        /// Lists the item ids of a dfs0 file in file order, for example for picking items in a
        /// dialog.
        /// </summary>
        public static IEnumerable<string> GetDfs0Items(string fileName)
        {
            List<string> items = new List<string>();
            ResultDatasetDfs0 dsTest = new ResultDatasetDfs0(fileName);
            foreach (TsItemSet timeData in dsTest.GetTsItemSet())
            {
                items.Add(timeData.Id);
            }

            return items;
        }

        public static ResultEntity AsResultEntity(this IResultData resultData)
        {
            ResultEntity r = new ResultEntity(resultData.TimesList)
            {
                Name = resultData.Connection.FilePath.FullFilePath
            };
            r.Quantities.AddRange(resultData.Quantities);
            // The data sets are split by interface type; a data set that implements none of the
            // three interfaces is left out of the entity.
            IEnumerable<IRes1DNode> nodes = resultData.DataSets.Where(d => d is IRes1DNode).Cast<IRes1DNode>();
            IEnumerable<IRes1DCatchment> catchments = resultData.DataSets.Where(d => d is IRes1DCatchment).Cast<IRes1DCatchment>();
            IEnumerable<IRes1DReach> reaches = resultData.DataSets.Where(d => d is IRes1DReach).Cast<IRes1DReach>();
            List<string> weirIdList = new List<string>();
            List<string> pumpIdList = new List<string>();

            // Materializes the reach query once so that the repeated Where filters below run over
            // a fixed list.
            IList<IRes1DReach> reachList = reaches as IList<IRes1DReach> ?? reaches.ToList();
            foreach (IRes1DReach reach in reachList)
            {
                foreach (IRes1DGridPoint point in reach.GridPoints)
                {
                    IRes1DStructureGridPoint structureGridPoint = point as IRes1DStructureGridPoint;
                    if (structureGridPoint != null)
                    {
                        // Only the first structure type of each structure grid point decides the
                        // category. A reach that has both a weir and a pump point lands in both
                        // lists, and the list can hold the same id more than once.
                        switch (structureGridPoint.StructureTypes[0])
                        {
                            case "Overflow Weir":
                                weirIdList.Add(reach.Id);
                                break;
                            case "Pump":
                                pumpIdList.Add(reach.Id);
                                break;
                            default:
                                // Inside a switch, continue moves on to the next grid point of the
                                // same reach.
                                continue;
                        }
                    }
                }
            }
            // These queries are deferred, but they are materialized after the id lists are
            // complete, so they see the full classification.
            IEnumerable<IRes1DReach> weirs = reachList.Where(r => weirIdList.Contains(r.Id));
            IEnumerable<IRes1DReach> pumps = reachList.Where(r => pumpIdList.Contains(r.Id));
            // Plain reaches are those that appear in neither structure list, so no reach is
            // counted both as a plain reach and as a structure.
            reaches = reachList.Where(r => !weirIdList.Contains(r.Id) && !pumpIdList.Contains(r.Id));

            IList<IRes1DNode> nodeList = nodes as IList<IRes1DNode> ?? nodes.ToList();
            // Categories are added only when they are non-empty, so a consumer sees only the keys
            // that actually have data.
            if (nodeList.Any())
            {
                r.Items.Add(ItemTypeEnum.Node, nodeList);
            }

            IList<IRes1DCatchment> catchmentList = catchments as IList<IRes1DCatchment> ?? catchments.ToList();
            if (catchmentList.Any())
            {
                r.Items.Add(ItemTypeEnum.Catchment, catchmentList);
            }

            IList<IRes1DReach> reachList1 = reaches as IList<IRes1DReach> ?? reaches.ToList();
            if (reachList1.Any())
            {
                r.Items.Add(ItemTypeEnum.Reach, reachList1);
            }

            IList<IRes1DReach> weirList = weirs as IList<IRes1DReach> ?? weirs.ToList();
            if (weirList.Any())
            {
                r.Items.Add(ItemTypeEnum.Weir, weirList);
            }

            IList<IRes1DReach> pumpList = pumps as IList<IRes1DReach> ?? pumps.ToList();
            if (pumpList.Any())
            {
                r.Items.Add(ItemTypeEnum.Pump, pumpList);
            }
            return r;
        }

        /// <summary>
        /// Splits every existing group again by column groupName and keeps groupDescription aligned
        /// with the returned groups. Precondition: groupDescription[i] describes group i and has at
        /// least as many entries as there are groups.
        /// </summary>
        public static IEnumerable<IGrouping<object, DataRow>> GroupBy(this IEnumerable<IGrouping<object, DataRow>> currentGroup, string groupName, ref List<string> groupDescription)
        {
            List<IGrouping<object, DataRow>> list = new List<IGrouping<object, DataRow>>();
            string tmpString = string.Empty;

            // New descriptions are appended after the old ones, so groupDescription[i] still reads
            // an original entry while i is below the old count.
            for (int i = 0; i < currentGroup.ToList().Count; i++)
            {
                IEnumerable<IGrouping<object, DataRow>> tmpResult = currentGroup.ToList()[i].GroupBy(groupName);
                list.AddRange(tmpResult);
                tmpString = groupDescription[i];

                for (int j = 0; j < tmpResult.Count(); j++)
                {
                    // Example: old groups described " A=1;" and " A=2;", grouped by B into x,y and
                    // x, append " A=1; B=x;", " A=1; B=y;" and " A=2; B=x;".
                    groupDescription.Add(tmpString + string.Format(" {0}={1};", groupName, tmpResult.ToList()[j].Key));
                }
            }

            // Removing the old count from the front leaves exactly one description per returned
            // group, in the same order.
            for (int i = 0; i < currentGroup.ToList().Count; i++)
            {
                groupDescription.RemoveAt(0);
            }

            return list;
        }

        /// <summary>
        /// Every null cell of a string column gets U+00A0, the no-break space, so the cell is no
        /// longer null when it is displayed or transformed.
        /// </summary>
        public static void ReplaceStringNull(this DataTable dataTable)
        {
            foreach (DataRow row in dataTable.Rows)
            {
                foreach (DataColumn col in dataTable.Columns)
                {
                    if (row.IsNull(col) && col.DataType == typeof(string))
                    {
                        row.SetField(col, Char.ConvertFromUtf32(160));
                    }
                }
            }
        }

        public static DataTable Filter(this DataTable dataTable, string expression)
        {
            // An empty or null expression returns the same table instance, not a copy.
            if (string.IsNullOrEmpty(expression))
            {
                return dataTable;
            }

            ExpressionFactory factory = new ExpressionFactory();
            MathExpression mathExpression = new MathExpression(expression);
            mathExpression.Parse();
            IList<string> terms = mathExpression.ExpressionVariables;
            // Each variable in the expression must name a column of type string, double, int or
            // DateTime; any other column type, or a name without a column, throws before any row
            // is evaluated.
            foreach (string s in terms)
            {
                if (dataTable.Columns.Contains(s))
                {
                    Type columnType = dataTable.Columns[s].DataType;

                    if (columnType == typeof(string))
                    {
                        mathExpression.AddVariable(factory.CreateVariable<string>(s));
                    }
                    else if (columnType == typeof(double))
                    {
                        mathExpression.AddVariable(factory.CreateVariable<double>(s));
                    }
                    else if (columnType == typeof(int))
                    {
                        mathExpression.AddVariable(factory.CreateVariable<int>(s));
                    }
                    else if (columnType == typeof(DateTime))
                    {
                        mathExpression.AddVariable(factory.CreateVariable<DateTime>(s));
                    }
                    else
                    {
                        throw new Exception("Unsupported data type: " + columnType);
                    }
                }
                else
                {
                    throw new Exception("Property '" + s + "' not available");
                }
            }

            mathExpression.Compile();

            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow row in dataTable.Rows)
            {
                foreach (KeyValuePair<string, IVariable> pair in mathExpression.Variables)
                {
                    // Variables are refreshed for every row, and DBNull is passed as null so the
                    // expression can test for missing values.
                    pair.Value.Value = row[pair.Key] is DBNull ? null : row[pair.Key];
                }

                // The expression result is cast to bool, so an expression that does not evaluate
                // to a boolean throws here.
                if ((bool)mathExpression.Evaluate())
                {
                    rows.Add(row);
                }
            }

            if (rows.Count != 0)
            {
                // Matching rows are copied into a new table that has the same columns.
                return rows.ToArray().CopyToDataTable();
            }
            // With no matching row, an empty table with the same schema is returned, so callers
            // never get null.
            return dataTable.Clone();
        }

        public static bool IsNumeric(this DataColumn dataColumn)
        {
            if (dataColumn == null)
            {
                return false;
            }

            Type[] numericTypes = {
                typeof(byte), typeof(decimal), typeof(double), typeof(short), typeof(int), typeof(long), typeof(sbyte),
                typeof(float), typeof(ushort), typeof(uint), typeof(ulong), typeof(DateTime)
            };
            return numericTypes.Contains(dataColumn.DataType);
        }

        /// <summary>
        /// Tests the runtime type only: a boxed int is numeric, while a numeric string such as "3"
        /// is not.
        /// </summary>
        public static bool IsNumeric(this object o)
        {
            if (o == null)
            {
                return false;
            }

            Type[] numericTypes = {
                typeof(byte), typeof(decimal), typeof(double), typeof(short), typeof(int), typeof(long), typeof(sbyte),
                typeof(float), typeof(ushort), typeof(uint), typeof(ulong), typeof(DateTime)
            };
            return numericTypes.Contains(o.GetType());
        }

        private static double ToDouble(object val)
        {
            if (val is DateTime)
            {
                return ((DateTime)val).Ticks;
            }
            else
            {
                return Convert.ToDouble(val);
            }
        }

        private static IEnumerable<IGrouping<object, DataRow>> GroupBy(this IGrouping<object, DataRow> currentGroup, string groupName)
        {
            // Groups the rows of one group by the raw value of column groupName, with DBNull as a
            // key of its own.
            return currentGroup.GroupBy(r => r.Field<object>(groupName));
        }

        public static IEnumerable<double> ValuesAsDouble(this object[] items)
        {
            // Nulls, DBNull and non-numeric objects are dropped before conversion, so the result
            // can be shorter than items.
            IEnumerable<object> list = items.Where(v => (v != null) && (!(v is DBNull)) && (IsNumeric(v)));
            return list.ToList().ConvertAll(ToDouble);
        }

        public static IEnumerable<double> ValuesAsDouble(this DataColumn dataColumn)
        {
            IEnumerable<object> list = dataColumn.Table.Rows.Cast<DataRow>().Select(r => r[dataColumn.ColumnName]);
            list = list.Where(v => (v != null) && (!(v is DBNull)));
            return list.ToList().ConvertAll(ToDouble);
        }

        public static IEnumerable<double> ValuesAsDouble(this DataColumn dataColumn, List<DataRow> rows)
        {
            // Keeps only the table rows that are in rows. The values come in table order, not in
            // the order of the list.
            IEnumerable<object> list = dataColumn.Table.Rows.Cast<DataRow>().Where(r => rows.Contains(r)).Select(r => r[dataColumn.ColumnName]);
            list = list.Where(v => (v != null) && (!(v is DBNull)));
            return list.ToList().ConvertAll(ToDouble);
        }

        /// <summary>
        /// Produces one string per column of sourceTable and then converts them with the string[]
        /// overload, so the result follows the column order.
        /// </summary>
        public static List<object> AsTypedList(this IScenarioDifferenceRow row, IMUTable sourceTable)
        {
            double geomArea = new double();
            List<string> sourceItem = new List<string>();
            for (int i = 0; i < sourceTable.Columns.Count; i++)
            {
                if (row.TableName == "msm_Node")
                {

                    // For node rows the coordinates come from the stored geometry, written in
                    // invariant culture, but only when it holds exactly one point; otherwise the
                    // column falls through to the property lookup below.
                    if (sourceTable.Columns[i].Field == "GeomX" || sourceTable.Columns[i].Field == "GeomY")
                    {
                        List<Point2D> geometry = ((IMUGeomTable)(sourceTable)).GetGeometry(row.MUID);
                        if (geometry != null && geometry.Count == 1)
                        {
                            switch (sourceTable.Columns[i].Field)
                            {
                                case "GeomX":
                                    sourceItem.Add(geometry[0].X.ToString(CultureInfo.InvariantCulture));
                                    break;
                                case "GeomY":
                                    sourceItem.Add(geometry[0].Y.ToString(CultureInfo.InvariantCulture));
                                    break;
                                default:
                                    sourceItem.Add("");
                                    break;
                            }
                            continue;
                        }
                    }
                }
                if (row.TableName == "msm_Catchment")
                {
                    if (sourceTable.Columns[i].Field == "GeomX" || sourceTable.Columns[i].Field == "GeomY"||sourceTable.Columns[i].Field=="GeomArea")
                    {
                        // For catchment rows the geometry yields a derived point and an area
                        // through geomArea; if no point is returned, the row property is used
                        // instead.
                        Point2D g = sourceTable.As<IMSMCatchmentTable>().GetDerivedGeomInfo(row.Data.GeometryWKB, out geomArea);
                        if (g != null)
                        {
                            switch (sourceTable.Columns[i].Field)
                            {
                                case "GeomX":
                                    sourceItem.Add(g.X.ToString(CultureInfo.InvariantCulture));
                                    break;
                                case "GeomY":
                                    sourceItem.Add(g.Y.ToString(CultureInfo.InvariantCulture));
                                    break;
                                case "GeomArea":
                                    // The area is divided by 1,000,000, converted to the user unit
                                    // and then written with four decimals using the current
                                    // culture.
                                    geomArea = geomArea / 1000000;
                                    geomArea = GeoAPIHelper.ConvertGeoCoordicateToUserUnit(geomArea);
                                    sourceItem.Add(geomArea.ToString("0.0000"));
                                    break;
                                default:
                                    sourceItem.Add("");
                                    break;
                            }
                            continue;
                        }
                    }
                }
                // All other columns are read by reflection from a property on the row data that
                // has the column's field name; a missing property or a null value gives an empty
                // string.
                PropertyInfo property = row.Data.GetType().GetProperty(sourceTable.Columns[i].Field);
                if (property == null)
                {
                    sourceItem.Add(string.Empty);
                }
                else
                {
                    sourceItem.Add(property.GetValue(row.Data, null) == null ? string.Empty : property.GetValue(row.Data, null).ToString());
                }
            }
            return sourceItem.ToArray().AsTypedList(sourceTable);
        }

        public static List<object> AsTypedList(this string[] inputData, IMUTable sourceTable)
        {
            List<object> items = new List<object>();
            // The status-code table comes from the static DataTables container, which must have
            // been assigned beforehand.
            IMStatusCode tablestatuscode = (IMStatusCode)DataTables["m_StatusCode"];
            for (int i = 0; i < sourceTable.Columns.Count; i++)
            {
                // For status-code columns the stored integer is replaced by its code name. An
                // unparsable value or an unknown name becomes an empty string.
                if (sourceTable.Columns[i].StatusCodeType > -1)
                {
                    int intValue;
                    if (int.TryParse(inputData[i], out intValue))
                    {
                        string result = tablestatuscode.GetStatusCodeName(sourceTable.Columns[i].StatusCodeType, intValue);
                        items.Add(result ?? string.Empty);
                    }
                    else
                    {
                        items.Add(string.Empty);
                    }
                    continue;
                }

                int index;
                if (sourceTable.Columns[i].IsDomain)
                {
                    SortedList<int, string> tmpValue = sourceTable.DataTables.GetDomain(sourceTable.TableName, sourceTable.Columns[i].Field);
                    // A domain column is replaced by its label only when the value parses and the
                    // key exists; otherwise it falls through to parsing by DbType.
                    if ((tmpValue != null) && (int.TryParse(inputData[i], out index)) && (tmpValue.ContainsKey(index)))
                    {
                        items.Add(tmpValue[index]);
                        continue;
                    }
                }

                switch (sourceTable.Columns[i].DbType)
                {
                    case DbType.Double:
                        double resultDouble;
                        // Parsing uses the current culture. An unparsable double or int becomes 0
                        // and an unparsable date becomes DateTime.MinValue, so bad input never
                        // throws here.
                        items.Add(double.TryParse(inputData[i], out resultDouble) ? resultDouble : 0);
                        break;
                    case DbType.Int32:
                        items.Add(int.TryParse(inputData[i], out index) ? index : 0);
                        break;
                    case DbType.DateTime:
                    case DbType.Time:
                        DateTime resultdatetime;
                        items.Add(DateTime.TryParse(inputData[i], out resultdatetime) ? resultdatetime : new DateTime());
                        break;
                    default:
                        // Other types keep the raw text, and null becomes an empty string.
                        items.Add(inputData[i] ?? string.Empty);
                        break;
                }
            }
            return items;
        }

        /// <summary>
        /// Keeps only the entries whose column is not hidden. The last entries of inputData are
        /// indexed the same way as sourceTable.Columns; the entries before them are kept.
        /// </summary>
        public static object[] AsVisibleList(this List<object> inputData, IMUTable sourceTable)
        {
            // For example, with 5 entries and 3 columns the offset is 2: entries 0 and 1 are
            // always kept, and entries 2 to 4 are kept when their column is visible. inputData
            // must hold at least as many entries as there are columns.
            int offset = inputData.Count - sourceTable.Columns.Count;
            List<object> outPutList = inputData.Take(offset).ToList();
            for (int i = 0; i < sourceTable.Columns.Count; i++)
            {
                if (sourceTable.Columns[i].IsHiddenColumn == false)
                {
                    outPutList.Add(inputData[i + offset]);
                }
            }

            return outPutList.ToArray();
        }

        /// <summary>
        /// Builds one DataColumn per source column in the same order, so index i matches in both
        /// tables. Pass muidLists to keep only those MUIDs; pass null to keep all of them.
        /// </summary>
        public static DataTable AsDataTable(this IMUTable source, List<string> muidLists = null)
        {
            DataTable dataTable = new DataTable(source.TableName);
            for (int i = 0; i < source.Columns.Count; i++)
            {
                IColumnDefinition c = source.Columns[i];
                // Domain and status-code columns become strings because they are filled with
                // labels rather than codes.
                if (c.IsDomain || c.StatusCodeType > -1)
                {
                    dataTable.Columns.Add(new DataColumn(c.Field, typeof(string)));
                    continue;
                }
                switch (c.DbType)
                {
                    case DbType.Double:
                        dataTable.Columns.Add(new DataColumn(c.Field, typeof(double)));
                        break;
                    case DbType.Int32:
                        dataTable.Columns.Add(new DataColumn(c.Field, typeof(int)));
                        break;
                    case DbType.DateTime:
                    case DbType.Time:
                        dataTable.Columns.Add(new DataColumn(c.Field, typeof(DateTime)));
                        break;
                    case DbType.String:
                        dataTable.Columns.Add(new DataColumn(c.Field, typeof(string)));
                        break;
                    default:
                        // Any other DbType stops the conversion, so a table that has such a column
                        // cannot be converted.
                        throw new Exception("unsupported data type");
                }
            }

            IMStatusCode tablestatuscode = (IMStatusCode)DataTables["m_StatusCode"];
            foreach (string mUID in source.GetMUIDs())
            {
                // Membership is checked with List.Contains for each MUID, so the cost grows with
                // both list sizes.
                if (muidLists == null || muidLists.Contains(mUID))
                {
                    IRowData rowValue = source.GetRow(mUID);
                    string[] data = rowValue.Data;
                    DataRow row = dataTable.NewRow();
                    for (int i = 0; i < dataTable.Columns.Count; i++)
                    {
                        IColumnDefinition column = source.Columns[i];
                        if (column.StatusCodeType > -1)
                        {
                            int intValue;
                            if (int.TryParse(data[i], out intValue))
                            {
                                row[i] = tablestatuscode.GetStatusCodeName(column.StatusCodeType, intValue) ?? string.Empty;
                            }
                            else
                            {
                                row[i] = string.Empty;
                            }

                            continue;
                        }

                        SortedList<int, string> tmpValue = source.DataTables.GetDomain(source.TableName, column.Field);
                        int index;
                        // The string type check limits the label lookup to domain or status-code
                        // columns; a numeric column that has a domain keeps its number.
                        if ((tmpValue != null) && (int.TryParse(data[i], out index))
                            && (dataTable.Columns[i].DataType == typeof(string)) && (tmpValue.ContainsKey(index)))
                        {
                            row[i] = tmpValue[index];                            
                            continue;
                        }

                        switch (column.DbType)
                        {
                            case DbType.Double:
                                double resultDouble;
                                // As in AsTypedList, values that fail to parse become 0 or
                                // DateTime.MinValue instead of throwing.
                                row[i] = double.TryParse(data[i], out resultDouble) ? resultDouble : 0;
                                break;
                            case DbType.Int32:
                                row[i] = int.TryParse(data[i], out index) ? index : 0;
                                break;
                            case DbType.DateTime: 
                            case DbType.Time:
                                DateTime resultDateTime;
                                row[i] = DateTime.TryParse(data[i], out resultDateTime) ? resultDateTime : new DateTime();
                                break;
                            default:
                                row[i] = data[i];
                                break;
                        }
                    }

                    dataTable.Rows.Add(row);
                }
            }
            // AcceptChanges marks every row as unchanged, so the table starts with no pending
            // edits.
            dataTable.AcceptChanges();
            return dataTable;
        }

        /// <summary>
        /// Builds one row for each element of each quantity of each data set. Besides id and name,
        /// it has one column for each statistic that is enabled in resultDefinition.
        /// </summary>
        public static DataTable AsDataTable(this ResultEntity source, Configuration.BaseTable resultDefinition)
        {
            DataTable table = new DataTable(source.Name);
            string columnName = "Result ID";
            DataColumn column = new DataColumn(columnName, typeof(string));
            // The "Name" extended property holds the display label that report output reads for
            // each column.
            column.ExtendedProperties.Add("Name", columnName);
            table.Columns.Add(column);

            columnName = "Result Name";
            column = new DataColumn(columnName, typeof(string));
            column.ExtendedProperties.Add("Name", columnName);
            table.Columns.Add(column);

            if (resultDefinition.Statistics.Count)
            {
                columnName = "Result Count";
                column = new DataColumn(columnName, typeof(double));
                column.ExtendedProperties.Add("Name", columnName);
                table.Columns.Add(column);
            }

            if (resultDefinition.Statistics.Sum)
            {
                columnName = "Result Sum";
                column = new DataColumn(columnName, typeof(double));
                column.ExtendedProperties.Add("Name", columnName);
                table.Columns.Add(column);
            }

            if (resultDefinition.Statistics.Min)
            {
                columnName = "Result Min";
                column = new DataColumn(columnName, typeof(double));
                column.ExtendedProperties.Add("Name", columnName);
                table.Columns.Add(column);
            }

            if (resultDefinition.Statistics.Max)
            {
                columnName = "Result Max";
                column = new DataColumn(columnName, typeof(double));
                column.ExtendedProperties.Add("Name", columnName);
                table.Columns.Add(column);
            }

            if (resultDefinition.Statistics.Average)
            {
                columnName = "Result Average";
                column = new DataColumn(columnName, typeof(double));
                column.ExtendedProperties.Add("Name", columnName);
                table.Columns.Add(column);
            }

            foreach (KeyValuePair<ItemTypeEnum, IEnumerable<IRes1DDataSet>> pair in source.Items)
            {
                foreach (IRes1DDataSet resultElement in pair.Value)
                {
                    foreach (IQuantity quantity in source.Quantities)
                    {
                        // A quantity that the data set does not carry returns null and produces no
                        // row.
                        IDataItem item = resultElement.GetDataItem(quantity);
                        if (item != null)
                        {
                            for (int elementIndex = 0; elementIndex < item.NumberOfElements; elementIndex++)
                            {
                                string id = resultElement.Id;
                                switch (pair.Key)
                                {
                                    // Pump and weir data sets are identified by their reach name
                                    // instead of their id.
                                    case ItemTypeEnum.Pump:
                                        id = ((IRes1DReach)resultElement).Name;
                                        break;
                                    case ItemTypeEnum.Weir:
                                        id = ((IRes1DReach)resultElement).Name;
                                        break;
                                }
                                DataRow row = table.NewRow();
                                row[0] = id;
                                if (elementIndex == 0)
                                {
                                    // For example, a node "N1" gives "Node 'N1' - <description>
                                    // [<unit>]". Later elements append their index, such as "
                                    // (2)", so the names stay distinct.
                                    row[1] = string.Format("{0} '{1}' - {2} [{3}]", pair.Key, id, quantity.Description, quantity.EumQuantity.UnitAbbreviation);
                                }
                                else
                                {
                                    row[1] = string.Format("{0} '{1}' - {2} [{3}] ({4})", pair.Key, id, quantity.Description, quantity.EumQuantity.UnitAbbreviation, elementIndex);
                                }

                                IEnumerable<float> data = item.CreateTimeSeriesData(elementIndex);
                                if (resultDefinition.Statistics.Count)
                                {
                                    row["Result Count"] = data.Count();
                                }

                                if (resultDefinition.Statistics.Sum)
                                {
                                    row["Result Sum"] = data.Sum();
                                }

                                if (resultDefinition.Statistics.Min)
                                {
                                    // LINQ Min, Max and Average throw on an empty series, while
                                    // Count gives 0 and Sum gives 0 for one.
                                    row["Result Min"] = data.Min();
                                }

                                if (resultDefinition.Statistics.Max)
                                {
                                    row["Result Max"] = data.Max();
                                }

                                if (resultDefinition.Statistics.Average)
                                {
                                    row["Result Average"] = data.Average();
                                }
                                table.Rows.Add(row);
                            }
                        }
                    }
                }
            }

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// Builds a time-step table: one row for each date time and one double column for each
        /// location, quantity and element. Configured locations are added first, then objects drawn
        /// from the named selections.
        /// </summary>
        public static DataTable AsDataTable(this ResultEntity source, Configuration.Result result, IMSSelectionTable selectionTable)
        {
            DataTable table = new DataTable(result.Name);
            string columnName = "DateTime";
            DataColumn column = new DataColumn(columnName, typeof(DateTime));
            table.Columns.Add(column);
            // Rows are created up front, so every data item written below must have no more time
            // steps than source.ListDateTimes.
            foreach (DateTime timeStep in source.ListDateTimes)
            {
                DataRow timeRow = table.NewRow();
                timeRow[0] = timeStep;
                table.Rows.Add(timeRow);
            }

            // Sorting is done in place on the configuration, so result.Locations stays in this
            // order after the call.
            result.Locations.Sort(new LocationSorter());
            foreach (Configuration.Location location in result.Locations)
            {
                if (location.Enabled && source.Items.ContainsKey(location.LocationType))
                {
                    // Single requires exactly one data set with that id; if there is none or more
                    // than one, it throws.
                    IRes1DDataSet resultElement = source.Items[location.LocationType].Single(l => l.Id == location.Name);
                    List<Configuration.BaseObject> list = result.Quantities;
                    foreach (IQuantity quantity in source.Quantities)
                    {
                        // Every quantity in the source must have an entry in result.Quantities;
                        // Find returns null otherwise, and reading Enabled then throws.
                        if (list.Find(q => q.Name == quantity.Id).Enabled)
                        {
                            IDataItem item = resultElement.GetDataItem(quantity);
                            if (item != null)
                            {
                                for (int elementIndex = 0; elementIndex < item.NumberOfElements; elementIndex++)
                                {
                                    columnName = elementIndex == 0
                                        ? string.Format("{0} '{1}' - {2} [{3}]", location.LocationType, location.Name, quantity.Description, quantity.EumQuantity.UnitAbbreviation)
                                        : string.Format("{0} '{1}' - {2} [{3}] ({4})", location.LocationType, location.Name, quantity.Description, quantity.EumQuantity.UnitAbbreviation, elementIndex);
                                    column = new DataColumn(columnName, typeof(double));
                                    if (table.Columns[column.ColumnName] == null)
                                    {
                                        table.Columns.Add(column);
                                    }
                                    for (int i = 0; i < item.TimeData.NumberOfTimeSteps; i++)
                                    {
                                        // Values are written into the last column, which is the
                                        // column just added.
                                        table.Rows[i][(table.Columns.Count - 1)] = item.TimeData.GetValue(i, elementIndex);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Configured enabled locations are handled again here together with the selection
            // objects, and the Contains check below skips columns that already exist.
            List<Configuration.Location> locationList = result.Locations.Where(l => l.Enabled).ToList();
            foreach (Configuration.Selection selection in result.GetEnabledSelections())
            {
                foreach(string tableName in selectionTable.GetTablesInSelection(selection.Name))
                {
                    // Tables that are not listed keep the Global type, so their objects match only
                    // global data sets.
                    ItemTypeEnum locationType = ItemTypeEnum.Global;
                    switch (tableName)
                    {
                        case "msm_Catchment":
                            locationType = ItemTypeEnum.Catchment;
                            break;
                        case "msm_Node":
                            locationType = ItemTypeEnum.Node;
                            break;
                        case "msm_Pump":
                            locationType = ItemTypeEnum.Pump;
                            break;
                        case "msm_Weir":
                            locationType = ItemTypeEnum.Weir;
                            break;
                        case "msm_Link":
                            locationType = ItemTypeEnum.Reach;
                            break;
                    }
                    foreach (string muId in selectionTable.GetSelectionForTable(selection.Name, tableName))
                    {
                        locationList.Add(new Configuration.Location(muId, locationType, true));
                    }
                }
            }

            locationList.Sort(new LocationSorter());

            foreach (Configuration.Location location in locationList)
            {
                foreach (ItemTypeEnum type in source.Items.Keys)
                {
                    if (type == location.LocationType)
                    {
                        List<IRes1DDataSet> rows;
                        switch (type)
                        {
                            case ItemTypeEnum.Pump:
                                // Pump and weir reaches carry a "Pump:" or "Weir:" prefix in their
                                // name. For example, a selected pump "P1" matches the reach named
                                // "Pump:P1".
                                rows = source.Items[type].Where(l => ((IRes1DReach)l).Name == "Pump:" + location.Name).ToList();
                                break;
                            case ItemTypeEnum.Weir:
                                rows = source.Items[type].Where(l => ((IRes1DReach)l).Name == "Weir:" + location.Name).ToList();
                                break;
                            case ItemTypeEnum.Reach:
                                rows = source.Items[type].Where(l => ((IRes1DReach)l).Name == location.Name).ToList();
                                break;
                            default:
                                rows = source.Items[type].Where(l => l.Id == location.Name).ToList();
                                break;
                        }

                        if (rows.Any())
                        {
                            // When several data sets match, only the first one is used.
                            IRes1DDataSet resultElement = rows.ElementAt(0);
                            List<Configuration.BaseObject> list = result.Quantities;
                            foreach (IQuantity quantity in source.Quantities)
                            {
                                if (list.Find(q => q.Name == quantity.Id).Enabled)
                                {
                                    IDataItem item = resultElement.GetDataItem(quantity);
                                    if (item != null)
                                    {
                                        for (int elementIndex = 0; elementIndex < item.NumberOfElements; elementIndex++)
                                        {
                                            columnName = elementIndex == 0
                                                ? string.Format("{0} '{1}' - {2} [{3}]", type, location.Name, quantity.Description, quantity.EumQuantity.UnitAbbreviation)
                                                : string.Format("{0} '{1}' - {2} [{3}] ({4})", type, location.Name, quantity.Description, quantity.EumQuantity.UnitAbbreviation, elementIndex);
                                            // Columns that already exist are neither added nor
                                            // refilled, so a location that appears in both passes
                                            // yields one column.
                                            if (!table.Columns.Contains(columnName))
                                            {
                                                column = new DataColumn(columnName, typeof(double));
                                                table.Columns.Add(column);
                                                for (int i = 0; i < item.TimeData.NumberOfTimeSteps; i++)
                                                {
                                                    table.Rows[i][(table.Columns.Count - 1)] = item.TimeData.GetValue(i, elementIndex);
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (result.ExpressionEnabled)
            {
                // The filter works on column names, so an expression refers to columns by their
                // full generated names.
                table = table.Filter(result.Expression);
            }

            // Labels are added after filtering so that they are set on the table that is actually
            // returned.
            foreach (DataColumn c in table.Columns)
            {
                c.ExtendedProperties.Add("Name", c.ColumnName);
            }

            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// Saves the bitmap as a JPEG under a random name in the temp folder and returns the path.
        /// The file is not deleted here.
        /// </summary>
        public static string WriteToTempFile(this Bitmap bitmap, bool drawBorder = true)
        {
            string imagePath = Path.GetTempPath() + Path.GetRandomFileName();
            imagePath = Path.ChangeExtension(imagePath, "jpg");
            if (drawBorder)
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // The border is drawn onto the caller's bitmap itself. Width-1 and Height-1
                    // keep the rectangle inside the last pixel row and column.
                    graphics.DrawRectangle(Pens.Black, new Rectangle(0, 0, bitmap.Width - 1, bitmap.Height - 1));
                }
            }

            bitmap.Save(imagePath, System.Drawing.Imaging.ImageFormat.Jpeg);
            return imagePath;
        }

        /// <summary>
        /// Declares each column as a typed variable and compiles the expression without evaluating
        /// it. The result is true when compilation reports no errors.
        /// </summary>
        public static bool ValidateExpression(this string expressionTerm, Dictionary<string, DbType> columns, Type expectedType = null)
        {
            MathExpression expression = new MathExpression(expressionTerm);
            foreach (KeyValuePair<string, DbType> kvp in columns)
            {
                switch (kvp.Value)
                {
                    case DbType.Double:
                        expression.AddVariable(Factory.CreateVariable<double>(kvp.Key));
                        break;
                    case DbType.Int32:
                        expression.AddVariable(Factory.CreateVariable<int>(kvp.Key));
                        break;
                    case DbType.String:
                        expression.AddVariable(Factory.CreateVariable<string>(kvp.Key));
                        break;
                    case DbType.DateTime:
                    case DbType.Time:
                        expression.AddVariable(Factory.CreateVariable<DateTime>(kvp.Key));
                        break;
                    case DbType.Boolean:
                        expression.AddVariable(Factory.CreateVariable<bool>(kvp.Key));
                        break;
                    default:
                        // Column types other than these throw instead of returning false.
                        throw new Exception("unsupported type");
                }
            }
            // When expectedType is given, compilation also checks that the expression yields that
            // type, for example bool for a filter.
            IList<ExpressionError> errors = expectedType != null ? expression.Compile(expectedType) : expression.Compile();
            return (errors == null) || (errors.Count == 0);
        }

        public static bool FileInUse(string path)
        {
            try
            {
                // OpenOrCreate creates an empty file when none exists. Success closes the stream
                // at once and reports that the file is free.
                using (new FileStream(path, FileMode.OpenOrCreate))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                // Only IOException counts as in use; other failures, such as denied access,
                // propagate to the caller.
                return true;
            }
        }

        /// <summary>
        /// Orders locations first by the name of their type (Catchment, Global, Node, Pump, Reach,
        /// Weir) and then by location name, using invariant-culture comparison.
        /// </summary>
        private class LocationSorter : IComparer<Configuration.Location>
        {
            public int Compare(Configuration.Location x, Configuration.Location y)
            {
                if (x.LocationType != y.LocationType)
                {
                    // Types are compared by their enum name text, not by their numeric value.
                    return string.Compare(x.LocationType.ToString(), y.LocationType.ToString(), StringComparison.InvariantCulture);
                }
                return string.Compare(x.Name, y.Name, StringComparison.InvariantCulture);
            }
        }
    }
}
