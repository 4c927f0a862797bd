/*
 * Seeds budget and application tables in the shared test database through DatabaseHelper, then
 * checks what the budget checkers and the fee-application checker compute from them. Each test
 * starts from a helper that clears its tables and writes a known set of rows. It then adds rows
 * step by step and asserts the checker's result after each step, so each asserted figure depends
 * on the rows added before it. The Database collection keeps xUnit from running these tests
 * alongside the other classes that use the same tables.
 */
using System;
using Xunit;
using static shareFunction01.Tests.DatabaseHelper;

namespace shareFunction01.Tests
{
    [Collection("Database")]
    public class BudgetChecksTests
    {
        /// <summary>
        /// Leaves plan P01 of year 113 with outlay 72 budgeted at 1,000 less a cut of 100, and
        /// outlay 51 at 500, a net 1,400. It also adds one application whose single detail asks 400
        /// under outlay code 7201.
        /// </summary>
        private static void putBudgetAndApplies()
        {
            clearTables("bgtBudget", "tsbApply", "tsbApplyDtl");
            // The cut counts against the budget: outlay 72 has 1,000 − 100 = 900 to give.
            putRow("bgtBudget", new { bgtYear = 113, bgtPlanCode = "P01", bgtOutlayCode = "72", bgtMoney = 1000m, bgtCutMoney = 100m });
            putRow("bgtBudget", new { bgtYear = 113, bgtPlanCode = "P01", bgtOutlayCode = "51", bgtMoney = 500m });
            putRow("tsbApply", new { tsbYear = 113, tsbApplyNo = 1, tsbPlanCode = "P01", tsbApplyWordNum = "W1" });
            // Detail code 7201 is charged to budget outlay 72, the code it starts with.
            putRow("tsbApplyDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbApplySeq = 1, tsbPlanCode = "P01", tsbOutlayCode = "7201", tsbMoney = 400m });
        }

        [Fact]
        public void BudgetLeftIsBudgetLessOtherRequests()
        {
            putBudgetAndApplies();
            // Application 9 with word number W9 asks 50 under 7202, which also falls under outlay
            // 72.
            putRow("tsbApply", new { tsbYear = 113, tsbApplyNo = 9, tsbPlanCode = "P01", tsbApplyWordNum = "W9" });
            putRow("tsbApplyDtl", new { tsbYear = 113, tsbApplyNo = 9, tsbApplySeq = 1, tsbPlanCode = "P01", tsbOutlayCode = "7202", tsbMoney = 50m });

            // When application 9 is the one checked, its own 50 is left out: 900 − 400 from
            // application 1 = 500 left for outlay 72.
            Assert.Equal(500m, ApplyBudgetChecker.checkAppaly(113, "P01", null, 9, "W9", "72"));
            // With application 0, no word number and no outlay, the whole plan is checked and both
            // applications count: 1,400 net budget less 400 + 50.
            Assert.Equal(1400m - 450m, ApplyBudgetChecker.checkAppaly(113, "P01", null, 0, "", ""));
        }

        [Fact]
        public void PlanPassesUntilAnOutlayGroupIsOverItsBudget()
        {
            putBudgetAndApplies();
            BudgetApplyChecker.checkApplyResult tmpResult = BudgetApplyChecker.checkAppaly(113, "P01");
            Assert.True(tmpResult.IsPass);
            // bgtMoneyAll is net of the cut, 1,500 − 100.
            Assert.Equal(1400m, tmpResult.chkMoneyData.bgtMoneyAll);
            // 900 budget for outlay 72 less 400 requested.
            Assert.Equal(500m, tmpResult.chkMoneyData.DifferenceMoney72);

            // A second detail of 600 under 5101 goes against the 500 budget of outlay 51.
            putRow("tsbApplyDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbApplySeq = 2, tsbPlanCode = "P01", tsbOutlayCode = "5101", tsbMoney = 600m });
            tmpResult = BudgetApplyChecker.checkAppaly(113, "P01");
            // The plan fails on the one overdrawn group even though the plan as a whole still has
            // money left.
            Assert.False(tmpResult.IsPass);
            // 500 − 600 for outlay 51, while the whole plan has 1,400 − (400 + 600) = 400 left.
            Assert.Equal(-100m, tmpResult.chkMoneyData.DifferenceMoney51);
            Assert.Equal(400m, tmpResult.chkMoneyData.DifferenceMoneyAll);

            // Re-seeding clears the three tables, so the 5101 detail is gone again.
            putBudgetAndApplies();
            // A three-character outlay code 28Y is matched by detail code 28Y01 like the
            // two-character ones, so asking 150 against a budget of 100 fails the plan.
            putRow("bgtBudget", new { bgtYear = 113, bgtPlanCode = "P01", bgtOutlayCode = "28Y", bgtMoney = 100m });
            putRow("tsbApplyDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbApplySeq = 2, tsbPlanCode = "P01", tsbOutlayCode = "28Y01", tsbMoney = 150m });
            Assert.False(BudgetApplyChecker.checkAppaly(113, "P01").IsPass);
        }

        /// <summary>An application of 1,000 in two details, decided, half prepaid and paid in part.</summary>
        private static void putApplication(decimal tmpSecondDetail, decimal tmpPayMoney)
        {
            // Clears every table the fee checks read, so rows left by earlier tests can't change
            // the sums.
            clearTables("tsbApply", "tsbApplyDtl", "tsbDecide", "tsbDecideDtl", "tsbPrePay", "tsbPrePayDtl", "tsbPay", "tsbPayDtl", "tsbPayOffset", "tsbReceipt");
            // Application total 1,000 against details of 600 and tmpSecondDetail: a second detail
            // of 400 makes them agree, while 300 leaves them 100 short.
            putRow("tsbApply", new { tsbYear = 113, tsbApplyNo = 1, tsbPlanCode = "P01", tsbMoney = 1000m });
            putRow("tsbApplyDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbApplySeq = 1, tsbOutlayCode = "7201", tsbMoney = 600m });
            putRow("tsbApplyDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbApplySeq = 2, tsbOutlayCode = "5101", tsbMoney = tmpSecondDetail });
            // The decision splits the same 1,000 into 600 under outlay 72 for detail 1 and 400
            // under 51 for detail 2.
            putRow("tsbDecide", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbMoney = 1000m });
            putRow("tsbDecideDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbApplySeq = 1, tsbDecideSeq = 1, tsbOutlayCode = "72", tsbMoney = 600m });
            putRow("tsbDecideDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbApplySeq = 2, tsbDecideSeq = 2, tsbOutlayCode = "51", tsbMoney = 400m });
            // A 300 prepayment on detail 1 with one matching prepayment detail of 300, so the
            // prepayment header and its details agree.
            putRow("tsbPrePay", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPrePayYear = 113, tsbPrePayNo = 1, tsbMoney = 300m });
            putRow("tsbPrePayDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPrePayYear = 113, tsbPrePayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 1, tsbOutlayCode = "7201", tsbMoney = 300m });
            putRow("tsbPay", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPayYear = 113, tsbPayNo = 1, tsbMoney = tmpPayMoney });
            // The payment on detail 1 is tmpPayMoney, of which the 300 prepaid goes into
            // tsbPreMoney and the rest into tsbCash; a payment of 500 gives 200 cash.
            putRow("tsbPayDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPayYear = 113, tsbPayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 1, tsbOutlayCode = "7201", tsbMoney = tmpPayMoney, tsbCash = tmpPayMoney - 300m, tsbPreMoney = 300m });
        }

        [Fact]
        public void FeeApplicationPassesWhenEveryLevelAddsUp()
        {
            // Details 600 + 400 match the 1,000 total, and the 500 paid stays within the 600
            // decided for detail 1.
            putApplication(400m, 500m);
            // A second prepayment and a second payment of 100 each, booked in year 112 on detail
            // 2, each keep header and detail sums equal.
            putRow("tsbPrePay", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPrePayYear = 112, tsbPrePayNo = 1, tsbMoney = 100m });
            putRow("tsbPrePayDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPrePayYear = 112, tsbPrePayNo = 1, tsbApplySeq = 2, tsbDecideSeq = 2, tsbOutlayCode = "5101", tsbMoney = 100m });
            putRow("tsbPay", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPayYear = 112, tsbPayNo = 1, tsbMoney = 100m });
            putRow("tsbPayDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPayYear = 112, tsbPayNo = 1, tsbApplySeq = 2, tsbDecideSeq = 2, tsbOutlayCode = "5101", tsbMoney = 100m, tsbCash = 100m });
            // An empty string means no check found a fault.
            Assert.Equal("", FeeApplyChecks.ChekALL(113, 1));
            // An application number with no rows also gives an empty string rather than a failure.
            Assert.Equal("", FeeApplyChecks.ChekALL(113, 99));
        }

        [Fact]
        public void FeeApplicationMessagesNameTheFaults()
        {
            // Details of 600 + 300 = 900 fall short of the 1,000 total, and 700 is paid on detail
            // 1, for which only 600 was decided.
            putApplication(300m, 700m);
            string tmpMsg = FeeApplyChecks.ChekALL(113, 1);
            Assert.Contains("會簽明細加總金額不等於會簽總額", tmpMsg);
            Assert.Contains("可用餘額：-100 元。", tmpMsg);
            Assert.Contains("已超過核定金額", tmpMsg);
            // The 300 prepayment still equals its one detail, so that header-versus-detail fault
            // stays out of the message.
            Assert.DoesNotContain("預撥明細加總金額不等於預撥總額", tmpMsg);
        }

        [Fact]
        public void PrepaymentIsOpenUntilOffsetsAndRefundsCoverIt()
        {
            putApplication(400m, 500m);
            // One refund of 50 carries a prepayment year and one of 20 a payment year; the two
            // lookups below tell them apart by that column.
            putRow("tsbReceipt", new { tsbYear = 113, tsbApplyNo = 1, tsbApplySeq = 1, tsbDecideNo = 1, tsbDecideSeq = 1, tsbPrePayYear = 113, tsbReceiveMoney = 50m });
            putRow("tsbReceipt", new { tsbYear = 113, tsbApplyNo = 1, tsbApplySeq = 1, tsbDecideNo = 1, tsbDecideSeq = 1, tsbPayYear = 113, tsbReceiveMoney = 20m });
            putRow("tsbPayOffset", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbApplyNoPre = 1, tsbApplySeqPre = 1, tsbDecideSeqPre = 1, tsbPreMoney = 100m });

            // Only the receipt with tsbPrePayYear counts as a prepayment refund.
            Assert.Equal(50m, FeeApplyChecks.get_PrePaytsbReceiveMoney(113, 1, 1, 113, 1, 1));
            Assert.Equal(20m, FeeApplyChecks.get_PaytsbReceiveMoney(113, 1, 1, 113, 1, 1));
            // A payment year of 112 matches no receipt and gives 0.
            Assert.Equal(0m, FeeApplyChecks.get_PaytsbReceiveMoney(113, 1, 1, 112, 1, 1));
            // An offset of 100 plus the 50 refunded is 150 of the 300 prepaid, so detail 1 is
            // still open.
            Assert.Equal("明細號【1】之預撥尚未沖抵完畢", FeeApplyChecks.CheckTsbFinalKind(113, 1, 1, 1, 1));

            // Offsets on decision 1 reach 100 + 130 = 230, or 280 with the 50 refund. The offset
            // and receipt of 500 added next belong to decision 2.
            putRow("tsbPayOffset", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbApplyNoPre = 1, tsbApplySeqPre = 1, tsbDecideSeqPre = 1, tsbPreMoney = 130m });
            putRow("tsbPayOffset", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 2, tsbApplyNoPre = 1, tsbApplySeqPre = 1, tsbDecideSeqPre = 1, tsbPreMoney = 500m });
            putRow("tsbReceipt", new { tsbYear = 113, tsbApplyNo = 1, tsbApplySeq = 1, tsbDecideNo = 2, tsbDecideSeq = 1, tsbPrePayYear = 113, tsbReceiveMoney = 500m });
            // Still short of 300, so the prepayment stays open even with the decision 2 rows
            // present.
            Assert.Equal("明細號【1】之預撥尚未沖抵完畢", FeeApplyChecks.CheckTsbFinalKind(113, 1, 1, 1, 1));

            // 100 + 130 + 20 = 250 offset plus the 50 refunded equals the 300 prepaid.
            putRow("tsbPayOffset", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbApplyNoPre = 1, tsbApplySeqPre = 1, tsbDecideSeqPre = 1, tsbPreMoney = 20m });
            Assert.Equal("", FeeApplyChecks.CheckTsbFinalKind(113, 1, 1, 1, 1));
        }
    }
}
