/*
 * Runs SQL Server statements and queries through ADO.NET and Dapper, and writes each non-query
 * Dapper execution to a text log. Connection strings come from the SqlDbConnStr configuration
 * entry. A non-empty string stored with Setconnection replaces it, and because it is static it
 * applies to every caller in the process. The execution methods turn a SqlParameter list or a
 * dictionary into Dapper DynamicParameters, open a connection, log the SQL with its parameters as
 * DECLARE/SET lines through WriteDapperSqlLog, and then execute. Overloads that receive a
 * connection and transaction reuse them and leave closing and committing to the caller; otherwise
 * they open, commit or roll back, and close on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data;
using System.Data.SqlClient;
using Dapper;
using System.Configuration;
using System.Text.RegularExpressions;

namespace shareFunction01
{
  /// <summary>
  /// Instances hold no state of their own; the only shared state is the static connection-string
  /// override, so every instance sees the same value.
  /// </summary>
  public class DBAccessDapper
  {
    /// <summary>
    /// Override set by Setconnection; while it is null or empty, getSQLDBConnectionString falls
    /// back to the configured SqlDbConnStr entry.
    /// </summary>
    private static string SqlConnectionstringA { get; set; }
    /// <summary>設定SQL連線字串（寫log用）</summary>
    public static string Setconnection(string tmpConnection)
    {
      // Stored statically, so it redirects every later getSQLDBConnectionString call in the
      // process until set again; passing null or an empty string restores the configuration value.
      SqlConnectionstringA = tmpConnection;
      return tmpConnection;
    }


    /// <summary>
    /// 獲取連線字串：讀取設定檔SqlDbConnStr，若已設定連線字串則優先使用
    /// </summary>
    public static String getSQLDBConnectionString
    {
      get
      {
        String connectionStr = "";

        try
        {
          List<String> listForGetLongString;
          listForGetLongString = new List<String>();
          // A missing SqlDbConnStr entry makes the indexer return null and the property access
          // throw; the exception is swallowed and the list stays empty.
          try { listForGetLongString.Add(System.Configuration.ConfigurationManager.ConnectionStrings["SqlDbConnStr"].ConnectionString); }
          catch (System.Exception ex) { }
          // With an empty seed and at most one element, the result is either the configured string
          // or "", e.g. no entry gives "".
          String LongString = listForGetLongString.Aggregate("", (max, cur) => max.Length > cur.Length ? max : cur); //選最長Connection String
          connectionStr = LongString.ToString();

          // A non-empty override wins over the configuration, so Setconnection redirects getDT and
          // every overload that takes no connection string.
          if (!(SqlConnectionstringA==null))
          {
            if (SqlConnectionstringA.Length > 0)
              connectionStr = SqlConnectionstringA;
          }
        }
        catch (Exception ex)
        {
          throw ex;
        }

        return connectionStr;
      }
    }

    /// <summary>
    /// Same lookup as getSQLDBConnectionString, but the override comes from the argument instead of
    /// the static field, so no shared state is read or written.
    /// </summary>
    string GetDefaultConnectionString(string tmpSetConnection = null)
    {
      String connectionStr = "";

      try
      {
        List<String> listForGetLongString;
        listForGetLongString = new List<String>();
        try
        {
          listForGetLongString.Add(System.Configuration.ConfigurationManager.ConnectionStrings["SqlDbConnStr"].ConnectionString);
        }
        catch (System.Exception ex)
        {
        }
        String LongString = listForGetLongString.Aggregate("", (max, cur) => max.Length > cur.Length ? max : cur); //選最長Connection String
        connectionStr = LongString.ToString();
        if (tmpSetConnection != null && tmpSetConnection.Length > 0)
          connectionStr = tmpSetConnection;
      }
      catch (Exception ex)
      {
        throw ex;
      }

      return connectionStr;
    }

    #region for BaseMainForm.cs
    /// <summary>
    /// Runs tmpSQL as a query and returns the full result set in a DataTable; blank or
    /// whitespace-only SQL returns null without touching the database.
    /// </summary>
    public System.Data.DataTable getDT(string tmpSQL, string tmpConnection = null)
    {
      if (tmpSQL.Trim().Equals(""))
        return null;

      SqlConnection oConn = new SqlConnection(getSQLDBConnectionString);

      try
      {
        // Only null falls back to the shared connection string; an empty tmpConnection is used as
        // given.
        oConn = new SqlConnection(tmpConnection ?? getSQLDBConnectionString);
        SqlDataAdapter mSAdapter = new SqlDataAdapter(tmpSQL, oConn);

        DataTable mDT = new DataTable();
        // Fill opens the closed connection itself and returns it to the closed state, so no
        // explicit Open is needed here.
        mSAdapter.Fill(mDT);
        return mDT;
      }
      catch (Exception ex)
      {
        // Failures are rethrown as a plain Exception whose message holds the database error
        // followed by the SQL text; the original exception type is not kept.
        throw new Exception("DB error !! (" + ex.Message + ")" + tmpSQL);

      }
      finally
      {
        oConn.Close();
      }
    }
    #endregion
    /// <summary>
    /// sharefunction Dapper
    /// </summary>
    public int myRunSQLCmd_Dapper(string tmpSQL, string SQLDBConnectionString,
                        List<System.Data.SqlClient.SqlParameter> tmpParameters = null)
    {
      // Runs a non-query on its own connection without a transaction and returns the affected-row
      // count from Execute; finally closes the connection whether or not the statement succeeds.
      SqlConnection oConn = new SqlConnection(SQLDBConnectionString);

      try
      {
        var parameters = new DynamicParameters();
        // A null or empty list sends no parameters. DBNull.Value and null both become a plain
        // null, which Dapper sends as NULL; other values keep the DbType set on their
        // SqlParameter.
        if (tmpParameters != null && tmpParameters.Count > 0)
        {
          foreach (SqlParameter item in tmpParameters)
          {
            // 未來都改成參數化方式，暫時先這樣比對參數Null（原本的方法就是這樣）
            // 有時參數會被放成null，要轉成DBNul.Value
            if (item.Value == DBNull.Value)
            {
              parameters.Add(item.ParameterName, null);
            }
            else if (item.Value == null)
            {
              parameters.Add(item.ParameterName, null);
            }
            else
              parameters.Add(item.ParameterName, item.Value, item.DbType);
          }
        }

        oConn.Open();

        // Logging runs after Open and before Execute, so a failing statement is still logged, and
        // an error writing the log stops the statement from running.
        WriteDapperSqlLog(tmpSQL, parameters);

        return oConn.Execute(tmpSQL, parameters);   //Dapper
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        oConn.Close();
      }
    }


    /// <summary>
    /// sharefunction Dapper
    /// </summary>
    public int myRunSQLCmd_Dapper(string tmpSQL, string SQLDBConnectionString, Dictionary<string, object> tmpParameters = null)
    {
      // Same flow as the list overload, but the dictionary keys become parameter names and the
      // values carry no explicit DbType, so Dapper infers the types.
      SqlConnection oConn = new SqlConnection(SQLDBConnectionString);

      try
      {
        var parameters = new DynamicParameters();
        if (tmpParameters != null)
        {
          // Each key/value pair is added as a separate parameter; a null dictionary adds none.
          parameters.AddDynamicParams(tmpParameters.ToArray());
        }

        oConn.Open();

        WriteDapperSqlLog(tmpSQL, parameters);

        int result = oConn.Execute(tmpSQL, parameters);   //Dapper
        return result;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        oConn.Close();
      }


    }


    public int myRunSQLCmd_Dapper(
      /// <summary>
      /// 執行的(T-SQL)指令
      /// </summary>
      string tmpSQL, List<System.Data.SqlClient.SqlParameter> tmpParameters = null
, System.Data.IDbConnection tmpConn = null, System.Data.IDbTransaction tmpTran = null
, int? tmpCommandTimeout = null, System.Data.CommandType? tmpcommandType = null)
    {
      // A supplied SqlConnection is used as is; with none, a new one is built from
      // getSQLDBConnectionString, and only that case is closed in finally.
      SqlConnection oConn = (tmpConn as SqlConnection) ?? new SqlConnection(getSQLDBConnectionString);      //Open new connection
      SqlTransaction tempTrans = null;

      try
      {
        var parameters = new DynamicParameters();
        if (tmpParameters != null && tmpParameters.Count > 0)
        {
          foreach (SqlParameter item in tmpParameters)
          {
            // 未來都改成參數化方式，暫時先這樣比對參數Null（原本的方法就是這樣）
            // 有時參數會被放成null，要轉成DBNul.Value
            if (item.Value == DBNull.Value)
            {
              parameters.Add(item.ParameterName, null);
            }
            else if (item.Value == null)
            {
              parameters.Add(item.ParameterName, null);
            }
            else
              parameters.Add(item.ParameterName, item.Value, item.DbType);

          }
        }

        // A supplied connection may already be open, and opening an open SqlConnection throws,
        // hence the state check.
        if (oConn.State != ConnectionState.Open) oConn.Open();
        // A caller-supplied transaction is reused and left to the caller; otherwise a new one wraps
        // just this statement, so it commits or rolls back on its own.
        tempTrans = (tmpTran as SqlTransaction) ?? oConn.BeginTransaction();

        WriteDapperSqlLog(tmpSQL, parameters);

        // Null timeout and command type leave Dapper's defaults; passing
        // CommandType.StoredProcedure lets tmpSQL be a procedure name.
        var result = oConn.Execute(tmpSQL, parameters
          , transaction: tempTrans
          , commandTimeout: tmpCommandTimeout, commandType: tmpcommandType);   //Dapper
        // Commits only the transaction this method started; a caller's transaction stays open for
        // its own Commit or Rollback.
        if (tmpTran == null) tempTrans.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tempTrans != null && tmpTran == null)
          tempTrans.Rollback();
        // A bare throw keeps the original stack trace after the rollback.
        throw;
      }
      finally
      {
        // 只有Dapper自己開啟Connection才會關閉
        if (tmpConn == null) //只有當tmpConn == null，Dapper才關閉
          oConn.Close();
      }


    }


    /// <summary>
    /// Dictionary counterpart of the overload above, with the same connection, transaction, logging
    /// and cleanup rules and with types inferred from the values.
    /// </summary>
    public int myRunSQLCmd_Dapper(
      /// <summary>
      /// 執行的(T-SQL)指令
      /// </summary>
      string tmpSQL, Dictionary<string, object> tmpParameters = null
, System.Data.IDbConnection tmpConn = null, System.Data.IDbTransaction tmpTran = null
, int? tmpCommandTimeout = null, System.Data.CommandType? tmpcommandType = null)
    {
      SqlConnection oConn = (tmpConn as SqlConnection) ?? new SqlConnection(getSQLDBConnectionString);      //Open new connection
      SqlTransaction tempTrans = null;

      try
      {
        var parameters = new DynamicParameters();
        if (tmpParameters != null)
        {
          parameters.AddDynamicParams(tmpParameters.ToArray());
        }

        if (oConn.State != ConnectionState.Open) oConn.Open();
        tempTrans = (tmpTran as SqlTransaction) ?? oConn.BeginTransaction();

        WriteDapperSqlLog(tmpSQL, parameters);

        var result = oConn.Execute(tmpSQL, parameters
          , transaction: tempTrans
          , commandTimeout: tmpCommandTimeout, commandType: tmpcommandType);   //Dapper
        if (tmpTran == null) tempTrans.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tempTrans != null && tmpTran == null)
          tempTrans.Rollback();
        throw;
      }
      finally
      {
        // 只有Dapper自己開啟Connection才會關閉
        if (tmpConn == null) //只有當tmpConn == null，Dapper才關閉
          oConn.Close();
      }
    }


    #region for ComFun.cs
    #region For NullToDBNullValue

    /// <summary>
    /// Maps null to DBNull.Value for ADO.NET parameters; any other value, DBNull.Value included,
    /// comes back unchanged.
    /// </summary>
    public object NullToDBNullValue(object originalObject)
    {
      return originalObject ?? DBNull.Value;
    }

    /// <summary>
    ///  For NullToDBNullValue
    /// </summary>
    public object NullToDBNullValue_DateTime(object originalObject)
    {
      Object returnObject;
      // Both null and DBNull.Value give DBNull.Value. Anything else goes through
      // Convert.ToDateTime, so a string is parsed with the current culture, and one that cannot be
      // parsed throws FormatException.
      if (originalObject == null || originalObject == DBNull.Value)
      {
        returnObject = DBNull.Value;
      }
      else
      {
        returnObject = Convert.ToDateTime(originalObject);
      }

      return returnObject;
    }

    public IEnumerable<T> getDataList<T>(
/// <summary>
    /// 執行的(T-SQL)指令
    /// </summary>
string tmpSQL
      , System.Data.IDbConnection tmpConn = null, System.Data.IDbTransaction tmpTran = null
, List<System.Data.SqlClient.SqlParameter> tmpParameters = null
, int? tmpCommandTimeout = null, System.Data.CommandType? tmpcommandType = null)
    {
      // Maps each result row to T with Dapper, reusing a caller's connection and transaction when
      // given, under the same open, commit, rollback and close rules as the myRunSQLCmd_Dapper
      // overloads.
      SqlConnection oConn = (tmpConn as SqlConnection) ?? new SqlConnection(getSQLDBConnectionString);      //Open new connection
      SqlTransaction tempTrans = null;
      var parameters = new DynamicParameters();
      try
      {

        if (tmpParameters != null && tmpParameters.Count > 0)
        {
          foreach (SqlParameter item in tmpParameters)
          {
            // 只需要替use null的參數加上null，Dapper會送出NULL(Dapper不收DBNull.Value)
            // 有時候null參數看起來是DBNull.Value有時候看起來是null，所有全部都加上null
            if (item.Value == DBNull.Value)
            {
              // This path does not write to the log.
              parameters.Add(item.ParameterName, null);
            }
            else if (item.Value == null)
            {
              parameters.Add(item.ParameterName, null);
            }
            else
              parameters.Add(item.ParameterName, item.Value, item.DbType);
          }
        }


        if (oConn.State != ConnectionState.Open) oConn.Open();
        tempTrans = (tmpTran as SqlTransaction) ?? oConn.BeginTransaction();

        // buffered: true reads all rows into memory before returning. This is needed because the
        // transaction commits and the connection may close right after, so a streamed result would
        // fail when enumerated later.
        var result = oConn.Query<T>(tmpSQL, parameters, buffered: true
          , transaction: tempTrans
          , commandTimeout: tmpCommandTimeout, commandType: tmpcommandType
          ).AsEnumerable();
        if (tmpTran == null) tempTrans.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tempTrans != null && tmpTran == null)
          tempTrans.Rollback();
        throw;
      }
      finally
      {
        // 只有Dapper自己開啟Connection才會關閉
        if (tmpConn == null) //只有當tmpConn == null，Dapper才關閉
          oConn.Close();
      }
    }

    public IEnumerable<T> getDataList<T>(string tmpSQL
      , string SQLDBConnectionString
, List<System.Data.SqlClient.SqlParameter> tmpParameters = null)
    {
      // Always opens its own connection from the given string and wraps the query in its own
      // transaction, committing only after all rows have been read.
      SqlConnection oConn = new SqlConnection(SQLDBConnectionString);
      SqlTransaction tempTrans = null;
      var parameters = new DynamicParameters();
      try
      {

        if (tmpParameters != null && tmpParameters.Count > 0)
        {
          foreach (SqlParameter item in tmpParameters)
          {
            // 只需要替use null的參數加上null，Dapper會送出NULL(Dapper不收DBNull.Value)
            // 有時候null參數看起來是DBNull.Value有時候看起來是null，所有全部都加上null
            if (item.Value == DBNull.Value)
            {
              parameters.Add(item.ParameterName, null);
            }
            else if (item.Value == null)
            {
              parameters.Add(item.ParameterName, null);
            }
            else
              parameters.Add(item.ParameterName, item.Value, item.DbType);
          }
        }

        oConn.Open();
        tempTrans = oConn.BeginTransaction();

        var result = oConn.Query<T>(tmpSQL, parameters, transaction: tempTrans, buffered: true).AsEnumerable();
        tempTrans.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tempTrans != null)
          tempTrans.Rollback();
        throw;
      }
      finally
      {
        oConn.Close();
      }
    }
    #endregion


    #region For Clean Input *(DoCleanInput()具有可讀性, CleanInput)
    public string CleanInput(string strIn)
    {
      // Replace invalid characters with empty strings.
      try
      {
        // Removes every character that is not a word character, dot, @, backslash, slash, colon,
        // whitespace, hyphen or parenthesis; for example "a;b'c(1)" becomes "abc(1)".
        return System.Text.RegularExpressions.Regex.Replace(strIn, "[^\\w\\.@\\\\/:\\s\\-\\(\\)]", "");

      }
      // If replacing fails, we should return Empty.
      catch
      {
        // Any exception from Replace, such as one raised for a null strIn, gives an empty string
        // instead of propagating.
        return String.Empty;
      }
    }

    /// <summary>去除多餘字元(排除空白)</summary>
    public object DoCleanInput(object tmpData)
    {
      // Returns the original value, not the cleaned text; it becomes DBNull.Value only when
      // cleaning leaves nothing, e.g. ";;'".
      if (CleanInput(tmpData.ToString()).Length > 0)
      {
        return tmpData;
      }
      else
        return DBNull.Value;
    }
    #endregion
    #endregion
    //For writelog
    private static void WriteFile(string pContent)
    {
      String fileName = "SQL.txt";

      // The path is relative, so SQL.txt is written in the process's current working directory.
      string filePath = fileName;
      if (!string.IsNullOrEmpty(filePath))
      {
        if (System.IO.File.Exists(filePath))
        {
          System.IO.FileInfo tmpFile = new System.IO.FileInfo(filePath);
          // Once the log exceeds 5,120,000 bytes (1024 * 1000 * 5) it is deleted and the append
          // below starts a new file, so older entries are discarded, not rotated.
          if (tmpFile.Length > (1024 * 1000 * 5))
            tmpFile.Delete();
        }


        System.IO.File.AppendAllText(filePath, pContent);
      }
    }

    /// <summary>
    /// Turns each parameter of a command-like object (anything with Parameters exposing
    /// ParameterName, SqlDbType and Value) into a DECLARE and SET pair, so the logged SQL can be
    /// rerun by hand.
    /// </summary>
    private static string GetSqlParasDeclare(dynamic xDataModel)
    {
      if (xDataModel == null)
      {
        throw new ArgumentNullException("xDataModel");
      }
      StringBuilder strSql = new StringBuilder();
      foreach (dynamic item in xDataModel.Parameters)
      {
        dynamic paraName = item.ParameterName;
        dynamic paraType = item.SqlDbType;
        dynamic paraValue = item.Value;
        if (paraType == System.Data.SqlDbType.DateTime || paraType == System.Data.SqlDbType.Date || paraType == System.Data.SqlDbType.DateTime2)
        {
          if (Convert.IsDBNull(paraValue))
            paraValue = "NULL";
          else
          {
            DateTime tmpDateTime;
            // If parsing fails, tmpDateTime keeps the default DateTime value, and that value is
            // what gets logged.
            DateTime.TryParse(paraValue.ToString(), out tmpDateTime);
            paraValue = string.Format("'{0}'", tmpDateTime.ToString("yyyy/MM/dd HH:mm:ss.fff"));
          }
        }
        else if (paraType == System.Data.SqlDbType.NVarChar)
        {
          if (Convert.IsDBNull(paraValue))
            paraValue = "NULL";
          else
          {
            // The declared length is twice the character count, e.g. "abc" gives NVARCHAR(6); an
            // empty string leaves the type as the bare enum name.
            int len = paraValue.ToString().Length * 2;
            if (len > 0)
            {
              paraType = "NVARCHAR(" + len.ToString() + ")";
            }
            paraValue = string.Format("N'{0}'", paraValue);
          }
        }
        else if (paraType == System.Data.SqlDbType.VarChar)
        {
          if (Convert.IsDBNull(paraValue))
            paraValue = "NULL";
          else
          {
            int len = paraValue.ToString().Length * 1;
            if (len > 0)
            {
              paraType = "VarChar(" + len.ToString() + ")";
            }
            // VarChar values are also quoted with the N prefix, while the declared length equals
            // the character count.
            paraValue = string.Format("N'{0}'", paraValue);
          }
        }
        // Types outside the three branches print as the SqlDbType name with the raw value, e.g. an
        // Int parameter @id of 5 gives DECLARE @id AS Int and SET @id = 5.
        strSql.AppendLine(string.Format("DECLARE {0} AS {1}", paraName, paraType));
        strSql.AppendLine(string.Format("SET {0} = {1}", paraName, paraValue));
      }
      return strSql.ToString();
    }

    // Dapper 
    private static string GetDapperParasDeclare(DynamicParameters parameters)
    {
      if (parameters == null)
      {
        throw new ArgumentNullException("parameters");
      }
      StringBuilder strSql = new StringBuilder();
      foreach (var name in parameters.ParameterNames)
      {
        string paraName = name;
        // Reads the value the execution methods added under this name; DBNull has already been
        // turned into null there.
        dynamic paraValue = parameters.Get<dynamic>(name);
        if (paraValue == null)
        {
          // A null has no type to infer, so it is declared as NVARCHAR(100) and set to NULL.
          strSql.AppendLine(string.Format("DECLARE {0} AS {1}", "@" + paraName, "NVARCHAR(100)"));
          strSql.AppendLine(string.Format("SET {0} = {1}", "@" + paraName, "NULL"));
          continue;
        }
        // The SQL type is inferred from the value's CLR type through GetDBType, so the logged type
        // can differ from the DbType given to Add.
        dynamic paraType = DBAccessDapper.GetDBType(paraValue.GetType());

        if (paraType == System.Data.SqlDbType.DateTime || paraType == System.Data.SqlDbType.Date || paraType == System.Data.SqlDbType.DateTime2)
        {
          if (Convert.IsDBNull(paraValue))
            paraValue = "NULL";
          else
          {
            DateTime tmpDateTime;
            DateTime.TryParse(paraValue.ToString(), out tmpDateTime);
            paraValue = string.Format("'{0}'", tmpDateTime.ToString("yyyy/MM/dd HH:mm:ss.fff"));
          }
        }
        else if (paraType == System.Data.SqlDbType.NVarChar)
        {
          if (Convert.IsDBNull(paraValue))
            paraValue = "NULL";
          else
          {
            int len = paraValue.ToString().Length * 2;
            if (len > 0)
            {
              paraType = "NVARCHAR(" + len.ToString() + ")";
            }
            paraValue = string.Format("N'{0}'", paraValue);
          }
        }
        else if (paraType == System.Data.SqlDbType.VarChar)
        {
          if (Convert.IsDBNull(paraValue))
            paraValue = "NULL";
          else
          {
            int len = paraValue.ToString().Length * 1;
            if (len > 0)
            {
              paraType = "VarChar(" + len.ToString() + ")";
            }
            paraValue = string.Format("N'{0}'", paraValue);
          }
        }
        strSql.AppendLine(string.Format("DECLARE {0} AS {1}", "@" + paraName, paraType));
        strSql.AppendLine(string.Format("SET {0} = {1}", "@" + paraName, paraValue));
      }
      return strSql.ToString();
    }

    protected static void WriteSqlLog(string pSql, dynamic SqlCommand)
    {
      // Password or Pwd values are masked before logging, e.g. "Pwd=abc;" becomes "Pwd=******;";
      // $1 keeps the key as written and the semicolon stays.
      string logConnectionString = SqlCommand.Connection.ConnectionString;
      if (!string.IsNullOrEmpty(logConnectionString))
        logConnectionString = Regex.Replace(logConnectionString, @"(?i)\b(password|pwd)\s*=\s*[^;]*", "$1=******");

      StringBuilder msg = new StringBuilder();
      msg.AppendLine(string.Format("-- 執行時間：{0} ", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff")));
      msg.AppendLine(string.Format("-- 連線字串：{0} ", logConnectionString));
      msg.AppendLine("--==============================================================================================================================--");
      if (SqlCommand != null)
      {
        msg.AppendLine(GetSqlParasDeclare(SqlCommand));
      }
      msg.AppendLine();
      msg.AppendLine(pSql);
      msg.AppendLine("--==============================================================================================================================--");
      msg.AppendLine();
      msg.AppendLine();

      WriteFile(msg.ToString());
    }

    protected static void WriteDapperSqlLog(string pSql, DynamicParameters tmppara)
    {
      // Records the time, the DECLARE/SET lines for the parameters and the SQL between separator
      // lines, with no connection string, unlike WriteSqlLog.
      StringBuilder msg = new StringBuilder();
      msg.AppendLine(string.Format("-- 執行時間：{0} ", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff")));
      msg.AppendLine("--==============================================================================================================================--");
      if (tmppara != null)
      {
        msg.AppendLine(GetDapperParasDeclare(tmppara));
      }
      msg.AppendLine();
      msg.AppendLine(pSql);
      msg.AppendLine("--==============================================================================================================================--");
      msg.AppendLine();
      msg.AppendLine();

      WriteFile(msg.ToString());
    }

    private static SqlDbType GetDBType(Type tmpType)
    {
      SqlParameter para = new SqlParameter();
      // The DbType enum converter turns the CLR type's name into the matching DbType member, e.g.
      // String to DbType.String. Assigning that to the SqlParameter gives the SqlDbType returned
      // below, here NVarChar.
      var converter = System.ComponentModel.TypeDescriptor.GetConverter(para.DbType);
      if (converter.CanConvertFrom(tmpType))
      {
        para.DbType = (DbType)converter.ConvertFrom(tmpType.Name);
      }
      else
      {
        try
        {
          // A type name with no DbType member makes ConvertFrom throw; the error is ignored and
          // the parameter keeps its default type.
          para.DbType = (DbType)converter.ConvertFrom(tmpType.Name);
        }
        catch (Exception e1)
        {
        }
      }
      return para.SqlDbType;
    }

  }
}
