/*
 * Tests the expression rules behind table filters, expression validation and calculated columns on
 * a small node table. Filter and ValidateExpression are extension methods on a DataTable and a
 * string; CalculateColumn belongs to a ReportingEngine instance and fills a column already added
 * to the table. Null fields are part of the fixture, so each test also fixes how DBNull is
 * treated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace LANNOLOR.Amelia.Tools.ReportingEngine.Tests
{
    /// <summary>
    /// The expression rules that filters, validations and calculated columns rest on.
    /// </summary>
    public class ExpressionTests
    {
        private static DataTable Nodes()
        {
            // Three rows: N3 holds DBNull in every typed column, which is how the tests observe
            // the treatment of missing values.
            DataTable table = new DataTable("msm_Node");
            table.Columns.Add("MUID");
            table.Columns.Add("Diameter", typeof(double));
            table.Columns.Add("Count", typeof(int));
            table.Columns.Add("Built", typeof(DateTime));
            table.Rows.Add("N1", 1.0, 3, new DateTime(2001, 5, 1));
            table.Rows.Add("N2", 2.5, 4, new DateTime(2010, 1, 1));
            table.Rows.Add("N3", DBNull.Value, DBNull.Value, DBNull.Value);
            return table;
        }

        [Fact]
        public void FilterKeepsTheRowsForWhichTheExpressionIsTrue()
        {
            DataTable nodes = Nodes();

            // An empty expression gives back the same table instance, not a filtered copy.
            Assert.Same(nodes, nodes.Filter(""));
            // Expressions use && and != with strings in single quotes. N1 fails by name, and N3,
            // whose diameter is null, is not kept either.
            Assert.Equal(new object[] { "N2" }, nodes.Filter("[Diameter] > 1 && [MUID] != 'N1'").Column("MUID"));
            // N3's null Count does not pass the comparison, so only N1 (3) and N2 (4) remain.
            Assert.Equal(new object[] { "N1", "N2" }, nodes.Filter("[Count] >= 3").Column("MUID"));
            DataTable none = nodes.Filter("[MUID] == 'N7'");
            Assert.Equal(0, none.Rows.Count);
            // A filter that matches nothing still gives the full schema of four columns.
            Assert.Equal(4, none.Columns.Count);
        }

        [Fact]
        public void FilterRefusesUnknownColumnsAndUnsupportedTypes()
        {
            DataTable nodes = Nodes();
            nodes.Columns.Add("Active", typeof(bool));

            // Assert.Throws needs the exact type, so the filter must throw a plain Exception that
            // names the unknown column.
            Assert.Contains("'Level' not available", Assert.Throws<Exception>(() => nodes.Filter("[Level] > 1")).Message);
            // A bare bool column is refused by Filter, even though ValidateExpression below
            // accepts a Boolean column.
            Assert.Contains("Unsupported data type", Assert.Throws<Exception>(() => nodes.Filter("[Active]")).Message);
        }

        [Fact]
        public void ValidateExpressionChecksSyntaxNamesAndResultType()
        {
            // Validation works from column names and DbTypes alone, with no rows needed.
            Dictionary<string, DbType> columns = new Dictionary<string, DbType> { { "MUID", DbType.String }, { "Diameter", DbType.Double }, { "Count", DbType.Int32 }, { "Built", DbType.DateTime }, { "Active", DbType.Boolean } };

            // The optional last argument is the result type the expression must have.
            Assert.True("[Diameter] > 1 && [Active]".ValidateExpression(columns, typeof(bool)));
            Assert.True("[Diameter] * [Count]".ValidateExpression(columns));
            // The product is numeric, so it fails when a bool result is required.
            Assert.False("[Diameter] * [Count]".ValidateExpression(columns, typeof(bool)));
            // An unknown name and incomplete syntax both give false rather than throwing.
            Assert.False("[Level] > 1".ValidateExpression(columns));
            Assert.False("[Diameter] >".ValidateExpression(columns));
            // A Guid column, by contrast, makes validation throw.
            Assert.Throws<Exception>(() => "[Id]".ValidateExpression(new Dictionary<string, DbType> { { "Id", DbType.Guid } }));
        }

        [Fact]
        public void CalculateColumnFillsEachTypeOnceTheRowIsSetAndTakesNullsAsTheFieldTypesDefault()
        {
            DataTable nodes = Nodes();
            ReportingEngine engine = new ReportingEngine();
            DataColumn label = nodes.Columns.Add("Label", typeof(string));
            DataColumn area = nodes.Columns.Add("Twice", typeof(double));
            DataColumn next = nodes.Columns.Add("Next", typeof(int));
            DataColumn built = nodes.Columns.Add("Since", typeof(DateTime));
            DataColumn constant = nodes.Columns.Add("Constant", typeof(double));
            // Description is never calculated, so it stays null in every row.
            nodes.Columns.Add("Description");
            DataColumn perDiameter = nodes.Columns.Add("PerDiameter", typeof(int));
            DataColumn countText = nodes.Columns.Add("CountText", typeof(string));
            DataColumn noDescription = nodes.Columns.Add("NoDescription", typeof(int));

            engine.CalculateColumn(label, "'Node ' + [MUID]");
            engine.CalculateColumn(area, "[Diameter] * 2");
            engine.CalculateColumn(next, "[Count] + 1");
            engine.CalculateColumn(built, "[Built]");
            engine.CalculateColumn(constant, "7.5");
            engine.CalculateColumn(perDiameter, "IF([Count] > 0, [Count] / [Diameter], 0)");
            engine.CalculateColumn(countText, "[Count]");
            engine.CalculateColumn(noDescription, "IF([Description] == '', 1, 0)");

            Assert.Equal(new object[] { "Node N1", "Node N2", "Node N3" }, nodes.Column("Label"));
            // N3's null diameter is taken as 0.0, so doubling gives 0.0.
            Assert.Equal(new object[] { 2.0, 5.0, 0.0 }, nodes.Column("Twice"));
            // A null Count is taken as 0, so N3 gets 0 + 1 = 1.
            Assert.Equal(new object[] { 4, 5, 1 }, nodes.Column("Next"));
            // A null date is taken as DateTime.MinValue.
            Assert.Equal(new object[] { new DateTime(2001, 5, 1), new DateTime(2010, 1, 1), DateTime.MinValue }, nodes.Column("Since"));
            Assert.Equal(new object[] { 7.5, 7.5, 7.5 }, nodes.Column("Constant"));
            // N1 gives 3 / 1 = 3; N2 gives 4 / 2.5 = 1.6, stored as 2 in the Int32 column; N3's
            // count counts as 0, so IF gives 0 and its null diameter is never a divisor.
            Assert.Equal(new object[] { 3, 2, 0 }, nodes.Column("PerDiameter"));
            // The Int32 count is written as text, and a null count as "0".
            Assert.Equal(new object[] { "3", "4", "0" }, nodes.Column("CountText"));
            // The null description compares equal to an empty string, so every row gets 1.
            Assert.Equal(new object[] { 1, 1, 1 }, nodes.Column("NoDescription"));
        }
    }
}
