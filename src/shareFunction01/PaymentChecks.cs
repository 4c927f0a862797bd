/*
 * Answers yes-or-no and sum questions about budget, payment, receipt and offset records by running
 * parameterised SQL through DataBaseExt.SelectQueryData. The methods hold no shared state and can
 * be called in any order. Each one builds its query text, binds its arguments as SqlParameters and
 * inspects the returned DataTable. The existence checks treat at least one row as "exists" and no
 * row as "does not exist", and they differ only in their table and key columns.
 * GetPayoffsetMoney_ForPrePay instead sums an amount over the same rows that
 * ChekhavePayoffset_ForPrePay tests for.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using MyLibrary;

namespace shareFunction01
{
    public static class PaymentChecks
    {
        /// <summary>
        /// 判斷是否為計畫計畫管控項目
        /// </summary>
        /// <param name="tmpPlanCode"></param>
        /// <param name="tmpcodCodeVer"></param>
        /// <returns></returns>
        public static bool ChekIstsbInterest(string tmpPlanCode, int tmpcodCodeVer)
        {
            //tmpPlanCode =計畫編號
            //tmpcodCodeVer=會計科目	

            String queryStr;

            // The LIKE runs the other way round from the usual form: the stored plnPlanCode is the
            // prefix pattern and the argument is the value tested. So a row with plnPlanCode 'A1'
            // matches the argument 'A123', but a row with 'A123' does not match the argument 'A1'.
            // Only rows with the exact codCodeVer and with IsInterest equal to '1' count.
            queryStr = @"
    SELECT * from  tsbInterestData
WHERE  codCodeVer=@codCodeVer 
AND  @plnPlanCode LIKE  plnPlanCode+'%'
AND IsInterest='1' ";
            // SqlParameter binds by name, so each name here must match a placeholder in the query
            // text; the order of the array does not matter.
            SqlParameter[] updateParam = { new SqlParameter("@plnPlanCode", tmpPlanCode),
                                           new SqlParameter("@codCodeVer", tmpcodCodeVer)};
            DataTable dtQuery = DataBaseExt.SelectQueryData(queryStr, updateParam);

            // One matching row is enough to return true. The row contents are never read, only the
            // count.
            if (dtQuery.Rows.Count > 0)
                return true;
            else
                return false;

        }
        /// <summary>
        /// 判斷綜合預付請購單是否存在 by key
        /// </summary>
        /// <param name="tsbYear"></param>
        /// <param name="tsbApplyNo"></param>
        /// <param name="tsbDecideNo"></param>
        /// <returns></returns>
        public static bool ChekhavePrePay(int tsbYear, int tsbApplyNo, int tsbDecideNo)
        {
            // Matches on the three-part key of year, apply number and decide number. Every column
            // must equal its argument, so rows with a different value in any of them are not
            // counted.
            string queryStr = @"
  select *
FROM tsbPrePay
 WHERE tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbDecideNo=@tsbDecideNo ";
            SqlParameter[] updateParam = {new SqlParameter("@tsbYear", tsbYear),
                                           new SqlParameter("@tsbApplyNo", tsbApplyNo),
                                           new SqlParameter("@tsbDecideNo", tsbDecideNo)};
            DataTable dtQuery = DataBaseExt.SelectQueryData(queryStr, updateParam);

            if (dtQuery.Rows.Count > 0)
                return true;
            else
                return false;

        }
        /// <summary>
        /// 判斷付款單是否存在 by key
        /// </summary>
        /// <param name="tsbYear"></param>
        /// <param name="tsbApplyNo"></param>
        /// <param name="tsbDecideNo"></param>
        /// <returns></returns>
        public static bool ChekhavePay(int tsbYear, int tsbApplyNo, int tsbDecideNo)
        {
            // Runs the same query as ChekhavePrePay, but against tsbPay instead of tsbPrePay.
            // Callers pick the table by picking the method.
            string queryStr = @"
  select *
FROM tsbPay
 WHERE tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbDecideNo=@tsbDecideNo ";
            SqlParameter[] updateParam = {new SqlParameter("@tsbYear", tsbYear),
                                           new SqlParameter("@tsbApplyNo", tsbApplyNo),
                                           new SqlParameter("@tsbDecideNo", tsbDecideNo)};
            DataTable dtQuery = DataBaseExt.SelectQueryData(queryStr, updateParam);

            if (dtQuery.Rows.Count > 0)
                return true;
            else
                return false;

        }

        /// <summary>
        /// Looks in tsbReceipt for a row tied to a prepayment. All seven columns must match
        /// exactly, including the item sequence numbers tsbApplySeq and tsbDecideSeq, so a receipt
        /// for a different item of the same apply or decide number does not count.
        /// </summary>
        public static bool ChekhaveReceipt_ForPrePay(int tsbYear, int tsbApplyNo,
                                                      int tsbApplySeq,
                                                      int tsbDecideNo,
                                                      int tsbDecideSeq,
                                                      int tsbPrePayYear,
                                                      int tsbPrePayNo
                                                      )
        {
            // WHERE 1=1 only lets every real condition begin with AND; it does not change which
            // rows match.
            string queryStr = @"
  select *
FROM tsbReceipt
 WHERE 1=1 
AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo 
AND tsbDecideSeq=@tsbDecideSeq
AND tsbPrePayYear=@tsbPrePayYear
AND tsbPrePayNo=@tsbPrePayNo

";
            SqlParameter[] updateParam = {new SqlParameter("@tsbYear", tsbYear),
                                           new SqlParameter("@tsbApplyNo", tsbApplyNo),
                                           new SqlParameter("@tsbApplySeq", tsbApplySeq),
                                           new SqlParameter("@tsbDecideNo", tsbDecideNo),
                                          new SqlParameter("@tsbDecideSeq", tsbDecideSeq),
                                          new SqlParameter("@tsbPrePayYear", tsbPrePayYear),
                                          new SqlParameter("@tsbPrePayNo", tsbPrePayNo)};




            DataTable dtQuery = DataBaseExt.SelectQueryData(queryStr, updateParam);

            if (dtQuery.Rows.Count > 0)
                return true;
            else
                return false;

        }

        /// <summary>
        /// Works like ChekhaveReceipt_ForPrePay, except that the last two keys are tsbPayYear and
        /// tsbPayNo. The receipt is therefore matched on the payment's year and number instead of
        /// the prepayment's.
        /// </summary>
        public static bool ChekhaveReceipt_ForPay(int tsbYear, int tsbApplyNo,
                                                      int tsbApplySeq,
                                                      int tsbDecideNo,
                                                      int tsbDecideSeq,
                                                      int tsbPayYear,
                                                      int tsbPayNo
                                                      )
        {
            string queryStr = @"
  select *
FROM tsbReceipt
 WHERE 1=1 
AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo 
AND tsbDecideSeq=@tsbDecideSeq
AND tsbPayYear=@tsbPayYear
AND tsbPayNo=@tsbPayNo

";
            SqlParameter[] updateParam = {new SqlParameter("@tsbYear", tsbYear),
                                           new SqlParameter("@tsbApplyNo", tsbApplyNo),
                                           new SqlParameter("@tsbApplySeq", tsbApplySeq),
                                           new SqlParameter("@tsbDecideNo", tsbDecideNo),
                                          new SqlParameter("@tsbDecideSeq", tsbDecideSeq),
                                          new SqlParameter("@tsbPayYear", tsbPayYear),
                                          new SqlParameter("@tsbPayNo", tsbPayNo)};




            DataTable dtQuery = DataBaseExt.SelectQueryData(queryStr, updateParam);

            if (dtQuery.Rows.Count > 0)
                return true;
            else
                return false;

        }
        /// <summary>
        /// 方法名稱: ChekhavebgtBudget
        /// 方法說明: 判斷年度預算數是否已經有資料判斷是否符合代碼
        /// 方法參數：tsbBgtYear    年度
        /// bgtPlanCode    計畫、
        /// bgtBgtSourceCode 預算來源、
        /// bgtAccKind科目類別:1,2,3、
        /// bgtOutlayCode  用途別?
        /// 方法回傳值: bool
        /// 呼叫方式:PaymentChecks.ChekhavebgtBudget(_Year, bgtPlanCode, bgtBgtSourceCode, bgtAccKind, bgtOutlayCode);
        /// 結果:bgtBudget.bgtAccKind = "1",bgtBudget.bgtOutlayCode="72XX" 
        /// </summary>
        /// <param name="tsbBgtYear"></param>
        /// <param name="bgtPlanCode"></param>
        /// <param name="bgtBgtSourceCode"></param>
        /// <param name="bgtAccKind"></param>
        /// <param name="bgtOutlayCode"></param>
        /// <returns></returns>
        public static bool ChekhavebgtBudget(int tsbBgtYear, string bgtPlanCode, string bgtBgtSourceCode, string bgtAccKind, string bgtOutlayCode)
        {

            // Only the first two characters of the outlay code are compared:
            // SUBSTRING(@bgtOutlayCode,1,2) turns an argument such as 'AB12' into 'AB', so the
            // budget row must store that two-character code. An argument shorter than two
            // characters is compared whole. Year, plan, source and account kind must match
            // exactly.
            string queryStr = @"
 select *
FROM bgtBudget B
 WHERE B.bgtYear=@bgtYear
AND  B.bgtPlanCode =@bgtPlanCode
AND  B.bgtBgtSourceCode=@bgtBgtSourceCode
AND B.bgtAccKind=@bgtAccKind
--AND b.bgtOutlayCode=@bgtOutlayCode
AND b.bgtOutlayCode= SUBSTRING( @bgtOutlayCode,1,2)";


            // The full outlay code is bound and the truncation happens inside the SQL, so callers
            // pass the detailed code, not the two-character prefix.
            SqlParameter[] updateParam = {new SqlParameter("@bgtYear", tsbBgtYear),
                                           new SqlParameter("@bgtPlanCode", bgtPlanCode),
                                           new SqlParameter("@bgtBgtSourceCode", bgtBgtSourceCode),
                                           new SqlParameter("@bgtAccKind", bgtAccKind),
                                          new SqlParameter("@bgtOutlayCode", bgtOutlayCode)
            };
            DataTable dtQuery = DataBaseExt.SelectQueryData(queryStr, updateParam);

            if (dtQuery.Rows.Count > 0)
                return true;
            else
                return false;

        }
        /// <summary>
        /// 方法名稱: ChekhavePayoffset_ForPrePay
        /// 方法說明: 判斷抵付單-預付單 是否有資料
        /// 方法參數：int tsbYear 年度; int tsbApplyNo 請購單號
        /// int tsbApplySeq 請購單項次
        /// int tsbDecideNo 決標單號
        /// int tsbDecideSeq 決標單項次
        /// int tsbPrePayYear 預付單年度
        /// int tsbPrePayNo 預付單號
        /// 方法回傳值: bool
        /// </summary>
        /// <param name="tsbYear"></param>
        /// <param name="tsbApplyNo"></param>
        /// <param name="tsbApplySeq"></param>
        /// <param name="tsbDecideNo"></param>
        /// <param name="tsbDecideSeq"></param>
        /// <param name="tsbPrePayYear"></param>
        /// <param name="tsbPrePayNo"></param>
        /// <returns></returns>
        public static bool ChekhavePayoffset_ForPrePay(int tsbYear, int tsbApplyNo,
                                                     int tsbApplySeq,
                                                     int tsbDecideNo,
                                                     int tsbDecideSeq,
                                                     int tsbPrePayYear,
                                                     int tsbPrePayNo
                                                      )
        {
            // The apply and decide arguments are compared with the Pre-suffixed columns
            // (tsbApplyNoPre, tsbApplySeqPre, tsbDecideNoPre, tsbDecideSeqPre), which finds offset
            // rows by their prepayment side. tsbYear, tsbPrePayYear and tsbPrePayNo are compared
            // with unsuffixed columns.
            string queryStr = @"
  select *
FROM tsbPayOffset
 WHERE 1=1 
AND tsbYear=@tsbYear
AND tsbApplyNoPre=@tsbApplyNo
AND tsbApplySeqPre=@tsbApplySeq
AND tsbDecideNoPre=@tsbDecideNo 
AND tsbDecideSeqPre=@tsbDecideSeq
AND tsbPrePayYear=@tsbPrePayYear
AND tsbPrePayNo=@tsbPrePayNo

";


            SqlParameter[] updateParam = {new SqlParameter("@tsbYear", tsbYear),
                                           new SqlParameter("@tsbApplyNo", tsbApplyNo),
                                           new SqlParameter("@tsbApplySeq", tsbApplySeq),
                                           new SqlParameter("@tsbDecideNo", tsbDecideNo),
                                          new SqlParameter("@tsbDecideSeq", tsbDecideSeq),
                                          new SqlParameter("@tsbPrePayYear", tsbPrePayYear),
                                          new SqlParameter("@tsbPrePayNo", tsbPrePayNo)};



            // Returns true when at least one offset row points at this prepayment item.
            // GetPayoffsetMoney_ForPrePay uses the same conditions to add up those rows' amounts.
            DataTable dtQuery = DataBaseExt.SelectQueryData(queryStr, updateParam);

            if (dtQuery.Rows.Count > 0)
                return true;
            else
                return false;

        }
        /// <summary>
        /// 方法名稱: GetPayoffsetMoney_ForPrePay
        /// 方法參數：int tsbYear 年度
        ///  int tsbApplyNo 請購單號
        ///  int tsbApplySeq 請購單項次
        ///  int tsbDecideNo 決標單號
        ///  int tsbDecideSeq 決標單項次
        ///  int tsbPrePayYear 預付單年度
        ///  int tsbPrePayNo 預付單號
        ///方法回傳值: decimal
        /// 結果:加總符合條件的抵付單 tsbPreMoney
        /// </summary>
        /// <param name="tsbYear"></param>
        /// <param name="tsbApplyNo"></param>
        /// <param name="tsbApplySeq"></param>
        /// <param name="tsbDecideNo"></param>
        /// <param name="tsbDecideSeq"></param>
        /// <param name="tsbPrePayYear"></param>
        /// <param name="tsbPrePayNo"></param>
        /// <returns></returns>
        public static decimal GetPayoffsetMoney_ForPrePay(int tsbYear, int tsbApplyNo,
                                                     int tsbApplySeq,
                                                     int tsbDecideNo,
                                                     int tsbDecideSeq,
                                                     int tsbPrePayYear,
                                                     int tsbPrePayNo
                                                      )
        {
            // An aggregate without GROUP BY returns exactly one row even when nothing matches, and
            // ISNULL turns the empty SUM into 0. So with no offset rows the query gives 0, and
            // with two matching rows of 100 and 250 it gives 350.
            string queryStr = @"
  select   ISNULL(SUM(tsbPreMoney),0) as tsbPreMoneyAll
FROM tsbPayOffset
 WHERE 1=1 
AND tsbYear=@tsbYear
AND tsbApplyNoPre=@tsbApplyNo
AND tsbApplySeqPre=@tsbApplySeq
AND tsbDecideNoPre=@tsbDecideNo 
AND tsbDecideSeqPre=@tsbDecideSeq
AND tsbPrePayYear=@tsbPrePayYear
AND tsbPrePayNo=@tsbPrePayNo

";


            // These are the same bindings as in ChekhavePayoffset_ForPrePay. The parameter names
            // stay unsuffixed even though the columns they are compared with end in Pre.
            SqlParameter[] updateParam = {new SqlParameter("@tsbYear", tsbYear),
                                           new SqlParameter("@tsbApplyNo", tsbApplyNo),
                                           new SqlParameter("@tsbApplySeq", tsbApplySeq),
                                           new SqlParameter("@tsbDecideNo", tsbDecideNo),
                                          new SqlParameter("@tsbDecideSeq", tsbDecideSeq),
                                          new SqlParameter("@tsbPrePayYear", tsbPrePayYear),
                                          new SqlParameter("@tsbPrePayNo", tsbPrePayNo)};



            DataTable dtQuery = DataBaseExt.SelectQueryData(queryStr, updateParam);

            // Reads the sum by its tsbPreMoneyAll alias, so the alias in the query and this lookup
            // must stay in step. The value goes through DBConver.ToInt before the cast to decimal.
            if (dtQuery.Rows.Count > 0)
                return (decimal)DBConver.ToInt(dtQuery.Rows[0]["tsbPreMoneyAll"]);
            else
                return 0;

        }

    }
}
