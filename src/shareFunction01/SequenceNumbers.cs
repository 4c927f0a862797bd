/*
 * Reads and writes the database through independent static helpers. One group hands out the next
 * running number for a year or a payment chain. Others look up a stored exchange number, delete
 * one actPayVisa row, or copy a changed outlay code or payee from a decision row down to its
 * prepay, pay, offset and accounting rows. Each method builds one parameterized SQL text, or a
 * batch of statements joined by semicolons, binds its arguments as named parameters and runs it in
 * one call. No state is shared, so calls can come in any order; only getSystemNo manages its own
 * connection and transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyLibrary;
using System.Data.SqlClient;
using ToolsFun;
using System.Text.RegularExpressions;

namespace shareFunction01
{
    /// <summary>
    /// Has no fields: each method receives everything it needs as arguments and keeps nothing
    /// between calls.
    /// </summary>
    public static class SequenceNumbers    
    {

        #region //1_exec 20160810

        /// <summary>
        /// 取得系統共編號(SqlConnection,SqlTransaction方式)
        /// </summary>
        /// <param name="tmpDefault_Year"></param>
        /// <param name="tmpConnectionTxt"></param>
        /// <param name="tmpTableName"></param>
        /// <param name="tmpYearFieldName"></param>
        /// <param name="tmpNO"></param>
        /// <returns></returns>
        public static Int32 getSystemNo(int tmpDefault_Year, string tmpConnectionTxt, string tmpTableName, string tmpYearFieldName, string tmpNO)
        {
            // The connection and transaction are created here, not taken from a shared helper, so
            // the increment commits on its own, apart from any other work.
            SqlConnection sqlConn = new SqlConnection(tmpConnectionTxt);
            SqlTransaction tran = null;

            sqlConn.Open();
            // The transaction must exist before the call below, because GetDbTableYearInc receives
            // it by ref and does its work inside it.
            tran = sqlConn.BeginTransaction();

            try
            {
                // The helper is called with a step of 1 and false for the remaining flag. Its
                // result is turned into text and parsed, so a value that is not integer text
                // throws a FormatException here and Commit is never reached.
                int returnValue = System.Int32.Parse(MsDbFun.GetDbTableYearInc(tmpTableName, tmpYearFieldName, tmpDefault_Year, tmpNO, 1, false, ref sqlConn, ref tran).ToString());

                // Commit runs only after the number has been read and parsed, so a failure in
                // either step leaves the transaction uncommitted.
                tran.Commit();

                return returnValue;
            }
            catch (Exception)
            {
                // The bare throw keeps the original stack trace, and the finally block below still
                // closes the connection before the exception leaves.
                throw;
            }
            finally
            {
                // Runs on success and on failure. Closing a SqlConnection with a transaction still
                // pending rolls that transaction back, so a failed increment is not kept.
                sqlConn.Close();
            }
        }


        /// <summary>
        /// 檢查資料表或欄位名稱只含名稱字元,避免被拼入SQL指令
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string CheckIdentifier(string name)
        {
            // Accepts only letters, digits, underscore, dot and square brackets. For example,
            // "dbo.Orders" or "[Year]" pass, while "a;b" or "a b" throw an ArgumentException. A
            // null or empty name is returned unchanged and is not checked.
            if (!string.IsNullOrEmpty(name) && !Regex.IsMatch(name, @"^[\w\.\[\]]+$"))
                throw new ArgumentException("Invalid identifier: " + name);

            // The name comes back unchanged, so the call can sit directly inside the Replace chain
            // below.
            return name;
        }


        /// <summary>
        /// 取得編號(指定欄位右5碼在該年度的最大值加1)
        /// </summary>
        /// <param name="tmpDefault_Year"></param>
        /// <param name="tmpTableName"></param>
        /// <param name="tmpYearFieldName"></param>
        /// <param name="tmpFieldName"></param>
        /// <returns></returns>
        public static string getWordNum(int tmpDefault_Year ,string tmpTableName, string tmpYearFieldName, string tmpFieldName)
        {
            string returnString ="";;

            // The {@...} markers are plain text tokens replaced by validated names, while @Year
            // stays a real SQL parameter. RIGHT(...,5) takes the last five characters and MAX
            // compares them as text, which gives numeric order only for fixed-width digit
            // suffixes. Example: values "A000123" and "A000045" give "00123" and "00045", the MAX
            // is "00123", and +1 makes 124. When no row has that year, ISNULL turns the result
            // into 0, which gives 1. A non-numeric suffix makes SQL Server raise a conversion
            // error at the +1.
            string sqlCmd = @"SELECT ISNULL( max(right(A.{@tmpFieldName},5)),0)+1   as  WordNum   FROM [dbo].[{@tmpTableName}] as A  WHERE  A.{@tmpYearFieldName}=@Year";

            //取代Sql指令內容
            sqlCmd = sqlCmd.Replace("{@tmpFieldName}", CheckIdentifier(tmpFieldName))
                            .Replace("{@tmpTableName}", CheckIdentifier(tmpTableName))
                            .Replace("{@tmpYearFieldName}", CheckIdentifier(tmpYearFieldName));


            // Only the year goes through a parameter. Table and column names cannot be parameters,
            // which is why they pass through CheckIdentifier and are spliced into the text.
            SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("@Year", tmpDefault_Year) };

            var dt = DataBaseExt.SelectQueryData(sqlCmd, parameters);
            // The aggregate always yields exactly one row and one column, so Rows[0][0] is
            // present. The number is returned as text, for example "124".
            returnString = dt.Rows[0][0].ToString();

            return returnString;
        }


        //----------------------------

        /// <summary>
        /// 取得下一個實付號(actPay 中最大 acpPayNo 加1)
        /// </summary>
        /// <param name="tmptsbYear">核銷單年度</param>
        /// <param name="tmptsbApplyNo">核銷單申請號</param>
        /// <param name="acpPayYear">核銷單層會計應付憑單年度</param>
        /// <returns></returns>
        public static int getMaxacpPayNo(int tmptsbYear ,int tmptsbApplyNo,int acpPayYear)
        {
            // The inner ISNULL counts a NULL acpPayNo as 0, and the outer one covers the case
            // where the chain has no rows. Example: existing numbers 1, 2 and 5 give 6; no rows
            // give 1.
            string ssql = @"
      select ISNULL(MAX( ISNULL(acpPayNo, 0)),0)  +1

from actPay P
 WHERE  P.acmYear=@acmYear
    AND p.acmNo=@acmNo
    AND p.acpPayYear=@acpPayYear";
            // The three values identify one payment chain: the year and number of the acm record
            // and the payable year. Numbering restarts at 1 for each distinct combination.
            SqlParameter[] parameters = new SqlParameter[] { 
                                                    new SqlParameter("@acmYear", tmptsbYear), 
                                                    new SqlParameter("@acmNo", tmptsbApplyNo), 
                                                    new SqlParameter("@acpPayYear",acpPayYear)};

            var dt = DataBaseExt.SelectQueryData(ssql, parameters);
            // Takes the single aggregate cell as text and converts it to int through StrFun.atoi.
            return StrFun.atoi(dt.Rows[0][0].ToString());
        }



        /// <summary>
        /// （檢查可挪用額度）
        /// </summary>
        /// <param name="tmptsbYear"></param>
        /// <param name="tmptsbApplyNo"></param>
        /// <param name="acpPayYear"></param>
        /// <param name="tmptsbPayNoMapping"></param>
        /// <param name="tmptsbapplySeq"></param>
        /// <param name="tmptsbDecideSeq"></param>
        /// <param name="tmpacmNo1"></param>
        /// <returns></returns>
        public static string ckeckacvExchNo(int tmptsbYear, int tmptsbApplyNo, int acpPayYear, int tmptsbPayNoMapping, 
                                           int tmptsbapplySeq,  int tmptsbDecideSeq, int? tmpacmNo1)
        {
            string returnString = "";

             // The row is found through the full actPayVisa key. The ISNULL/CASE pair picks the
             // matching rule from @acmNo1. Example with tsbDecideSeq 3: if @acmNo1 is NULL or 3,
             // the query matches acmNo1 3 with acvNo1 and acvSubNo set to 1. If @acmNo1 is 7, it
             // matches acmNo1 7 with acvNo1 and acvSubNo set to 3. acmNo2 always equals
             // tsbDecideSeq, and acvNo2 is always '1'. The Keys column is built only for
             // inspection and is not read below.
             string sqlCmd = @"
SELECT 

acvExchNo ,

--DeBug用
CONVERT(VARCHAR(10),acmYear)
+'_'+CONVERT(VARCHAR(10),acmNo)
+'_'+CONVERT(VARCHAR(10),acpPayYear)
+'_'+CONVERT(VARCHAR(10),acpPayNo)  as Keys

FROM  actPayVisa

WHERE acmYear=@tsbYear
AND acmNo=@tsbApplyNo
AND acpPayYear=@acpPayYear
AND acpPayNo=@tsbPayNoMapping
AND acvNo=@tsbApplySeq
--AND acmNo1=@tsbDecideSeq       
AND acmNo1=ISNULL(@acmNo1,@tsbDecideSeq)   --2016.08.08分期付款單合併列印調整
--AND acvNo1='1'
--AND acvNo1=@tsbDecideSeq  --2016.08.08分期付款單合併列印調整
AND acvNo1=( case when ISNULL(@acmNo1,@tsbDecideSeq) = @tsbDecideSeq  then   1  else    @tsbDecideSeq end )  --2016.08.10分期付款單合併列印調整 '相容舊資料
AND acmNo2=@tsbDecideSeq 
AND acvNo2='1' 
AND acvSubNo=( case when ISNULL(@acmNo1,@tsbDecideSeq) = @tsbDecideSeq  then   1  else    @tsbDecideSeq end ) --'1'  --2016.08.10分期付款單合併列印調整 '相容舊資料 '2016.08.25 寫到會計系統相容調整(acvSubNo *100 + acpPayNo 當作 FK_DetailNo 的Key值)
--AND acvSubNo=@tsbDecideSeq  --2016.08.08分期付款單合併列印調整
";

            List<SqlParameter> slist = new List<SqlParameter>();
            var pararms = new SqlParameter[] { 
                new SqlParameter("@tsbYear", tmptsbYear) ,
                new SqlParameter("@tsbApplyNo",tmptsbApplyNo),
                new SqlParameter("@acpPayYear",acpPayYear),
                new SqlParameter("@tsbPayNoMapping",tmptsbPayNoMapping),
                new SqlParameter("@tsbApplySeq",tmptsbapplySeq),
                new SqlParameter("@tsbDecideSeq",tmptsbDecideSeq)
            };
            // The fixed parameters go into a list so that @acmNo1 can be appended afterward in
            // either of its two forms.
            slist.AddRange(pararms);

            //2016.08.08分期付款單合併列印調整 新增合併參數 20160808
            if (tmpacmNo1.HasValue)
            {
                // The nullable int is boxed with its value. A value equal to tsbDecideSeq selects
                // the same row as passing null.
                slist.Add(new SqlParameter("@acmNo1", tmpacmNo1));
            }
            else
            {
                // SqlClient treats a parameter whose Value is null as not supplied, so
                // DBNull.Value is used. That sends SQL NULL, which ISNULL in the query replaces
                // with @tsbDecideSeq.
                slist.Add(new SqlParameter("@acmNo1", DBNull.Value));
            }

            //執行程序
            var myTable = DataBaseExt.SelectQueryData(sqlCmd, slist.ToArray());

            //檢查是否有可挪用額度
            if (myTable.Rows.Count > 0)
            {
                // Only the first row is read. A NULL acvExchNo becomes "" through DBNull.ToString,
                // so a missing row, a NULL and an empty value all return "".
                if (!myTable.Rows[0]["acvExchNo"].ToString().Equals(""))
                {//可挪用額度
                    returnString = myTable.Rows[0]["acvExchNo"].ToString();
                }
                else
                    returnString = "";
            }
            else
                returnString = "";

            return returnString;
        }


        /// <summary>
        /// 刪除會計暫存挪用現金資料表資料
        /// delAccountTable
        /// </summary>
        /// <param name="acmYear"></param>
        /// <param name="acmNo"></param>
        /// <param name="acpPayYear"></param>
        /// <param name="acpPayNo"></param>
        /// <param name="acvNo"></param>
        /// <param name="acmNo1"></param>
        /// <param name="acvNo1"></param>
        /// <param name="acmNo2"></param>
        /// <param name="acvNo2"></param>
        /// <param name="acvSubNo"></param>
        /// <returns></returns>
        public static int Delete_acvPayvisa(int acmYear, int acmNo, int acpPayYear, int acpPayNo, int acvNo, int acmNo1, int acvNo1, int acmNo2, int acvNo2, int acvSubNo)
        {
            // Every one of the ten key columns must match exactly, so at most the rows with that
            // full key are removed. The \r\n sequences only lay out the text.
            string sqlString = "Delete From actPayVisa where\r\n\r\nacmYear=@acmYear\r\nAND acmNo=@acmNo\r\nAND acpPayYear=@acpPayYear\r\nAND acpPayNo=@acpPayNo\r\nAND acvNo=@acvNo\r\nAND acmNo1=@acmNo1\r\nAND acvNo1=@acvNo1\r\nAND acmNo2=@acmNo2\r\nAND acvNo2=@acvNo2\r\nAND acvSubNo=@acvSubNo";
            List<SqlParameter> paramsList = new List<SqlParameter>();

            var pararms = new SqlParameter[] { 
                    new SqlParameter("@acmYear", acmYear) ,
                    new SqlParameter("@acmNo",acmNo),
                    new SqlParameter("@acpPayYear",acpPayYear),
                    new SqlParameter("@acpPayNo",acpPayNo),
                    new SqlParameter("@acvNo",acvNo),
                    new SqlParameter("@acmNo1",acmNo1),
                    new SqlParameter("@acvNo1",acvNo1),
                    new SqlParameter("@acmNo2",acmNo2),
                    new SqlParameter("@acvNo2",acvNo2),
                    new SqlParameter("@acvSubNo",acvSubNo)
                };

            paramsList.AddRange(pararms);

            // Unlike the other methods, this one runs through DBfun with the connection string
            // from DBAccessDapper. Whatever myRunSQLCmd reports is passed back to the caller
            // unchanged.
            int RunResult = DBfun.myRunSQLCmd(sqlString, DBAccessDapper.getSQLDBConnectionString, paramsList);

            return RunResult;
        }

        #endregion



        /// <summary>
        /// （基金補助可填寫付款編號）
        ///  作修改
        /// </summary>
        /// <param name="tsbOutlayCode"></param>
        /// <param name="tsbYear"></param>
        /// <param name="tsbApplyNo"></param>
        /// <param name="tsbApplySeq"></param>
        /// <param name="tsbDecideNo"></param>
        /// <param name="tsbDecideSeq"></param>
        /// <param name="tsbPayNo"></param>
        public static void Update_OutlayCode_ForPay(string tsbOutlayCode, int tsbYear, int tsbApplyNo, int tsbApplySeq, int tsbDecideNo, int tsbDecideSeq
            , int tsbPayNo)
        {
            string sqlString = "";

            // The condition is the constant true, so the decision-row statement is always the
            // first part of the batch.
            if (true)
            {//WI21040 大量選課增加用途別移到 tsbDecideDtl
                // TOP(1) limits each statement in this method to at most one row. A key with no
                // matching row updates nothing and raises no error.
                sqlString = sqlString + @"
   UPDATE TOP(1)  tsbDecideDtl 
SET 
   tsbOutlayCode=@tsbOutlayCode

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq
;";
            }

            // tsbPayYear is compared with @tsbYear, so only a pay row in the decision's own year
            // can change. A pay row dated in another year with the same numbers keeps its code.
            sqlString = sqlString + @"
   UPDATE TOP(1)  tsbPayDtl 
SET 
   tsbOutlayCode=@tsbOutlayCode

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq 
AND tsbPayYear=  @tsbYear          --@tsPayYear  保留結轉資料用途別不應修改，因此限定條件為tsbYear年
AND tsbPayNo=@tsbPayNo
;";
            // The offset row is located by the same decision keys plus the pay number and year,
            // and TOP(1) again caps it at one row.
            sqlString = sqlString + @"
   UPDATE TOP(1)  tsbPayOffset 
SET 
   tsbOutlayCode=@tsbOutlayCode
where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbDecideNo=@tsbDecideNo
AND tsbPayYear= @tsbYear             --@tsPayYear  沖抵跟著核銷單走因此限定條件跟核銷一樣
AND tsbPayNo=@tsbPayNo 
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideSeq=@tsbDecideSeq 
--AND tsbEstimateNo=@tsbEstimateNo 
--AND tsbPrePayNo=@tsbPrePayNo
--AND tsbPrePayYear=@tsbPrePayYear 

;";

            // Parameters are bound by name, so their order here does not matter. The outlay code
            // must not be null, because a null Value counts as not supplied and SqlClient would
            // reject the batch.
            SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("@tsbOutlayCode", tsbOutlayCode) ,
                                                             new SqlParameter("@tsbYear", tsbYear) ,
                                                            new SqlParameter("@tsbApplyNo", tsbApplyNo) ,
                                                            new SqlParameter("@tsbApplySeq", tsbApplySeq) ,
                                                            new SqlParameter("@tsbDecideNo", tsbDecideNo) ,
                                                            new SqlParameter("@tsbDecideSeq", tsbDecideSeq) ,
                                                            new SqlParameter("@tsbPayNo", tsbPayNo) 
                                                             };


            // All three UPDATE statements travel in one command. The result returned by
            // SelectQueryData is not used.
            DataBaseExt.SelectQueryData(sqlString, parameters);
        }

        /// <summary>
        /// （預撥可填寫付款編號）
        ///  作修改
        /// </summary>
        /// <param name="tsbOutlayCode"></param>
        /// <param name="tsbYear"></param>
        /// <param name="tsbApplyNo"></param>
        /// <param name="tsbApplySeq"></param>
        /// <param name="tsbDecideNo"></param>
        /// <param name="tsbDecideSeq"></param>
        /// <param name="tsbPrePayNo"></param>
        public static void Update_OutlayCode_ForPrePay(string tsbOutlayCode, int tsbYear, int tsbApplyNo, int tsbApplySeq, int tsbDecideNo, int tsbDecideSeq
            , int tsbPrePayNo)
        {
            string sqlString = "";
            // The condition is always true, so the decision row is always updated together with
            // the prepay row.
            if (true)
            {//WI21040 大量選課增加用途別移到 tsbDecideDtl
                sqlString = sqlString + @"
   UPDATE TOP(1)  tsbDecideDtl 
SET 
   tsbOutlayCode=@tsbOutlayCode

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq
;";
            }


            // Same rule as the pay variant: only the prepay row with this number in the decision's
            // own year is touched, and at most one of them.
            sqlString = sqlString + @"
               UPDATE TOP(1)  tsbPrePayDtl 
            SET 
               tsbOutlayCode=@tsbOutlayCode
            
            where    1 =1      
            
            AND tsbYear=@tsbYear
            AND tsbApplyNo=@tsbApplyNo
            AND tsbApplySeq=@tsbApplySeq
            AND tsbDecideNo=@tsbDecideNo
            AND tsbDecideSeq=@tsbDecideSeq 
            AND tsbPrePayYear= @tsbYear       -- @tsbPrePayYear 保留結轉資料用途別不應修改，因此限定條件為tsbYear年
            AND tsbPrePayNo=@tsbPrePayNo 
            ;";

            SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("@tsbOutlayCode", tsbOutlayCode) ,
                                                             new SqlParameter("@tsbYear", tsbYear) ,
                                                            new SqlParameter("@tsbApplyNo", tsbApplyNo) ,
                                                            new SqlParameter("@tsbApplySeq", tsbApplySeq) ,
                                                            new SqlParameter("@tsbDecideNo", tsbDecideNo) ,
                                                            new SqlParameter("@tsbDecideSeq", tsbDecideSeq) ,
                                                            new SqlParameter("@tsbPrePayNo", tsbPrePayNo)
                                                             };


            // Both statements go in one command and the returned result is ignored.
            DataBaseExt.SelectQueryData(sqlString, parameters);
        }


        /// <summary>
        /// （核定用）（基金補助可填寫付款編號）
        ///  作修改
        /// </summary>
        /// <param name="tsbOutlayCode">用途別</param>
        /// <param name="tsbYear">核定單年度 並不會改</param>
        /// <param name="tsbApplyNo">核定單申請號 並不會改</param>
        /// <param name="tsbApplySeq">核定單申請項次 並不會改</param> 
        /// <param name="tsbDecideNo">核定單核定號 並不會改</param>
        /// <param name="tsbDecideSeq">核定單核定項次 並不會改</param>
        public static void Update_OutlayCode_ForDecide(string tsbOutlayCode, int tsbYear, int tsbApplyNo, int tsbApplySeq, int tsbDecideNo, int tsbDecideSeq)
        {
            string sqlString = "";
            // Only the decision row itself changes here. Prepay, pay and offset rows below it keep
            // their codes; Update_OutlayCode or Update_OutlayCode_NoTrigger copy the code
            // downward.
            if (true)
            {//WI21040 大量選課增加用途別移到 tsbDecideDtl
                sqlString = sqlString +
@"
   UPDATE TOP(1)  tsbDecideDtl 
SET 
   tsbOutlayCode=@tsbOutlayCode

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq
;";
            }


            SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("@tsbOutlayCode", tsbOutlayCode) ,
                                                             new SqlParameter("@tsbYear", tsbYear) ,
                                                            new SqlParameter("@tsbApplyNo", tsbApplyNo) ,
                                                            new SqlParameter("@tsbApplySeq", tsbApplySeq) ,
                                                            new SqlParameter("@tsbDecideNo", tsbDecideNo) ,
                                                            new SqlParameter("@tsbDecideSeq", tsbDecideSeq) 
                                                            };


            // A single statement that changes at most one row; nothing is returned.
            DataBaseExt.SelectQueryData(sqlString, parameters);
        }



        /// <summary>
        /// （核定用）
        /// （基金補助可填寫付款編號）
        ///  作修改
        /// </summary>
        /// <param name="tsbOutlayCode">用途別</param>
        /// <param name="tsbYear">核定單年度 並不會改</param>
        /// <param name="tsbApplyNo">核定單申請號 並不會改</param>
        /// <param name="tsbApplySeq">核定單申請項次 並不會改</param> 
        /// <param name="tsbDecideNo">核定單核定號 並不會改</param>
        /// <param name="tsbDecideSeq">核定單核定項次 並不會改</param>
        /// 
        public static void Update_OutlayCode(string tsbOutlayCode, int tsbYear, int tsbApplyNo, int tsbApplySeq, int tsbDecideNo, int tsbDecideSeq)
        {
            string sqlString = "";
            if (true)
            {//WI21040 大量選課增加用途別移到 tsbDecideDtl
                // Unlike the TOP(1) variants, this changes every matching row below the decision,
                // across all years and all prepay and pay numbers. The != filter skips rows that
                // already hold the code; rows whose code is NULL are updated too.
                sqlString = sqlString +
@"
   UPDATE   tsbDecideDtl 
SET 
   tsbOutlayCode=@tsbOutlayCode

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq
AND (tsbOutlayCode!=@tsbOutlayCode OR tsbOutlayCode IS NULL) --2017.01.04 新增 如果用途別一樣就不更新 加快速率
;";
            }

            // Applies the same rule as the decision statement to every prepay row of the decision.
            // Its year and number filters are commented out, so carried-over rows from other years
            // change as well.
            sqlString = sqlString + @"
   UPDATE   tsbPrePayDtl 
SET 
   tsbOutlayCode=@tsbOutlayCode

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq 
--AND tsbPrePayYear= @tsbYear       -- @tsbPrePayYear 保留結轉資料用途別不應修改，因此限定條件為tsbYear年
--AND tsbPrePayNo=@tsbPrePayNo  --不須指定預撥號 因為核定用途別改了 下面所有預撥都要改
AND (tsbOutlayCode!=@tsbOutlayCode OR tsbOutlayCode IS NULL) --2017.01.04 新增 如果用途別一樣就不更新 加快速率
;";



            // Like the prepay statement, this touches every pay row under the decision, whatever
            // its pay year or number, and skips rows that already hold the new code.
            sqlString = sqlString + @"
   UPDATE   tsbPayDtl 
SET 
   tsbOutlayCode=@tsbOutlayCode

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq 
--AND tsbPayYear=  @tsbYear          --@tsPayYear  保留結轉資料用途別不應修改，因此限定條件為tsbYear年
--AND tsbPayNo=@tsbPayNo        --不須指定核銷號 因為核定用途別改了 下面所有核銷都要改
AND (tsbOutlayCode!=@tsbOutlayCode OR tsbOutlayCode IS NULL) --2017.01.04 新增 如果用途別一樣就不更新 加快速率
;";


            // The offset rows are matched only by decision keys. Because of the inequality filter,
            // rows already holding the code produce no writes.
            sqlString = sqlString + @"
   UPDATE tsbPayOffset 
SET 
   tsbOutlayCode=@tsbOutlayCode
where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbDecideNo=@tsbDecideNo
--AND tsbPayYear= @tsbYear             --@tsPayYear  沖抵跟著核銷單走因此限定條件跟核銷一樣
--AND tsbPayNo=@tsbPayNo 
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideSeq=@tsbDecideSeq 
--AND tsbEstimateNo=@tsbEstimateNo 
--AND tsbPrePayNo=@tsbPrePayNo
--AND tsbPrePayYear=@tsbPrePayYear 
AND (tsbOutlayCode!=@tsbOutlayCode OR tsbOutlayCode IS NULL)   --2017.01.04 新增 如果用途別一樣就不更新 加快速率

;";


            SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("@tsbOutlayCode", tsbOutlayCode) ,
                                                             new SqlParameter("@tsbYear", tsbYear) ,
                                                            new SqlParameter("@tsbApplyNo", tsbApplyNo) ,
                                                            new SqlParameter("@tsbApplySeq", tsbApplySeq) ,
                                                            new SqlParameter("@tsbDecideNo", tsbDecideNo) ,
                                                            new SqlParameter("@tsbDecideSeq", tsbDecideSeq) 
                                                            };


            // All four statements run in one command, in order from the decision down to the
            // offsets.
            DataBaseExt.SelectQueryData(sqlString, parameters);
        }

        /// <summary>
        /// （核定用）
        /// （基金補助可填寫付款編號）
        ///  作修改
        /// </summary>
        /// <param name="tsbOutlayCode">用途別</param>
        /// <param name="tsbYear">核定單年度 並不會改</param>
        /// <param name="tsbApplyNo">核定單申請號 並不會改</param>
        /// <param name="tsbApplySeq">核定單申請項次 並不會改</param> 
        /// <param name="tsbDecideNo">核定單核定號 並不會改</param>
        /// <param name="tsbDecideSeq">核定單核定項次 並不會改</param>
        /// 
        public static void Update_OutlayCode_NoTrigger(string tsbOutlayCode, int tsbYear, int tsbApplyNo, int tsbApplySeq, int tsbDecideNo, int tsbDecideSeq)
        {
            string sqlString = "";
            // Unlike Update_OutlayCode, no statement in this method has an inequality filter, so
            // every matching row is written even when the code is already the same.
            if (true)
            {//WI21040 大量選課增加用途別移到 tsbDecideDtl
                sqlString = sqlString +
@"
   UPDATE   tsbDecideDtl 
SET 
   tsbOutlayCode=@tsbOutlayCode

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq
;";
            }

            // Here the prepay year must equal the decision year, so carried-over prepay rows from
            // other years keep their old code, while all prepay numbers in that year change.
            sqlString = sqlString + @"
   UPDATE   tsbPrePayDtl 
SET 
   tsbOutlayCode=@tsbOutlayCode

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq 
AND tsbPrePayYear= @tsbYear       -- @tsbPrePayYear 保留結轉資料用途別不應修改，因此限定條件為tsbYear年
--AND tsbPrePayNo=@tsbPrePayNo  --不須指定預撥號 因為核定用途別改了 下面所有預撥都要改
;";

            // The same year restriction applies to pay rows: every pay number in the decision year
            // changes, and rows in other years do not.
            sqlString = sqlString + @"
   UPDATE   tsbPayDtl 
SET 
   tsbOutlayCode=@tsbOutlayCode

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq 
AND tsbPayYear=  @tsbYear          --@tsPayYear  保留結轉資料用途別不應修改，因此限定條件為tsbYear年
--AND tsbPayNo=@tsbPayNo        --不須指定核銷號 因為核定用途別改了 下面所有核銷都要改
;";


            // Offsets follow the pay rows and are limited to the decision year, across all pay
            // numbers.
            sqlString = sqlString + @"
   UPDATE   tsbPayOffset 
SET 
   tsbOutlayCode=@tsbOutlayCode
where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbDecideNo=@tsbDecideNo
AND tsbPayYear= @tsbYear             --@tsPayYear  沖抵跟著核銷單走因此限定條件跟核銷一樣
--AND tsbPayNo=@tsbPayNo 
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideSeq=@tsbDecideSeq 
--AND tsbEstimateNo=@tsbEstimateNo 
--AND tsbPrePayNo=@tsbPrePayNo
--AND tsbPrePayYear=@tsbPrePayYear 

;";


            if(true)
            {//實付 作修改 20160801
                // The tsb statements above are followed by updates to the accounting tables, where
                // the same code is stored in acvOutlayCode. These rows are keyed by year, apply
                // number, apply seq and decide seq; tsbDecideNo is not part of their filters.
                sqlString = sqlString + @"
   UPDATE TOP(1)  actVisa2 
SET 
   acvOutlayCode=@tsbOutlayCode
where    1 =1      
     
           AND  dbo.actVisa2.acmYear =  @tsbYear
           AND  dbo.actVisa2.acmNo =  @tsbApplyNo
           AND  dbo.actVisa2.acvNo=   @tsbApplySeq
           AND  dbo.actVisa2.acmNo1=  0
           AND  dbo.actVisa2.acvNo1=  0
           AND  dbo.actVisa2.acmNo2=@tsbDecideSeq
           AND  dbo.actVisa2.acvNo2= 1;";

                // In actVisa1 the decide seq sits in acmNo1 with acvNo1 set to 1. Again at most
                // one row changes.
                sqlString = sqlString + @"
   UPDATE TOP(1)  actVisa1 
SET 
   acvOutlayCode=@tsbOutlayCode
where    1 =1      
     
           AND  dbo.actVisa1.acmYear =  @tsbYear
           AND  dbo.actVisa1.acmNo =  @tsbApplyNo
           AND  dbo.actVisa1.acvNo=   @tsbApplySeq
           AND  dbo.actVisa1.acmNo1=  @tsbDecideSeq
           AND  dbo.actVisa1.acvNo1=  1;";

                // This statement is identical to the next actPayVisa update. With no pay number
                // filter, every current-year row under this key, prepay and pay alike, gets the
                // new code.
                sqlString = sqlString + @"
   UPDATE   actPayVisa 
SET 
   acvOutlayCode=@tsbOutlayCode
where   1 = 1
	        AND dbo.actPayVisa.acmYear =@tsbyear
		    AND dbo.actPayVisa.acmNo = @tsbApplyNo
			AND dbo.actPayVisa.acpPayYear =   @tsbYear       --  @tsbPrePayYear 保留結轉資料用途別不應修改，因此限定條件為tsbYear年
	        AND dbo.actPayVisa.acvNo     = @tsbApplySeq
		    AND dbo.actPayVisa.acmNo1    = @tsbDecideSeq 
	        AND dbo.actPayVisa.acvNo1    = 1
		    AND dbo.actPayVisa.acmNo2    = @tsbDecideSeq 
		    AND dbo.actPayVisa.acvNo2    = 1
		    AND dbo.actPayVisa.acvSubNo  = 1
          --  AND dbo.actPayVisa.acpPayNo = (
--select top 1  tsbPayNoMapping from tsbPrePayDtl
--where    1 =1      
--AND tsbYear=@tsbYear
--AND tsbApplyNo=@tsbApplyNo
--AND tsbApplySeq=@tsbApplySeq
--AND tsbDecideNo=@tsbDecideNo
--AND tsbDecideSeq=@tsbDecideSeq 
--AND tsbPrePayYear= @tsbYear       -- @tsbPrePayYear 保留結轉資料用途別不應修改，因此限定條件為tsbYear年 
--)
;";

                sqlString = sqlString + @"
   UPDATE   actPayVisa 
SET 
   acvOutlayCode=@tsbOutlayCode

where    1 = 1      
AND  dbo.actPayVisa.acmYear =@tsbyear
		    AND  dbo.actPayVisa.acmNo = @tsbApplyNo
			AND  dbo.actPayVisa.acpPayYear =    @tsbYear             -- @tsbPayYear
	        AND dbo.actPayVisa.acvNo     = @tsbApplySeq
		    AND dbo.actPayVisa.acmNo1    = @tsbDecideSeq 
	        AND dbo.actPayVisa.acvNo1    = 1
		    AND dbo.actPayVisa.acmNo2    = @tsbDecideSeq 
		    AND dbo.actPayVisa.acvNo2    = 1
		    AND dbo.actPayVisa.acvSubNo  = 1 
          --  AND  dbo.actPayVisa.acpPayNo = (

--select top 1  tsbPayNoMapping from tsbPayDtl
--where    1 =1      
--AND tsbYear=@tsbYear
--AND tsbApplyNo=@tsbApplyNo
--AND tsbApplySeq=@tsbApplySeq
--AND tsbDecideNo=@tsbDecideNo
--AND tsbDecideSeq=@tsbDecideSeq 
--AND tsbPayYear=  @tsbYear          --@tsPayYear  保留結轉資料用途別不應修改，因此限定條件為tsbYear年
----AND tsbPayNo=@tsbPayNo

--);
";

                // The final UPDATE of actPayVisa1 is limited to payable year equal to the decision
                // year and to sub numbers acvSubNo and acvSubNo1 both set to 1. It has no
                // pay-number filter, so every current-year row under the key changes.
                sqlString = sqlString + @"
--預撥對應
declare @acpPayNoU int=  (
			                  select top 1 PD.tsbPayNoMapping from tsbPrePayDtl  PD where 1=1
							  AND	 PD.tsbYear = @tsbyear
							  AND    PD.tsbApplyNo=@tsbApplyNo
							  AND    PD.tsbDecideNo= @tsbDecideNo
							  AND    PD.tsbPrePayYear= @tsbYear              -- @tsbPrePayYearU
							 -- AND    PD.tsbPrePayNo=@tsbPrePayNoU
							  AND    PD.tsbApplySeq=@tsbApplySeq
							  AND    PD.tsbDecideSeq=@tsbDecideSeq
							  );
    --核銷對應
declare @acpPayNo1U int= (
			                  select top 1 Pay.tsbPayNoMapping from tsbPayDtl  Pay where 1=1
							  AND	 Pay.tsbYear = @tsbyear
							  AND    Pay.tsbApplyNo=@tsbApplyNo
							  AND    Pay.tsbDecideNo= @tsbDecideNo
							  AND    Pay.tsbPayYear=  @tsbYear               --@tsbPayYearU
							--  AND    Pay.tsbPayNo=@tsbPayNoU
							  AND    Pay.tsbApplySeq=@tsbApplySeq
							  AND    Pay.tsbDecideSeq=@tsbDecideSeq
							  );



   UPDATE   actPayVisa1 
SET 
   acvOutlayCode=@tsbOutlayCode

WHERE 1 = 1 
 AND dbo.actPayVisa1.acmYear     = @tsbYear
	    AND dbo.actPayVisa1.acmNo       = @tsbApplyNo
	    AND dbo.actPayVisa1.acpPayYear  = @tsbYear    -- @tsbPrePayYearU  --結轉不能修改用途別
	   -- AND dbo.actPayVisa1.acpPayNo  =  @acpPayNoU              -- 核定都改了故不須指定預撥號及核銷號
	    AND dbo.actPayVisa1.acvNo     = @tsbApplySeq  
		AND dbo.actPayVisa1.acmNo1    = @tsbDecideSeq    
	    AND dbo.actPayVisa1.acvNo1    = 1
		AND dbo.actPayVisa1.acmNo2    = @tsbDecideSeq       
		AND dbo.actPayVisa1.acvNo2    = 1
		AND dbo.actPayVisa1.acvSubNo  = 1
		--AND dbo.actPayVisa1.acpPayNo1  = @acpPayNo1U             -- 核定都改了故不須指定預撥號及核銷號 
		AND dbo.actPayVisa1.acvSubNo1      =1        ; 

";
            }



            // A single parameter set serves all the statements in the batch, including the T-SQL
            // variables declared inside it.
            SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("@tsbOutlayCode", tsbOutlayCode) ,
                                                             new SqlParameter("@tsbYear", tsbYear) ,
                                                            new SqlParameter("@tsbApplyNo", tsbApplyNo) ,
                                                            new SqlParameter("@tsbApplySeq", tsbApplySeq) ,
                                                            new SqlParameter("@tsbDecideNo", tsbDecideNo) ,
                                                            new SqlParameter("@tsbDecideSeq", tsbDecideSeq) 
                                                           };


            // The whole batch, tsb tables first and then the accounting tables, is sent as one
            // command, and its result is not used.
            DataBaseExt.SelectQueryData(sqlString, parameters);
        }


           //WI21040 大量選課增加-如下
           //為什麼 tsbApplyDtl 沒 tsbPayee 撥付對象?  因為正式 核定單 還不確定是否核定=同意申請 因而不加欄位在tsbApplyDtl


        /// <summary>
        /// （核定用）
        /// （基金補助可填寫付款編號）
        ///  作修改
        /// Update_tsbPayeeNo
        /// </summary>
        /// <param name="tsbPayeeNo">撥付對象編號</param>
        /// <param name="tsbPayeeKind">撥付對象類別</param>
        /// <param name="tsbPayeeName">撥付對象名稱</param>
        /// <param name="tsbYear">核定單年度 並不會改</param>
        /// <param name="tsbApplyNo">核定單申請號 並不會改</param>
        /// <param name="tsbApplySeq">核定單申請項次 並不會改</param> 
        /// <param name="tsbDecideNo">核定單核定號 並不會改</param>
        /// <param name="tsbDecideSeq">核定單核定項次 並不會改</param>
        /// 
        /// 
        public static void Update_tsbPayeeNo(
            string tsbPayeeNo, string tsbPayeeKind, string tsbPayeeName,
            int tsbYear, int tsbApplyNo, int tsbApplySeq, int tsbDecideNo, int tsbDecideSeq)
        {
            string sqlString = "";
            if (true)
            {//WI21040 大量選課增加用途別移到 tsbDecideDtl
                // Only the decision row receives tsbPayeeKind; the statements below copy just the
                // payee number and name.
                sqlString = sqlString +
@"
   UPDATE TOP(1)  tsbDecideDtl 
SET 
   tsbPayeeNo=@tsbPayeeNo ,
   tsbPayeeKind=@tsbPayeeKind,
   tsbPayeeName=@tsbPayeeName

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq
;";
            }

            // With no year or number filter, every prepay, pay and offset row under the decision
            // gets the new payee.
            sqlString = sqlString + @"
   UPDATE   tsbPrePayDtl 
SET 
   tsbPayeeNo=@tsbPayeeNo ,
   tsbPayeeName=@tsbPayeeName

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq 
--AND tsbPrePayYear= @tsbtsbOutlayYear   --       
--AND tsbPrePayNo=@tsbPrePayNo  --不須指定預撥號 因為核定用途別改了 下面所有預撥都要改
;";



            // Every pay row under the decision gets the new payee number and name, with no filter
            // on pay year or number.
            sqlString = sqlString + @"
   UPDATE   tsbPayDtl 
SET 
   tsbPayeeNo=@tsbPayeeNo ,
   tsbPayeeName=@tsbPayeeName

where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq 
--AND tsbPayYear= @tsbtsbOutlayYear    
--AND tsbPayNo=@tsbPayNo        --不須指定核銷號 因為核定用途別改了 下面所有核銷都要改
;";


            // Offset rows are matched by decision keys only, so all of them take the new payee
            // number and name.
            sqlString = sqlString + @"
   UPDATE   tsbPayOffset 
SET 
   tsbPayeeNo=@tsbPayeeNo ,
   tsbPayeeName=@tsbPayeeName
where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbDecideNo=@tsbDecideNo
--AND tsbPayYear= @tsbtsbOutlayYear         --   
--AND tsbPayNo=@tsbPayNo 
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideSeq=@tsbDecideSeq 
--AND tsbEstimateNo=@tsbEstimateNo 
--AND tsbPrePayNo=@tsbPrePayNo
--AND tsbPrePayYear=@tsbPrePayYear 

;";


            // @tsbPayeeKind is bound even though only the decision-row statement uses it. Since
            // that statement is always included, the parameter is always referenced.
            SqlParameter[] parameters = new SqlParameter[] { 
                                                             new SqlParameter("@tsbPayeeNo", tsbPayeeNo) ,
                                                             new SqlParameter("@tsbPayeeKind", tsbPayeeKind) ,
                                                             new SqlParameter("@tsbPayeeName", tsbPayeeName) ,


                                                             new SqlParameter("@tsbYear", tsbYear) ,
                                                             new SqlParameter("@tsbApplyNo", tsbApplyNo) ,
                                                             new SqlParameter("@tsbApplySeq", tsbApplySeq) ,
                                                             new SqlParameter("@tsbDecideNo", tsbDecideNo) ,
                                                             new SqlParameter("@tsbDecideSeq", tsbDecideSeq) 
                                                           };

            // All four statements run in one command, and nothing is returned to the caller.
            DataBaseExt.SelectQueryData(sqlString, parameters);
        }

    }

}
