// Stand-in for LANNOLOR.Services.Provider.OpenXML, the spreadsheet writer, handed on to ClosedXML.
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ClosedXML.Excel;

namespace LANNOLOR.Services.Provider.OpenXML
{
    public static class OpenXmlExtensions
    {
        /// <summary>
        /// Writes each table of the data set to a sheet of its name, with the columns that the report
        /// shows (those not mapped as hidden).
        /// </summary>
        public static void SaveAsXlsx(this DataSet dataSet, string fileName)
        {
            using (XLWorkbook workbook = new XLWorkbook())
            {
                foreach (DataTable table in dataSet.Tables)
                {
                    string[] shown = table.Columns.Cast<DataColumn>().Where(c => c.ColumnMapping != MappingType.Hidden).Select(c => c.ColumnName).ToArray();
                    workbook.Worksheets.Add(new DataView(table).ToTable(table.TableName, false, shown), table.TableName);
                }
                workbook.SaveAs(fileName);
            }
        }

        /// <summary>
        /// A name that a spreadsheet accepts for a sheet: at most 31 characters, none of : \ / ? * [ ].
        /// A longer name keeps its start and ends in a code computed from the whole name, so that
        /// different names give different sheets.
        /// </summary>
        public static string AsValidSheetName(this string name)
        {
            string valid = new string(name.Select(c => ":\\/?*[]".IndexOf(c) < 0 ? c : '_').ToArray());
            if (valid.Length <= 31)
            {
                return valid;
            }
            using (MD5 md5 = MD5.Create())
            {
                string code = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(name)), 0, 3).Replace("-", "");
                return valid.Substring(0, 24) + "~" + code;
            }
        }
    }
}
