/*
 * Writes an in-memory DataSet of two tables to the test database through DBfun.BulkCopy, then
 * reads the rows back with DatabaseHelper.getRows to compare values. Both tests use the same
 * DataSet builder. Naming its second table after a table that doesn't exist makes the copy fail,
 * and the second test checks that the first table's rows are not kept.
 */
using System;
using System.Configuration;
using System.Data;
using Xunit;
using static shareFunction01.Tests.DatabaseHelper;

namespace shareFunction01.Tests
{
    [Collection("Database")]
    public class BulkCopyTests
    {

        /// <summary>
        /// The first table is always tsbApply; the second takes the given name, so only the target
        /// table differs between the success and failure cases.
        /// </summary>
        private static DataSet getDataSet(string tmpSecondTable)
        {
            DataTable tmpApply = new DataTable("tsbApply");
            tmpApply.Columns.Add("tsbYear", typeof(int));
            tmpApply.Columns.Add("tsbApplyNo", typeof(int));
            tmpApply.Columns.Add("tsbPlanCode", typeof(string));
            tmpApply.Columns.Add("tsbMoney", typeof(decimal));
            tmpApply.Rows.Add(113, 1, "計畫一", 1234.5m);
            // A row of DBNull values checks that nulls are written as SQL NULL.
            tmpApply.Rows.Add(113, 2, DBNull.Value, DBNull.Value);

            DataTable tmpPrePay = new DataTable(tmpSecondTable);
            tmpPrePay.Columns.Add("tsbYear", typeof(int));
            tmpPrePay.Columns.Add("tsbApplyNo", typeof(int));
            tmpPrePay.Columns.Add("tsbDecideNo", typeof(int));
            tmpPrePay.Columns.Add("tsbPrePayYear", typeof(int));
            tmpPrePay.Columns.Add("tsbPrePayNo", typeof(int));
            tmpPrePay.Columns.Add("tsbMarkDate", typeof(DateTime));
            // The 250 milliseconds check that the time part survives the copy.
            tmpPrePay.Rows.Add(113, 1, 1, 113, 1, new DateTime(2024, 3, 5, 8, 30, 0, 250));

            DataSet tmpSet = new DataSet();
            tmpSet.Tables.Add(tmpApply);
            tmpSet.Tables.Add(tmpPrePay);
            return tmpSet;
        }

        [Fact]
        public void BulkCopyLeavesEveryTablesRows()
        {
            clearTables("tsbApply", "tsbPrePay");
            Assert.True(DBfun.BulkCopy(ConnStr, getDataSet("tsbPrePay")));

            DataTable tmpApply = getRows("select tsbPlanCode, tsbMoney from tsbApply order by tsbApplyNo");
            // The decimal comes back with four decimal places, 1234.5 as 1234.5000, from the
            // database column type.
            Assert.Equal("計畫一 1234.5000", string.Join(" ", tmpApply.Rows[0].ItemArray));
            Assert.Equal(DBNull.Value, tmpApply.Rows[1]["tsbPlanCode"]);
            Assert.Equal(DBNull.Value, tmpApply.Rows[1]["tsbMoney"]);
            Assert.Equal(new DateTime(2024, 3, 5, 8, 30, 0, 250), getRows("select tsbMarkDate from tsbPrePay").Rows[0][0]);
        }

        [Fact]
        public void BulkCopyIntoAMissingTableRollsBackTheOthers()
        {
            clearTables("tsbApply");
            // xUnit's Assert.Throws matches the exact type, so the failure must surface as a plain
            // Exception.
            Exception tmpError = Assert.Throws<Exception>(() => DBfun.BulkCopy(ConnStr, getDataSet("tsbNoSuchTable")));
            Assert.StartsWith("DB error !!", tmpError.Message);
            // Although tsbApply comes first in the DataSet, none of its rows remain after the
            // failure.
            Assert.Equal(0, getRows("select * from tsbApply").Rows.Count);
        }
    }
}
