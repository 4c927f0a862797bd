/*
 * Tests run the budget write-back commands against a shared database: each clears the tables it
 * uses, seeds rows with putRow, calls the commands under test and reads the results back with
 * getRows. Outlay-code and payee updates are checked for which detail and visa tables they reach.
 * The add/delete pairs for award, prepay/pay and offset records are checked for the headers and
 * visa rows they create, recompute and remove. The Database collection keeps these tests from
 * running in parallel with each other, which they need because they share tables.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using static shareFunction01.Tests.DatabaseHelper;

namespace shareFunction01.Tests
{
    [Collection("Database")]
    public class AccountingRecordsTests
    {
        /// <summary>
        /// Same order as getCodes, so each position in the expected code strings stands for one
        /// table: decide, prepay, pay, offset, estimate, then visa2, visa1, pay visa and pay visa1.
        /// </summary>
        private static readonly string[] DetailTables = { "tsbDecideDtl", "tsbPrePayDtl", "tsbPayDtl", "tsbPayOffset", "tsbEstimate", "actVisa2", "actVisa1", "actPayVisa", "actPayVisa1" };

        /// <summary>
        /// Reads only the first row of each table, so a table with no rows throws; when a table
        /// holds more than one row, which one comes back is left to the database.
        /// </summary>
        private static string getCodes()
        {
            string tmpCodes = "";
            foreach (string tmpTable in new[] { "tsbDecideDtl", "tsbPrePayDtl", "tsbPayDtl", "tsbPayOffset", "tsbEstimate" })
                tmpCodes += getRows("select tsbOutlayCode from " + tmpTable).Rows[0][0] + " ";
            foreach (string tmpTable in new[] { "actVisa2", "actVisa1", "actPayVisa", "actPayVisa1" })
                tmpCodes += getRows("select acvOutlayCode from " + tmpTable).Rows[0][0] + " ";
            return tmpCodes.Trim();
        }

        [Fact]
        public void OutlayCodeAndPayeeFollowTheDecision()
        {
            // Every table starts with one row under year 113, apply 1, decide 1, apply seq 1,
            // decide seq 2, all with code 7201, so any code that changes shows which tables a
            // command reaches.
            clearTables(DetailTables);
            putRow("tsbDecideDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbApplySeq = 1, tsbDecideSeq = 2, tsbOutlayCode = "7201" });
            putRow("tsbPrePayDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPrePayYear = 113, tsbPrePayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 2, tsbOutlayCode = "7201" });
            putRow("tsbPayDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPayYear = 113, tsbPayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 2, tsbOutlayCode = "7201" });
            putRow("tsbPayOffset", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPayYear = 113, tsbPayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 2, tsbOutlayCode = "7201" });
            putRow("tsbEstimate", new { tsbYear = 113, tsbApplyNo = 1, tsbApplySeq = 1, tsbDecideNo = 1, tsbDecideSeq = 2, tsbOutlayCode = "7201" });
            putRow("actVisa2", new { acmYear = 113, acmNo = 1, acvNo = 1, acmNo1 = 0, acvNo1 = 0, acmNo2 = 2, acvNo2 = 1, acvOutlayCode = "7201" });
            putRow("actVisa1", new { acmYear = 113, acmNo = 1, acvNo = 1, acmNo1 = 2, acvNo1 = 1, acvOutlayCode = "7201" });
            putRow("actPayVisa", new { acmYear = 113, acmNo = 1, acpPayYear = 113, acpPayNo = 11, acvNo = 1, acmNo1 = 2, acvNo1 = 1, acmNo2 = 2, acvNo2 = 1, acvSubNo = 1, acvOutlayCode = "7201" });
            putRow("actPayVisa1", new { acmYear = 113, acmNo = 1, acpPayYear = 113, acpPayNo = 11, acvNo = 1, acmNo1 = 2, acvNo1 = 1, acmNo2 = 2, acvNo2 = 1, acvSubNo = 1, acvSubNo1 = 1, acvOutlayCode = "7201" });

            // The decide update moves only the first position.
            SequenceNumbers.Update_OutlayCode_ForDecide("7202", 113, 1, 1, 1, 2);
            Assert.Equal("7202 7201 7201 7201 7201 7201 7201 7201 7201", getCodes());
            // The prepay update reaches the decide and prepay details, positions one and two, and
            // nothing else.
            SequenceNumbers.Update_OutlayCode_ForPrePay("7203", 113, 1, 1, 1, 2, 1);
            Assert.Equal("7203 7203 7201 7201 7201 7201 7201 7201 7201", getCodes());
            // The pay update reaches decide, pay and offset, while the prepay row keeps its 7203.
            SequenceNumbers.Update_OutlayCode_ForPay("7204", 113, 1, 1, 1, 2, 1);
            Assert.Equal("7204 7203 7204 7204 7201 7201 7201 7201 7201", getCodes());
            // The offset code is cleared first, so the 7205 in the fourth position shows that the
            // row is written even when its code was NULL.
            getRows("update tsbPayOffset set tsbOutlayCode = NULL");
            SequenceNumbers.Update_OutlayCode("7205", 113, 1, 1, 1, 2);
            Assert.Equal("7205 7205 7205 7205 7201 7201 7201 7201 7201", getCodes());
            // A second prepay row under the same decide lets the assertion below check that the
            // update reaches every matching row, not just one.
            putRow("tsbPrePayDtl", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPrePayYear = 113, tsbPrePayNo = 2, tsbApplySeq = 1, tsbDecideSeq = 2, tsbOutlayCode = "7201" });
            // Unlike the updates above, this one also reaches tsbEstimate, the fifth position.
            BudgetSqlCommands.Update_OutlayCode("7206", 113, 1, 1, 1, 2);
            Assert.Equal("7206 7206 7206 7206 7206 7201 7201 7201 7201", getCodes());
            Assert.Equal("7206 7206", string.Join(" ", getRows("select tsbOutlayCode from tsbPrePayDtl").Rows.Cast<DataRow>().Select(r => r[0])));
            // Extra rows on pay numbers 21 and 12 check that the no-trigger update reaches every
            // matching row in both pay visa tables.
            putRow("actPayVisa", new { acmYear = 113, acmNo = 1, acpPayYear = 113, acpPayNo = 21, acvNo = 1, acmNo1 = 2, acvNo1 = 1, acmNo2 = 2, acvNo2 = 1, acvSubNo = 1, acvOutlayCode = "7201" });
            putRow("actPayVisa1", new { acmYear = 113, acmNo = 1, acpPayYear = 113, acpPayNo = 12, acvNo = 1, acmNo1 = 2, acvNo1 = 1, acmNo2 = 2, acvNo2 = 1, acvSubNo = 1, acvSubNo1 = 1, acvOutlayCode = "7201" });
            // This update reaches all four visa tables but not tsbEstimate, which keeps 7206.
            SequenceNumbers.Update_OutlayCode_NoTrigger("7207", 113, 1, 1, 1, 2);
            Assert.Equal("7207 7207 7207 7207 7206 7207 7207 7207 7207", getCodes());
            Assert.Equal("7207 7207 7207 7207", string.Join(" ", getRows("select acvOutlayCode from actPayVisa union all select acvOutlayCode from actPayVisa1").Rows.Cast<DataRow>().Select(r => r[0])));

            // Payee number, kind and name are all checked on the decide detail. Only the name is
            // checked on the prepay, pay and offset rows, and the prepay count shows that no rows
            // were added or removed.
            SequenceNumbers.Update_tsbPayeeNo("V01", "2", "Vendor", 113, 1, 1, 1, 2);
            DataRow tmpDecide = getRows("select * from tsbDecideDtl").Rows[0];
            Assert.Equal("V01 2 Vendor", tmpDecide["tsbPayeeNo"] + " " + tmpDecide["tsbPayeeKind"] + " " + tmpDecide["tsbPayeeName"]);
            foreach (string tmpTable in new[] { "tsbPrePayDtl", "tsbPayDtl", "tsbPayOffset" })
                Assert.All(getRows("select tsbPayeeName from " + tmpTable).Rows.Cast<DataRow>(), r => Assert.Equal("Vendor", r[0]));
            Assert.Equal(2, getRows("select * from tsbPrePayDtl").Rows.Count);
        }

        [Fact]
        public void AwardAndReSignRecordsAreAddedAndDeleted()
        {
            clearTables("tsbDecide", "actMain2", "actVisa2", "actMain1", "actVisa1");
            // The header carries 1000 and a pass time, while the detail carries 600, decide seq 3
            // and a contract time, so the assertions can tell which source each field comes from.
            putRow("tsbDecide", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbMoney = 1000m, tsbWorkUnitNo = "U01", tsbPassDTime = new DateTime(2024, 3, 6, 9, 0, 0) });
            BudgetSqlCommands.Add_AM2_AV2_AM1_AV1(new tsbDecideDtlDTO { tsbYear = 113, tsbApplyNo = 1, tsbApplySeq = 1, tsbDecideNo = 1, tsbDecideSeq = 3, tsbMoney = 600m, tsbOutlayCode = "7201", tsbBgtDepCode = "", tsbContractDTime = new DateTime(2024, 3, 5, 14, 0, 0), tsbPayeeName = "Vendor" });

            DataRow tmpMain = getRows("select * from actMain2").Rows[0];
            // Both numbers equal the decide seq 3, and the money is the detail's 600, not the
            // header's 1000.
            Assert.Equal(3, tmpMain["acmNo1"]);
            Assert.Equal(3, tmpMain["acmNo2"]);
            Assert.Equal(600m, tmpMain["acmMoney"]);
            // Only the day is kept: the 14:00 contract time and the 09:00 pass time are dropped.
            Assert.Equal(new DateTime(2024, 3, 5), tmpMain["acmDate"]);
            Assert.Equal(new DateTime(2024, 3, 6), tmpMain["acmPassDate"]);
            Assert.Equal("TCase U01", string.Join(" ", getRows("select acmKidNum, acmWorkUnitNo from actMain1").Rows[0].ItemArray));
            // The empty budget department code given in the detail is stored as NULL.
            Assert.Equal(DBNull.Value, getRows("select acvBgtDepCode from actVisa2").Rows[0][0]);
            Assert.Equal(1, getRows("select * from actVisa1").Rows.Count);

            // Deleting by the same year, apply, decide and seq keys removes the records from all
            // four tables.
            BudgetSqlCommands.Delete_AM2_AV2_AM1_AV1(113, 1, 1, 1, 3);
            foreach (string tmpTable in new[] { "actMain2", "actVisa2", "actMain1", "actVisa1" })
                Assert.Equal(0, getRows("select * from " + tmpTable).Rows.Count);
        }

        [Fact]
        public void PrepayAndPayRecordsAreAddedAndDeleted()
        {
            clearTables("tsbPrePay", "tsbPay", "actPay", "actPayVisa");
            // The prepay header has an empty group and the pay header has G1; both end up in
            // acpGroupNo.
            putRow("tsbPrePay", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPrePayYear = 113, tsbPrePayNo = 1, tsbMemo = "prepay", tsbGroupNo = "" });
            putRow("tsbPay", new { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPayYear = 113, tsbPayNo = 1, tsbMemo = "pay", tsbGroupNo = "G1" });

            // Both prepay details map to pay number 11 and the pay detail maps to 21. The second
            // call's 350 replaces the first call's 300 rather than adding to it.
            BudgetSqlCommands.Add_AP_APV(new tsbPrePayDtlDTO { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPrePayYear = 113, tsbPrePayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 2, tsbMoney = 300m, tsbPayNoMapping = 11, tsbExchNo = "E1" });
            BudgetSqlCommands.Add_AP_APV(new tsbPrePayDtlDTO { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPrePayYear = 113, tsbPrePayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 2, tsbMoney = 350m, tsbPayNoMapping = 11 });
            // For a pay detail the header takes the cash 200, not the money 500.
            BudgetSqlCommands.Add_AP_APV(new PayDetailDto { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPayYear = 113, tsbPayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 2, tsbMoney = 500m, tsbCash = 200m, tsbPayNoMapping = 21 });

            DataTable tmpHeaders = getRows("select acpPayNo, acpMoney, acpMemo, acpGroupNo from actPay order by acpPayNo");
            Assert.Equal(2, tmpHeaders.Rows.Count);
            // The money reads back with four decimal places, and the empty group leaves a trailing
            // space in the joined text.
            Assert.Equal("11 350.0000 prepay ", string.Join(" ", tmpHeaders.Rows[0].ItemArray));
            Assert.Equal("21 200.0000 pay G1", string.Join(" ", tmpHeaders.Rows[1].ItemArray));
            // There is one visa row per detail: two for pay number 11 and one for 21.
            Assert.Equal(3, getRows("select * from actPayVisa").Rows.Count);

            // Deleting with pay number 11 removes that header and its two visa rows, leaving
            // header 21 and its one visa row.
            BudgetSqlCommands.Delete_AP_APV(113, 1, 1, 1, 2, 113, 11);
            Assert.Equal(21, getRows("select acpPayNo from actPay").Rows[0][0]);
            Assert.Equal(1, getRows("select * from actPayVisa").Rows.Count);
            // With a null pay number, the header for 21 is still there afterwards.
            BudgetSqlCommands.Delete_AP_APV(113, 1, 1, 1, 2, 113, null);
            Assert.Equal(1, getRows("select * from actPay").Rows.Count);

            // Another detail on pay number 21: the header takes its cash, as a new header does.
            BudgetSqlCommands.Add_AP_APV(new PayDetailDto { tsbYear = 113, tsbApplyNo = 1, tsbDecideNo = 1, tsbPayYear = 113, tsbPayNo = 1, tsbApplySeq = 2, tsbDecideSeq = 3, tsbMoney = 400m, tsbCash = 250m, tsbPayNoMapping = 21 });
            Assert.Equal(250m, getRows("select acpMoney from actPay").Rows[0][0]);
        }

        [Fact]
        public void OffsetHeaderKeepsTheAmountOfTheRowsLeft()
        {
            clearTables("tsbPrePayDtl", "tsbPayDtl", "tsbPay", "tsbPayOffset", "actPay1", "actPayVisa1");
            // The prepay maps to 11 and the pay to 21. The two offsets below sit on pay 1 and
            // point at the same prepay (apply 5): one under apply 6 with 200 and one under apply 5
            // with 300.
            putRow("tsbPrePayDtl", new { tsbYear = 113, tsbApplyNo = 5, tsbDecideNo = 1, tsbPrePayYear = 113, tsbPrePayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 1, tsbPayNoMapping = 11 });
            putRow("tsbPayDtl", new { tsbYear = 113, tsbApplyNo = 5, tsbDecideNo = 1, tsbPayYear = 113, tsbPayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 1, tsbPayNoMapping = 21, tsbOutlayCode = "7201" });
            putRow("tsbPay", new { tsbYear = 113, tsbApplyNo = 5, tsbDecideNo = 1, tsbPayYear = 113, tsbPayNo = 1, tsbMemo = "pay" });
            // Each offset row is written before its records are added, and after both calls the
            // one header holds their total, 200 + 300 = 500.
            foreach (var tmpOffset in new[] { new { tsbApplyNo = 6, tsbPreMoney = 200m }, new { tsbApplyNo = 5, tsbPreMoney = 300m } })
            {
                putRow("tsbPayOffset", new { tsbYear = 113, tsbApplyNo = tmpOffset.tsbApplyNo, tsbDecideNo = 1, tsbPayYear = 113, tsbPayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 1, tsbEstimateNo = 0, tsbApplyNoEst = 0, tsbApplySeqEst = 0, tsbDecideSeqEst = 0, tsbPrePayNo = 1, tsbPrePayYear = 113, tsbApplyNoPre = 5, tsbApplySeqPre = 1, tsbDecideSeqPre = 1, tsbPreMoney = tmpOffset.tsbPreMoney });
                BudgetSqlCommands.Add_AP1_APV1(new tsbPayOffsetDTO { tsbYear = 113, tsbApplyNo = tmpOffset.tsbApplyNo, tsbDecideNo = 1, tsbPayYear = 113, tsbPayNo = 1, tsbApplySeq = 1, tsbDecideSeq = 1, tsbPrePayNo = 1, tsbPrePayYear = 113, tsbApplyNoPre = 5, tsbApplySeqPre = 1, tsbDecideSeqPre = 1 });
            }
            // The header gets acmNo 5, and its pay numbers come from the prepay and pay mappings,
            // 11 and 21.
            Assert.Equal("5 11 21 500.0000", string.Join(" ", getRows("select acmNo, acpPayNo, acpPayNo1, acpMoney from actPay1").Rows[0].ItemArray));
            Assert.Equal("1 5", string.Join(" ", getRows("select acvSubNo1 from actPayVisa1 order by acvSubNo1").Rows.Cast<DataRow>().Select(r => r[0])));

            // Removing the apply-6 offset brings the header down to 300, the amount of the row
            // that is left.
            BudgetSqlCommands.Delete_AP1_APV1(113, 6, 5, 1, 113, 1, 1, 1, 1, 113);
            Assert.Equal(300m, getRows("select acpMoney from actPay1").Rows[0][0]);
            // Removing the last offset deletes the header and every visa row.
            BudgetSqlCommands.Delete_AP1_APV1(113, 5, 5, 1, 113, 1, 1, 1, 1, 113);
            Assert.Equal(0, getRows("select * from actPay1").Rows.Count);
            Assert.Equal(0, getRows("select * from actPayVisa1").Rows.Count);
        }
    }
}
