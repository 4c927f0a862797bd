/*
 * Works out how much budget remains for a plan and outlay code. It asks two SQL Server scalar
 * functions, one for the budget figure and one for the amount already applied for, and subtracts
 * the second from the first. fn_getbgtBudgetVal and fn_GetApplyMoneySum each build a one-row
 * parameterised SELECT and run it through DataBaseExt.SelectQueryData. checkAppaly calls both in
 * turn and reads the first cell of each result. The nested classes only hold properties for
 * budget, applied and difference figures and for a pass/message result, and no method here fills
 * them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MyLibrary;
namespace shareFunction01
{
    public class ApplyBudgetChecker
    {
        #region class

        /// <summary>
        /// Pairs one budget amount with the plan code and outlay code it belongs to. The amount is
        /// nullable, so a missing figure stays distinct from zero.
        /// </summary>
        public class GetBgtbudgetMoneyGroupby
        {
            /// <summary>
            /// 預算金額   
            /// </summary>
            public decimal? bgtMoney { get; set; }
            public string bgtPlanCode { get; set; }
            public string bgtOutlayCode { get; set; }
        }

        /// <summary>
        /// Pairs one amount already applied for with its plan code and outlay code, in the same
        /// shape as GetBgtbudgetMoneyGroupby.
        /// </summary>
        public class GetApplyMoneyGroupby
        {
            /// <summary>
            /// 已申購金額    
            /// </summary>
            public decimal? tsbMoney { get; set; }
            public string tsbPlanCode { get; set; }
            public string tsbOutlayCode { get; set; }

        }

        /// <summary>
        /// Holds three parallel sets of nine nullable amounts: budget, applied and difference. Each
        /// set has an All total and the same eight suffixes, so a given suffix names one figure in
        /// each set.
        /// </summary>
        public class chekApplyInfo
        {
            /// <summary>
            /// 總額管控計畫/預算總額
            /// </summary>
            public decimal? bgtMoneyAll { get; set; }
            public decimal? bgtMoney72 { get; set; }
            public decimal? bgtMoney51 { get; set; }
            public decimal? bgtMoney244 { get; set; }
            public decimal? bgtMoney246 { get; set; }
            public decimal? bgtMoney232 { get; set; }
            public decimal? bgtMoney1 { get; set; }
            public decimal? bgtMoney291 { get; set; }
            public decimal? bgtMoney28Y { get; set; }
            /// <summary>
            /// 申購金額部份
            /// </summary>
            public decimal? applyMoneyAll { get; set; }
            public decimal? applyMoney72 { get; set; }
            public decimal? applyMoney51 { get; set; }
            public decimal? applyMoney244 { get; set; }
            public decimal? applyMoney246 { get; set; }
            public decimal? applyMoney232 { get; set; }
            public decimal? applyMoney1 { get; set; }
            public decimal? applyMoney291 { get; set; }
            public decimal? applyMoney28Y { get; set; }
            /// <summary>
            /// 差額
            /// </summary>
            public decimal? DifferenceMoneyAll { get; set; }
            public decimal? DifferenceMoney72 { get; set; }
            public decimal? DifferenceMoney51 { get; set; }
            public decimal? DifferenceMoney244 { get; set; }
            public decimal? DifferenceMoney246 { get; set; }
            public decimal? DifferenceMoney232 { get; set; }
            public decimal? DifferenceMoney1 { get; set; }
            public decimal? DifferenceMoney291 { get; set; }
            public decimal? DifferenceMoney28Y { get; set; }

        }
        /// <summary>
        /// 檢查預算回傳
        /// </summary>
        public class checkApplyResult
        {
            public bool IsPass { get; set; }
            public string msg { get; set; }
            public chekApplyInfo chkMoneyData { get; set; }
        }

        #endregion
 
        #region Call db Method      
        public static DataTable fn_getbgtBudgetVal(int tmptsbYear,
        string tmptsbPlanCode, string tmptsbOutlayCode, 
        string tmptsbPlanCodePN, string tmptsbOutlayCodePN,
        DateTime? tmpprnDate)
        {
            // Selects the scalar function fn_getbgtBudgetVal2, not a function with this method's
            // own name. The table therefore has one row, and its Money column holds the result.
            string queryStr = @"
  SELECT  
dbo.fn_getbgtBudgetVal2(
@XPK_Year ,
@XbgtPlanCode,
@XbgtOutlayCode,
@bgtPlanCodePN,
@bgtOutlayCodePN ,
@XprnDate
) as Money";
            // Null or empty codes are sent as DBNull rather than as empty strings. The date is cut
            // to its Date part, so 15:30 on a day is sent as midnight of that day, and a null date
            // is sent as DBNull.
            SqlParameter[] parameter = { new SqlParameter("@XPK_Year", tmptsbYear),
                                           new SqlParameter("@XbgtPlanCode", string.IsNullOrEmpty(tmptsbPlanCode) ? (object)DBNull.Value : tmptsbPlanCode),
                                           new SqlParameter("@XbgtOutlayCode", string.IsNullOrEmpty(tmptsbOutlayCode) ? (object)DBNull.Value : tmptsbOutlayCode),
                                           new SqlParameter("@bgtPlanCodePN", string.IsNullOrEmpty(tmptsbPlanCodePN) ? (object)DBNull.Value : tmptsbPlanCodePN),
                                           new SqlParameter("@bgtOutlayCodePN", string.IsNullOrEmpty(tmptsbOutlayCodePN) ? (object)DBNull.Value : tmptsbOutlayCodePN),
                                           new SqlParameter("@XprnDate", tmpprnDate.HasValue ? (object)Convert.ToDateTime(tmpprnDate).Date : DBNull.Value)
            };

            DataTable dt_bgtBudget = DataBaseExt.SelectQueryData(queryStr, parameter);
            return dt_bgtBudget;
        }

        public static DataTable fn_GetApplyMoneySum(int tmptsbYear,
    string tmptsbPlanCode, string tmptsbOutlayCode, int? tmptsbOutlayYear, int tmptsbApplyNo, string tmptsbApplyWordNum)
        {
            // The selected value has no column alias, so callers must read it by index, as
            // checkAppaly does with Rows[0][0].
            string queryStr = @"
    SELECT
 dbo.fn_GetApplyMoneySum(
        @tsbYear ,@Y_tsbPlanCode,@Y_tsbOutlayCode 
		,@Y_tsbOutlayYear ,@tsbApplyNo,@tsbApplyWordNum 
)";
            // Values are sent as given. Unlike in fn_getbgtBudgetVal, an empty code is not turned
            // into DBNull, so checkAppaly's default empty outlay code reaches this function as an
            // empty string.
            SqlParameter[] parameter = { new SqlParameter("@tsbYear", tmptsbYear),
                                           new SqlParameter("@Y_tsbPlanCode", tmptsbPlanCode),
                                           new SqlParameter("@Y_tsbOutlayCode", tmptsbOutlayCode),
                                           new SqlParameter("@Y_tsbOutlayYear", tmptsbOutlayYear),
                                           new SqlParameter("@tsbApplyNo", tmptsbApplyNo),
                                           new SqlParameter("@tsbApplyWordNum", tmptsbApplyWordNum)

            };
            DataTable apply = DataBaseExt.SelectQueryData(queryStr, parameter);
            return apply;
        }

        /// <summary>
        /// Returns the budget minus the amount already applied for. The PN codes and the date go
        /// only to the budget query. The outlay year, apply number and word number go only to the
        /// applied-sum query.
        /// </summary>
        public static decimal checkAppaly(int tmptsbYear, string tmptsbPlanCode, int? tmptsbOutlayYear,
          int tmptsbApplyNo, string tmptsbApplyWordNum
          , string tmptsbOutlayCode = "", string tmptsbPlanCodePN = "", string tmptsbOutlayCodePN = "", DateTime? tmpprnDate = null)
        {
            DataTable bgtBudget = fn_getbgtBudgetVal(tmptsbYear, tmptsbPlanCode, tmptsbOutlayCode,
                tmptsbPlanCodePN, tmptsbOutlayCodePN, tmpprnDate);

            DataTable apply = fn_GetApplyMoneySum(tmptsbYear, tmptsbPlanCode, tmptsbOutlayCode,
            tmptsbOutlayYear, tmptsbApplyNo, tmptsbApplyWordNum);
            // If either query returns no row, the result is 0. That is the same value as when the
            // budget and the applied amount are equal, so the return value alone does not tell the
            // two cases apart.
            if (bgtBudget.Rows.Count > 0 && apply.Rows.Count > 0)
            {
                // Each first cell is read as text and parsed with ToolsFun.StrFun.atoi. With a
                // budget of 1000 and 300 already applied, the method returns 700, and a result
                // below zero means the applications exceed the budget.
                decimal fn_getval = ToolsFun.StrFun.atoi(bgtBudget.Rows[0][0].ToString());
                decimal fn_GetV = ToolsFun.StrFun.atoi(apply.Rows[0][0].ToString());
                //fn_getbgtBudgetVal- fn_GetApplyMoneySum	
                return fn_getval - fn_GetV;
            }
            else
                return 0;
        }
        #endregion
    }
}
