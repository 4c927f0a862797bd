using System;
using System.Data;
using System.Data.SqlClient;

namespace ToolsFun
{
    public static class MsDbFun
    {
        #region GetDbTable
        /// <summary>
        /// 以呼叫端的連線與交易執行SqlCommand，取回第一個結果集
        /// </summary>
        /// <param name="tmpTimeout">命令逾時秒數，小於 0 時用預設值</param>
        public static DataTable GetDbTable(SqlCommand tmpCmd, ref SqlConnection tmpConn, ref SqlTransaction tmpTran, int tmpTimeout)
        {
            DataTable tmpTable = new DataTable();

            // A closed connection is opened here and stays open for the caller's later commands.
            if (tmpConn.State != ConnectionState.Open)
                tmpConn.Open();

            tmpCmd.Connection = tmpConn;
            tmpCmd.Transaction = tmpTran;
            if (tmpTimeout >= 0)
                tmpCmd.CommandTimeout = tmpTimeout;

            new SqlDataAdapter(tmpCmd).Fill(tmpTable);
            return tmpTable;
        }
        #endregion

        #region GetDbTableYearInc
        /// <summary>
        /// 年度流水號：tmpTableName 中 tmpYearField = tmpYear 那一筆的 tmpNoField 加 tmpInc 後回傳；
        /// 該年度沒有資料時新增一筆，從 tmpInc 開始。在呼叫端的交易內執行，交易確認後號碼才算用掉。
        /// </summary>
        /// <param name="tmpPeekOnly">true 時只回傳下一個號碼，不寫回資料表</param>
        public static object GetDbTableYearInc(string tmpTableName, string tmpYearField, int tmpYear, string tmpNoField, int tmpInc,
            bool tmpPeekOnly, ref SqlConnection tmpConn, ref SqlTransaction tmpTran)
        {
            string tmpSelect = "SELECT [" + tmpNoField + "] FROM [" + tmpTableName + "] WHERE [" + tmpYearField + "] = @Year";
            SqlCommand tmpCmd = new SqlCommand(tmpSelect, tmpConn, tmpTran);
            tmpCmd.Parameters.AddWithValue("@Year", tmpYear);
            tmpCmd.Parameters.AddWithValue("@Inc", tmpInc);
            if (tmpPeekOnly)
            {
                object tmpCurrent = tmpCmd.ExecuteScalar();
                return (tmpCurrent == null || tmpCurrent == DBNull.Value ? 0 : Convert.ToInt32(tmpCurrent)) + tmpInc;
            }

            // The row is incremented first and then read back inside the caller's transaction:
            // its row lock keeps other callers waiting until this one ends, and a rollback gives
            // the number back.
            tmpCmd.CommandText = "UPDATE [" + tmpTableName + "] SET [" + tmpNoField + "] = ISNULL([" + tmpNoField + "], 0) + @Inc WHERE [" + tmpYearField + "] = @Year";
            if (tmpCmd.ExecuteNonQuery() == 0)
            {
                tmpCmd.CommandText = "INSERT INTO [" + tmpTableName + "] ([" + tmpYearField + "], [" + tmpNoField + "]) VALUES (@Year, @Inc)";
                tmpCmd.ExecuteNonQuery();
            }

            tmpCmd.CommandText = tmpSelect;
            return Convert.ToInt32(tmpCmd.ExecuteScalar());
        }
        #endregion
    }
}
