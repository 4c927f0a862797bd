/*
 * Writes budget-execution rows (award, re-sign, prepay, pay and offset headers and details in the
 * act* tables) from the tsb decision, prepay, pay and offset rows, and rewrites one outlay code
 * across the tsb tables. Each method builds one multi-statement T-SQL batch as a string, builds
 * SqlParameters, routing DTO values through DBNullValueorStringIfNotNull so nulls reach SQL as
 * NULL, and hands both to the SelectQueryData string extension. Delete and Add methods come in
 * pairs that use the same key layout: the decide sequence fills both the re-sign and award
 * numbers, and branch numbers are fixed at 1, so a delete targets the keys its add wrote. Header
 * rows are inserted from their tsb source row when missing and updated when present. Inside a
 * batch, statement order matters where a header total is summed from details written just before
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data.SqlClient;
using MyLibrary;

namespace shareFunction01 { 
    /// <summary>
    /// Stateless: every method builds its SQL text and parameters locally, so calls share nothing
    /// but the database they write to.
    /// </summary>
    public static class BudgetSqlCommands { 

        /// <summary>
        /// 刪除 決標明細檔與決標主檔 和再簽明細檔與再簽主檔  (請使用交易來包裝)
        /// </summary>
        /// <param name="tsbYear">年度</param>
        /// <param name="tsbApplyNo">請購號</param>
        /// <param name="tsbApplySeq">明細號</param>
        /// <param name="tsbDecideNo">核定主檔號 </param>
        /// <param name="tsbDecideSeq">核定明細號</param>
        public static void Delete_AM2_AV2_AM1_AV1(
             int tsbYear, int tsbApplyNo, int tsbApplySeq, int tsbDecideNo, int tsbDecideSeq
            ) {

            // Removes the four rows that Add_AM2_AV2_AM1_AV1 writes for one decision detail.
            // tsbDecideSeq fills both the award number (acmNo2) and the re-sign number (acmNo1),
            // and the detail branch numbers are 1. For example, year 105, apply 12, apply seq 3
            // and decide seq 7 remove actMain2 (105,12,7,7), actVisa2 (105,12,3,7,1,7,1), actMain1
            // (105,12,7) and actVisa1 (105,12,3,7,1). A key with no row deletes nothing and raises
            // no error.
            string sql = "";

            // The award header is matched by year, apply number and decide sequence only, with no
            // apply sequence, because a header carries no detail number.
            sql += @"
    ----刪除決標主檔
    Delete AM2     
          From   dbo.actMain2 as AM2     
    where
             AM2.acmYear = @tsbYear 
         AND AM2.acmNo = @tsbApplyNo 
         AND AM2.acmNo1 = @tsbDecideSeq 
         AND AM2.acmNo2= @tsbDecideSeq ;";

            // acvNo1 and acvNo2 are fixed at 1 because the add writes exactly one award detail
            // under each header, with both branch numbers set to 1.
            sql += @"
     --刪除結標明細檔
    Delete AV2
        From   dbo.actVisa2   as AV2    
    where
            AV2.acmYear = @tsbYear 
        AND AV2.acmNo = @tsbApplyNo
        AND AV2.acvNo=  @tsbApplySeq
        AND AV2.acmNo1= @tsbDecideSeq
        AND AV2.acvNo1= 1
        AND AV2.acmNo2=@tsbDecideSeq
        AND AV2.acvNo2= 1 ;";

            // The re-sign header insert has no acmNo2 column, so here only acmNo1 carries the
            // decide sequence.
            sql += @"
    --刪除再簽主檔
    Delete AM1     
          From    dbo.actMain1 as AM1     
    where       
             AM1.acmYear = @tsbYear 
         AND AM1.acmNo =  @tsbApplyNo 
         AND AM1.acmNo1 =  @tsbDecideSeq;";

            // The key is the same one the re-sign detail insert writes: apply sequence plus decide
            // sequence, with branch number 1.
            sql += @"
    --刪除再簽明細檔
    Delete AV1
        From   dbo.actVisa1   as AV1    
    where
            AV1.acmYear =  @tsbYear 
        AND AV1.acmNo =  @tsbApplyNo
        AND AV1.acvNo=   @tsbApplySeq
        AND AV1.acmNo1=  @tsbDecideSeq
        AND AV1.acvNo1=  1 ;";

            // All five keys are non-nullable ints, so they go in directly without the DBNull
            // conversion the DTO-based methods use.
            SqlParameter[] sqlParam = new SqlParameter[]{

                  new SqlParameter("@tsbYear",tsbYear ) ,
                  new SqlParameter("@tsbApplyNo",tsbApplyNo ) ,
                  new SqlParameter("@tsbApplySeq",tsbApplySeq ) ,
                  new SqlParameter("@tsbDecideNo",tsbDecideNo ) ,
                  new SqlParameter("@tsbDecideSeq",tsbDecideSeq ) 
                };

            // The four DELETEs run as one batch with one shared parameter array; each @ name in
            // the text binds to the array entry of the same name.
            sql.SelectQueryData(sqlParam);
        }


        /// <summary>
        ///  新增決標主檔、明細檔與再簽主檔、明細檔 (請使用交易來包裝)
        /// </summary>
        /// <param name="tmptsbDecideDtlDTO">核定明細資料</param>
        public static void Add_AM2_AV2_AM1_AV1(tsbDecideDtlDTO tmptsbDecideDtlDTO) {

            // For one decision detail DTO, inserts an award header, an award detail, a re-sign
            // header and a re-sign detail, in that order. The headers copy marking, memo, creation
            // and approval fields from the dbo.tsbDecide row with the DTO's year, apply number and
            // decide number. Money, payee name and contract date come from the DTO parameters.
            string sql = @"";

            #region 主檔新增(決標)

            // INSERT ... SELECT writes one header per matching tsbDecide row, so it writes none if
            // the decision row is missing, while the detail VALUES insert below still runs. The
            // double CONVERT with style 111 turns a datetime into a yyyy/mm/dd string and back,
            // dropping the time of day. acmDate and acmMarkDate therefore hold midnight of the
            // contract day, while acmMonth and acmDay are read from the same value. acmPassDate
            // gets the same truncation of tsbPassDTime, and acmPassDTime keeps it whole.
            sql += @"
--主檔新增(決標)
      INSERT INTO dbo.actMain2
       (
 acmYear
,acmNo
,acmNo1
,acmNo2
,acmDate
,acmMonth
,acmDay
,acmMarkDate
,acmMarkUnitNo
,acmMarkUserNo
,acmMoney
,acmMemo
,acmCreateUser
,acmModifyDTime
,acmModifyUser
,acmPassFlag
,acmPassDate
,acmPassDTime
,acmPassUser
,acmPayName
,acmCreateDTime
,acmProdCaseKind   --請購案件種類 0一般 1合約
     )

SELECT    

 D.tsbYear
,D.tsbApplyNo
,@tsbDecideSeq       -- 再簽與決標1對1
,@tsbDecideSeq       --,D.tsbDecideNo 因為一個明細檔對應一個主檔，因此用核定明細號取代原本核定主檔號
,CONVERT( DATETIME, CONVERT(VARCHAR (10), @tsbContractDTime, 111), 111 )
,Month(@tsbContractDTime)
,Day(@tsbContractDTime)
,CONVERT( DATETIME, CONVERT(VARCHAR (10), @tsbContractDTime, 111), 111 )
,D.tsbMarkUnitNo
,D.tsbMarkUserNo
,@tsbmoney          --D.tsbMoney  因為一個明細檔對應一個主檔所以金額也要拆開
,D.tsbMemo
,D.tsbCreateUser
,D.tsbModifyDTime
,D.tsbModifyUser
,D.tsbPassFlag
,CONVERT( DATETIME, CONVERT(VARCHAR (10), D.tsbPassDTime, 111), 111 )                     --D.tsbPassDTime
,D.tsbPassDTime
,D.tsbPassUser
,@tsbPayeeName
,D.tsbCreateDTime
,0     --請購案件種類 0一般 1合約

FROM   dbo.tsbDecide  D    where  1=1
AND  D.tsbYear =@tsbyear  
AND  D.tsbApplyNo=@tsbApplyNo 
AND  D.tsbDecideNo= @tsbDecideNo  ;
";

            #endregion

            #region  明細檔新增(決標)

            // The award detail is keyed by apply sequence and decide sequence, with acmNo1 and
            // acmNo2 both set to the decide sequence and both branch numbers to 1;
            // Delete_AM2_AV2_AM1_AV1 matches on exactly these values. acvPrePayFlag is 0, and
            // acmNoPrv repeats the apply number. An empty budget department code is stored as
            // NULL, and a NULL code stays NULL because NULL = '' is not true and the CASE falls to
            // ELSE.
            sql += @"
--明細檔新增(決標)
      INSERT INTO dbo.actVisa2
     (        
acmYear
,acmNo
,acvNo      --動支明細號 (會簽明細號)
,acmNo1        --再簽號 (基金預算沒有填0)
,acvNo1             --再簽明細號(基金預算沒有填0)
,acmNo2               --決標號  (用基金核定的核定明細號當作主檔號)
,acvNo2                  --決標明細號(都只有一筆 所以1開始)
,acvBgtYear
,acvBgtMonth        --   付款預算月份
--,acvPlanCode      --NULL
,acvOutlayYear
,acvOutlayCode
--,acvBgtSourceCode       NULL
,acvAccKind
,acvBizCode
,acvPrePayFlag
,acvMoney
,acvMemo
--,acvFinalKind             --結案狀況(0 一般 1結案 2作費 3調整)
,acmNoPrv
,acvBgtDepCode
,inspect   --就地審計
--  ,acvNextYearFlag    
     )

VALUES
    (

@tsbYear
,@tsbApplyNo
,@tsbApplySeq
,@tsbDecideSeq         -- 再簽與決標1對1
,1                      -- 再簽與決標1對1
,@tsbDecideSeq        -- i.tsbDecideNo
,1
,@tsbBgtYear
,@tsbBgtMonth
--,i.tsbPlanCode
,@tsbOutlayYear
,@tsbOutlayCode
--,i.tsbBgtSourceCode
,@tsbAccKind
,@tsbBizCode
,0
,@tsbMoney
,@tsbMemo
--,0                    --  CASE WHEN D.tsbDecideFlag = 0 THEN 1  ELSE 0 END   --tsbDecideFlag [核定註記(0:餘額釋放 1:下次核定)]
--  核銷結案會回來寫此旗標，如果預先填1 核銷就無法看到
,@tsbApplyNo
, Case when @tsbBgtDepCode ='' then null else @tsbBgtDepCode end      --   i.tsbBgtDepCode
,@inspect   --就地審計
--?? 跨年度經費

)";

            #endregion

            #region 主檔新增(再簽)  明細檔新增(再簽)
            // The re-sign header uses the same tsbDecide select as the award header. It adds the
            // fixed acmKidNum value 'TCase' and the applying unit and user from tsbDecide, and it
            // writes no acmNo2 or acmProdCaseKind.
            sql += @"
    -- PS 為列印分期付款表(使再簽表單與決標為1對1 所以acmNo1 等於acmNo2  acvNo1等於acvNo2)
  --主檔新增(再簽)
      INSERT INTO dbo.actMain1
       (
 acmYear
,acmNo
,acmNo1
-- ,acmNo2
,acmDate
,acmMonth
,acmDay
,acmMarkDate
,acmMarkUnitNo
,acmMarkUserNo
,acmMoney
,acmMemo
,acmCreateUser
,acmModifyDTime
,acmModifyUser
,acmPassFlag
,acmPassDate
,acmPassDTime
,acmPassUser
,acmPayName
,acmCreateDTime
-- ,acmProdCaseKind   --請購案件種類 0一般 1合約

--

,acmKidNum  --  FOR 基金用
----------
,acmWorkUnitNo  --申請單位
,acmWorkUserNo   --申請人 (預算備查部有需要用到)
----------

     )

SELECT    

 D.tsbYear
,D.tsbApplyNo
,@tsbDecideSeq         -- 再簽主檔對應決標主檔 (因此acmNo1與 決標acmNo2 一致)
--,@tsbDecideSeq       --,D.tsbDecideNo 因為一個明細檔對應一個主檔，因此用核定明細號取代原本核定主檔號
,CONVERT( DATETIME, CONVERT(VARCHAR (10), @tsbContractDTime, 111), 111 )
,Month(@tsbContractDTime)
,Day(@tsbContractDTime)
,CONVERT( DATETIME, CONVERT(VARCHAR (10), @tsbContractDTime, 111), 111 )
,D.tsbMarkUnitNo
,D.tsbMarkUserNo
,@tsbmoney          --D.tsbMoney  因為一個明細檔對應一個主檔所以金額也要拆開
,D.tsbMemo
,D.tsbCreateUser
,D.tsbModifyDTime
,D.tsbModifyUser
,D.tsbPassFlag
,CONVERT( DATETIME, CONVERT(VARCHAR (10), D.tsbPassDTime, 111), 111 )                    --D.tsbPassDTime
,D.tsbPassDTime
,D.tsbPassUser
,@tsbPayeeName
,D.tsbCreateDTime
--
,'TCase'
,D.tsbWorkUnitNo
,D.tsbWorkUserNo
--,0     --請購案件種類 0一般 1合約
FROM   dbo.tsbDecide  D    where  1=1
AND  D.tsbYear =@tsbyear  
AND  D.tsbApplyNo=@tsbApplyNo 
AND  D.tsbDecideNo= @tsbDecideNo  ;";

            // The re-sign detail mirrors the award detail without the award columns. Its acmNo1
            // equals the award's acmNo2 and acvNo1 is 1, which keeps re-sign and award rows one to
            // one.
            sql += @"
 --明細檔新增(再簽)
      INSERT INTO dbo.actVisa1
     (        
 acmYear
,acmNo
,acvNo      --動支明細號 (會簽明細號)
,acmNo1        --再簽號 (和決標acmNo2一樣)
,acvNo1             --再簽明細號(和acvNo2一樣)
--,acmNo2               --決標號  (用基金核定的核定明細號當作主檔號)
--,acvNo2                  --決標明細號(都只有一筆 所以1開始)
,acvBgtYear
,acvBgtMonth        --   付款預算月份
--,acvPlanCode      --NULL
,acvOutlayYear
,acvOutlayCode
--,acvBgtSourceCode       NULL
,acvAccKind
,acvBizCode
,acvPrePayFlag
,acvMoney
,acvMemo
--,acvFinalKind             --結案狀況(0 一般 1結案 2作費 3調整)
,acmNoPrv
,acvBgtDepCode
,inspect
--  ,acvNextYearFlag
     )

VALUES
    (

 @tsbYear
,@tsbApplyNo
,@tsbApplySeq
,@tsbDecideSeq       -- i.tsbDecideNo
,1
,@tsbBgtYear
,@tsbBgtMonth
--,i.tsbPlanCode
,@tsbOutlayYear
,@tsbOutlayCode
--,i.tsbBgtSourceCode
,@tsbAccKind
,@tsbBizCode
,0
,@tsbMoney
,@tsbMemo
--,0                    --  CASE WHEN D.tsbDecideFlag = 0 THEN 1  ELSE 0 END   --tsbDecideFlag [核定註記(0:餘額釋放 1:下次核定)]
--  核銷結案會回來寫此旗標，如果預先填1 核銷就無法看到
,@tsbApplyNo
,Case when  @tsbBgtDepCode ='' then null else @tsbBgtDepCode end       -- i.tsbBgtDepCode
,@inspect
--?? 跨年度經費
)";

            #endregion

            // The list only wraps the parameter array and is turned back into an array for the
            // call.
            List<SqlParameter> SqlParamList = new List<SqlParameter>();

            // Every DTO property passes through DBNullValueorStringIfNotNull, so a null property
            // becomes SQL NULL and is not left as a parameter without a value. The batch then
            // writes NULL into the matching column, and for @tsbBgtDepCode the CASE keeps it NULL.
            SqlParameter[] sqlParam = new SqlParameter[]{

                 new SqlParameter("@tsbYear" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbYear) ) ,
                 new SqlParameter("@tsbApplyNo" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbApplyNo) ) ,
                 new SqlParameter("@tsbApplySeq" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbApplySeq) ) ,

                 new SqlParameter("@tsbDecideNo" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbDecideNo) ) ,
                 new SqlParameter("@tsbDecideSeq" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbDecideSeq) ) ,

                 new SqlParameter("@tsbBgtKind" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbBgtKind) ) ,
                 new SqlParameter("@tsbBgtYear" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbBgtYear) ) ,
                 new SqlParameter("@tsbBgtMonth" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbBgtMonth) ) ,
            
                 new SqlParameter("@tsbPayeeKind" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbPayeeKind) ) ,
                 new SqlParameter("@tsbPayeeNo" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbPayeeNo) ) ,
                 new SqlParameter("@tsbPayeeName" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbPayeeName) ) ,

                 new SqlParameter("@tsbOutlayYear" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbOutlayYear) ) ,
                 new SqlParameter("@tsbOutlayCode" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbOutlayCode) ) ,
                 new SqlParameter("@tsbBgtSourceCode" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbBgtSourceCode) ) ,

                 new SqlParameter("@tsbAccKind" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbAccKind) ) ,
                 new SqlParameter("@tsbBizCode" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbBizCode) ) ,
                 new SqlParameter("@tsbMoney" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbMoney) ) ,
                 new SqlParameter("@tsbMoney1" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbMoney1) ) ,
            
                 new SqlParameter("@tsbMoneyTotal" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbMoneyTotal) ) ,
                 new SqlParameter("@tsbMemo" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbMemo) ) ,
                 new SqlParameter("@tsbContractDTime" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbContractDTime) ) ,

                 new SqlParameter("@tsbPlanCode" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbPlanCode) ) ,

                 new SqlParameter("@tsbBgtDepCode" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbBgtDepCode) ) ,

                 new SqlParameter("@tsbHostName" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbHostName) ) ,
                
                 new SqlParameter("@tsbCaseKind" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbCaseKind) ) ,
                 new SqlParameter("@inspect" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.inspect) ) ,
                
                 new SqlParameter("@tsbContractMoney" , DBNullValueorStringIfNotNull(tmptsbDecideDtlDTO.tsbContractMoney) )
                
                };

            // AddRange copies the array entries in order, so parameter names stay as declared
            // above.
            SqlParamList.AddRange(sqlParam);

            // All four inserts go to the database in a single call, with the award rows before the
            // re-sign rows.
            sql.SelectQueryData(SqlParamList.ToArray());

        }


        /// <summary>
        /// 刪除 本次預撥主檔、明細檔  使用DTO  (請使用交易來包裝)
        /// </summary>
        /// <param name="tsbYear"> @tsbYear</param>
        /// <param name="tsbApplyNo">@tsbApplyNo </param>
        /// <param name="tsbApplySeq">  @tsbApplySeq</param>
        public static void Delete_AP_APV(
            int tsbYear, int tsbApplyNo, int tsbApplySeq, int tsbDecideNo, int tsbDecideSeq, int tsbPrePayYear, int? tsbPayNoMapping
         ) {

            // Removes the prepay header and detail that Add_AP_APV(tsbPrePayDtlDTO) writes, found
            // by the mapped pay number and not by the prepay number. tsbPayNoMapping is nullable:
            // a null is sent as SQL NULL, and since acpPayNo = NULL is never true, both deletes
            // then remove nothing.
            string sql = "";
            #region 刪除主檔
            // The header match uses no apply or decide sequence, so it removes the header for that
            // mapped pay number whatever details remain under it.
            sql += @"
    ----刪除主檔
DELETE AP
FROM   dbo.actpay AS AP
where 1= 1
AND AP.acmyear = @tsbYear
AND AP.acmno = @tsbApplyNo
AND AP.acpPayYear = @tsbPrepaYyear
AND AP.acpPayNo = @tsbPayNoMapping ;
";
            #endregion

            #region 刪除明細檔
            // The detail key repeats the fixed values the add writes: decide sequence in acmNo1
            // and acmNo2, branch numbers 1, acvSubNo 1 and acmNoPrv equal to the apply number.
            // @tsbPrepaYyear binds because it is spelled the same as its SqlParameter below.
            sql += @"
   --刪除明細檔
DELETE APV
FROM   dbo.actPayVisa AS APV
where 1=1
AND APV.acmYear = @tsbYear
AND APV.acmNo = @tsbApplyNo
AND APV.acpPayYear = @tsbPrepaYyear
AND APV.acpPayNo = @tsbPayNoMapping ----預撥號
AND APV.acvNo = @tsbApplySeq
AND APV.acmNo1 = @tsbDecideSeq
AND APV.acvNo1 = 1
AND APV.acmNo2 = @tsbDecideSeq
AND APV.acvNo2 = 1
AND APV.acvSubNo = 1
AND APV.acmNoPrv = @tsbApplyNo ;
";
            #endregion

            // Only the nullable tsbPayNoMapping goes through DBNullValueorStringIfNotNull; the int
            // keys cannot be null.
            SqlParameter[] sqlParam = new SqlParameter[]{
                 new SqlParameter("@tsbYear" , tsbYear ) ,
                 new SqlParameter("@tsbApplyNo" , tsbApplyNo) ,
                 new SqlParameter("@tsbApplySeq" ,  tsbApplySeq) ,
        	     new SqlParameter("@tsbDecideNo" , tsbDecideNo ) ,
                 new SqlParameter("@tsbDecideSeq" ,  tsbDecideSeq) ,

                 new SqlParameter("@tsbPrepaYyear" , tsbPrePayYear),
                 new SqlParameter("@tsbPayNoMapping" , DBNullValueorStringIfNotNull(tsbPayNoMapping ) )
                
                };

            // Header and detail deletes run in one batch, header first.
            sql.SelectQueryData(sqlParam);

        }

        /// <summary>
        ///   新增本次預撥 主檔跟明細檔  使用完整型 DTO (請使用交易來包裝)
        /// </summary>
        /// <param name="tmptsbPrePayDtlDTO">預撥明細資料</param>
        public static void Add_AP_APV(tsbPrePayDtlDTO tmptsbPrePayDtlDTO) {

            // Writes one prepay detail into actPayVisa and then handles its actPay header. If a
            // header with the same year, apply number, prepay year and mapped pay number exists,
            // its acpMoney is overwritten with this detail's @tsbMoney; otherwise a new header is
            // inserted. The amount is replaced, not added to, so an existing header ends up
            // holding the last detail's amount.
            string sql = @"";

            #region 明細檔新增
            // This is a plain assignment rather than +=; sql is still empty here, so the result is
            // the same. The detail marks acvPrePayFlag 1 and uses @tsbPayNoMapping both as
            // acpPayNo and as acpPayNoPrv. It fills the re-sign and award key columns with the
            // decide sequence and branch 1, as the decision add does. The inspect column is left
            // out of the list, so it takes whatever the table gives a column that is not inserted.
            sql = @"
-----[1]明細檔新增
INSERT INTO dbo.actPayVisa
(
acmYear
,acmNo
,acpPayYear
,acpPayNo
,acvNo
,acmNo1
,acvNo1
,acmNo2
,acvNo2
,acvSubNo
,acmNoPrv
,acvPlanCode
,acvOutlayYear
,acvOutlayCode
,acvBgtSourceCode
,acvAccKind
,acvBizCode
,acvPrePayFlag
,acvMoney
,acvMemo
--?acvFinalKind
--?acvFinalDate
--?acvAdjustMoney
,acvExchNo
--?acvPassAdjustMoney
--,inspect            --就地審計  設為NULL 使抓取簽證資料
,acvBgtDepCode       --經費單位
--?acvAccPayFlag
,acpPayNoPrv

,FK_VisaNo  -- 會計系統用
,FK_DetailNo
,acvExchMakeDate
,acvExchPassDate

)

VALUES (

@tsbYear
,@tsbApplyNo
,@tsbPrePayYear
,(@tsbPayNoMapping )  --預撥號
,@tsbApplySeq
,@tsbDecideSeq          --再簽號 (與決標主檔一致)
,1         --再簽科目明細分支號   (與決標明細檔一致)
,@tsbDecideSeq      --決標號  (核定明細號為
,1        --決標科目明細分支號
,1        --報支科目、預撥科目 明細分支號
,@tsbApplyNo
,@tsbPlanCode
,@tsbOutlayYear
,@tsbOutlayCode
,@tsbBgtSourceCode
,@tsbAccKind
,@tsbBizCode
,1    --預撥是暫付
,@tsbMoney
,@tsbMemo
--??
--??
--??
,@tsbExchNo
--??
-- ,@tmpinspect   --就地審計
, Case when  @tsbBgtDepCode ='' then null else @tsbBgtDepCode end          --i.tsbBgtDepCode    --經費單位
--??
,@tsbPayNoMapping
,@FK_VisaNo        --基本上不填也沒關係，取消審核會寫到ACC_12會把actpayvisa的傳票號碼清掉觸發會連帶把tsb的也洗掉所以再次按下修改儲存時此欄位為空值
,@FK_DetailNo      --基本上不填也沒關係，取消審核會寫到ACC_12會把actpayvisa的傳票號碼清掉觸發會連帶把tsb的也洗掉所以再次按下修改儲存時此欄位為空值
,@tsbExchMakeDate   --基本上不填也沒關係，取消審核會寫到ACC_12會把actpayvisa的傳票號碼清掉觸發會連帶把tsb的也洗掉所以再次按下修改儲存時此欄位為空值
,@tsbExchPassDate   --基本上不填也沒關係，取消審核會寫到ACC_12會把actpayvisa的傳票號碼清掉觸發會連帶把tsb的也洗掉所以再次按下修改儲存時此欄位為空值

)  ;";

            #endregion

            #region 主檔新增(單筆新增)
            // The existence test and both branches use the same four-part key. A new header is
            // built from the dbo.tsbprepay row matched by @tsbPrePayNo, not by the mapped number,
            // so if that row is missing no header is inserted. The group number takes @tsbGroupNo
            // when it is given and the prepay row's value otherwise, and an empty result is stored
            // as NULL. Approval date, time and user are copied into the unit-approval columns, and
            // acpautoprepayflag is fixed at 1.
            sql += @"
----[2]判斷主檔是否存在，不在才新增不然就更新轉正金額 
DECLARE @tmpHaveactPay INT; 

SET @tmpHaveactPay=0; 

IF (SELECT Count(*) 
    FROM   actpay 
    WHERE  acmyear = @tsbyear 
           AND acmno = @tsbApplyNo 
           AND acppayyear = @tsbPrePayYear 
           AND acppayno = @tsbPayNoMapping) > 0 
  BEGIN 
      SET @tmpHaveactPay=1; 

      ------修改主檔 
      UPDATE dbo.actpay 
      SET    acpmoney = @tsbMoney  
      WHERE  acmyear = @tsbYear 
             AND acmno = @tsbApplyNo 
             AND acppayyear = @tsbPrePayYear 
             AND acppayno = @tsbPayNoMapping 
  ---------- 
  END 
ELSE 
  -- 主檔新增 
  INSERT INTO dbo.actpay 
              (acmyear, 
               acmno, 
               acppayyear, 
               acppayno, 
               acmdate, 
               acppaymonth, 
               acppayday, 
               acppaykind 
               --acpBgtUnitNo   改以明細檔為主 
               , 
               acpmarkdate 
               --acpTeaCode    帳別名稱(沒用到) 
               , 
               acpmarkunitno 
               --acpMarkUnitSubNo 
               , 
               acpmarkuserno, 
               acpmoney, 
               acpmemo --備注 
               , 
               acpsubmemo --黏存憑證用的備註(事由) 
               --acpDtlMoney 
               --acpPayCnt 
               , 
               acpprodvisakind --款項分類(0:一般  1:零用金) 
               , 
               acpgroupno --群組編號 
               , 
               acpcreatedtime, 
               acpcreateuser, 
               acpmodifydtime, 
               acpmodifyuser, 
               acppassflag, 
               acppassdate 
               --acpPassMoney 
               --acpPassBat 
               --acpPassMemo 
               , 
               acppassdtime, 
               acppassuser 
               --acpBasePrice 
               , 
               acmno1 --方便報表查詢(目前沒用到)[可填可不填] 
               , 
               acppayname 
               --acmDate 
               , 
               acpunitpassflag --單位審核 
               , 
               acpunitpassdate, 
               acpunitpassdtime, 
               acpunitpassuser, 
               acpautoprepayflag --逕行暫付 
               , 
               acpetcpayment -- 是否為電子支付(0：否 1：是) 
               , 
               acpetcpaywordnum --電支付號 
  ) 
  SELECT Pre.tsbyear, 
         Pre.tsbapplyno, 
         Pre.tsbprepayyear, 
         @tsbPayNoMapping --預撥號要跟tsbPayNoMapping欄位一樣 
         , 
         CONVERT(DATETIME, CONVERT(VARCHAR (10), Pre.tsbmarkdate, 111), 111), 
         Month(Pre.tsbmarkdate), 
         Day(Pre.tsbmarkdate), 
         0, 
         Pre.tsbmarkdate, 
         Pre.tsbmarkunitno, 
         Pre.tsbmarkuserno, 
         @tsbmoney --明細金額 
         , 
         Pre.tsbmemo --備注 
         , 
         Pre.tsbmemo --黏存憑證用的備註(事由) 
         , 
         Pre.tsbprodvisakind --款項分類(0:一般  1:零用金) 
         -- 要傳 null 不可傳空字串，不然會有問題。 in 2016/01/21 
         , 
         CASE 
           WHEN Isnull(@tsbGroupNo, Pre.tsbgroupno) = '' THEN NULL 
           ELSE Isnull(@tsbGroupNo, Pre.tsbgroupno) 
         END --群組編號 (沒有就預設值) 
         , 
         Pre.tsbcreatedtime, 
         Pre.tsbcreateuser, 
         Pre.tsbmodifydtime, 
         Pre.tsbmodifyuser, 
         Pre.tsbpassflag, 
         CONVERT(DATETIME, CONVERT(VARCHAR (10), Pre.tsbpassdtime, 111), 111) 
         -- Pre.tsbPassDTime 
         , 
         Pre.tsbpassdtime, 
         Pre.tsbpassuser, 
         @tsbDecideSeq --方便報表查詢(目前沒用到)[可填可不填] 
         , 
         @tsbPayeeName --受款人 
         , 
         Pre.tsbpassflag --單位審核 
         , 
         Pre.tsbpassdtime, 
         Pre.tsbpassdtime, 
         Pre.tsbpassuser, 
         1 --逕行暫付 
         , 
         Pre.isetcpayment --是否為電子支付(0：否 1：是) 
         , 
         Pre.tsbetcpaywordnum --電支付號 
  FROM   dbo.tsbprepay Pre 
  WHERE  1 = 1 
         AND Pre.tsbyear = @tsbyear 
         AND Pre.tsbapplyno = @tsbApplyNo 
         AND Pre.tsbprepayyear = @tsbPrePayYear 
         AND Pre.tsbprepayno = @tsbPrePayNo; ;";

            #endregion

            // As in the decision add, the list just carries the array into the call.
            List<SqlParameter> SqlParamList = new List<SqlParameter>();

            // @tsbPayNoMapping serves both as the detail's acpPayNo and as the header key. If it
            // is null, the detail gets a NULL acpPayNo, and the COUNT against NULL is 0, so the
            // insert branch always runs.
            SqlParameter[] sqlParam = new SqlParameter[]{
                        //主
                      new SqlParameter("@tsbYear" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbYear) ) ,
                      new SqlParameter("@tsbApplyNo" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbApplyNo) ) ,
                      new SqlParameter("@tsbDecideNo" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbDecideNo) ) ,
                      new SqlParameter("@tsbPrePayYear" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbPrePayYear) ) ,

                      new SqlParameter("@tsbPrePayNo" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbPrePayNo) ) ,
                      new SqlParameter("@tsbApplySeq" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbApplySeq) ) ,
                      new SqlParameter("@tsbDecideSeq" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbDecideSeq) ) ,
            
                      new SqlParameter("@tsbPayeeNo" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbPayeeNo) ) ,

                      new SqlParameter("@tsbPayeeName" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbPayeeName) ) ,
                      new SqlParameter("@tsbOutlayYear" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbOutlayYear) ) ,
                      new SqlParameter("@tsbOutlayCode" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbOutlayCode) ) ,
                      new SqlParameter("@tsbBgtSourceCode" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbBgtSourceCode) ) ,
            
                      new SqlParameter("@tsbAccKind" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbAccKind) ) ,
                      new SqlParameter("@tsbBizCode" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbBizCode) ) ,
                      new SqlParameter("@tsbMoney" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbMoney) ) ,
                      new SqlParameter("@tsbMemo" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbMemo) ) ,

                      new SqlParameter("@tsbPlanCode" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbPlanCode) ) ,

                      new SqlParameter("@FK_VisaNo" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.FK_VisaNo) ) ,
                      new SqlParameter("@FK_DetailNo" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.FK_DetailNo) )  ,

                      new SqlParameter("@tsbExchNo" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbExchNo) ) ,
                      new SqlParameter("@tsbExchMakeDate" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbExchMakeDate) ) ,
                      new SqlParameter("@tsbExchPassDate" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbExchPassDate) ) ,
                      new SqlParameter("@tsbtemp" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbtemp) ) ,

                      new SqlParameter("@tsbBgtDepCode" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbBgtDepCode) ) ,

                      //合併報支 (沒有要用到但要放)
                      new SqlParameter("@tsbPayNoMapping" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbPayNoMapping) ) ,

                      new SqlParameter("@tsbGroupNo" , DBNullValueorStringIfNotNull(tmptsbPrePayDtlDTO.tsbGroupNo) )
                      
                };

            // The parameter order has no effect, because binding is by name.
            SqlParamList.AddRange(sqlParam);

            // The detail and header statements go in one batch, detail first.
            sql.SelectQueryData(SqlParamList.ToArray());

        }

        /// <summary>
        ///   新增本次核銷 主檔跟明細檔  使用完整型 DTO (請使用交易來包裝)
        /// </summary>
        /// <param name="tmptsbPayDtlDTO">核銷明細資料</param>
        public static void Add_AP_APV(PayDetailDto tmptsbPayDtlDTO) {

            // This overload handles a pay (write-off) detail. It writes the same actPayVisa and
            // actPay pair as the prepay version, keyed by @tsbPayYear and @tsbPayNoMapping, and
            // copies the header fields from the dbo.tsbPay row matched by @tsbPayNo.
            string sql = @"";

            #region 明細檔新增
            // The pay detail stores @tsbCash as acvMoney with acvPrePayFlag 0, where the prepay
            // detail stores @tsbMoney with flag 1. acpPayNoPrv repeats the mapped number, the same
            // as acpPayNo.
            sql += @"
-----[1]明細檔新增
INSERT INTO dbo.actPayVisa (acmYear
, acmNo
, acpPayYear
, acpPayNo
, acvNo
, acmNo1
, acvNo1
, acmNo2
, acvNo2
, acvSubNo
, acmNoPrv
, acvPlanCode
, acvOutlayYear
, acvOutlayCode
, acvBgtSourceCode
, acvAccKind
, acvBizCode
, acvPrePayFlag
, acvMoney        --報支金額     
, acvMemo
--?acvFinalKind      
--?acvFinalDate      
--?acvAdjustMoney    
, acvExchNo
--?acvPassAdjustMoney
--,inspect           --保持NULL 報表抓簽證資料
, acvBgtDepCode
, acpPayNoPrv
--?acvAccPayFlag     
--以下欄位都略用不到

, FK_VisaNo  -- 會計系統用
, FK_DetailNo
, acvExchMakeDate
, acvExchPassDate)

  VALUES (
    @tsbYear
  , @tsbApplyNo
  , @tsbPayYear
  , @tsbPayNoMapping --核銷
  , @tsbApplySeq, @tsbDecideSeq         --再簽號 (與決標主檔一致)
  , 1         --再簽科目明細分支號   (與決標明細檔一致)
  , @tsbDecideSeq      --決標號  (核定明細號當決標號)
  , 1        --決標科目明細分支號
  , 1        --報支科目、預撥科目 明細分支號
  , @tsbApplyNo, @tsbPlanCode, @tsbOutlayYear, @tsbOutlayCode, @tsbBgtSourceCode, @tsbAccKind, @tsbBizCode, 0    --核銷
  , @tsbCash  --付現 (報支)
  , @tsbMemo
  --??
  --??
  --??
  , @tsbExchNo
  --??
  --,@tmpinspect
  , CASE WHEN  @tsbBgtDepCode = '' THEN NULL ELSE @tsbBgtDepCode END     -- i.tsbBgtDepCode
  , @tsbPayNoMapping --合併報支號(與核銷號一樣)
  --??
  , @FK_VisaNo        --基本上不填也沒關係，取消審核會寫到ACC_12會把actpayvisa的傳票號碼清掉觸發會連帶把tsb的也洗掉所以再次按下修改儲存時此欄位為空值
  , @FK_DetailNo      --基本上不填也沒關係，取消審核會寫到ACC_12會把actpayvisa的傳票號碼清掉觸發會連帶把tsb的也洗掉所以再次按下修改儲存時此欄位為空值
  , @tsbExchMakeDate   --基本上不填也沒關係，取消審核會寫到ACC_12會把actpayvisa的傳票號碼清掉觸發會連帶把tsb的也洗掉所以再次按下修改儲存時此欄位為空值
  , @tsbExchPassDate   --基本上不填也沒關係，取消審核會寫到ACC_12會把actpayvisa的傳票號碼清掉觸發會連帶把tsb的也洗掉所以再次按下修改儲存時此欄位為空值

  )  ;";

            #endregion

            #region 主檔新增(單筆新增)
            // Same insert-or-update as the prepay version, but keyed by @tsbPayYear. The header
            // amount is @tsbCash, the cash paid on the detail, not Pay.tsbMoney. An existing
            // header keeps its other columns, and only acpMoney is set to @tsbCash, as a new
            // header gets.
            sql += @"
----[2]判斷主檔是否存在，不在才新增不然就更新轉正金額 
DECLARE @tmpHaveactPay int;

SET @tmpHaveactPay = 0;

IF (SELECT
    COUNT(*)
  FROM actpay
  WHERE acmyear = @tsbyear
  AND acmno = @tsbApplyNo
  AND acppayyear = @tsbPayYear
  AND acppayno = @tsbPayNoMapping)
  > 0
BEGIN
  SET @tmpHaveactPay = 1;

  ------修改主檔 
  UPDATE dbo.actpay
  SET acpmoney = @tsbCash
  WHERE acmyear = @tsbYear
  AND acmno = @tsbApplyNo
  AND acppayyear = @tsbPayYear
  AND acppayno = @tsbPayNoMapping
---------- 
END
ELSE
  -- 主檔新增 
  INSERT INTO dbo.actpay (acmYear
  , acmNo
  , acpPayYear
  , acpPayNo
  , acpPayMonth
  , acpPayDay
  , acmDate      --  acmYear+ acpPayMonth+acpPayDay
  , acpPayKind
  --acpBgtUnitNo
  , acpMarkDate
  --acpTeaCode          
  , acpMarkUnitNo
  --acpMarkUnitSubNo
  , acpMarkUserNo
  , acpMoney
  , acpMemo
  , acpSubMemo
  --acpDtlMoney
  --acpPayCnt
  , acpProdVisaKind      --款項分類(0:一般  1:零用金)
  , acpGroupNo          --群組編號
  , acpCreateDTime
  , acpCreateUser
  , acpModifyDTime
  , acpModifyUser
  , acpPassFlag
  , acpPassDate
  --acpPassMoney        
  --acpPassBat
  --acpPassMemo
  , acpPassDTime
  , acpPassUser
  --acpBasePrice 
  , acmNo1       --報表用，現在沒有用到可填可不填
  , acpPayName
  --acmDate
  , acpUnitPassFlag      --單位審核
  , acpUnitPassDate
  , acpUnitPassDTime
  , acpUnitPassUser
  , acpEtcPayment      -- 是否為電子支付(0：否 1：是)
  , acpEtcPayWordNum   --電支付號   
  , acpPayNoPrv   --合併報支號
  )
    SELECT

      Pay.tsbYear,
      Pay.tsbApplyNo,
      Pay.tsbPayYear,
      @tsbPayNoMapping  -- 核銷號
      ,
      MONTH(Pay.tsbMarkDate),
      DAY(Pay.tsbMarkDate),
      CONVERT(datetime, CONVERT(varchar(10), Pay.tsbMarkDate, 111), 111),
      0,
      Pay.tsbMarkDate,
      Pay.tsbMarkUnitNo,
      Pay.tsbMarkUserNo,
      @tsbCash                           --不是用核銷金額 而是用 明細檔付現的加總金額 所以不可以用 Pay.tsbMoney(因為一個明細一個主檔所以直接跟明細檔金額依樣就可以了)
      --PS 注意如果要從明細檔加總必須先新增明細檔
      ,
      Pay.tsbMemo,
      Pay.tsbMemo,
      Pay.tsbProdVisaKind         --款項分類(0:一般  1:零用金)     
      ,
      ISNULL(@tsbGroupNo, Pay.tsbGroupNo)     ---Pay.tsbGroupNo         --群組編號
      ,
      Pay.tsbCreateDTime,
      Pay.tsbCreateUser,
      Pay.tsbModifyDTime,
      Pay.tsbModifyUser,
      Pay.tsbPassFlag,
      CONVERT(datetime, CONVERT(varchar(10), Pay.tsbPassDTime, 111), 111)       --Pay.tsbPassDTime     
      ,
      Pay.tsbPassDTime,
      Pay.tsbPassUser,
      @tsbDecideSeq        --報表用，現在沒有用到可填可不填
      ,
      @tsbPayeeName,
      Pay.tsbPassFlag    --單位審核
      ,
      Pay.tsbPassDTime,
      Pay.tsbPassDTime,
      Pay.tsbPassUser,
      Pay.isEtcPayment          --是否為電子支付(0：否 1：是)
      ,
      Pay.tsbEtcPayWordNum      --電支付號
      ,
      @tsbPayNoMapping  -- 合併報支號等同核銷號

    FROM dbo.tsbPay Pay
    WHERE 1 = 1
    AND Pay.tsbYear = @tsbyear
    AND Pay.tsbApplyNo = @tsbApplyNo
    AND Pay.tsbPayYear = @tsbPayYear
    AND Pay.tsbPayNo = @tsbPayNo ;";

            #endregion

            // As in the prepay overload, every DTO property is wrapped so that nulls reach SQL as
            // NULL.
            List<SqlParameter> SqlParamList = new List<SqlParameter>();

            // The header here passes @tsbGroupNo through ISNULL only, so an empty string is stored
            // as given; the prepay header turns an empty group number into NULL.
            SqlParameter[] sqlParam = new SqlParameter[]{
                      new SqlParameter("@tsbYear" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbYear) ) ,
                      new SqlParameter("@tsbApplyNo" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbApplyNo) ) ,
                      new SqlParameter("@tsbDecideNo" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbDecideNo) ) ,
                      new SqlParameter("@tsbPayYear" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbPayYear) ) ,

                      new SqlParameter("@tsbPayNo" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbPayNo) ) ,
                      new SqlParameter("@tsbApplySeq" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbApplySeq) ) ,
                      new SqlParameter("@tsbDecideSeq" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbDecideSeq) ) ,

                      new SqlParameter("@tsbPayeeNo" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbPayeeNo) ) ,
                      new SqlParameter("@tsbPayeeName" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbPayeeName) ) ,
                      new SqlParameter("@tsbOutlayYear" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbOutlayYear) ) ,
                      new SqlParameter("@tsbOutlayCode" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbOutlayCode) ) ,
                      new SqlParameter("@tsbBgtSourceCode" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbBgtSourceCode) ) ,

                      new SqlParameter("@tsbAccKind" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbAccKind) ) ,
                      new SqlParameter("@tsbBizCode" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbBizCode) ) ,
                      new SqlParameter("@tsbMoney" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbMoney) ) ,
                      new SqlParameter("@tsbEstimateMoney" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbEstimateMoney) ) ,
                      new SqlParameter("@tsbFee" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbFee) ) ,
                      new SqlParameter("@tsbPreMoney" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbPreMoney) ) ,
                      new SqlParameter("@tsbCash" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbCash) ) ,
                      new SqlParameter("@tsbMemo" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbMemo) ) ,

                      new SqlParameter("@tsbFinalKind" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbFinalKind) ) ,
                      new SqlParameter("@tsbFinalDate" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbFinalDate) ) ,
                      new SqlParameter("@tsbPlanCode" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbPlanCode) ) ,

                      new SqlParameter("@FK_VisaNo" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.FK_VisaNo) ) ,
                      new SqlParameter("@FK_DetailNo" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.FK_DetailNo) ) ,

                      new SqlParameter("@tsbExchNo" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbExchNo) ) ,
                      new SqlParameter("@tsbExchMakeDate" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbExchMakeDate) ) ,
                      new SqlParameter("@tsbExchPassDate" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbExchPassDate) ) ,
                      new SqlParameter("@tsbtemp" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbtemp) ) ,

                      new SqlParameter("@tsbBgtDepCode" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbBgtDepCode) ) ,
                      new SqlParameter("@tsbPayNoMapping" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbPayNoMapping) ) ,
                      new SqlParameter("@tsbGroupNo" , DBNullValueorStringIfNotNull(tmptsbPayDtlDTO.tsbGroupNo) )
                };

            // Names in the array must match the @ names in the text; an extra entry is simply
            // passed along.
            SqlParamList.AddRange(sqlParam);

            // The detail insert and the header insert-or-update run in one call.
            sql.SelectQueryData(SqlParamList.ToArray());

        }

        /// <summary>
        /// 刪除  本次核銷主檔、明細檔 利用DTO (請使用交易來包裝)
        /// </summary>
        /// <param name="tsbYear">  @tsbYear</param>
        /// <param name="tsbApplyNo">@tsbApplyNo </param>
        public static void Delete_AP1_APV1(
            int tsbYear, int tsbApplyNo, int tsbApplyNoPre, int tsbDecideNo, int tsbPayYear, int tsbPayNo, int tsbApplySeq, int tsbDecideSeq, int tsbPrePayNo, int tsbPrePayYear
         ) {

            // Removes one offset detail from actPayVisa1. It then either re-totals the actPay1
            // header from the details left or deletes the header when none are left. The prepay
            // and pay pay numbers are not passed in; they are looked up from tsbPrePayDtl and
            // tsbPayDtl through tsbApplyNoPre, the apply number that owns the prepay.
            string sql = "";

            #region 刪除明細檔
            // Each lookup takes TOP 1 of tsbPayNoMapping. If no row matches, the variable stays
            // NULL, no actPayVisa1 or actPay1 row can match it, and the batch changes nothing.
            // @acvSubNo1 stays 1 when the apply number equals the prepay apply number; otherwise
            // it becomes the prepay apply number, so apply 31 offsetting a prepay of apply 27
            // gives 27. Add_AP1_APV1 computes it the same way, so the delete reaches the row the
            // add wrote.
            sql += @"
--預撥對應
declare @acpPayNo int=  (
select top 1 PD.tsbPayNoMapping from tsbPrePayDtl  PD where 1=1
AND     PD.tsbYear = @tsbyear
AND    PD.tsbApplyNo=@tsbApplyNoPre
AND    PD.tsbDecideNo= @tsbDecideNo
AND    PD.tsbPrePayYear= @tsbPrePayYear
AND    PD.tsbPrePayNo=@tsbPrePayNo
AND    PD.tsbApplySeq=@tsbApplySeq
AND    PD.tsbDecideSeq=@tsbDecideSeq
)

--核銷對應
declare @acpPayNo1 int= (
select top 1 Pay.tsbPayNoMapping from tsbPayDtl  Pay where 1=1
AND     Pay.tsbYear = @tsbyear
AND    Pay.tsbApplyNo=@tsbApplyNopre
AND    Pay.tsbDecideNo= @tsbDecideNo
AND    Pay.tsbPayYear= @tsbPayYear
AND    Pay.tsbPayNo=@tsbPayNo
AND    Pay.tsbApplySeq=@tsbApplySeq
AND    Pay.tsbDecideSeq=@tsbDecideSeq
)


--原本@acvSubNo1起始都是1(轉正明細只有一)，但有可能會簽編號89的預撥除了自己的核銷外也有可能被會簽編號90的沖抵
--例如保留結轉自己核銷又被跨年度結轉核銷
DECLARE @acvSubNo1 int = 1;
IF (@tsbApplyNo != @tsbApplyNopre)
BEGIN
  SET @acvSubNo1 = @tsbApplyNopre;
END

    --刪除明細檔
DELETE AV1
  FROM dbo.actPayVisa1 AS AV1

WHERE 1 = 1

AND AV1.acmYear     = @tsbYear    --@tsbYearD
AND AV1.acmNo       =  @tsbApplyNoPre          --@tsbApplyNoPreD
AND AV1.acpPayYear  =    @tsbPrePayYear               --@tsbPrePayYearD
AND AV1.acpPayNo  =  @acpPayNo             
AND AV1.acvNo     = @tsbApplySeq         --@tsbApplySeqD
AND AV1.acmNo1    = @tsbDecideSeq       --@tsbDecideSeqD
AND AV1.acvNo1    = 1
AND AV1.acmNo2    = @tsbDecideSeq   --@tsbDecideSeqD
AND AV1.acvNo2    = 1
AND AV1.acvSubNo  = 1
AND AV1.acpPayNo1  = @acpPayNo1             
AND AV1.acvSubNo1  =@acvSubNo1   
";
            #endregion

            #region  刪除主檔
            // The count runs after the delete and drops the acvSubNo1 filter, so it sees offsets
            // from every apply number against the same prepay and pay. For example, take details
            // of 300 and 200 under one header. Deleting the 200 leaves a count of 1, and the
            // header is set to 300. Deleting the 300 next leaves 0, and the header is deleted.
            // Header rows are further limited by acpPayYear1 = @tsbPayYear.
            sql += @"
   -------------------------------
--修改主檔金額 或刪除主檔(明細刪光就連主檔一併刪除，明細還有就更改主檔金額)
--承上已刪除明細檔，如果明細數量大於0代表原本有兩筆以上，更新主檔金額，否則就刪除

IF (

SELECT
    COUNT(*)
  FROM actpayVisa1 AV1
  WHERE 1 = 1
  AND AV1.acmYear = @tsbYear
  AND AV1.acmNo = @tsbApplyNoPre
  AND AV1.acpPayYear = @tsbPrePayYear
  AND AV1.acpPayNo = @acpPayNo             --對應tsb的預撥 
  AND AV1.acvNo = @tsbApplySeq
  AND AV1.acmNo1 = @tsbDecideSeq
  AND AV1.acvNo1 = 1
  AND AV1.acmNo2 = @tsbDecideSeq
  AND AV1.acvNo2 = 1
  AND AV1.acvSubNo = 1
  AND AV1.acpPayNo1 = @acpPayNo1             --對應tsb的核銷
  )
  > 0
BEGIN

  DECLARE @acpMoney money = 0; --明細加總金額

  SET @acpMoney = (

    SELECT  SUM(APV1.acvMoney) FROM actPayVisa1 APV1
  WHERE 
      APV1.acmYear = @tsbyear
  AND APV1.acmNo = @tsbApplyNoPre
  AND APV1.acpPayYear = @tsbPrePayYear
  AND APV1.acpPayNo = @acpPayNo
  AND APV1.acvNo = @tsbApplySeq
  AND APV1.acmNo1 = @tsbDecideSeq
  AND APV1.acvNo1 = 1
  AND APV1.acmNo2 = @tsbDecideSeq
  AND APV1.acvNo2 = 1
  AND APV1.acvSubNo = 1  --報支科目明細分支號
  AND APV1.acpPayNo1 = @acpPayNo1
  --AND acvSubNo1     可能有多筆
  )

  --------修改主檔金額
  UPDATE dbo.actPay1
  SET acpMoney = @acpMoney   --i.tsbPreMoney

  WHERE 1 = 1
  AND dbo.actPay1.acmYear = @tsbyear
  AND dbo.actPay1.acmNo = @tsbApplyNoPre    --tsbapplyNo 改 tsbapplyNopre
  AND dbo.actPay1.acpPayYear = @tsbPrePayYear
  AND dbo.actPay1.acpPayNo = @acpPayNo
  AND dbo.actPay1.acpPayNo1 = @acpPayNo1
  AND dbo.actPay1.acpPayYear1 = @tsbPayYear
------------
END

ELSE
  --刪除主檔
  DELETE AP1
    FROM dbo.actPay1 AP1
  WHERE AP1.acmYear = @tsbYear
    AND AP1.acmNo = @tsbApplyNoPre
    AND AP1.acpPayYear = @tsbPrePayYear
    AND AP1.acpPayNo = @acpPayNo
    AND AP1.acpPayNo1 = @acpPayNo1
    AND AP1.acpPayYear1 = @tsbPayYear
-------------------------------
";

            #endregion

            // tsbApplyNo feeds only the @acvSubNo1 choice; every row match uses tsbApplyNoPre. All
            // values are non-nullable ints and go in directly.
            SqlParameter[] sqlParam = new SqlParameter[]{
                 new SqlParameter("@tsbyear" , tsbYear ) ,
                 new SqlParameter("@tsbApplyNo" , tsbApplyNo ) ,
                 new SqlParameter("@tsbApplyNoPre" , tsbApplyNoPre ) ,
                 new SqlParameter("@tsbDecideNo" , tsbDecideNo ) ,
                 new SqlParameter("@tsbPayYear" , tsbPayYear ) ,
        	     new SqlParameter("@tsbPayNo" , tsbPayNo ) ,

                 new SqlParameter("@tsbApplySeq" ,  tsbApplySeq) ,
                 new SqlParameter("@tsbDecideSeq" ,  tsbDecideSeq  ) ,
                 new SqlParameter("@tsbPrePayNo" ,  tsbPrePayNo  ) ,
                 new SqlParameter("@tsbPrePayYear" ,  tsbPrePayYear)
            
               };


            // Lookup, detail delete and header re-total or delete all run in one batch, so the
            // count sees the state just after the delete.
            sql.SelectQueryData(sqlParam);

        }

        /// <summary>
        /// 新增 本次核銷與轉正主檔 (請使用交易來包裝)
        /// </summary>
        /// <param name="tmptsbPayOffsetDTO">沖抵資料</param>
        public static void Add_AP1_APV1(tsbPayOffsetDTO tmptsbPayOffsetDTO) {

            // Writes one offset detail into actPayVisa1 from the tsbPayOffset row joined to its
            // tsbPayDtl row, then creates the actPay1 header or re-totals an existing one. Rows
            // are filed under the prepay's apply number, tsbApplyNoPre, and the offsetting apply
            // number goes to acmNoPrv; Delete_AP1_APV1 uses the same layout to find them.
            string sql = @"";

            #region 明細檔新增
            // Every WHERE term has the form (column = @p OR @p IS NULL), so a null DTO property,
            // sent as DBNull, switches its filter off: with tsbEstimateNo null, offsets of any
            // estimate number qualify. A null @tsbApplyNo makes the != test unknown, so @acvSubNo1
            // stays 1. SELECT TOP 1 inserts at most one detail, even when the filters leave
            // several candidates. The amount is A.tsbPreMoney; plan, outlay and department codes,
            // pay year and voucher fields come from the pay detail.
            sql += @"

--原本@acvSubNo1起始都是1(轉正明細只有一)，但有可能會簽編號89的預撥除了自己的核銷外也有可能被會簽編號90的沖抵
--例如保留結轉自己核銷又被跨年度結轉核銷
declare @acvSubNo1 int =1;
if(@tsbApplyNo!=@tsbApplyNopre)
begin
set   @acvSubNo1 = @tsbApplyNopre;
End

--預撥對應
declare @acpPayNo int=  (
select top 1 PD.tsbPayNoMapping from tsbPrePayDtl  PD where 1=1
AND    PD.tsbYear = @tsbyear
AND    PD.tsbApplyNo=   @tsbApplyNopre        --@tsbApplyNo  以沖抵的為準
AND    PD.tsbDecideNo= @tsbDecideNo
AND    PD.tsbPrePayYear= @tsbPrePayYear
AND    PD.tsbPrePayNo=@tsbPrePayNo
AND    PD.tsbApplySeq=@tsbApplySeq
AND    PD.tsbDecideSeq=@tsbDecideSeq
);

--核銷對應
declare @acpPayNo1 int= (
select top 1 Pay.tsbPayNoMapping from tsbPayDtl  Pay where 1=1
AND    Pay.tsbYear = @tsbyear
AND    Pay.tsbApplyNo=@tsbApplyNopre     --@tsbApplyNo  以沖抵的為準
AND    Pay.tsbDecideNo= @tsbDecideNo
AND    Pay.tsbPayYear= @tsbPayYear
AND    Pay.tsbPayNo=@tsbPayNo
AND    Pay.tsbApplySeq=@tsbApplySeq
AND    Pay.tsbDecideSeq=@tsbDecideSeq
);

-----[1]明細檔新增
INSERT INTO dbo.actPayVisa1 

(
acmYear
,acmNo
,acpPayYear
,acpPayNo
,acvNo
,acmNo1
,acvNo1
,acmNo2
,acvNo2
,acvSubNo           --報支科目明細分支號
,acpPayNo1
,acvSubNo1        --轉正科目明細分支號
,acvPlanCode
,acvOutlayYear
,acvOutlayCode
,acvPrePayFlag
,acvMoney
,acvMemo
--,??acvFinalKind
--,??acvFinalDate
--,acvAdjustMoney    NULL
--?,acvRePayNo
--?,acvTranID
--?,acvTranBNo
--?,acvTranDTime
--?,acvTranUser
--?,acvExchNo  開立傳票號碼
--?,acvTranID1
--?,acvExchNo1
--,inspect
,acmNoPrv
--?,acvPassMoney
,acvBgtDepCode
,acpPayNoPrv
,acpPayYear1  --開傳票會用到


,FK_VisaNo  -- 會計系統用
,FK_DetailNo
,acvExchMakeDate
,acvExchPassDate

)

SELECT   top 1

A.tsbYear
,A.tsbApplyNoPre            --tsbApplyNo 改 tsbApplyNoPre
,A.tsbPrePayYear
, @acpPayNo           --預撥
,A.tsbApplySeq
,A.tsbDecideSeq
,1
,A.tsbDecideSeq
,1
,1 --
,@acpPayNo1                     --核銷
,@acvSubNo1         --沖抵的轉正號(原本只會有一筆，但如果跨年度結轉沖抵保留結轉的預撥就會有除了保留結轉自己轉正號以外的
---
,td.tsbPlanCode
,td.tsbOutlayYear
,td.tsbOutlayCode
,0
,A.tsbPreMoney
,''  -- acvMemo
--??acvFinalKind
--??acvFinalDate
--,0
--?acvRePayNo
--?acvTranID
--?acvTranBNo
--?acvTranDTime
--?acvTranUser
--??acvExchNo
--??acvTranID1
--??acvExchNo1

--, ( CASE  WHEN                           -- 判斷就地審計
--      ( Select Count(*) From tsbInspect
--       where  tsbYear= i.tsbYear
--       AND tsbApplyNo = i.tsbApplyNo
-- AND tsbApplySeq = i.tsbApplySeq  ) > 0   THEN 1
--   else  0  END
--)
,A.tsbApplyNo

--acvPassMoney
, Case when  td.tsbBgtDepCode ='' then null else td.tsbBgtDepCode end              --td.tsbBgtDepCode
,@acpPayNo1
,td.tsbPayYear
,td.FK_VisaNo
,td.FK_DetailNo
,td.tsbExchMakeDate
,td.tsbExchPassDate


FROM   tsbPayOffset  A  inner join  dbo.tsbPayDtl as td

on   A.tsbYear= td.tsbYear
AND  A.tsbApplyNoPre = td.tsbApplyNo --tsbapplNo 改tsbapplyNopre
AND  A.tsbDecideNo= td.tsbDecideNo
AND  A.tsbPayYear =td.tsbPayYear
AND  A.tsbPayNo= td.tsbPayNo
AND  A.tsbApplySeq  = td.tsbApplySeq
AND  A.tsbDecideSeq = td.tsbDecideSeq

 WHERE 1 = 1

AND (A.tsbDecideSeq = @tsbDecideSeq OR @tsbDecideSeq IS NULL)
AND (A.tsbPayYear = @tsbPayYear OR @tsbPayYear IS NULL)
AND (A.tsbApplySeqEst = @tsbApplySeqEst OR @tsbApplySeqEst IS NULL)
AND (A.tsbApplyNo = @tsbApplyNo OR @tsbApplyNo IS NULL)
AND (A.tsbApplySeqPre = @tsbApplySeqPre OR @tsbApplySeqPre IS NULL)
AND (A.tsbPrePayNo = @tsbPrePayNo OR @tsbPrePayNo IS NULL)
AND (A.tsbYear = @tsbYear OR @tsbYear IS NULL)
AND (A.tsbDecideSeqEst = @tsbDecideSeqEst OR @tsbDecideSeqEst IS NULL)
AND (A.tsbPayNo = @tsbPayNo OR @tsbPayNo IS NULL)
AND (A.tsbEstimateNo = @tsbEstimateNo OR @tsbEstimateNo IS NULL)
AND (A.tsbDecideNo = @tsbDecideNo OR @tsbDecideNo IS NULL)
AND (A.tsbApplySeq = @tsbApplySeq OR @tsbApplySeq IS NULL)
AND (A.tsbApplyNoEst = @tsbApplyNoEst OR @tsbApplyNoEst IS NULL)
AND (A.tsbApplyNoPre = @tsbApplyNoPre OR @tsbApplyNoPre IS NULL)
AND (A.tsbPrePayYear = @tsbPrePayYear OR @tsbPrePayYear IS NULL)
AND (A.tsbDecideSeqPre = @tsbDecideSeqPre OR @tsbDecideSeqPre IS NULL);";

            #endregion

            #region 主檔新增(如果已經存在就更新金額)
            // This test runs after the detail insert, so the re-total includes the new detail: a
            // header with a 300 detail that receives a 200 offset becomes 500. A new header
            // instead takes A.tsbPreMoney, with its dates, unit and approval fields from
            // dbo.tsbPay, and acpPayNoPrv set to the pay number @acpPayNo1. The header SELECT
            // joins the pay row on the header key only, without apply or decide sequence, and TOP
            // 1 limits it to one header.
            sql += @"
--[2]判斷主檔是否存在，不在才新增不然就更新轉正金額
declare @tmpHaveactPay1 int;
set @tmpHaveactPay1=0;
if
(
Select Count(*) From actpay1
where  
acmYear=  @tsbYear  
AND acmNo = @tsbApplyNoPre    --tsbapplNo 改tsbapplyNopre
AND acpPayYear = @tsbPrePayYear 
AND acpPayNo = @acpPayNo  --預撥
AND acpPayNo1 = @acpPayNo1  --核銷
AND acpPayYear1= @tsbPayYear  
) >0
begin
set  @tmpHaveactPay1=1;
declare @acpMoney  money =0;

set @acpMoney  = (

select sum(ap.acvMoney) from  actPayVisa1 ap
where
acmYear =  @tsbyear
AND acmNo  =  @tsbApplyNoPre   --tsbapplNo 改tsbapplyNopre
AND acpPayYear =@tsbPrePayYear
AND acpPayNo =  @acpPayNo
AND acvNo       = @tsbApplySeq
AND acmNo1     =@tsbDecideSeq
AND acvNo1        =1
AND acmNo2       =@tsbDecideSeq
AND acvNo2           =1
AND acvSubNo       =  1  --報支科目明細分支號
AND acpPayNo1      = @acpPayNo1
--AND acvSubNo1     可能有多筆
)

--------修改主檔
Update  dbo.actPay1  set
acpMoney   =   @acpMoney   --i.tsbPreMoney

where  1=1
AND dbo.actPay1.acmYear       =  @tsbyear
AND dbo.actPay1.acmNo         =  @tsbApplyNoPre    --tsbapplyNo 改 tsbapplyNopre
AND dbo.actPay1.acpPayYear    =  @tsbPrePayYear
AND dbo.actPay1.acpPayNo      =  @acpPayNo
AND dbo.actPay1.acpPayNo1     =  @acpPayNo1
AND dbo.actPay1.acpPayYear1   =  @tsbPayYear


------------
end

else
--新增主檔
INSERT INTO dbo.actPay1
(

acmYear
,acmNo
,acpPayYear
,acpPayNo
,acpPayNo1
,acpPayYear1
-------Key
,acpPayMonth
,acpPayDay
,acmDate     --  acmYear+ acpPayMonth+acpPayDay
,acpMarkDate
--??acpTeaCode
,acpMarkUnitNo
,acpMoney
,acpMemo
--,acpGroupNo
,acpCreateDTime
,acpCreateUser
,acpModifyDTime
,acpModifyUser
,acpPassFlag
,acpPassDate
,acpPassDTime
,acpPassUser
,acpPayNoPrv    --合併報支使用
--?,acpUnitPassFlag
--?,acpUnitPassDTime
--?,acpUnitPassUser
--?,acpUnitPassDate
,acmNo1


)

SELECT   top 1

A.tsbYear
,A.tsbApplyNoPre
,A.tsbPrePayYear
,@acpPayNo                            -- (i.tsbPrePayNo   +10000)  --預撥從10000開始
,@acpPayNo1                            --(i.tsbPayNo      +20000)  --核銷從20000開始
,A.tsbPayYear
---
,Month(tp.tsbMarkDate)
,Day(tp.tsbMarkDate)
,CONVERT( DATETIME, CONVERT(VARCHAR (10), tp.tsbMarkDate, 111), 111 )
,tp.tsbMarkDate
--??acpTeaCode
,tp.tsbMarkUnitNo
---
,A.tsbPreMoney  --沖抵金額
,tp.tsbMemo   --''From 基金預算系統''  (acpMemo)
--,??acpGroupNo
,tp.tsbCreateDTime
,tp.tsbCreateUser
,tp.tsbModifyDTime
,tp.tsbModifyUser
,tp.tsbPassFlag
,CONVERT( DATETIME, CONVERT(VARCHAR (10), tp.tsbPassDTime, 111), 111 )    --tp.tsbPassDTime
,tp.tsbPassDTime
,tp.tsbPassUser
--?,acpUnitPassFlag
--?,acpUnitPassDTime
--?,acpUnitPassUser
--?,acpUnitPassDate
,@acpPayNo1     --合併報支使用(使用核銷號來當KEY)
,A.tsbDecideSeq   --一定要加不然介面秀不出來

FROM   tsbPayoffSet  A  inner join  dbo.tsbPay as tp

on   A.tsbYear= tp.tsbYear
AND  A.tsbApplyNoPre =  tp.tsbApplyNo          --i.tsbApplyNo 改 i.tsbApplyNoPre
AND  A.tsbDecideNo= tp.tsbDecideNo
AND  A.tsbPayYear =tp.tsbPayYear
AND  A.tsbPayNo= tp.tsbPayNo 

 WHERE 1 = 1

AND (A.tsbDecideSeq = @tsbDecideSeq OR @tsbDecideSeq IS NULL)
AND (A.tsbPayYear = @tsbPayYear OR @tsbPayYear IS NULL)
AND (A.tsbApplySeqEst = @tsbApplySeqEst OR @tsbApplySeqEst IS NULL)
AND (A.tsbApplyNo = @tsbApplyNo OR @tsbApplyNo IS NULL)
AND (A.tsbApplySeqPre = @tsbApplySeqPre OR @tsbApplySeqPre IS NULL)
AND (A.tsbPrePayNo = @tsbPrePayNo OR @tsbPrePayNo IS NULL)
AND (A.tsbYear = @tsbYear OR @tsbYear IS NULL)
AND (A.tsbDecideSeqEst = @tsbDecideSeqEst OR @tsbDecideSeqEst IS NULL)
AND (A.tsbPayNo = @tsbPayNo OR @tsbPayNo IS NULL)
AND (A.tsbEstimateNo = @tsbEstimateNo OR @tsbEstimateNo IS NULL)
AND (A.tsbDecideNo = @tsbDecideNo OR @tsbDecideNo IS NULL)
AND (A.tsbApplySeq = @tsbApplySeq OR @tsbApplySeq IS NULL)
AND (A.tsbApplyNoEst = @tsbApplyNoEst OR @tsbApplyNoEst IS NULL)
AND (A.tsbApplyNoPre = @tsbApplyNoPre OR @tsbApplyNoPre IS NULL)
AND (A.tsbPrePayYear = @tsbPrePayYear OR @tsbPrePayYear IS NULL)
AND (A.tsbDecideSeqPre = @tsbDecideSeqPre OR @tsbDecideSeqPre IS NULL) ;";

            #endregion

            // The list only carries the array into the call.
            List<SqlParameter> SqlParamList = new List<SqlParameter>();

            // A null in any of these properties disables the matching optional filter in both
            // statements; it never matches rows whose column is NULL.
            SqlParameter[] sqlParam = new SqlParameter[]{

                    new SqlParameter( "@tsbYear" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbYear) ) ,
                    new SqlParameter( "@tsbApplyNo" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbApplyNo) ) ,
                    new SqlParameter( "@tsbDecideNo" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbDecideNo) ) ,
                    new SqlParameter( "@tsbPayYear" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbPayYear) ) ,
                    new SqlParameter( "@tsbPayNo" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbPayNo) ) ,

                    new SqlParameter( "@tsbApplySeq" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbApplySeq) ) ,
                    new SqlParameter( "@tsbDecideSeq" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbDecideSeq) ) ,
                    new SqlParameter( "@tsbEstimateNo" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbEstimateNo) ) ,
                    new SqlParameter( "@tsbPrePayNo" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbPrePayNo) ) ,
                    new SqlParameter( "@tsbPrePayYear" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbPrePayYear) ) ,

                    new SqlParameter( "@tsbPayeeNo" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbPayeeNo) ) ,
                    new SqlParameter( "@tsbPayeeName" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbPayeeName) ) ,
                    new SqlParameter( "@tsbPlanCode" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbPlanCode) ) ,
                    new SqlParameter( "@tsbOutlayYear" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbOutlayYear) ) ,
                    new SqlParameter( "@tsbOutlayCode" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbOutlayCode) ) ,

                    new SqlParameter( "@tsbBgtSourceCode" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbBgtSourceCode) ) ,
                    new SqlParameter( "@tsbAccKind" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbAccKind) ) ,
                    new SqlParameter( "@tsbBizCode" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbBizCode) ) ,
                    new SqlParameter( "@tsbEstimateMoney" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbEstimateMoney) ) ,
                    new SqlParameter( "@tsbPreMoney" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbPreMoney) ) ,

                    new SqlParameter( "@tsbApplyNoEst" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbApplyNoEst) ) ,
                    new SqlParameter( "@tsbApplySeqEst" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbApplySeqEst) ) ,
                    new SqlParameter( "@tsbDecideNoEst" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbDecideNoEst) ) ,
                    new SqlParameter( "@tsbDecideSeqEst" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbDecideSeqEst) ) ,
                    new SqlParameter( "@tsbApplyNoPre" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbApplyNoPre) ) ,

                    new SqlParameter( "@tsbApplySeqPre" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbApplySeqPre) ) ,
                    new SqlParameter( "@tsbDecideNoPre" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbDecideNoPre) ) ,
                    new SqlParameter( "@tsbDecideSeqPre" , DBNullValueorStringIfNotNull(tmptsbPayOffsetDTO.tsbDecideSeqPre) )
            
            };

            // Binding is by name, so the order of entries does not matter.
            SqlParamList.AddRange(sqlParam);

            // The lookups, the detail insert and the header insert-or-update share one batch, so
            // the variables declared at the top are visible to the header statement.
            sql.SelectQueryData(SqlParamList.ToArray());


        }


        /// <summary>
        /// 值為 null 時轉換為 DBNull.Value，否則傳回原值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static object DBNullValueorStringIfNotNull(object value) {
            // A null becomes DBNull.Value, which SqlParameter sends as SQL NULL; a SqlParameter
            // whose Value is null is not sent at all. Any other value is returned unchanged as
            // object, so the parameter type is inferred from the runtime type: an int gives an int
            // parameter, and a nullable with a value gives its underlying type.
            return (value == null) ? System.DBNull.Value : value;
        }


        /// <summary>
        /// 更新核定、預撥、核銷、估驗、沖抵五個檔案的用途別代碼
        /// </summary>
        public static void Update_OutlayCode(
            string tsbOutlayCode,
            int tsbYear,
            int tsbApplyNo,
            int tsbApplySeq,
            int tsbDecideNo,
            int tsbDecideSeq
            ) {
            // Sets one outlay code on the decision detail and on the prepay, pay, estimate and
            // offset rows that share its year, apply number, apply sequence, decide number and
            // decide sequence. tsbOutlayCode goes into its SqlParameter directly, without
            // DBNullValueorStringIfNotNull, so callers pass a non-null code.
            string sql = "";

            #region #dDecideDtl where條件只有5種
            // The decision detail is limited by TOP(1); every current-year prepay, pay, estimate
            // and offset row under these five keys gets the new code. A row that doesn't match
            // changes nothing and raises no error.
            sql += @"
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

            // tsbPrePayYear = @tsbYear leaves rows prepaid in another year, such as
            // carried-forward ones, on their old code: for year 105, a prepay row with
            // tsbPrePayYear 106 is left alone.
            sql += @"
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
--AND tsbPrePayNo=@tsbPrePayNo 
;";
            // Pay rows are limited the same way, through tsbPayYear, so a pay made in another year
            // keeps its code.
            sql += @"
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
--AND tsbPayNo=@tsbPayNo
;";

            // Estimates are filtered by the five keys only, so every estimate under them changes,
            // whatever its estimate number.
            sql += @"
   UPDATE   tsbEstimate 
SET 
   tsbOutlayCode=@tsbOutlayCode
where    1 =1      

AND tsbYear=@tsbYear
AND tsbApplyNo=@tsbApplyNo
AND tsbApplySeq=@tsbApplySeq
AND tsbDecideNo=@tsbDecideNo
AND tsbDecideSeq=@tsbDecideSeq 
--AND tsbEstimateNo=@tsbEstimateNo 
;";
            // Offsets are limited by tsbPayYear like the pay rows, and prepay number and year are
            // not filtered. An offset against a prior-year prepay therefore still changes when its
            // pay is in @tsbYear.
            sql += @"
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
            #endregion


            // Only the code and the five keys are supplied, and these are the only names the five
            // statements use.
            SqlParameter[] sqlParam = new SqlParameter[]{


                  new SqlParameter("@tsbOutlayCode" , tsbOutlayCode  ) , 

                  new SqlParameter("@tsbYear" , tsbYear  ) ,
                  new SqlParameter("@tsbApplyNo" , tsbApplyNo  ) ,
                  new SqlParameter("@tsbApplySeq" , tsbApplySeq  ) ,
                  new SqlParameter("@tsbDecideNo" , tsbDecideNo  ) ,
                  new SqlParameter("@tsbDecideSeq" , tsbDecideSeq ) 



                };


            // The five UPDATEs run in one batch; each touches a different table, so their order
            // does not change the result.
            sql.SelectQueryData(sqlParam);


        }

    }    // ( end public static class BudgetSqlCommands )


}
