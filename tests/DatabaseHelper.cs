/*
 * Gives the database tests three raw helpers over MyLibrary.DataBaseExt.SelectQueryData: emptying
 * whole tables, inserting one row built from an object's properties, and reading rows with any
 * SQL.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace shareFunction01.Tests
{
    /// <summary>
    /// Puts rows into the stand-in's database for the tests. The tests that use it share one
    /// collection, so they never run at the same time.
    /// </summary>
    public static class DatabaseHelper
    {
        /// <summary>
        /// Read once when the class is first used; if SqlDbConnStr is missing from the config, the
        /// indexer returns null and the type fails to initialize.
        /// </summary>
        public static readonly string ConnStr = ConfigurationManager.ConnectionStrings["SqlDbConnStr"].ConnectionString;

        public static void clearTables(params string[] tmpTables)
        {
            foreach (string tmpTable in tmpTables)
                MyLibrary.DataBaseExt.SelectQueryData("DELETE FROM " + tmpTable, new SqlParameter[0]);
        }

        public static void putRow(string tmpTable, object tmpValues)
        {
            var tmpProps = tmpValues.GetType().GetProperties();
            // Column and parameter names both come from the property names, so new { tsbYear = 113
            // } becomes INSERT INTO t (tsbYear) VALUES (@tsbYear) with @tsbYear bound to 113.
            string tmpSql = "INSERT INTO " + tmpTable + " (" + string.Join(", ", tmpProps.Select(p => p.Name)) + ") VALUES ("
                + string.Join(", ", tmpProps.Select(p => "@" + p.Name)) + ")";
            MyLibrary.DataBaseExt.SelectQueryData(tmpSql, tmpProps.Select(p => new SqlParameter("@" + p.Name, p.GetValue(tmpValues, null))).ToArray());
        }

        public static DataTable getRows(string tmpSql)
        {
            return MyLibrary.DataBaseExt.SelectQueryData(tmpSql, new SqlParameter[0]);
        }
    }

    [CollectionDefinition("Database", DisableParallelization = true)]
    public class DatabaseCollection { }
}
