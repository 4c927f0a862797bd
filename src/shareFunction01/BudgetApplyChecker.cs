/*
 * Checks whether a plan's applied spending in a year stays within its net budget, both in total
 * and per outlay-code group. Two parameterized queries sum net budget and applied amounts per plan
 * and outlay code. checkAppaly loads both, maps the rows into lists of the nested row classes,
 * then sums them overall and for each of eight outlay-code prefixes. Each budget total minus
 * applied total is stored in a chekApplyInfo, and the check passes only when all nine differences
 * are zero or more; the result object carries that flag together with the figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;

    using System.Data.SqlClient;
    using System.Web.UI;
    using System.Data.OleDb;
    using Dapper;

using System.Net.Mail;

namespace shareFunction01
{
public static class BudgetApplyChecker {

        /// <summary>
        /// One row of the net budget query; the property names match the column aliases bgtMoney,
        /// bgtPlanCode and bgtOutlayCode.
        /// </summary>
        public class GetBgtbudgetMoneyGroupby
        {

            public decimal? bgtMoney { get; set; }

            public string bgtPlanCode { get; set; }
            public string bgtOutlayCode { get; set; }

        }

        /// <summary>
        /// One row of the applied amount query; the property names match the columns tsbMoney,
        /// tsbPlanCode and tsbOutlayCode.
        /// </summary>
        public class GetApplyMoneyGroupby
        {
            public decimal? tsbMoney { get; set; }

            public string tsbPlanCode { get; set; }
            public string tsbOutlayCode { get; set; }
           
        }

        /// <summary>
        /// Returns one row per outlay code of the given plan and year, where bgtMoney is the sum of
        /// budget less cut and saving amounts. ISNULL turns a missing amount into 0, so a row with
        /// budget 1000, no cut and saving 200 contributes 800 instead of making the whole
        /// expression NULL.
        /// </summary>
        public static DataTable GetBgtbudgetMoneyGroupbyDT(int tmpbgtYear, string tmpPlanCode)
        {

            string strSQL =
            @"
     SELECT 

SUM( 
 ISNULL(B.bgtMoney,0) - ISNULL(B.bgtCutMoney,0)- ISNULL(B.bgtSavingMoney,0)
) as bgtMoney 

,  B.bgtPlanCode,B.bgtOutlayCode

from bgtBudget as B


WHERE  B.bgtYear=@bgtYear
    AND  B.bgtPlanCode=@bgtPlanCode
GROUP BY 
 
 B.bgtPlanCode ,B.bgtOutlayCode";


            // The values go in as parameters rather than being spliced into the SQL text; the
            // names must match @bgtYear and @bgtPlanCode in the query.
            System.Data.SqlClient.SqlParameter[] parameters = new System.Data.SqlClient.SqlParameter[] {
                new System.Data.SqlClient.SqlParameter("@bgtYear",tmpbgtYear),
                new System.Data.SqlClient.SqlParameter("@bgtPlanCode",tmpPlanCode)

            };


            System.Data.DataTable activity = MyLibrary.DataBaseExt.SelectQueryData(strSQL, parameters);
           
            return activity;
           
        }



        /// <summary>
        /// Returns applied amounts summed per plan and outlay code, from detail rows joined to
        /// their header on both year and application number. The plan and year filters apply to the
        /// header, while grouping uses the detail's own codes. SUM here has no ISNULL, so a group
        /// whose amounts are all NULL yields a NULL tsbMoney.
        /// </summary>
        public static DataTable GetApplyMoneyGroupbyDT (int tmptsbYear, string tmpPlanCode)
        {

            string strSQL =
            @"
    SELECT
  SUM(B.tsbMoney) as tsbMoney,B.tsbPlanCode,B.tsbOutlayCode

FROM
dbo.tsbApply AS A ,
dbo.tsbApplyDtl AS B

WHERE
A.tsbYear = B.tsbYear AND
A.tsbApplyNo = B.tsbApplyNo 
AND A.tsbPlanCode = @tsbPlanCode
AND A.tsbYear=@tsbYear

GROUP BY  
   
   B.tsbPlanCode
  ,B.tsbOutlayCode";

          

            System.Data.SqlClient.SqlParameter[] parameters = new System.Data.SqlClient.SqlParameter[] {
                new System.Data.SqlClient.SqlParameter("@tsbYear",tmptsbYear),
                new System.Data.SqlClient.SqlParameter("@tsbPlanCode",tmpPlanCode)

            };


            System.Data.DataTable activity = MyLibrary.DataBaseExt.SelectQueryData(strSQL, parameters);
           
            return activity;

        }



        /// <summary>
        /// Both queries take the same year and plan code, so the two lists describe the same plan
        /// and can be compared bucket by bucket.
        /// </summary>
        public static checkApplyResult checkAppaly(int tmpcheckYear, string tmpPlanCode)
        {

            //底下兩個取得DataTable
            DataTable bgtDivideDt = GetBgtbudgetMoneyGroupbyDT(tmpcheckYear, tmpPlanCode);
            DataTable applyDt = GetApplyMoneyGroupbyDT(tmpcheckYear,tmpPlanCode);

            //底下兩個把DataTable 轉成 List<key值>
            List<GetBgtbudgetMoneyGroupby> bgtDivideActBudget = new List<GetBgtbudgetMoneyGroupby>();
            List<GetApplyMoneyGroupby> applyActBudget = new List<GetApplyMoneyGroupby>();

            // With no rows the list stays empty instead of being mapped, and every later sum over
            // it comes out as 0.
            if (bgtDivideDt.Rows.Count > 0)
            {
                bgtDivideActBudget = (List<GetBgtbudgetMoneyGroupby>)DataToEntity.ToList<GetBgtbudgetMoneyGroupby>(bgtDivideDt);

            }

            if (applyDt.Rows.Count > 0)
            {
                applyActBudget = DataToEntity.ToList<GetApplyMoneyGroupby>(applyDt).ToList();
            }





            bool IsPasschk = false;
            chekApplyInfo chkMoneyData = new chekApplyInfo();
            checkApplyResult chkMoneyResult = new checkApplyResult();

            //1. 計算(本計畫)所有概(支用數)(為了跟所有支出比較)

           decimal? sumbgtMoney = bgtDivideActBudget.Sum(x => x.bgtMoney);
           // Enumerable.Sum over decimal? skips null items and returns 0 for an empty list, so
           // these totals and the differences below are never null. A plan with budget rows but no
           // applications gets an applied total of 0 and a difference equal to its budget.
           decimal? sumApplyMoney = applyActBudget.Sum(x => x.tsbMoney);


            // The overall difference includes every outlay code, even codes matching none of the
            // prefixes below, such as one starting with 3, which only affect this total.
            decimal? sumDifferenceMoney = sumbgtMoney - sumApplyMoney;


            chkMoneyData.bgtMoneyAll = sumbgtMoney;
            chkMoneyData.applyMoneyAll = sumApplyMoney;
            chkMoneyData.DifferenceMoneyAll = sumDifferenceMoney;



            //2. 支出 72
            decimal? sumbgtMoney72 = bgtDivideActBudget.Where(x => x.bgtOutlayCode.StartsWith("72")).Sum(x => x.bgtMoney);
            // Each bucket filters both lists by the same prefix, so budget and applied amounts are
            // compared only within that group. If the 72 budget rows net to 700 and the 72 applied
            // rows sum to 750, DifferenceMoney72 is -50 and the check fails even when the overall
            // difference is positive.
            decimal? sumApplyMoney72 = applyActBudget.Where(x => x.tsbOutlayCode.StartsWith("72")).Sum(x => x.tsbMoney);
            decimal? sumDifferenceMoney72 = sumbgtMoney72 - sumApplyMoney72;

            chkMoneyData.bgtMoney72 = sumbgtMoney72;
            chkMoneyData.applyMoney72 = sumApplyMoney72;
            chkMoneyData.DifferenceMoney72 = sumDifferenceMoney72;


            //3. 支出 51
            decimal? sumbgtMoney51 = bgtDivideActBudget.Where(x => x.bgtOutlayCode.StartsWith("51")).Sum(x => x.bgtMoney); ;
            decimal? sumApplyMoney51 = applyActBudget.Where(x => x.tsbOutlayCode.StartsWith("51")).Sum(x => x.tsbMoney);
            decimal? sumDifferenceMoney51 = sumbgtMoney51 - sumApplyMoney51;

            chkMoneyData.bgtMoney51 = sumbgtMoney51;
            chkMoneyData.applyMoney51 = sumApplyMoney51;
            chkMoneyData.DifferenceMoney51 = sumDifferenceMoney51;

            //4. 支出 244
            decimal? sumbgtMoney244 = bgtDivideActBudget.Where(x => x.bgtOutlayCode.StartsWith("244")).Sum(x => x.bgtMoney);
            decimal? sumApplyMoney244 = applyActBudget.Where(x => x.tsbOutlayCode.StartsWith("244")).Sum(x => x.tsbMoney);
            decimal? sumDifferenceMoney244 = sumbgtMoney244 - sumApplyMoney244;

            chkMoneyData.bgtMoney244 = sumbgtMoney244;
            chkMoneyData.applyMoney244 = sumApplyMoney244;
            chkMoneyData.DifferenceMoney244 = sumDifferenceMoney244;


            //5. 支出 246
            decimal? sumbgtMoney246 = bgtDivideActBudget.Where(x => x.bgtOutlayCode.StartsWith("246")).Sum(x => x.bgtMoney);
            decimal? sumApplyMoney246 = applyActBudget.Where(x => x.tsbOutlayCode.StartsWith("246")).Sum(x => x.tsbMoney);
            decimal? sumDifferenceMoney246 = sumbgtMoney246 - sumApplyMoney246;

            chkMoneyData.bgtMoney246 = sumbgtMoney246;
            chkMoneyData.applyMoney246 = sumApplyMoney246;
            chkMoneyData.DifferenceMoney246 = sumDifferenceMoney246;

            //6. 支出 232
            decimal? sumbgtMoney232 = bgtDivideActBudget.Where(x => x.bgtOutlayCode.StartsWith("232")).Sum(x => x.bgtMoney);
            decimal? sumApplyMoney232 = applyActBudget.Where(x => x.tsbOutlayCode.StartsWith("232")).Sum(x => x.tsbMoney);
            decimal? sumDifferenceMoney232 = sumbgtMoney232 - sumApplyMoney232;

            chkMoneyData.bgtMoney232 = sumbgtMoney232;
            chkMoneyData.applyMoney232 = sumApplyMoney232;
            chkMoneyData.DifferenceMoney232 = sumDifferenceMoney232;

            //7. 支出 1
            decimal? sumbgtMoney1 = bgtDivideActBudget.Where(x => x.bgtOutlayCode.StartsWith("1")).Sum(x => x.bgtMoney);
            // Prefix 1 matches any code whose first character is 1, so codes of any length
            // starting with that digit all fall into this single bucket.
            decimal? sumApplyMoney1 = applyActBudget.Where(x => x.tsbOutlayCode.StartsWith("1")).Sum(x => x.tsbMoney);

            decimal? sumDifferenceMoney1 = sumbgtMoney1 - sumApplyMoney1;

            chkMoneyData.bgtMoney1 = sumbgtMoney1;
            chkMoneyData.applyMoney1 = sumApplyMoney1;
            chkMoneyData.DifferenceMoney1 = sumDifferenceMoney1;



            //8. 支出 291
            decimal? sumbgtMoney291 = bgtDivideActBudget.Where(x => x.bgtOutlayCode.StartsWith("291")).Sum(x => x.bgtMoney);
            decimal? sumApplyMoney291 = applyActBudget.Where(x => x.tsbOutlayCode.StartsWith("291")).Sum(x => x.tsbMoney);
            decimal? sumDifferenceMoney291 = sumbgtMoney291 - sumApplyMoney291;

            chkMoneyData.bgtMoney291 = sumbgtMoney291;
            chkMoneyData.applyMoney291 = sumApplyMoney291;
            chkMoneyData.DifferenceMoney291 = sumDifferenceMoney291;




            //9. 支出 28Y
            decimal? sumbgtMoney28Y = bgtDivideActBudget.Where(x => x.bgtOutlayCode.StartsWith("28Y")).Sum(x => x.bgtMoney);
            // This prefix contains a letter, and StartsWith(string) compares case-sensitively, so
            // only codes using the same letter case are counted here.
            decimal? sumApplyMoney28Y = applyActBudget.Where(x => x.tsbOutlayCode.StartsWith("28Y")).Sum(x => x.tsbMoney);
            decimal? sumDifferenceMoney28Y = sumbgtMoney28Y - sumApplyMoney28Y;

            chkMoneyData.bgtMoney28Y = sumbgtMoney28Y;
            chkMoneyData.applyMoney28Y = sumApplyMoney28Y;
            chkMoneyData.DifferenceMoney28Y = sumDifferenceMoney28Y;







            // A shortfall in any single bucket makes the whole check fail. Equal budget and
            // applied amounts give a difference of 0, which passes.
            if
            (
                sumDifferenceMoney >= 0
                && sumDifferenceMoney72 >= 0
                && sumDifferenceMoney51 >= 0
                && sumDifferenceMoney244 >= 0
                && sumDifferenceMoney246 >= 0

                && sumDifferenceMoney232 >= 0
                && sumDifferenceMoney1 >= 0
                && sumDifferenceMoney291 >= 0
                && sumDifferenceMoney28Y >= 0
                )
            {

                IsPasschk = true;

            }





            // IsPass starts false and is set true only by the condition above, so any negative
            // difference returns false.
            chkMoneyResult.IsPass = IsPasschk;
            chkMoneyResult.chkMoneyData = chkMoneyData;
           

            return chkMoneyResult;
            

        }


        /// <summary>
        /// Holds the figures behind the check in three parallel groups: budget totals, applied
        /// totals and their differences. Each group has an overall field and one field per outlay
        /// prefix. For every suffix, checkAppaly fills the Difference field with the bgt value
        /// minus the apply value.
        /// </summary>
        public class chekApplyInfo
        {
            //預算(請購)
             public decimal? bgtMoneyAll { get; set; } 
             public decimal? bgtMoney72 { get; set; }
             public decimal? bgtMoney51 { get; set; }
             public decimal? bgtMoney244 { get; set; }
             public decimal? bgtMoney246 { get; set; }
             public decimal? bgtMoney232 { get; set; }
             public decimal? bgtMoney1 { get; set; }
             public decimal? bgtMoney291 { get; set; }
             public decimal? bgtMoney28Y { get; set; }
             
             //申請預算
             public decimal? applyMoneyAll { get; set; }
             public decimal? applyMoney72 { get; set; }
             public decimal? applyMoney51 { get; set; }
             public decimal? applyMoney244 { get; set; }
             public decimal? applyMoney246 { get; set; }
             public decimal? applyMoney232 { get; set; }
             public decimal? applyMoney1 { get; set; }
             public decimal? applyMoney291 { get; set; }
             public decimal? applyMoney28Y { get; set; }

             //差異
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
        /// Returned by checkAppaly; chkMoneyData lets a caller see which bucket made IsPass false.
        /// </summary>
        public class checkApplyResult
        {
            public bool IsPass { get; set; }
            public string msg { get; set; }
            public chekApplyInfo chkMoneyData { get; set; }
        
        }

}
}
