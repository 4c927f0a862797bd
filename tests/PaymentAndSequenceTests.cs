/*
 * Seeds payment tables with known rows and checks that PaymentChecks finds exactly those and no
 * near misses. It then checks that SequenceNumbers hands out per-year counters, word numbers and
 * pay numbers, and that SQL errors reach the caller unchanged. Each test that touches tables
 * empties them first, so its results do not depend on earlier tests.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using Xunit;
using static shareFunction01.Tests.DatabaseHelper;

namespace shareFunction01.Tests
{
    /// <summary>
    /// These tests clear and refill shared tables, so they must not interleave with other tests in
    /// the same collection.
    /// </summary>
    [Collection("Database")]
    public class PaymentAndSequenceTests
    {

        [Fact]
        public void PaymentChecksFindTheRowsThatExist()
        {
            clearTables("tsbInterestData", "tsbPrePay", "tsbPay", "tsbReceipt", "bgtBudget", "tsbPayOffset");
            putRow("tsbInterestData", new { codCodeVer = 2, plnPlanCode = "A1", IsInterest = "1" });
            putRow("tsbPrePay", new { tsbYear = 113, tsbApplyNo = 5, tsbDecideNo = 1, tsbPrePayYear = 113, tsbPrePayNo = 1 });
            putRow("tsbPay", new { tsbYear = 113, tsbApplyNo = 5, tsbDecideNo = 2, tsbPayYear = 113, tsbPayNo = 1 });
            putRow("tsbReceipt", new { tsbYear = 113, tsbApplyNo = 5, tsbApplySeq = 1, tsbDecideNo = 1, tsbDecideSeq = 1, tsbPrePayYear = 113, tsbPrePayNo = 3, tsbPayYear = 113, tsbPayNo = 4, tsbReceiveMoney = 10m });
            putRow("bgtBudget", new { bgtYear = 113, bgtPlanCode = "P01", bgtBgtSourceCode = "S", bgtAccKind = "1", bgtOutlayCode = "72", bgtMoney = 1000m });
            putRow("tsbPayOffset", new { tsbYear = 113, tsbApplyNo = 6, tsbDecideNo = 1, tsbApplyNoPre = 5, tsbApplySeqPre = 1, tsbDecideNoPre = 1, tsbDecideSeqPre = 1, tsbPrePayYear = 113, tsbPrePayNo = 3, tsbPreMoney = 300.6m });
            putRow("tsbPayOffset", new { tsbYear = 113, tsbApplyNo = 7, tsbDecideNo = 1, tsbApplyNoPre = 5, tsbApplySeqPre = 1, tsbDecideNoPre = 1, tsbDecideSeqPre = 1, tsbPrePayYear = 113, tsbPrePayNo = 3, tsbPreMoney = 200m });

            // With plan code A1 stored under version 2, A1-99 must count as a match and B1 must
            // not.
            Assert.True(PaymentChecks.ChekIstsbInterest("A1-99", 2));
            Assert.False(PaymentChecks.ChekIstsbInterest("B1", 2));
            // Each false case differs from a seeded row in one key, which shows that key takes
            // part in the match: decide number 1 exists only in tsbPrePay and 2 only in tsbPay.
            Assert.True(PaymentChecks.ChekhavePrePay(113, 5, 1));
            Assert.False(PaymentChecks.ChekhavePrePay(113, 5, 2));
            Assert.True(PaymentChecks.ChekhavePay(113, 5, 2));
            Assert.False(PaymentChecks.ChekhavePay(113, 5, 1));
            // The receipt row has prepay number 3 and pay number 4, so the prepay check matches on
            // 3 and the pay check on 4.
            Assert.True(PaymentChecks.ChekhaveReceipt_ForPrePay(113, 5, 1, 1, 1, 113, 3));
            Assert.False(PaymentChecks.ChekhaveReceipt_ForPrePay(113, 5, 1, 1, 1, 113, 4));
            Assert.True(PaymentChecks.ChekhaveReceipt_ForPay(113, 5, 1, 1, 1, 113, 4));
            // The stored outlay code 72 must match the argument 7201, while account kind 2 instead
            // of 1 must not.
            Assert.True(PaymentChecks.ChekhavebgtBudget(113, "P01", "S", "1", "7201"));
            Assert.False(PaymentChecks.ChekhavebgtBudget(113, "P01", "S", "2", "7201"));
            Assert.True(PaymentChecks.ChekhavePayoffset_ForPrePay(113, 5, 1, 1, 1, 113, 3));
            Assert.False(PaymentChecks.ChekhavePayoffset_ForPrePay(113, 5, 1, 1, 1, 113, 9));
            Assert.Equal(500m, PaymentChecks.GetPayoffsetMoney_ForPrePay(113, 5, 1, 1, 1, 113, 3));
            // Prepay number 9 has no offset rows, so the amount comes back as 0 rather than
            // failing.
            Assert.Equal(0m, PaymentChecks.GetPayoffsetMoney_ForPrePay(113, 5, 1, 1, 1, 113, 9));
        }

        [Fact]
        public void SystemNumbersStayDistinctForCallersAtOnce()
        {
            clearTables("tsbSystemNo");
            // On an empty table the first number for a year is 1.
            Assert.Equal(1, SequenceNumbers.getSystemNo(113, ConnStr, "tsbSystemNo", "tsbYear", "tsbNo"));
            var tmpNumbers = new System.Collections.Concurrent.ConcurrentBag<int>();
            // Six workers draw ten numbers each; sorted, the 60 results must be exactly 2 through
            // 61, so any duplicate or skipped number fails.
            System.Threading.Tasks.Parallel.For(0, 6, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 6 }, i =>
            {
                for (int j = 0; j < 10; j++)
                    tmpNumbers.Add(SequenceNumbers.getSystemNo(113, ConnStr, "tsbSystemNo", "tsbYear", "tsbNo"));
            });
            Assert.Equal(Enumerable.Range(2, 60), tmpNumbers.OrderBy(x => x));
        }

        [Fact]
        public void SequenceNumbersCountPerYear()
        {
            clearTables("tsbSystemNo", "tsbApply", "actPay", "actPayVisa");
            Assert.Equal(1, SequenceNumbers.getSystemNo(113, ConnStr, "tsbSystemNo", "tsbYear", "tsbNo"));
            Assert.Equal(2, SequenceNumbers.getSystemNo(113, ConnStr, "tsbSystemNo", "tsbYear", "tsbNo"));
            // Year 114 starts its own count at 1 even though year 113 has reached 2.
            Assert.Equal(1, SequenceNumbers.getSystemNo(114, ConnStr, "tsbSystemNo", "tsbYear", "tsbNo"));

            Assert.Equal("1", SequenceNumbers.getWordNum(113, "tsbApply", "tsbYear", "tsbApplyWordNum"));
            putRow("tsbApply", new { tsbYear = 113, tsbApplyNo = 1, tsbApplyWordNum = "ABC00041" });
            putRow("tsbApply", new { tsbYear = 112, tsbApplyNo = 1, tsbApplyWordNum = "ABC00077" });
            // Only the 113 row counts: its trailing 00041 gives 42, and the larger 00077 of year
            // 112 is ignored.
            Assert.Equal("42", SequenceNumbers.getWordNum(113, "tsbApply", "tsbYear", "tsbApplyWordNum"));
            // A table name that carries a semicolon is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => SequenceNumbers.getWordNum(113, "tsbApply; drop table x", "tsbYear", "tsbApplyWordNum"));

            Assert.Equal(1, SequenceNumbers.getMaxacpPayNo(113, 5, 113));
            putRow("actPay", new { acmYear = 113, acmNo = 5, acpPayYear = 113, acpPayNo = 7 });
            // With pay number 7 stored for this key the next is 8; with none stored it is 1.
            Assert.Equal(8, SequenceNumbers.getMaxacpPayNo(113, 5, 113));

            putRow("actPayVisa", new { acmYear = 113, acmNo = 5, acpPayYear = 113, acpPayNo = 7, acvNo = 1, acmNo1 = 2, acvNo1 = 1, acmNo2 = 2, acvNo2 = 1, acvSubNo = 1, acvExchNo = "X-1" });
            Assert.Equal("X-1", SequenceNumbers.ckeckacvExchNo(113, 5, 113, 7, 1, 2, null));
            // A key that matches no row gives an empty string, not null.
            Assert.Equal("", SequenceNumbers.ckeckacvExchNo(113, 5, 113, 7, 1, 3, null));
            // The result is the number of deleted rows: a wrong last key removes 0, and the full
            // key removes the single row.
            Assert.Equal(0, SequenceNumbers.Delete_acvPayvisa(113, 5, 113, 7, 1, 2, 1, 2, 1, 9));
            Assert.Equal(1, SequenceNumbers.Delete_acvPayvisa(113, 5, 113, 7, 1, 2, 1, 2, 1, 1));
            Assert.Equal(0, getRows("select * from actPayVisa").Rows.Count);
        }

        [Fact]
        public void FailingStatementReachesTheCallerAsSqlException()
        {
            var tmpError = Assert.Throws<SqlException>(() => getRows("select * from tsbNoSuchTable"));
            // The message is lower-cased so the check does not depend on how the server cases the
            // table name.
            Assert.Contains("tsbnosuchtable", tmpError.Message.ToLowerInvariant());
        }
    }
}
