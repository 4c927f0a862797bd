using System;
using System.Data;
using System.Data.SqlClient;
using shareFunction01;

namespace MyLibrary
{
    /// <summary>
    /// 以設定檔連線字串執行SQL，取回第一個結果集
    /// </summary>
    public static class DataBaseExt
    {
        #region SelectQueryData
        /// <summary>
        /// 執行SQL批次(含參數)，回傳第一個結果集；UPDATE/DELETE 批次沒有結果集時回傳空的DataTable
        /// </summary>
        public static DataTable SelectQueryData(this string tmpSQL, SqlParameter[] tmpParameters)
        {
            DataTable tmpTable = new DataTable();

            // The connection string is the one DBAccessDapper uses: SqlDbConnStr from the config
            // file, or the value stored by Setconnection.
            using (SqlConnection tmpConn = new SqlConnection(DBAccessDapper.getSQLDBConnectionString))
            using (SqlCommand tmpCmd = new SqlCommand(tmpSQL, tmpConn))
            {
                if (tmpParameters != null)
                {
                    foreach (SqlParameter tmpItem in tmpParameters)
                    {
                        // A null Value means "not supplied" to SqlClient; it is sent as NULL instead.
                        if (tmpItem.Value == null)
                            tmpItem.Value = DBNull.Value;
                        tmpCmd.Parameters.Add(tmpItem);
                    }
                }

                new SqlDataAdapter(tmpCmd).Fill(tmpTable);

                // The parameters are released so that the caller may add them to another command.
                tmpCmd.Parameters.Clear();
            }

            return tmpTable;
        }
        #endregion
    }
}
