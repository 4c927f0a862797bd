/*
 * Builds an UPDATE statement that rewrites a matched row of a table with that row's own current
 * values. A parameterized SELECT over the pairs in tmpPara is run through
 * DataBaseExt.SelectQueryData. From the first returned row that yields any assignment, each
 * non-empty column not named in tmpEditData becomes a SET entry written as a literal. The WHERE
 * clause repeats tmpPara as literals, and an empty string means no statement was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

using MyLibrary;

namespace shareFunction01
{
    public static class UpdateSqlBuilder
    {
        /// <summary>
        /// Of tmpEditData only its row count and column names are read, never its values;
        /// tmpTableName and the keys of tmpPara are spliced into the SQL text as given.
        /// </summary>
        public static string getExtra_UpdateData(
              string tmpTableName                       //table name
            , Dictionary<string, Object> tmpPara        //where 條件
            , DataTable tmpEditData                     //欄位及值
            )
        {
            // The 1= 1 base lets each condition be appended with a leading AND, so an empty
            // tmpPara selects the whole table.
            string tmpSql = @" 
select   *
from
 {@replace_Table}   AS  T 
where  1= 1
 {@where}";
            // tmpwhere holds the parameterized form for the SELECT, while tmpWhereStr holds the
            // inlined form for the returned UPDATE text, which travels without parameters.
            string tmpwhere = "";
            string tmpWhereStr = "";
            //將 column 對到的 值 組成where 條件
            string tmpwStr = @"  AND  {@column} =@{@column}  ";
            List<SqlParameter> tmpSqlArrayList = new List<SqlParameter>();
            foreach (KeyValuePair<string, Object> item in tmpPara)
            {
                tmpwhere += tmpwStr.Replace("{@column}", item.Key) + Environment.NewLine;
                // For tmpPara {Id: 5, Name: "O'Neil"} this appends AND Id=5 and AND
                // Name='O''Neil'; a DateTime gets the invariant yyyy/MM/dd HH:mm:ss.fff form and
                // null becomes NULL.
                tmpWhereStr += " AND " + item.Key + "=" + (item.Value is string ? "'" + ((string)item.Value).Replace("'", "''") + "'"
                    : item.Value is DateTime ? "'" + ((DateTime)item.Value).ToString("yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'"
                    : Convert.ToString(item.Value ?? "NULL", CultureInfo.InvariantCulture)) + Environment.NewLine;
                tmpSqlArrayList.Add(new System.Data.SqlClient.SqlParameter("@" + item.Key, item.Value ?? DBNull.Value));
                //把參數組成 sqlpatameter inarray
            }
            tmpSql = tmpSql.Replace("{@replace_Table}", tmpTableName).Replace("{@where}", tmpwhere);
            SqlParameter[] tmpParaeter = tmpSqlArrayList.ToArray();
            DataTable tmpData = DataBaseExt.SelectQueryData(tmpSql, tmpParaeter);
            string tmpUpdateSql = @" 
Update    {@replace_Table} 
set
   {@replace_UpdateData}
where  1= 1
 {@where}  ;";
            //檢查值有無存在
            if (tmpData.Rows.Count > 0)
            {
                string tmpColumnEditValue = @" {@column} = {@column_value} ,";
                string tmpEdit = "";//欄位值
                DataTable tmpEditDataTable = tmpEditData;
                //判斷是有可用欄位
                if (tmpEditDataTable.Rows.Count > 0)
                {
                    foreach (DataRow item in tmpData.Rows)
                    {
                        foreach (DataColumn item2 in tmpData.Columns)
                        {
                            string tmpColumnValue = item[item2].ToString();
                            // DBNull renders as an empty string, so null columns are left out of
                            // the SET list along with columns named in tmpEditData.
                            if ((tmpColumnValue.Length > 0) && (!tmpEditDataTable.Columns.Contains(item2.ColumnName)))
                            {
                                string tmpCdata = "";
                                if (item2.DataType == typeof(string))
                                    tmpCdata = tmpColumnEditValue.Replace("{@column}", item2.ColumnName)
                                        .Replace("{@column_value}", "'" + tmpColumnValue.Replace("'", "''") + "'") + Environment.NewLine;
                                else if (item2.DataType == typeof(DateTime))
                                    tmpCdata = tmpColumnEditValue.Replace("{@column}", item2.ColumnName)
                                        .Replace("{@column_value}", "'" + Convert.ToDateTime(item[item2]).ToString("yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'") + Environment.NewLine;
                                else if (item2.DataType == typeof(bool))
                                    tmpCdata = tmpColumnEditValue.Replace("{@column}", item2.ColumnName)
                                        .Replace("{@column_value}", (bool)item[item2] ? "1" : "0") + Environment.NewLine;
                                else if (item2.DataType == typeof(byte[]))
                                    tmpCdata = tmpColumnEditValue.Replace("{@column}", item2.ColumnName)
                                        .Replace("{@column_value}", "0x" + BitConverter.ToString((byte[])item[item2]).Replace("-", "")) + Environment.NewLine;
                                else
                                    tmpCdata = tmpColumnEditValue.Replace("{@column}", item2.ColumnName)
                                        .Replace("{@column_value}", Convert.ToString(item[item2], CultureInfo.InvariantCulture)) + Environment.NewLine;

                                tmpEdit += tmpCdata;
                            }
                        }
                        //找到資料跳出loop
                        if (tmpEdit.Length > 0)
                        {
                            // Each entry ends with " ," plus a newline, so the last comma is the
                            // final entry's trailing one.
                            tmpEdit = tmpEdit.Remove(tmpEdit.LastIndexOf(','), 1);
                            tmpUpdateSql = tmpUpdateSql.Replace("{@replace_Table}", tmpTableName)
                                .Replace("{@where}", tmpWhereStr).Replace("{@replace_UpdateData}", tmpEdit);
                            // Later rows matched by the SELECT are ignored.
                            return tmpUpdateSql;
                        }
                    }
                }
            }
            // Reached when no row matched, tmpEditData is empty, or every column was skipped.
            return "";
        }
    }
}
