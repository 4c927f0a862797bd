/*
 * Converts between DataTable rows and object lists by reflection over the public properties of T,
 * matching columns to properties by name. ToList builds one new T per row and fills it from the
 * matching columns. LinqQueryToDataTable does the reverse, with one column per property and one
 * row per item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace shareFunction01
{
    /// <summary>
    /// DataTable 與物件清單互轉
    /// </summary>
    public static class DataToEntity
    {
        /// <summary>
        /// DataTable 轉成 List&lt;T&gt;：欄位名稱對應同名屬性，DBNull 為 null
        /// </summary>
        public static IList<T> ToList<T>(DataTable tmpTable) where T : new()
        {
            List<T> tmpList = new List<T>();
            PropertyInfo[] tmpProps = typeof(T).GetProperties();

            foreach (DataRow tmpRow in tmpTable.Rows)
            {
                T tmpItem = new T();
                foreach (PropertyInfo tmpProp in tmpProps)
                {
                    // A property with no matching column, no setter or a DBNull value is skipped,
                    // so it keeps the value the new T gave it.
                    if (!tmpTable.Columns.Contains(tmpProp.Name) || !tmpProp.CanWrite || tmpRow[tmpProp.Name] == DBNull.Value)
                        continue;

                    // Nullable properties take the value of their underlying type, e.g. a money
                    // column goes into decimal?.
                    Type tmpType = Nullable.GetUnderlyingType(tmpProp.PropertyType) ?? tmpProp.PropertyType;
                    // Convert.ChangeType throws when a value cannot convert, for example text into
                    // an int property, and that aborts the whole list.
                    tmpProp.SetValue(tmpItem, Convert.ChangeType(tmpRow[tmpProp.Name], tmpType), null);
                }
                tmpList.Add(tmpItem);
            }

            return tmpList;
        }

        /// <summary>
        /// 查詢結果(含匿名型別)轉成 DataTable：每個屬性一欄
        /// </summary>
        public static DataTable LinqQueryToDataTable<T>(IEnumerable<T> tmpQuery)
        {
            DataTable tmpTable = new DataTable();
            PropertyInfo[] tmpProps = typeof(T).GetProperties();

            foreach (PropertyInfo tmpProp in tmpProps)
                tmpTable.Columns.Add(tmpProp.Name, Nullable.GetUnderlyingType(tmpProp.PropertyType) ?? tmpProp.PropertyType);

            foreach (T tmpItem in tmpQuery)
            {
                DataRow tmpRow = tmpTable.NewRow();
                foreach (PropertyInfo tmpProp in tmpProps)
                    tmpRow[tmpProp.Name] = tmpProp.GetValue(tmpItem, null) ?? DBNull.Value;
                tmpTable.Rows.Add(tmpRow);
            }

            return tmpTable;
        }
    }
}
