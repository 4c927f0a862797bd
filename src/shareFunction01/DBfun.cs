/*
 * Moves DataSet contents into SQL Server and runs queries. BulkCopy writes every table in one
 * transaction. The insert and update paths build per-row statements with named parameters, split
 * rows into batches sized under SQL Server's parameter limit, and run each batch on its own
 * connection through myRunSQLCmd. The delete path writes key values into the SQL text as literals
 * and sends all tables as one script. Query helpers give a parameterized command to
 * ToolsFun.MsDbFun.GetDbTable on a connection and transaction the caller owns, while the log
 * helpers write a masked connection string, DECLARE/SET lines per parameter and the SQL text to
 * the file named by the SQLLogFile app setting.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace shareFunction01
{
    public static class DBfun
    {
        /// <summary>
        /// BulkCopy subscribes this handler with NotifyAfter = 10000, so it is raised after every
        /// 10000 copied rows; its body is empty, so the event has no effect and never sets e.Abort.
        /// </summary>
        static void OnSqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
        {
        }

        /// <summary>
        /// Function of Bulk to SQL
        /// </summary>
        /// <param name="tmpConnectionTxt"></param>
        /// <param name="tmpDataSet"></param>
        /// <returns></returns>
        public static bool BulkCopy(string tmpConnectionTxt, DataSet tmpDataSet)
        {
            // Declared outside the try so the catch block can roll back; it stays null if Open or
            // BeginTransaction fails, and the null check in the catch then skips Rollback.
            SqlTransaction _tmptran = null;
            SqlConnection _tmpconn = new SqlConnection(tmpConnectionTxt); ;

            try
            {
                _tmpconn.Open();
                // One transaction spans every table in the DataSet, so a failure on any table also
                // rolls back the rows already written for earlier tables.
                _tmptran = _tmpconn.BeginTransaction();
                //宣告SqlBulkCopy物件，建構式可傳入連接字串(或已開啟的SqlConnection物件)和其他的參數。
                SqlBulkCopy Bulk = new SqlBulkCopy(_tmpconn, SqlBulkCopyOptions.Default, _tmptran);
                Bulk.BatchSize = 1000; //設定多久存取一次資料庫(抓1000筆資料傳一次)
                Bulk.BulkCopyTimeout = 60; //逾時的秒數
                Bulk.NotifyAfter = 10000; //設定在處理多少行之後要引發 SqlRowsCopied 事件，事件裡仍可取消BULK INSERT的動作
                Bulk.SqlRowsCopied += new SqlRowsCopiedEventHandler(OnSqlRowsCopied); //當 BulkCopy 執行最近 NotifyAfter 屬性所指定的已完成批次數目時，所要發生的事件。作這件事情是為了讓SqlBulkCopy顯示資訊，而不是因為要改一批BULK的大小

                //bulk data
                //如果DataTable內的ColumnName和IF SQL Server內的欄位名稱要一致才Insert一定時需要定義DestinationTableName和ColumnMappings如下
                foreach (DataTable dt in tmpDataSet.Tables)
                {
                    // Each DataTable's TableName is the destination, and mappings are by column
                    // name, so the source column order need not match the target; a source column
                    // with no same-named target column makes WriteToServer fail.
                    Bulk.DestinationTableName = dt.TableName;
                    // Without Clear, mappings left over from the previous table would remain and
                    // refer to columns the next table may not have.
                    Bulk.ColumnMappings.Clear();
                    foreach (DataColumn cl in dt.Columns)
                    {
                        Bulk.ColumnMappings.Add(cl.ColumnName, cl.ColumnName);
                    }
                    Bulk.WriteToServer(dt);
                }
                // Reached only after every table has been written; an empty DataSet commits an
                // empty transaction and still returns true.
                _tmptran.Commit();
                return true;
            }
            catch (Exception ex)
            {
                if (_tmptran != null) _tmptran.Rollback();
                // The new exception carries only the original message text, prefixed with "DB
                // error !!"; the original exception is not attached as InnerException.
                throw new Exception("DB error !! (" + (ex.Message) + ")");
            }
            finally
            {
                // Runs on success and on failure, so the connection opened here never outlives the
                // call.
                _tmpconn.Close();
            }
        }
        /// <summary>取得查詢結果DataTable
        /// 
        /// </summary>
        /// <param name="tmpSQL"></param>
        /// <param name="tmpConn"></param>
        /// <param name="tmpTran"></param>
        /// <param name="tmpParameters"></param>
        /// <returns></returns>
        public static DataTable getDatatable(string tmpSQL, ref SqlConnection tmpConn, ref SqlTransaction tmpTran, SqlParameter[] tmpParameters = null)
        {
            // The command is bound to the caller's connection and transaction; nothing in this
            // method opens, closes, commits or rolls them back.
            DataTable _return = new DataTable();
            SqlCommand tmpCmd = new SqlCommand();
            tmpCmd.Connection = tmpConn;
            tmpCmd.Transaction = tmpTran;

            try
            {
                #region Save sql and parameters for log
                //如果tmpccmd有參數的話要放入intCmd端
                if (tmpParameters != null)
                {
                    if (tmpParameters.Length > 0)
                    {
                        // Parameters other than the "Empty" case are added as the same objects the
                        // caller passed, not copies, so they stay attached to tmpCmd until the
                        // Clear below.
                        foreach (SqlParameter t in tmpParameters)
                        {
                            // Parameters whose value is the literal text "Empty" are sent as an
                            // empty string.
                            if ("Empty".Equals(t.Value))
                            {
                                tmpCmd.Parameters.AddWithValue(t.ParameterName, string.Empty);
                            }
                            else
                                tmpCmd.Parameters.Add(t);
                        }
                    }
                }
                #endregion
                tmpCmd.CommandText = tmpSQL;
                // Both arguments go through by ref, so any connection or transaction that
                // GetDbTable assigns reaches the caller's own variables.
                _return = ToolsFun.MsDbFun.GetDbTable(tmpCmd, ref tmpConn, ref tmpTran, -1);

                // A SqlParameter can belong to only one command's collection at a time; clearing
                // detaches the caller's objects so they can be used on another command. This step
                // is skipped when GetDbTable throws.
                tmpCmd.Parameters.Clear();
                return _return;

            }
            catch (Exception)
            {
                // Rethrows with the original stack trace; the catch adds nothing else.
                throw;
            }
        }

        #region sql insert string builder

        /// <summary>
        /// 以參數化的Insert語法寫入DataSet內各DataTable的資料
        /// </summary>
        /// <param name="tmpConnectionTxt"></param>
        /// <param name="tmpDataSet"></param>
        /// <returns></returns>
        public static int InsertDataFromDataTable(string tmpConnectionTxt, DataSet tmpDataSet)
        {
            string tmpSQLstr = "";
            int tmpReturn = 0;
            // Each batch goes out through myRunSQLCmd on a new connection with no shared
            // transaction, so if a later batch fails, rows from earlier batches stay inserted.
            foreach (DataTable dt in getParameterBatches(tmpDataSet))
            {
                List<SqlParameter> tmpParameters = new List<SqlParameter>();
                // A fresh parameter list per batch, because one command runs each batch's
                // statements and names restart at 1 for every batch.
                tmpSQLstr = GetInsetStringFromDataTable(dt.TableName, dt, ref tmpParameters);
                // The result is the sum of ExecuteNonQuery counts over all batches, normally one
                // per inserted row; an empty DataSet or tables without rows give 0.
                tmpReturn += myRunSQLCmd(tmpSQLstr, tmpConnectionTxt, tmpParameters);

            }
            return tmpReturn;

        }

        /// <summary>
        /// 把DataSet內各DataTable依筆數分批：SQL Server一次最多收2100個參數，每筆每欄一個參數
        /// </summary>
        private static IEnumerable<DataTable> getParameterBatches(DataSet tmpDataSet)
        {
            foreach (DataTable tmpTable in tmpDataSet.Tables)
            {
                // Example: 7 columns give 2000 / 7 = 285 rows per batch, i.e. 1995 parameters,
                // below the 2100 limit. The inner Max avoids a division by zero for a table with
                // no columns, and the outer Max keeps at least one row per batch.
                int tmpBatchRows = Math.Max(1, 2000 / Math.Max(1, tmpTable.Columns.Count));
                // A table with no rows yields no batch, so it produces no statement at all.
                for (int tmpStart = 0; tmpStart < tmpTable.Rows.Count; tmpStart += tmpBatchRows)
                {
                    // Clone copies the schema and TableName but no rows, so each batch keeps the
                    // name that becomes the INSERT or UPDATE target.
                    DataTable tmpBatch = tmpTable.Clone();
                    // ImportRow copies values and row state into the batch and leaves the source
                    // table unchanged; batches are produced lazily as the caller's foreach
                    // advances.
                    foreach (DataRow tmpRow in tmpTable.Rows.Cast<DataRow>().Skip(tmpStart).Take(tmpBatchRows))
                        tmpBatch.ImportRow(tmpRow);
                    yield return tmpBatch;
                }
            }
        }

        /// <summary>產出Insert字串 備註:最後一定要多一行 ; + System.Environment.NewLine 結尾，不然下面多筆執行insert sql會錯誤
        /// 
        /// </summary>
        /// <param name="tmpTableName"></param>
        /// <param name="tmpInsertData"></param>
        /// <param name="tmpParameter"></param>
        /// <returns></returns>
        public static string GetInsetStringFromDataTable(string tmpTableName, DataTable tmpInsertData, ref List<SqlParameter> tmpParameter)
        {
            string _return = "";
            // The 1-based row index is the only thing keeping parameter names distinct across
            // rows. A second call restarts at @Col_1, so two calls' parameter lists must not share
            // one command.
            int tmpRowindex = 1;
            foreach (DataRow dr in tmpInsertData.Rows)
            {
                // Example: columns Id and Name on row 2 give INSERT INTO T (Id,Name) VALUES
                // (@Id_2, @Name_2), with line breaks between the parameters, followed by ';' and a
                // newline.
                string tmpLogid = "\r\nINSERT INTO    {@replace_Table}\r\n(\r\n   {@replace_Columns} \r\n)\r\nVALUES\r\n(\r\n   {@replace_Columns_value} \r\n) ";
                string tmpColumn = "";
                string tmpColumnvalue = "";
                string tmpParaname = "@{@paraname}";
                foreach (DataColumn dc in tmpInsertData.Columns)
                {
                    // Column names go into the SQL bare, with no brackets, exactly as the
                    // DataTable names them.
                    tmpColumn = tmpColumn + dc.ColumnName + ",";
                    // Parameter names are the column name, '_' and the 1-based row index, e.g.
                    // column Qty on row 3 becomes @Qty_3, so every row in one batch gets distinct
                    // names, also for column names that end in a digit.
                    string tmpword = tmpParaname.Replace("{@paraname}", dc.ColumnName + "_" + tmpRowindex.ToString());
                    tmpColumnvalue = tmpColumnvalue + tmpword + "," + System.Environment.NewLine;
                    // The value goes as a parameter just as the row holds it (DBNull as NULL), so
                    // empty text or text of symbols alone is stored as it is.
                    //20200907 date為空時會有問題
                    tmpParameter.Add(new SqlParameter(tmpword, dr[dc]));

                }
                // Drops the trailing comma the loop leaves behind; the length checks skip this for
                // a table with no columns, where LastIndexOf would return -1 and Remove would
                // throw.
                if (tmpColumn.Length > 0) { tmpColumn = tmpColumn.Remove(tmpColumn.LastIndexOf(','), 1); }
                if (tmpColumnvalue.Length > 0) { tmpColumnvalue = tmpColumnvalue.Remove(tmpColumnvalue.LastIndexOf(','), 1); }

                tmpLogid = tmpLogid.
                    Replace("{@replace_Table}", tmpTableName).
                    Replace("{@replace_Columns}", tmpColumn).
                    Replace("{@replace_Columns_value}", tmpColumnvalue);

                // Every row's statement is appended to one script, so a whole batch runs as a
                // single command text.
                _return = _return + tmpLogid + ";" + System.Environment.NewLine;
                tmpRowindex++;
            }

            // A table with no rows returns an empty string and adds no parameters.
            return _return;

        }


        /// <summary>產生Update string
        /// 
        /// </summary>
        ///  <param name="tmpTableName"></param>
        /// <param name="tmpUpdateData">Table更新資料來源</param>
        /// <param name="tmpKey">設定更新條件Where column </param>
        /// <param name="tmpParameter">可以防Sql Injection(把值以參數傳入執行)，最後要在執行Sql時Add，比如command.Parameters.AddRange(tmpParameter.ToArray());</param>
        /// <returns></returns>
        public static string GetUpdateStringFromDataTable(string tmpTableName, DataTable tmpUpdateData, List<string> tmpKey, ref List<SqlParameter> tmpParameter)
        {
            string _return = "";
            int tmpRowindex = 1;
            foreach (DataRow dr in tmpUpdateData.Rows)
            {
                // The template already ends with ';' and another ';' is appended below, giving an
                // empty statement that SQL Server accepts. "where 1= 1" lets each key condition
                // start with AND; a table with none of the key columns is refused below, so no
                // UPDATE goes out without a filter.
                string tmpLogid = "\r\nUpdate    {@replace_Table}\r\nset\r\n   {@replace_UpdateData}\r\nwhere  1= 1\r\n {@where}  ;";
                string tmpColumn = " {@column} = {@paraname}";
                string tmpWhere = "AND {@column} = {@paraname}";
                string tmpFinalWhere = "";
                string tmpUpdateData1 = "";
                string tmpParaname = "@{@paraname}";
                foreach (DataColumn dc in tmpUpdateData.Columns)
                {
                    // List.Contains is an exact, case-sensitive match, so a key given as "id" does
                    // not match a column "Id", and that column is then treated as data to SET.
                    if (tmpKey.Contains(dc.ColumnName))
                    {
                        //Where
                        string tmpValue = "";
                        // Key and data columns use the same @Column_rowIndex naming, so each
                        // column of each row gets exactly one parameter, whichever clause it lands
                        // in.
                        string tmpword = tmpParaname.Replace("{@paraname}", dc.ColumnName + "_" + tmpRowindex.ToString());
                        tmpValue = tmpWhere.
                            Replace("{@column}", dc.ColumnName).
                            Replace("{@paraname}", tmpword) + System.Environment.NewLine;
                        tmpParameter.Add(new SqlParameter(tmpword, dr[dc]));

                        // Each condition already ends with a newline and another is added here,
                        // which only adds blank lines between conditions.
                        tmpFinalWhere = tmpFinalWhere + tmpValue + System.Environment.NewLine;
                    }
                    else
                    {
                        //Column data
                        string tmpValue = "";
                        string tmpword = tmpParaname.Replace("{@paraname}", dc.ColumnName + "_" + tmpRowindex.ToString());
                        tmpValue = tmpColumn.
                            Replace("{@column}", dc.ColumnName).
                            Replace("{@paraname}", tmpword) + System.Environment.NewLine;
                        //parameter
                        tmpParameter.Add(new SqlParameter(tmpword, dr[dc]));

                        // Example: key Id with columns Id, Name and Qty on row 1 gives SET Name =
                        // @Name_1, Qty = @Qty_1 and WHERE part AND Id = @Id_1.
                        tmpUpdateData1 = tmpUpdateData1 + tmpValue + ",";
                    }

                }
                if (tmpUpdateData1.Length > 0)
                {
                    tmpUpdateData1 = tmpUpdateData1.Remove(tmpUpdateData1.LastIndexOf(','), 1);
                }
                // Whether a key column exists depends only on the table's columns, so this throws
                // on the first row or not at all; a table with no rows returns an empty string
                // without this check.
                if (tmpFinalWhere.Length == 0)
                    throw new ArgumentException("資料表 " + tmpTableName + " 沒有任何更新條件欄位(tmpKey)，不可更新整個資料表");
                tmpLogid = tmpLogid.
                    Replace("{@replace_Table}", tmpTableName).
                    Replace("{@replace_UpdateData}", tmpUpdateData1).
                    Replace("{@where}", tmpFinalWhere);

                _return = _return + tmpLogid + ";" + System.Environment.NewLine;
                tmpRowindex++;
            }

            return _return;

        }
        /// <summary>
        /// One key list serves every table, and the batching matches the insert path. Each batch
        /// runs on its own connection, so batches already run before an exception (including the
        /// ArgumentException for a missing key) stay applied; the result is the summed affected-row
        /// count.
        /// </summary>
        public static int UpdateDataFromDataTable(string tmpConnectionTxt, DataSet tmpDataSet, List<string> tmpKey)
        {
            string tmpSQLstr = "";
            int tmpReturn = 0;
            foreach (DataTable dt in getParameterBatches(tmpDataSet))
            {
                List<SqlParameter> tmpParameters = new List<SqlParameter>();
                tmpSQLstr = GetUpdateStringFromDataTable(dt.TableName, dt, tmpKey, ref tmpParameters);
                tmpReturn += myRunSQLCmd(tmpSQLstr, tmpConnectionTxt, tmpParameters);
            }
            return tmpReturn;

        }
        /// <summary>刪除DataTable
        /// 
        /// </summary>
        /// <param name="tmpConnectionTxt"></param>
        /// <param name="tmpDataSet"></param>
        /// <param name="tmpKey"></param>
        public static void DelDataFromDataTable(string tmpConnectionTxt, DataSet tmpDataSet, List<string> tmpKey)
        {
            // All tables' DELETE statements are joined into one script with no parameters and no
            // batching, because the key values are written into the SQL text itself.
            string tmpSQLstr = "";
            foreach (DataTable dt in tmpDataSet.Tables)
            {
                tmpSQLstr = tmpSQLstr + GetDelStringFromDataTable(dt.TableName, dt, tmpKey) + System.Environment.NewLine;
            }
            MyLibrary.DataBaseExt.SelectQueryData(tmpSQLstr, new SqlParameter[0]);

        }
        /// <summary>產生Delete string 
        /// 
        /// </summary>
        /// <param name="tmpTableName"></param>
        /// <param name="tmpUpdateData"></param>
        /// <param name="tmpKey"></param>
        /// <returns></returns>
        public static string GetDelStringFromDataTable(string tmpTableName, DataTable tmpUpdateData, List<string> tmpKey)
        {
            string _return = "";
            foreach (DataRow dr in tmpUpdateData.Rows)
            {
                // Same shape as the update template: "where 1= 1" lets every key condition start
                // with AND, and the trailing ';' plus the one appended below leave an empty
                // statement.
                string tmpLogid = " " + System.Environment.NewLine + "Delete    {@replace_Table} " + System.Environment.NewLine + "where  1= 1" + System.Environment.NewLine + " {@where}  ;";

                // Unlike the insert and update builders, the value here is written into the
                // statement, formatted according to the column's DataType.
                string tmpWhere = "AND {@column} = {@column_value}";
                string tmpFinalWhere = "";
                foreach (DataColumn dc in tmpUpdateData.Columns)
                {
                    if (tmpKey.Contains(dc.ColumnName))
                    {
                        //Where
                        string tmpValue = "";
                        // For DBNull, ToString gives an empty string. DateTime values become
                        // 'yyyy/MM/dd HH:mm:ss.fff' in the invariant culture, or Null for DBNull.
                        // Types not listed, such as bool or Guid, fall to the last branch: quoted
                        // like strings, or Null when the text is empty or whitespace.
                        string dbValue = dr[dc].ToString();
                        // Strings are quoted with embedded quotes doubled, e.g. O'Neil becomes
                        // 'O''Neil'; an empty or DBNull value becomes ''.
                        if (dc.DataType == typeof(string))
                            tmpValue = tmpWhere.
                                Replace("{@column}", dc.ColumnName).
                                Replace("{@column_value}", "'" + dbValue.Replace("'", "''") + "'") + System.Environment.NewLine;
                        else if (dc.DataType == typeof(System.DateTime))
                            tmpValue = tmpWhere.
                                Replace("{@column}", dc.ColumnName).
                                Replace("{@column_value}", dr[dc] == DBNull.Value ? "Null" : "'" + Convert.ToDateTime(dr[dc]).ToString("yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'") + System.Environment.NewLine;
                        else if (dc.DataType == typeof(int) | dc.DataType == typeof(System.Int16) | dc.DataType == typeof(System.Int64))
                        {
                            // Int16, Int32 and Int64 columns go through ToolsFun.StrFun.atoi and
                            // are written unquoted.
                            tmpValue = tmpWhere.
                                Replace("{@column}", dc.ColumnName).
                                Replace("{@column_value}", ToolsFun.StrFun.atoi(dbValue).ToString()) + System.Environment.NewLine;
                        }
                        else if (dc.DataType == typeof(decimal))
                        {
                            decimal result;
                            // TryParse reads with the current culture and leaves 0 when parsing
                            // fails, so DBNull or empty text becomes 0. Output uses the invariant
                            // culture, e.g. 12.50 is written as 12.50 with a dot.
                            decimal.TryParse(dbValue, out result);

                            tmpValue = tmpWhere.
                                Replace("{@column}", dc.ColumnName).
                                Replace("{@column_value}", result.ToString(CultureInfo.InvariantCulture)) + System.Environment.NewLine;
                        }
                        else if (dc.DataType == typeof(double))
                        {
                            double result = 0;
                            // Same as the decimal branch: a failed parse leaves 0, and the
                            // invariant culture writes a dot, e.g. 3.5 stays 3.5.
                            double.TryParse(dbValue, out result);
                            tmpValue = tmpWhere.
                                Replace("{@column}", dc.ColumnName).
                                Replace("{@column_value}", result.ToString(CultureInfo.InvariantCulture)) + System.Environment.NewLine;
                        }
                        else
                            tmpValue = tmpWhere.
                                Replace("{@column}", dc.ColumnName).
                                Replace("{@column_value}", string.IsNullOrWhiteSpace(dbValue) ? "Null" : "'" + dbValue.Replace("'", "''") + "'") + System.Environment.NewLine;


                        tmpFinalWhere = tmpFinalWhere + tmpValue + System.Environment.NewLine;
                    }
                }

                // As in the update builder, this depends only on the columns, so it throws on the
                // first row or never; no rows means an empty result.
                if (tmpFinalWhere.Length == 0)
                    throw new ArgumentException("資料表 " + tmpTableName + " 沒有任何刪除條件欄位(tmpKey)，不可刪除整個資料表");
                tmpLogid = tmpLogid.
                    Replace("{@replace_Table}", tmpTableName).
                    Replace("{@where}", tmpFinalWhere);

                _return = _return + tmpLogid + ";" + System.Environment.NewLine;

            }

            return _return;

        }

        #endregion

        #region SQL Helper

        public static int myRunSQLCmd(String tmpSQL, String SQLDBConnectionString, List<SqlParameter> tmpParameter = null)
        {

            // Each call opens its own connection and closes it in finally, so separate calls are
            // never joined by a transaction.
            SqlConnection Myconn = new SqlConnection(SQLDBConnectionString);
            try
            {
                SqlCommand command = new SqlCommand();
                if (tmpParameter != null)
                {
                    // The caller's SqlParameter objects are added as they are and stay attached to
                    // this command; giving the same list to another command would fail, because a
                    // parameter can belong to only one collection.
                    command.Parameters.AddRange(tmpParameter.ToArray());
                }

                command.CommandText = tmpSQL;
                command.CommandType = CommandType.Text;
                command.Connection = Myconn;
                Myconn.Open();
                // For a multi-statement script, ExecuteNonQuery returns the total rows affected by
                // its INSERT, UPDATE and DELETE statements, or -1 when none of them report a
                // count.
                int count = (int)command.ExecuteNonQuery();
                return count;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                Myconn.Close();
            }

        }

        public static object NullToDBNullValue(object originalObject)
        {
            // Turns a C# null into DBNull so it can serve as a SqlParameter value meaning SQL
            // NULL; any other value, DBNull included, is returned unchanged.
            if (originalObject == null)
            {
                return DBNull.Value;
            }
            return originalObject;
        }

        public static object NullToDBNullValue_DateTime(object originalObject)
        {
            if (originalObject == null || originalObject == DBNull.Value) return DBNull.Value;
            else
            {
                // Convert.ToDateTime parses strings with the current culture; it throws
                // FormatException for text that is not a date and InvalidCastException for types
                // it cannot convert.
                return Convert.ToDateTime(originalObject);
            }

        }
        /// <summary>
        /// 取得查詢結果DataTable
        /// </summary>
        /// <param name="tmpSQL"></param>
        /// <param name="tmpConn"></param>
        /// <param name="tmpTran"></param>
        /// <param name="tmpParameters"></param>
        /// <returns></returns>
        private static DataTable getDatatable(string tmpSQL, ref SqlConnection tmpConn, SqlTransaction tmpTran, SqlParameter[] tmpParameters = null)
        {
            // This overload takes the transaction by value, and C# picks between the two overloads
            // by whether the caller writes ref for tmpTran. GetDbTable can still change this
            // method's local copy, but that change never reaches the caller; tmpConn is still
            // passed by ref.
            DataTable _return = new DataTable();
            SqlCommand tmpCmd = new SqlCommand();
            tmpCmd.Connection = tmpConn;
            tmpCmd.Transaction = tmpTran;

            try
            {
                #region Save sql and parameters for log
                //如果tmpccmd有參數的話要放入intCmd端
                if (tmpParameters != null)
                {
                    if (tmpParameters.Length > 0)
                    {
                        foreach (SqlParameter t in tmpParameters)
                        {
                            if ("Empty".Equals(t.Value))
                            {
                                tmpCmd.Parameters.AddWithValue(t.ParameterName, string.Empty);
                            }
                            else
                                tmpCmd.Parameters.Add(t);
                        }
                    }
                }
                #endregion
                tmpCmd.CommandText = tmpSQL;
                _return = ToolsFun.MsDbFun.GetDbTable(tmpCmd, ref tmpConn, ref tmpTran, -1);

                // Detaches the caller's parameter objects, as in the public overload; it is
                // skipped when GetDbTable throws.
                tmpCmd.Parameters.Clear();
                return _return;

            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region 清除sql injection
        /// <summary>
        /// 
        /// 清除非法字元
        /// </summary>
        /// <param name="strIn"></param>
        /// <returns></returns>
        public static string CleanInput(string strIn)
        {
            // Replace invalid characters with empty strings.
            try
            {
                // Keeps word characters, '.', '@', '\', '/', ':', whitespace, '-', '(' and ')' and
                // deletes everything else, e.g. "O'Neil; --x" becomes "ONeil --x". Null input
                // makes Regex.Replace throw, which the catch below turns into an empty string.
                return Regex.Replace(strIn, @"[^\w\.@\\/:\s\-\(\)]", "");
            }
            // If replacing invalid characters fails, 
            // we should return Empty.
            catch { return string.Empty; }
        }
        /// <summary>
        /// 
        /// 清除sql injection字元
        /// </summary>
        /// <param name="tmpData"></param>
        /// <returns></returns>
        public static object DoCleanInput(object tmpData)
        {
            // The cleaned text only decides the result and is never returned. The original object
            // comes back unchanged if anything survives cleaning, so "a'b" returns "a'b"; input
            // made only of removed characters, such as "';" or "", becomes DBNull. tmpData must
            // not be null, since ToString is called on it.
            if (CleanInput(tmpData.ToString()).Length > 0)
            {
                return tmpData;
            }
            else return System.DBNull.Value;
        }



        #endregion

        #region SQL Log
        private static void WriteFile(string pContent)
        {
            //加入設定sql log file path，如果沒有設定的話就略過不判斷
            string logFilePath = ConfigurationManager.AppSettings["SQLLogFile"];
            // An unset or empty SQLLogFile setting turns logging off entirely.
            string filePath = logFilePath;
            if (!String.IsNullOrEmpty(filePath))
            {
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.FileInfo _fileinfo = new System.IO.FileInfo(filePath);
                    // Once the file is larger than 5120000 bytes it is deleted before this append,
                    // so the log restarts with the current entry instead of growing further.
                    if (_fileinfo.Length > 5120000) _fileinfo.Delete();
                }
                // AppendAllText creates the file when it does not exist.
                System.IO.File.AppendAllText(filePath, pContent);
            }

        }
        private static string GetSqlParasDeclare(dynamic xDataModel)
        {
            // xDataModel is dynamic, so any object whose Parameters items expose ParameterName,
            // SqlDbType and Value is accepted; members are resolved at run time, and a missing one
            // throws only then.
            if (xDataModel == null)
            {
                throw new ArgumentNullException(nameof(xDataModel));
            }

            var _stringBuilder = new StringBuilder();

            foreach (dynamic x in xDataModel.Parameters)
            {
                var name = x.ParameterName;
                var type = x.SqlDbType;
                var value = x.Value;

                if (type == SqlDbType.DateTime || type == SqlDbType.Date || type == SqlDbType.DateTime2)
                {
                    if (Convert.IsDBNull(value)) value = "NULL";
                    else
                    {
                        DateTime result;
                        // If parsing fails, result stays DateTime.MinValue and prints as year
                        // 0001; the '/' separators follow the current culture because no culture
                        // is given.
                        DateTime.TryParse(value.ToString(), out result);
                        value = string.Format("'{0}'", result.ToString("yyyy/MM/dd HH:mm:ss.fff"));
                    }
                }
                else if (type == SqlDbType.NVarChar)
                {
                    if (Convert.IsDBNull(value)) value = "NULL";
                    else
                    {
                        int tmpLength = 0;
                        // The NVARCHAR length is twice the character count, e.g. "abc" declares
                        // NVARCHAR(6). An empty string keeps the enum, which prints as NVarChar
                        // with no length.
                        tmpLength = ((int)(value.ToString().Length * 2));
                        if (tmpLength > 0)
                        {
                            type = "NVARCHAR(" + tmpLength.ToString() + ")";
                        }
                        value = string.Format("N'{0}'", value);
                    }
                }
                else if (type == SqlDbType.VarChar)
                {
                    if (Convert.IsDBNull(value)) value = "NULL";
                    else
                    {
                        int tmpLength = 0;
                        // VarChar uses the plain character count, e.g. "abc" gives VarChar(3); the
                        // value is still written with the N prefix.
                        tmpLength = ((int)(value.ToString().Length * 1));
                        if (tmpLength > 0)
                        {
                            type = "VarChar(" + tmpLength.ToString() + ")";
                        }
                        value = string.Format("N'{0}'", value);
                    }
                }

                // Other types print the SqlDbType name and the value's default text. Each
                // parameter yields a DECLARE line and a SET line, so the log reads as T-SQL that
                // declares every parameter ahead of the statement.
                _stringBuilder.AppendLine(string.Format("DECLARE {0} AS {1}", name, type));
                _stringBuilder.AppendLine(string.Format("SET {0} = {1}", name, value));
            }

            return _stringBuilder.ToString();
        }

        public static void WriteSqlLog(string pSql, dynamic SqlCommand)
        {
            string _connectionstring = SqlCommand.Connection.ConnectionString;
            if (_connectionstring != null)
            {
                // Masks the value of any password or pwd key without regard to case and keeps the
                // key as written, e.g. "User Id=x;Pwd=abc;" becomes "User Id=x;Pwd=****;".
                _connectionstring = Regex.Replace(_connectionstring, @"(?i)(password|pwd)\s*=\s*[^;]*", "$1=****");
            }

            var _stringBuilder = new StringBuilder();

            // Entry layout: a timestamp, the masked connection string, a separator, the
            // DECLARE/SET block, a blank line, the SQL text, a closing separator and two blank
            // lines.
            _stringBuilder.AppendLine(string.Format("-- 執行時間：{0} ", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff")));
            _stringBuilder.AppendLine(string.Format("-- 連線字串：{0} ", _connectionstring));
            _stringBuilder.AppendLine("--==============================================================================================================================--");

            if (SqlCommand != null)
            {
                _stringBuilder.AppendLine(GetSqlParasDeclare(SqlCommand));
            }

            _stringBuilder.AppendLine();
            _stringBuilder.AppendLine(pSql);
            _stringBuilder.AppendLine("--==============================================================================================================================--");
            _stringBuilder.AppendLine();
            _stringBuilder.AppendLine();

            WriteFile(_stringBuilder.ToString());
        }
        #endregion

    }
}
