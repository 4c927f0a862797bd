/*
 * Runs the data access helpers of DBAccessDapper and DBfun and the update builder of
 * UpdateSqlBuilder against the test database, mostly on tsbApply. Each test clears the table
 * first, then compares the rows written with what the helpers or DatabaseHelper.getRows read back.
 * DBAccessDapper keeps its connection string in static state, so the test that overrides it must
 * restore it before other tests run. The Database collection keeps these tests from running
 * alongside the other database tests.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;
using static shareFunction01.Tests.DatabaseHelper;

namespace shareFunction01.Tests
{
    [Collection("Database")]
    public class DataAccessTests
    {
        private const string InsertApply = "insert into tsbApply (tsbYear, tsbApplyNo, tsbPlanCode) values (@y, @n, @p)";

        /// <summary>
        /// Dapper maps columns to these properties by name and ignores the other selected columns.
        /// </summary>
        public class ApplyRow
        {
            public int tsbApplyNo { get; set; }
            public string tsbPlanCode { get; set; }
        }

        private static List<SqlParameter> getApplyParameters(int tmpNo, string tmpPlan)
        {
            // A null plan is passed as DBNull.Value, because ADO.NET treats a parameter whose
            // value is null as not supplied.
            return new List<SqlParameter> { new SqlParameter("@y", 113), new SqlParameter("@n", tmpNo), new SqlParameter("@p", (object)tmpPlan ?? System.DBNull.Value) };
        }

        private static DataTable getApplyTable()
        {
            DataTable tmpTable = new DataTable("tsbApply");
            tmpTable.Columns.Add("tsbYear", typeof(int));
            tmpTable.Columns.Add("tsbApplyNo", typeof(int));
            tmpTable.Columns.Add("tsbPlanCode", typeof(string));
            tmpTable.Columns.Add("tsbMoney", typeof(decimal));
            return tmpTable;
        }

        [Fact]
        public void DapperRunsReadAndWriteAndLogTheirSql()
        {
            clearTables("tsbApply");
            // The Dapper helpers log to SQL.txt in the working directory; deleting it first means
            // the asserts at the end read what this test logged.
            File.Delete("SQL.txt");
            DBAccessDapper tmpDb = new DBAccessDapper();
            // With no override set, the default connection string is the one from the config.
            Assert.Equal(ConnStr, DBAccessDapper.getSQLDBConnectionString);

            // The four overloads differ in whether the connection string is given and whether
            // parameters come as SqlParameter objects or as a dictionary keyed without the @. Each
            // returns the row count 1.
            Assert.Equal(1, tmpDb.myRunSQLCmd_Dapper(InsertApply, ConnStr, getApplyParameters(1, "P01")));
            // A null dictionary value is sent as SQL NULL, which the log shows as SET @p = NULL.
            Assert.Equal(1, tmpDb.myRunSQLCmd_Dapper(InsertApply, ConnStr, new Dictionary<string, object> { { "y", 113 }, { "n", 2 }, { "p", null } }));
            Assert.Equal(1, tmpDb.myRunSQLCmd_Dapper(InsertApply, getApplyParameters(3, "P03")));
            Assert.Equal(1, tmpDb.myRunSQLCmd_Dapper(InsertApply, new Dictionary<string, object> { { "y", 113 }, { "n", 4 }, { "p", "P04" } }));

            // With the caller's connection and transaction, the caller decides: here it rolls back.
            using (SqlConnection tmpConn = new SqlConnection(ConnStr))
            {
                tmpConn.Open();
                SqlTransaction tmpTran = tmpConn.BeginTransaction();
                Assert.Equal(1, tmpDb.myRunSQLCmd_Dapper(InsertApply, getApplyParameters(5, "P05"), tmpConn, tmpTran));
                Assert.Equal(1, tmpDb.myRunSQLCmd_Dapper(InsertApply, new Dictionary<string, object> { { "y", 113 }, { "n", 6 }, { "p", "P06" } }, tmpConn, tmpTran));
                // Inside the transaction, the 4 committed rows and the 2 uncommitted ones are all
                // seen.
                Assert.Equal(6, tmpDb.getDataList<ApplyRow>("select tsbApplyNo from tsbApply", tmpConn, tmpTran).Count());
                tmpTran.Rollback();
            }

            // A null connection and transaction fall back to the default connection string. The
            // "@p is null" condition with a DBNull parameter checks that DBNull reaches the server
            // as NULL.
            List<ApplyRow> tmpRows = tmpDb.getDataList<ApplyRow>("select * from tsbApply where tsbYear = @y and @p is null order by tsbApplyNo", null, null,
                new List<SqlParameter> { new SqlParameter("@y", 113), new SqlParameter("@p", DBNull.Value) }).ToList();
            // Rows 5 and 6 are gone after the rollback.
            Assert.Equal(new[] { 1, 2, 3, 4 }, tmpRows.Select(x => x.tsbApplyNo));
            Assert.Null(tmpRows[1].tsbPlanCode);
            Assert.Equal("P03", tmpDb.getDataList<ApplyRow>("select * from tsbApply where tsbApplyNo = @n and @p is null", ConnStr, new List<SqlParameter> { new SqlParameter("@n", 3), new SqlParameter("@p", DBNull.Value) }).Single().tsbPlanCode);
            Assert.Equal(4, tmpDb.getDT("select * from tsbApply").Rows.Count);
            // Whitespace-only SQL returns null instead of an empty table.
            Assert.Null(tmpDb.getDT("  "));

            string tmpLog = File.ReadAllText("SQL.txt");
            // String values are logged as N'' literals and nulls as NULL.
            Assert.Contains("SET @p = N'P01'", tmpLog);
            Assert.Contains("SET @p = NULL", tmpLog);
            Assert.Contains(InsertApply, tmpLog);
        }

        [Fact]
        public void ConnectionStringSetInCodeOverridesTheConfig()
        {
            try
            {
                // Port 1 with a 2-second timeout makes the connection fail quickly, which proves
                // the override is used instead of the config.
                DBAccessDapper.Setconnection("Data Source=127.0.0.1,1;Connect Timeout=2");
                Assert.Equal("Data Source=127.0.0.1,1;Connect Timeout=2", DBAccessDapper.getSQLDBConnectionString);
                Assert.Throws<SqlException>(() => new DBAccessDapper().myRunSQLCmd_Dapper("select 1", new List<SqlParameter>()));
            }
            finally
            {
                // Passing null drops the override; without the finally block, the static override
                // would point later tests at the unreachable address.
                DBAccessDapper.Setconnection(null);
            }
            Assert.Equal(ConnStr, DBAccessDapper.getSQLDBConnectionString);
        }

        [Fact]
        public void DataTablesAreInsertedUpdatedAndDeleted()
        {
            clearTables("tsbApply");
            DataTable tmpTable = getApplyTable();
            tmpTable.Rows.Add(113, 1, "P01", 100m);
            tmpTable.Rows.Add(113, 2, "P02", 200m);
            DataSet tmpSet = new DataSet();
            tmpSet.Tables.Add(tmpTable);
            List<string> tmpKeys = new List<string> { "tsbYear", "tsbApplyNo" };

            Assert.Equal(2, DBfun.InsertDataFromDataTable(ConnStr, tmpSet));
            tmpTable.Rows[0]["tsbMoney"] = 150m;
            // Both rows are updated and counted, although only row 1 changed.
            Assert.Equal(2, DBfun.UpdateDataFromDataTable(ConnStr, tmpSet, tmpKeys));

            SqlConnection tmpConn = new SqlConnection(ConnStr);
            SqlTransaction tmpTran = null;
            // The connection and transaction are passed by ref, and the test closes the connection
            // itself afterwards. Only rows above 120 come back, confirming that the update stored
            // 150.
            DataTable tmpRead = DBfun.getDatatable("select * from tsbApply where tsbMoney > @m order by tsbApplyNo", ref tmpConn, ref tmpTran, new[] { new SqlParameter("@m", 120m) });
            tmpConn.Close();
            Assert.Equal(new[] { 150m, 200m }, tmpRead.Rows.Cast<DataRow>().Select(r => (decimal)r["tsbMoney"]));

            DataTable tmpEdit = new DataTable();
            tmpEdit.Columns.Add("tsbMoney", typeof(decimal));
            tmpEdit.Rows.Add(1m);
            // Builds an UPDATE for the stored row found by the key values. Columns present in
            // tmpEdit, here tsbMoney, are left out, while others such as tsbPlanCode are written
            // as literals of their stored values.
            string tmpUpdate = UpdateSqlBuilder.getExtra_UpdateData("tsbApply", new Dictionary<string, object> { { "tsbYear", 113 }, { "tsbApplyNo", 2 } }, tmpEdit);
            Assert.Contains("tsbPlanCode = 'P02'", tmpUpdate);
            Assert.DoesNotContain("tsbMoney", tmpUpdate);
            Assert.Contains("AND tsbApplyNo=2", tmpUpdate);
            // A key that matches no row gives an empty string.
            Assert.Equal("", UpdateSqlBuilder.getExtra_UpdateData("tsbApply", new Dictionary<string, object> { { "tsbApplyNo", 9 } }, tmpEdit));

            Assert.Equal(1, DBfun.myRunSQLCmd("update tsbApply set tsbPlanCode = @p where tsbApplyNo = @n", ConnStr, new List<SqlParameter> { new SqlParameter("@p", "X"), new SqlParameter("@n", 1) }));
            // Row 2 is removed from the DataTable, so the delete targets only row 1 and leaves row
            // 2 in the database.
            tmpTable.Rows.RemoveAt(1);
            DBfun.DelDataFromDataTable(ConnStr, tmpSet, tmpKeys);
            Assert.Equal(2, (int)getRows("select tsbApplyNo from tsbApply").Rows[0][0]);
        }

        [Fact]
        public void DataTableRunsKeepEveryRowAndValue()
        {
            clearTables("tsbApply");
            DataTable tmpTable = getApplyTable();
            // 600 rows of 4 columns are 2,400 parameters, more than SQL Server takes in one request.
            for (int i = 1; i <= 600; i++)
                tmpTable.Rows.Add(113, i, i == 1 ? "%%" : "", 1m);
            DataSet tmpSet = new DataSet();
            tmpSet.Tables.Add(tmpTable);

            Assert.Equal(600, DBfun.InsertDataFromDataTable(ConnStr, tmpSet));
            Assert.Equal(600, DBfun.UpdateDataFromDataTable(ConnStr, tmpSet, new List<string> { "tsbYear", "tsbApplyNo" }));
            Assert.Equal("%%", getRows("select tsbPlanCode from tsbApply where tsbApplyNo = 1").Rows[0][0]);
            Assert.Equal(599, getRows("select * from tsbApply where tsbPlanCode = ''").Rows.Count);

            // With none of the key columns in the table, nothing is updated or deleted.
            Assert.Throws<ArgumentException>(() => DBfun.UpdateDataFromDataTable(ConnStr, tmpSet, new List<string> { "tsbNo" }));
            Assert.Throws<ArgumentException>(() => DBfun.DelDataFromDataTable(ConnStr, tmpSet, new List<string>()));
            // All 600 rows are still there after the failed calls.
            Assert.Equal(600, getRows("select * from tsbApply where tsbMoney = 1").Rows.Count);

            // A bit and a binary column are written back as SQL literals.
            getRows("CREATE TABLE tsbFlagTest (tsbNo int, tsbFlag bit, tsbCode varbinary(8), tsbMemo nvarchar(20))");
            putRow("tsbFlagTest", new { tsbNo = 1, tsbFlag = true, tsbCode = new byte[] { 1, 171 }, tsbMemo = "a" });
            DataTable tmpEdit = new DataTable();
            tmpEdit.Columns.Add("tsbMemo", typeof(string));
            tmpEdit.Rows.Add("b");
            string tmpUpdate = UpdateSqlBuilder.getExtra_UpdateData("tsbFlagTest", new Dictionary<string, object> { { "tsbNo", 1 } }, tmpEdit);
            // The bit value true is written as 1.
            Assert.Contains("tsbFlag = 1", tmpUpdate);
            // Running the built statement must leave the binary column unchanged, read back as the
            // same bytes 1 and 171.
            getRows(tmpUpdate);
            Assert.Equal(new byte[] { 1, 171 }, getRows("select tsbCode from tsbFlagTest").Rows[0][0]);
        }
    }
}
