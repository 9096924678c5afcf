/*
 * Extension helpers build model tables on a Host, give fields domains, wrap the host in reporting
 * engines, assemble templates from parts and read reports back as DataSets. A test usually adds
 * tables to a host, builds a Configuration with Template, and runs it through Engine or Report. It
 * then inspects the report tables with Column and ColumnNames. Engine hands the host's WorkItem to
 * each new engine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.Tools.ReportingEngine.Example;

namespace LANNOLOR.Amelia.Tools.ReportingEngine.Tests
{
    /// <summary>
    /// Builds stand-in hosts with model tables for the tests, and runs templates on them.
    /// </summary>
    public static class TestModel
    {
        /// <summary>
        /// Adds a model table: columns as "Name:type" (string, double, int, DateTime), rows of values.
        /// </summary>
        public static MUTable AddTable(this Host host, string name, string columns, params object[][] rows)
        {
            DataTable table = new DataTable(name);
            // Each comma-separated spec is split at its colon. The type name gets a "System."
            // prefix and is looked up ignoring case, with an exception if it is not found:
            // "Depth:double" becomes a System.Double column. A spec without a colon makes a string
            // column.
            foreach (string column in columns.Split(','))
            {
                string[] parts = column.Split(':');
                table.Columns.Add(parts[0], parts.Length > 1 ? Type.GetType("System." + parts[1], true, true) : typeof(string));
            }
            foreach (object[] row in rows)
            {
                // Rows.Add fills values by position, so each row must follow the column order.
                table.Rows.Add(row);
            }
            return host.AddTable(table);
        }

        /// <summary>
        /// Makes a field a domain field with the given texts of its codes (1, 2, 3 ...).
        /// </summary>
        public static void SetDomain(this Host host, MUTable table, string field, params string[] texts)
        {
            ((ColumnDefinition)table.Columns[field]).IsDomain = true;
            // Codes start at 1: texts "A" and "B" become codes 1 and 2.
            SortedList<int, string> domain = new SortedList<int, string>();
            for (int i = 0; i < texts.Length; i++)
            {
                domain.Add(i + 1, texts[i]);
            }
            // The key is table name, dot and field, and it replaces any earlier domain for that
            // field.
            host.Tables.Domains[table.TableName + "." + field] = domain;
        }

        public static ReportingEngine Engine(this Host host, Configuration configuration)
        {
            // A new engine on each call means changes made to the configuration between calls
            // apply to the next run.
            return new ReportingEngine(configuration) { WorkItem = host.WorkItem };
        }

        /// <summary>
        /// Runs the template and reads the report back.
        /// </summary>
        public static DataSet Report(this Host host, Configuration configuration)
        {
            return Read(host.Engine(configuration).Run());
        }

        public static DataSet Read(string reportFile)
        {
            DataSet report = new DataSet();
            // ReadSchema uses any schema written inline in the report, so column types are kept
            // rather than read as strings.
            report.ReadXml(reportFile, XmlReadMode.ReadSchema);
            return report;
        }

        public static Configuration Template(params Configuration.BaseObject[] items)
        {
            // Style and model summary start off, so the report holds only the given parts; callers
            // can switch them on afterwards.
            Configuration configuration = new Configuration { UseStyle = false };
            configuration.ModelSummary.Enabled = false;
            foreach (Configuration.BaseObject item in items)
            {
                // The checks run in this order and the first match wins. An item matching none of
                // them is not added.
                if (item is Configuration.Join)
                {
                    configuration.Joins.Add((Configuration.Join)item);
                }
                else if (item is Configuration.Result)
                {
                    configuration.Results.Add((Configuration.Result)item);
                }
                else if (item is Configuration.BaseTable)
                {
                    configuration.ModelSetupTables.Add((Configuration.BaseTable)item);
                }
                else if (item is ReportingStatusTable)
                {
                    configuration.ReportingStatusTables.Add((ReportingStatusTable)item);
                }
                else if (item is Configuration.DynamicTableDefinition)
                {
                    configuration.DynamicTables.Add((Configuration.DynamicTableDefinition)item);
                }
                else if (item is Configuration.ChartDefinition)
                {
                    configuration.Charts.Add((Configuration.ChartDefinition)item);
                }
                else if (item is Configuration.ImageDefinition)
                {
                    configuration.Images.Add((Configuration.ImageDefinition)item);
                }
            }
            return configuration;
        }

        public static List<object> Column(this DataTable table, string column)
        {
            // Values come in row order, with DBNull.Value where a cell is null.
            return table.Rows.Cast<DataRow>().Select(r => r[column]).ToList();
        }

        /// <summary>
        /// The names of the columns that the report shows (not hidden).
        /// </summary>
        public static List<string> ColumnNames(this DataTable table)
        {
            // Only columns whose mapping is not Hidden are listed.
            return table.Columns.Cast<DataColumn>().Where(c => c.ColumnMapping != MappingType.Hidden).Select(c => c.ColumnName).ToList();
        }
    }
}
