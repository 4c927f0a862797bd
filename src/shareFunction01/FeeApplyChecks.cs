/*
 * Checks the money recorded for one application against its approvals, advances and settlements,
 * and reports each mismatch as text. ChekALL loads every joined row for one application in a
 * single query and groups away the repeats that the joins create. It then compares header totals
 * with detail totals at each stage, approved amounts with applied ones, and advanced and settled
 * amounts with approved ones. Last, it checks that outlay codes share the approval code's first
 * two characters. CheckTsbFinalKind tests one approval detail for advances not yet offset or
 * returned, and the two get_ methods sum returned money for one approval detail. Each method runs
 * its own query and shares no state, so calls need no order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using ToolsFun;
using MyLibrary;

namespace shareFunction01
{
    /// <summary>
    /// Holds no fields: every method builds its own parameters, runs its own query and keeps
    /// nothing between calls.
    /// </summary>
    public static class FeeApplyChecks
    {
        //檢查所有核銷是否完成。
        public class cekckItem
        {
            //會簽 預撥 實支
            //BDtsbMoney會簽單號明細 = 核定單號會簽明細
            //會簽明細 = 會簽檔 or 申請檔 or 交際費 的 明細
            //會簽明細 = 核定A,預撥B,核銷C
            //會簽明細 = 核定A,預撥B
            public int? AtsbYear { get; set; }        //  申請檔年度'    
            /// <summary>
            /// Each property prefix matches a SQL alias in ChekALL: A is the application header, AD
            /// its detail, B the approval header, BD its detail, P the advance header, PD its
            /// detail, C the settlement header and CD its detail. Columns from a LEFT JOIN that
            /// found no row come back null, so every number here is nullable.
            /// </summary>
            public string AtsbApplyWordNum { get; set; }
            public string AtsbPlanCode { get; set; }
            public string AtsbTrustSubsidyName { get; set; }

            public int? AtsbBgtYear { get; set; }
            public decimal? AtsbMoney { get; set; }
            /// <summary>
            /// Approval details join to the application detail through this sequence. Advance and
            /// settlement details then join to the approval detail through the same sequence
            /// together with the decide sequence.
            /// </summary>
            public int? ADtsbApplySeq { get; set; }   //  申請檔會簽明細' '也是假的申請明細檔
            public string ADtsbOutlayCode { get; set; }
            public decimal? ADtsbMoney { get; set; }
            public decimal? ADtsbMoney1 { get; set; } 
            public int? BtsbYear { get; set; }    // '核定檔年度    
            public int? BtsbApplyNo { get; set; }    // '核定檔會簽單號
            public int? BtsbDecideNo { get; set; }    // '核定檔核定單號
            public decimal? BtsbMoney { get; set; } //'核定金額
            public string BtsbDecideFlag { get; set; }
            public int? BDtsbApplySeq { get; set; }   // '核定明細檔會簽明細    
            public int? BDtsbDecideSeq { get; set; } //核定明細檔序號                        
            public decimal? BDtsbMoney { get; set; } //核定明細檔金額
            public decimal? BDtsbMoney1 { get; set; } //核定明細檔金額 
            public string BDtsbOutlayCode { get; set; }        // '用途別            

            /// <summary>
            /// P-prefixed values come from tsbPrePay and its detail table. They are null on rows
            /// where no advance joined to the approval detail.
            /// </summary>
            public int? PtsbYear { get; set; }      //'預撥檔年度    
            public int? PtsbApplyNo { get; set; }   //'預撥檔會簽單號
            public int? PtsbDecideNo { get; set; }  // '預撥檔核定單號
            public int? PtsbPrePayYear { get; set; }// '預撥檔預撥年度    
            public int? PtsbPrePayNo { get; set; }   //'預撥檔預撥號
            public decimal? PtsbMoney { get; set; } //'預撥檔金額

            public int? PDtsbApplySeq { get; set; }     //'預撥明細檔會簽明細    
            /// <summary>
            /// Together with PDtsbApplySeq this names the approval detail an advance detail draws
            /// on. The advance checks in ChekALL look up approved amounts by this pair.
            /// </summary>
            public int? PDtsbDecideSeq { get; set; }     //'預撥明細檔核定明細   
            public decimal? PDtsbMoney { get; set; } //'預撥明細檔金額   
            public string PDtsbOutlayCode { get; set; }        // '用途別  
            /// <summary>
            /// C-prefixed values come from tsbPay and its detail table. They are null on rows where
            /// no settlement joined to the approval detail.
            /// </summary>
            public int? CtsbYear { get; set; }      //核銷檔年度'
            public int? CtsbApplyNo { get; set; }   //核銷檔會簽單號
            public int? CtsbDecideNo { get; set; }  //核銷檔核定單號
            public int? CtsbPayYear { get; set; }   //核銷檔核銷年度'
            public int? CtsbPayNo { get; set; }   //核銷檔核銷號 

            public decimal? CtsbMoney { get; set; }      //'核銷檔核銷金額
            /// <summary>
            /// With CDtsbDecideSeq this pair names the approval detail a settlement detail draws
            /// on. The settlement checks sum by the pair across every settlement number.
            /// </summary>
            public int? CDtsbApplySeq { get; set; } //'核銷明細檔會簽明細
            public int? CDtsbDecideSeq { get; set; } //'核銷明細檔核定明細
            public decimal? CDtsbMoney { get; set; } //'核銷明細檔核銷金額
            public string CDtsbOutlayCode { get; set; }        // '用途別  
            public decimal? CDtsbFee { get; set; }      //'核銷明細檔核銷金額  
            public decimal? CDtsbPreMoney { get; set; }  //'核銷明細檔預撥沖銷金額
            /// <summary>
            /// Summed per approval detail in ChekALL and added to the advanced amount, then tested
            /// against the approved amount.
            /// </summary>
            public decimal? CDtsbCash { get; set; }
        }


        /// <summary>
        /// Returns an empty string when the application has no rows or every check passes.
        /// Otherwise it returns messages, each ending in Environment.NewLine, in the order the
        /// checks run below. The money checks keep going after a failure, so one call reports all
        /// of them. The outlay-code check is different: it returns at its first mismatch.
        /// </summary>
        public static string ChekALL(int tsbYear, int tsbApplyNo)
        {

            string resultMsg = "";

            // The LEFT JOIN header LEFT JOIN detail ON ... ON form joins each header to its detail
            // table first, then attaches the pair as a whole. This lets the outer ON also require
            // the detail to carry the approval detail's application sequence and, for advances and
            // settlements, its decide sequence. The result has one row per combination of
            // application detail, approval detail, advance detail and settlement detail, so
            // amounts repeat across rows. Example: one application detail approved once, with two
            // advances and three settlements, gives six rows.
            string sqcmd = @"

--Declare @tsbYear As Int
--Set @tsbYear = 105
--Declare @tsbApplyNo As Int
--Set @tsbApplyNo = 92

SELECT 
 --
A.tsbYear AS AtsbYear,
A.tsbApplyWordNum AS AtsbApplyWordNum,
A.tsbPlanCode AS AtsbPlanCode,
A.tsbTrustSubsidyName AS AtsbTrustSubsidyName,
A.tsbBgtYear as AtsbBgtYear,
A.tsbMoney  as AtsbMoney, 
--
AD.tsbApplySeq as ADtsbApplySeq,
AD.tsbOutlayCode as ADtsbOutlayCode,
AD.tsbMoney as ADtsbMoney,
convert(money , AD.tsbMoney1) as ADtsbMoney1,


B.tsbYear AS BtsbYear,
B.tsbApplyNo AS BtsbApplyNo,
B.tsbDecideNo AS BtsbDecideNo,
B.tsbMoney AS BtsbMoney,
B.tsbDecideFlag AS BtsbDecideFlag,
BD.tsbApplySeq as BDtsbApplySeq,
BD.tsbDecideSeq as  BDtsbDecideSeq,
BD.tsbMoney as  BDtsbMoney ,
BD.tsbMoney1 as BDtsbMoney1,
BD.tsbOutlayCode as  BDtsbOutlayCode,

P.tsbYear AS PtsbYear,
P.tsbApplyNo AS PtsbApplyNo,
P.tsbDecideNo AS PtsbDecideNo,
P.tsbPrePayYear AS PtsbPrePayYear,
P.tsbPrePayNo AS PtsbPrePayNo,
P.tsbMoney AS  PtsbMoney,

PD.tsbApplySeq as PDtsbApplySeq,
PD.tsbDecideSeq as PDtsbDecideSeq,
PD.tsbMoney as PDtsbMoney,
PD.tsbOutlayCode as  PDtsbOutlayCode,

C.tsbYear               as       CtsbYear,
C.tsbApplyNo            as       CtsbApplyNo,
C.tsbDecideNo           as       CtsbDecideNo,
C.tsbPayYear            as       CtsbPayYear,
C.tsbPayNo             as       CtsbPayNo,
convert(money ,C.tsbMoney  )           as       CtsbMoney,


CD.tsbApplySeq as CDtsbApplySeq,
CD.tsbDecideSeq as CDtsbDecideSeq,
CD.tsbMoney as CDtsbMoney,
CD.tsbOutlayCode as CDtsbOutlayCode,
CD.tsbFee as CDtsbFee,
CD.tsbPreMoney as CDtsbPreMoney,
CD.tsbCash as CDtsbCash

FROM

dbo.tsbApply AS A
Left JOIN  tsbApplyDtl AD on A.tsbYear= AD.tsbYear AND A.tsbApplyNo = AD.tsbApplyNo



Left JOIN 
dbo.tsbDecide AS B --ON A.tsbYear = B.tsbYear AND A.tsbApplyNo = B.tsbApplyNo --mdf1_del
Left JOIN tsbDecideDtl as BD
 ON B.tsbYear = BD.tsbYear 
AND B.tsbApplyNo= BD.tsbApplyNo 
AND B.tsbDecideNo=BD.tsbDecideNo
ON A.tsbYear = B.tsbYear AND A.tsbApplyNo = B.tsbApplyNo --mdf1_add
AND BD.tsbApplySeq=AD.tsbApplySeq

                  


LEFT JOIN tsbPrePay as P --ON B.tsbYear = P.tsbYear AND B.tsbApplyNo=P.tsbApplyNo AND B.tsbDecideNo = P.tsbDecideNo --mdf2_del
LEFT JOIN tsbPrePayDtl as PD 
ON  P.tsbYear = PD.tsbYear 
AND P.tsbApplyNo=PD.tsbApplyNo 
AND P.tsbDecideNo = PD.tsbDecideNo
AND P.tsbPrePayYear =PD.tsbPrePayYear 
AND P.tsbPrePayNo =PD.tsbPrePayNo
ON B.tsbYear = P.tsbYear AND B.tsbApplyNo=P.tsbApplyNo AND B.tsbDecideNo = P.tsbDecideNo --mdf2_add
AND BD.tsbDecideSeq =PD.tsbDecideSeq
AND BD.tsbApplySeq =PD.tsbApplySeq



Left JOIN dbo.tsbPay AS C --ON B.tsbYear = C.tsbYear AND B.tsbApplyNo = C.tsbApplyNo AND B.tsbDecideNo = C.tsbDecideNo --mdf3_del
LEFT JOIN dbo.tsbPayDtl AS CD 

ON  C.tsbYear = CD.tsbYear 
AND C.tsbApplyNo = CD.tsbApplyNo 
AND C.tsbDecideNo = CD.tsbDecideNo 
AND C.tsbPayYear = CD.tsbPayYear 
AND C.tsbPayNo = CD.tsbPayNo
ON B.tsbYear = C.tsbYear AND B.tsbApplyNo = C.tsbApplyNo AND B.tsbDecideNo = C.tsbDecideNo --mdf3_add
AND BD.tsbDecideSeq =CD.tsbDecideSeq
AND BD.tsbApplySeq =CD.tsbApplySeq


where
A.tsbYear =@tsbYear and A.tsbApplyNo=@tsbApplyNo ";

            resultMsg = "";

            #region sql cmd.


            DBAccessDapper db = new DBAccessDapper();
            List<SqlParameter> dbParams = new List<SqlParameter>();


            dbParams.Add(new SqlParameter("tsbYear", tsbYear));
            dbParams.Add(new SqlParameter("tsbApplyNo", tsbApplyNo));
            #endregion

            // The column aliases in the SQL equal the cekckItem property names, so each result row
            // fills one cekckItem.
            IEnumerable<cekckItem> loDb = db.getDataList<cekckItem>(sqcmd, null, null, dbParams, 0);



            // An application with no rows returns the same empty string as one that passes every
            // check.
            if (loDb.Count() == 0)
            {
                resultMsg = "";
                return resultMsg;
            }


            List<cekckItem> lolistData = new List<cekckItem>();

            // Every check below enumerates these rows again, and holding them in a list keeps all
            // checks on the same rows.
            lolistData = loDb.ToList();
            var loData = lolistData;


            ///看2階層
            //會簽明細
            var lotsbApplyDtl = loData.Select(x => new
            {
                x.AtsbYear,
                x.AtsbMoney
            }).GroupBy(x => new
            {
                x.AtsbYear,
                x.AtsbMoney
            }, (key, g) => new
            {
                Money = key.AtsbMoney

            }).ToList();


            // Holds one entry per application detail, keyed by sequence and amount, because the
            // join repeats each detail once per approval, advance and settlement combination. The
            // header list above is built the same way and holds one entry, since the WHERE clause
            // selects a single year and application number.
            var lotsbApplyDtl1 = loData.Select(x => new
            {
                x.AtsbYear,
                x.ADtsbApplySeq,
                x.ADtsbMoney
            }).GroupBy(x => new
            {
                x.AtsbYear,
                x.ADtsbApplySeq,
                x.ADtsbMoney
            }, (key, g) => new
            {
                tsbApplySeq = key.ADtsbApplySeq,
                Money = key.ADtsbMoney

            }).ToList();



            // FirstOrDefault has an entry here because loDb had at least one row. Example: header
            // 1000 with details 600 and 400 gives 1000 on both sides and no message. Details 600
            // and 300 give 900 and add the message.
            decimal tsbMoney = DBConver.ToDecimal(lotsbApplyDtl.FirstOrDefault().Money);
            decimal tsbMoney1 = DBConver.ToDecimal(lotsbApplyDtl1.Sum(X => X.Money));
            if (tsbMoney != tsbMoney1)
            {
                resultMsg += "會簽明細加總金額不等於會簽總額" + Environment.NewLine;
            }
             



            // BtsbDecideNo > 0 drops rows with no approval, where the column is null and the
            // lifted comparison is false. An application with nothing approved therefore gets zero
            // for both approval totals.
            var lotsbDecideDtl = loData.Where(x => x.BtsbDecideNo > 0)
                                .Select(x => new
                                {
                                    x.BtsbYear,
                                    x.BtsbApplyNo,
                                    x.BtsbDecideNo,
                                    x.BtsbMoney
                                }).GroupBy(x => new
                                {
                                    x.BtsbYear,
                                    x.BtsbApplyNo,
                                    x.BtsbDecideNo,
                                    x.BtsbMoney
                                }, (key, g) => new
                                {
                                    Money = key.BtsbMoney

                                }).ToList();

            // One entry per approval detail, keyed by the header numbers and both sequences, so a
            // detail repeated by advance and settlement rows is counted once. Later checks look up
            // approved amounts in this list.
            var lotsbDecideDtl1 = loData.Where(x => x.BtsbDecideNo > 0)
                               .Select(x => new
                               {
                                   x.BtsbYear,
                                   x.BtsbApplyNo,
                                   x.BtsbDecideNo,
                                   x.BDtsbApplySeq,
                                   x.BDtsbDecideSeq,
                                   x.BDtsbMoney
                               }).GroupBy(x => new
                               {
                                   x.BtsbYear,
                                   x.BtsbApplyNo,
                                   x.BtsbDecideNo,
                                   x.BDtsbApplySeq,
                                   x.BDtsbDecideSeq,
                                   x.BDtsbMoney
                               }, (key, g) => new
                               {
                                   BtsbDecideYear = key.BtsbYear,
                                   BtsbApplyNo = key.BtsbApplyNo,
                                   BtsbDecideNo = key.BtsbDecideNo,
                                   BDtsbApplySeq = key.BDtsbApplySeq,
                                   BDtsbDecideSeq = key.BDtsbDecideSeq,
                                   Money = key.BDtsbMoney

                               }).ToList();



            // Example: approvals 1 and 2 of 700 and 300 give 1000. Details of 400, 300 and 300
            // also give 1000, so the check passes.
            decimal tsbDecideMoney = DBConver.ToDecimal(lotsbDecideDtl.Sum(x => x.Money));
            decimal tsbDecideDtlMoney = DBConver.ToDecimal(lotsbDecideDtl1.Sum(x => x.Money));

            if (tsbDecideMoney != tsbDecideDtlMoney)
            {
                resultMsg += "核定明細加總金額不等於核定總額。" + Environment.NewLine;
            }

            //不分核定單號
            foreach (var tmpinfo in lotsbApplyDtl1)
            {
                decimal TotalMoney = DBConver.ToDecimal(tmpinfo.Money);
                // Approved amounts for one application sequence are summed across every approval
                // number. Example: sequence 1 applied for 600 and approved 400 under approval 1
                // and 300 under approval 2 gives 700 > 600, so the two-line message is added.
                decimal DecideMoney = DBConver.ToDecimal(lotsbDecideDtl1.Where(x => x.BDtsbApplySeq == tmpinfo.tsbApplySeq).Sum(x => x.Money));
                if (TotalMoney < DecideMoney)
                {
                    resultMsg += "====== 核定檢查(核定明細檔金額 VS 會簽名細檔金額) ======" + Environment.NewLine;
                    resultMsg += "會簽明細號【" + tmpinfo.tsbApplySeq + "】之核定金額為：" + DBConver.ToMoney(DecideMoney.ToString()) + "元，不得大於會簽金額：" + DBConver.ToMoney(TotalMoney.ToString()) + "元" + Environment.NewLine;

                }

            }

            //prepay
            //預撥明細
            var lotsbPrePayDtl = loData.Select(x => new
            {
                x.PtsbYear,
                x.PtsbApplyNo,
                x.PtsbDecideNo,
                x.PtsbPrePayNo,
                x.PtsbPrePayYear,
                x.PtsbMoney
            }).GroupBy(x => new
            {
                x.PtsbYear,
                x.PtsbApplyNo,
                x.PtsbDecideNo,
                x.PtsbPrePayNo,
                x.PtsbPrePayYear,
                x.PtsbMoney
            }, (key, g) => new
            {

                key.PtsbYear,
                key.PtsbApplyNo,
                key.PtsbDecideNo,
                key.PtsbPrePayNo,
                key.PtsbPrePayYear,
                Money = key.PtsbMoney

            }).ToList();


            // Unlike the approval lists, these advance lists are not filtered. Rows without an
            // advance give a group whose keys and Money are all null, and Sum skips null amounts,
            // so such rows add nothing to either total.
            var lotsbPrePayDtl1 = loData.Select(x => new
            {
                x.PtsbYear,
                x.PtsbApplyNo,
                x.PtsbDecideNo,
                x.PtsbPrePayNo,
                x.PtsbPrePayYear,
                x.PDtsbApplySeq,
                x.PDtsbDecideSeq,
                x.PDtsbMoney
            }).GroupBy(x => new
            {
                x.PtsbYear,
                x.PtsbApplyNo,
                x.PtsbDecideNo,
                x.PtsbPrePayNo,
                x.PtsbPrePayYear,
                x.PDtsbApplySeq,
                x.PDtsbDecideSeq,
                x.PDtsbMoney
            }, (key, g) => new
            {

                key.PtsbYear,
                key.PtsbApplyNo,
                key.PtsbDecideNo,
                key.PtsbPrePayNo,
                key.PtsbPrePayYear,
                key.PDtsbApplySeq,
                key.PDtsbDecideSeq,
                Money = key.PDtsbMoney

            }).ToList();



            //prepay
            decimal tsbPrePayMoney = DBConver.ToDecimal(lotsbPrePayDtl.Sum(x => x.Money));
            decimal tsbPrePayDtlMoney = DBConver.ToDecimal(lotsbPrePayDtl1.Sum(x => x.Money));


            if (tsbPrePayMoney != tsbPrePayDtlMoney)
            {
                resultMsg += "預撥明細加總金額不等於預撥總額。" + Environment.NewLine;
            }


            // Matches details to their header by the header's approval number, advance year and
            // advance number, so headers that share a PrePayNo keep their details apart.
            foreach (var tmpinfo in lotsbPrePayDtl)
            {
                decimal PrePayMoney = DBConver.ToDecimal(tmpinfo.Money);
                // Nullable equality treats two nulls as equal, so the all-null group from rows
                // with no advance meets only the all-null detail group.
                decimal PrePayDtlMoney = DBConver.ToDecimal(lotsbPrePayDtl1.Where(x => x.PtsbPrePayNo == tmpinfo.PtsbPrePayNo
                                                                                     && x.PtsbPrePayYear == tmpinfo.PtsbPrePayYear
                                                                                     && x.PtsbDecideNo == tmpinfo.PtsbDecideNo).Sum(x => x.Money));

                if (PrePayMoney != PrePayDtlMoney)
                {
                    // The message names only the advance number, so failing headers that share a
                    // PrePayNo under different approvals or years give identical-looking lines.
                    resultMsg += "預撥號【" + tmpinfo.PtsbPrePayNo + "】之預撥明細加總金額不等於該預撥總額。" + Environment.NewLine;
                }

            }
            
            //預撥檢查
            var logPrePayDtlMoney = new List<string>();
             
            foreach (var tmpinfo in lotsbPrePayDtl1)
            {
                // PayDtlMoney here holds the approved amount of the approval detail named by this
                // advance detail's two sequences, summed across approval numbers. PrePayDtlMoney
                // sums every advance detail with the same pair across all advance numbers.
                decimal PayDtlMoney = DBConver.ToDecimal(lotsbDecideDtl1.Where(x => x.BDtsbApplySeq == tmpinfo.PDtsbApplySeq && x.BDtsbDecideSeq == tmpinfo.PDtsbDecideSeq).Sum(x => x.Money));
                decimal PrePayDtlMoney = DBConver.ToDecimal(lotsbPrePayDtl1.Where(x => x.PDtsbApplySeq == tmpinfo.PDtsbApplySeq && x.PDtsbDecideSeq == tmpinfo.PDtsbDecideSeq).Sum(x => x.Money));
                // checkval is the approved amount minus all advances, so a negative value is the
                // excess advanced. Example: approved 500 with advances of 300 and 300 gives -100
                // and one message.
                var checkval = PayDtlMoney - PrePayDtlMoney;

                if (checkval < 0)
                {
                    var tmpErrorMsg = "核定明細號【" + tmpinfo.PDtsbDecideSeq + "】之核定明細金額小於預撥金額(" + DBConver.ToMoney(checkval) + ")，請減少預撥金額或提高核定金額。" + Environment.NewLine;
                    // Every advance detail of the same pair builds the same text, so the list
                    // keeps one copy. The loop below then appends the kept messages in first-seen
                    // order.
                    if (!logPrePayDtlMoney.Contains(tmpErrorMsg))
                        logPrePayDtlMoney.Add(tmpErrorMsg);
                }
            }

            foreach (var tmpErrorMsg in logPrePayDtlMoney)
            {
                resultMsg += tmpErrorMsg;
            }


            //核銷檔與核銷明細檔！
            var lotsbPayDtl = loData.Select(x => new
            {
                x.CtsbYear,
                x.CtsbApplyNo,
                x.CtsbDecideNo,
                x.CtsbPayNo,
                x.CtsbPayYear,
                x.CtsbMoney
            }).GroupBy(x => new
            {
                x.CtsbYear,
                x.CtsbApplyNo,
                x.CtsbDecideNo,
                x.CtsbPayNo,
                x.CtsbPayYear,
                x.CtsbMoney
            }, (key, g) => new
            {

                key.CtsbYear,
                key.CtsbApplyNo,
                key.CtsbDecideNo,
                key.CtsbPayNo,
                key.CtsbPayYear,
                Money = key.CtsbMoney

            }).ToList();


            // PreMoney and Cash sit in the grouping key beside Money, so two detail rows that
            // differ only in those amounts stay as separate entries.
            var lotsbPayDtl1 = loData.Select(x => new
            {
                x.CtsbYear,
                x.CtsbApplyNo,
                x.CtsbDecideNo,
                x.CtsbPayNo,
                x.CtsbPayYear,
                x.CDtsbApplySeq,
                x.CDtsbDecideSeq,
                x.CDtsbMoney,
                x.CDtsbPreMoney,
                x.CDtsbCash
            }).GroupBy(x => new
            {
                x.CtsbYear,
                x.CtsbApplyNo,
                x.CtsbDecideNo,
                x.CtsbPayNo,
                x.CtsbPayYear,
                x.CDtsbApplySeq,
                x.CDtsbDecideSeq,
                x.CDtsbMoney,
                x.CDtsbPreMoney,
                x.CDtsbCash
            }, (key, g) => new
            {

                key.CtsbYear,
                key.CtsbApplyNo,
                key.CtsbDecideNo,
                key.CtsbPayNo,
                key.CtsbPayYear,
                key.CDtsbApplySeq,
                key.CDtsbDecideSeq,
                Money = key.CDtsbMoney,
                PreMoney = key.CDtsbPreMoney,
                Cash = key.CDtsbCash

            }).ToList();



            //pay
            decimal tsbPayDtlMoney = DBConver.ToDecimal(lotsbPayDtl.Sum(x => x.Money));
            // tsbPayDtlMoney holds the sum of settlement headers and tsbPayMoney the sum of
            // settlement details. The first check compares the two. The second compares the detail
            // sum with the approval detail total. Example: approved details of 1000 and settled
            // details of 1200 add the over-approval message.
            decimal tsbPayMoney = DBConver.ToDecimal(lotsbPayDtl1.Sum(x => x.Money));


            if (tsbPayMoney != tsbPayDtlMoney)
            {
                resultMsg += "核銷明細加總金額不等於核銷總額。" + Environment.NewLine;
            }


            if (tsbPayMoney > tsbDecideDtlMoney)
            {
                resultMsg += "核銷總金額(所有核銷號的加總) " + DBConver.ToMoney(tsbPayMoney) + "元 大於核定總金額 " + DBConver.ToMoney(tsbDecideDtlMoney) + "元" + Environment.NewLine;

            }

            //核銷檔與核銷明細檔！
            foreach (var tmpinfo in lotsbPayDtl)
            {
                decimal PayMoney = DBConver.ToDecimal(tmpinfo.Money);
                // As with advances, settlement details are matched to their header by approval
                // number, settlement year and PayNo.
                decimal PayDtlMoney = DBConver.ToDecimal(lotsbPayDtl1.Where(x => x.CtsbPayNo == tmpinfo.CtsbPayNo
                                                                              && x.CtsbPayYear == tmpinfo.CtsbPayYear
                                                                              && x.CtsbDecideNo == tmpinfo.CtsbDecideNo).Sum(x => x.Money));

                // Example: a settlement header of 900 whose details under the same approval
                // number, year and PayNo sum to 850 adds the message naming that PayNo.
                if (PayMoney != PayDtlMoney)
                {
                    resultMsg += "核銷號【" + tmpinfo.CtsbPayNo + "】之核銷明細加總金額不等於該核銷總額。" + Environment.NewLine;
                }
            }


            //核銷檢查
            foreach (var tmpinfo in lotsbPayDtl1)
            {
                // Sums every settlement of this approval detail across all settlement numbers. A
                // detail that appears on several settlements therefore gives the same block for
                // each settlement row.
                decimal DecideDtlMoney = DBConver.ToDecimal(lotsbDecideDtl1.Where(x => x.BDtsbApplySeq == tmpinfo.CDtsbApplySeq
                                                                                    && x.BDtsbDecideSeq == tmpinfo.CDtsbDecideSeq).Sum(x => x.Money));
                // Sums settled Money for the pair across every settlement number, this row
                // included. Example: approved 800, settled 500 under PayNo 1 and 400 under PayNo 2
                // gives a balance of -100 and the block.
                decimal PayDtlMoney = DBConver.ToDecimal(lotsbPayDtl1.Where(x => x.CDtsbApplySeq == tmpinfo.CDtsbApplySeq
                                                                             && x.CDtsbDecideSeq == tmpinfo.CDtsbDecideSeq).Sum(x => x.Money));

                if (DecideDtlMoney - PayDtlMoney < 0)
                {
                    string tmpErrorMsg = "---------------------------------------------------------------------------" + Environment.NewLine;
                    tmpErrorMsg += "【核銷檢查】：可用餘額 = 核定明細金額 - 已核銷金額" + Environment.NewLine;
                    tmpErrorMsg += "　核定明細號：【" + tmpinfo.CDtsbDecideSeq + "】" + Environment.NewLine;
                    tmpErrorMsg += "核定明細金額：" + DBConver.ToMoney(DecideDtlMoney) + " 元。" + Environment.NewLine;
                    tmpErrorMsg += "　已核銷金額：" + DBConver.ToMoney(PayDtlMoney) + " 元。" + Environment.NewLine;
                    tmpErrorMsg += "　　可用餘額：" + DBConver.ToMoney(DecideDtlMoney - PayDtlMoney) + " 元。" + Environment.NewLine;
                    tmpErrorMsg += "【檢查結果】：請減少核銷金額或提高核定金額。" + Environment.NewLine;
                    tmpErrorMsg += "---------------------------------------------------------------------------" + Environment.NewLine;
                    // Every settlement row of the same approval detail gives the same block, so it
                    // is shown once.
                    if (!resultMsg.Contains(tmpErrorMsg))
                        resultMsg += tmpErrorMsg;
                }


                // Advanced and cash-settled amounts are matched on year, application number,
                // approval number and both sequences. Unlike DecideDtlMoney above, they therefore
                // stay within this row's approval number.
                decimal PrePayMoneyed = DBConver.ToDecimal(lotsbPrePayDtl1.Where(x => x.PtsbYear == tmpinfo.CtsbYear
                                                                               && x.PtsbApplyNo == tmpinfo.CtsbApplyNo
                                                                               && x.PDtsbApplySeq == tmpinfo.CDtsbApplySeq
                                                                               && x.PtsbDecideNo == tmpinfo.CtsbDecideNo
                                                                               && x.PDtsbDecideSeq == tmpinfo.CDtsbDecideSeq).Sum(x => x.Money));
                decimal PayCashed = DBConver.ToDecimal(lotsbPayDtl1.Where(x => x.CtsbYear == tmpinfo.CtsbYear
                                                                            && x.CtsbApplyNo == tmpinfo.CtsbApplyNo
                                                                            && x.CDtsbApplySeq == tmpinfo.CDtsbApplySeq
                                                                            && x.CtsbDecideNo == tmpinfo.CtsbDecideNo
                                                                            && x.CDtsbDecideSeq == tmpinfo.CDtsbDecideSeq).Sum(x => x.Cash));

                // This block names the PayNo and is not deduplicated, so a failing approval detail
                // adds one block per settlement detail row. Example: approved 800, advanced 300
                // and cash 600 give 900 > 800.
                if (PayCashed + PrePayMoneyed > DecideDtlMoney)
                {
                    resultMsg += "---------------------------------------------------------------------------" + Environment.NewLine;
                    resultMsg += "   【核銷檢查】：核定明細金額 > 核定明細預撥總金額 + 核定明細報支總金額" + Environment.NewLine;
                    resultMsg += "　       核銷號：【" + tmpinfo.CtsbPayNo + "】" + Environment.NewLine;
                    resultMsg += "　   核定明細號：【" + tmpinfo.CDtsbDecideSeq + "】" + Environment.NewLine;
                    resultMsg += "   核定明細金額：" + DBConver.ToMoney(DecideDtlMoney) + " 元。" + Environment.NewLine;
                    resultMsg += "已報支金額(all)：" + DBConver.ToMoney(PayCashed) + " 元。" + Environment.NewLine;
                    resultMsg += "已預撥金額(all)：" + DBConver.ToMoney(PrePayMoneyed) + " 元。" + Environment.NewLine;
                    resultMsg += "　　   加總金額：" + DBConver.ToMoney(PayCashed + PrePayMoneyed) + " 元。" + Environment.NewLine;
                    resultMsg += "   【檢查結果】：已超過核定金額。" + Environment.NewLine;
                    resultMsg += "---------------------------------------------------------------------------" + Environment.NewLine;
                }
            }


            //用途別檢查：
            var lotsbDecideDtlFinalKind = loData.Select(x => new
            {
                x.AtsbYear,
                x.ADtsbOutlayCode,
                //核定
                x.BtsbDecideFlag,
                x.BtsbDecideNo,
                x.BDtsbApplySeq,
                x.BDtsbDecideSeq,
                x.BDtsbOutlayCode,
                //預撥
                x.PDtsbApplySeq,
                x.PDtsbDecideSeq,
                x.PDtsbOutlayCode,
                //實支
                x.CDtsbApplySeq,
                x.CDtsbDecideSeq,
                x.CDtsbOutlayCode
            }).GroupBy(x => new
            {
                x.AtsbYear,
                x.ADtsbOutlayCode,
                //核定
                x.BtsbDecideFlag,
                x.BtsbDecideNo,
                x.BDtsbApplySeq,
                x.BDtsbDecideSeq,
                x.BDtsbOutlayCode,
                //預撥
                x.PDtsbApplySeq,
                x.PDtsbDecideSeq,
                x.PDtsbOutlayCode,
                //實支
                x.CDtsbApplySeq,
                x.CDtsbDecideSeq,
                x.CDtsbOutlayCode
            }, (key, g) => new
            {

                key.AtsbYear,
                key.ADtsbOutlayCode,
                //核定
                key.BtsbDecideFlag,
                key.BtsbDecideNo,
                key.BDtsbApplySeq,
                key.BDtsbDecideSeq,
                key.BDtsbOutlayCode,
                //預撥
                key.PDtsbApplySeq,
                key.PDtsbDecideSeq,
                key.PDtsbOutlayCode,
                //實支
                key.CDtsbApplySeq,
                key.CDtsbDecideSeq,
                key.CDtsbOutlayCode

            });


            // The grouping is deferred, so this conversion and the loop below each run it over
            // loData again. Each combination pairs an approval detail with the application,
            // advance and settlement details the SQL joined to it.
            System.Data.DataTable tabDecidetmp = DataToEntity.LinqQueryToDataTable(lotsbDecideDtlFinalKind);


            // The try covers only the outlay-code loop. The money checks above run outside it, and
            // their messages are already in resultMsg.
            try
            {

                // Only combinations that carry an approval outlay code are checked. Substring(0,
                // 2) needs that code to be at least two characters. A shorter code throws, and the
                // catch ends the check with the messages gathered so far.
                foreach (var tmpinfo in lotsbDecideDtlFinalKind)
                {
                    //核定明細號BDtsbDecideSeq 核定回復明細號BDtsbApplySeq
                    if (string.IsNullOrEmpty(tmpinfo.BDtsbOutlayCode)) continue;

                    //核定
                    string BDecideOutlayCode = tmpinfo.BDtsbOutlayCode.Substring(0, 2);
                    //申請
                    string AApplyOutlayCode = tmpinfo.ADtsbOutlayCode;
                    //預撥
                    string PPrePayOutlayCode = tmpinfo.PDtsbOutlayCode;
                    //實支
                    string CPayOutlayCode = tmpinfo.CDtsbOutlayCode;

                    //申請
                    if (!string.IsNullOrEmpty(AApplyOutlayCode))
                    {
                        // Example: approval code 2103 gives prefix 21, so an application code of
                        // 2105 passes and 2201 adds the message. The method returns at the first
                        // mismatch, so later combinations and stages are not examined.
                        if (!AApplyOutlayCode.StartsWith(BDecideOutlayCode))
                        {
                            resultMsg += "會簽明細號【" + tmpinfo.BDtsbApplySeq + "】 核定明細號【" + tmpinfo.BDtsbDecideSeq + "】之用途別資料與核定資料非同二級用途別。" + Environment.NewLine;
                            return resultMsg;
                        }
                    }

                    //預撥
                    if (!string.IsNullOrEmpty(PPrePayOutlayCode))
                    {
                        // The advance detail's code follows the same prefix rule, and a null or
                        // empty code is skipped.
                        if (!PPrePayOutlayCode.StartsWith(BDecideOutlayCode))
                        {
                            resultMsg += "會簽明細號【" + tmpinfo.BDtsbApplySeq + "】 核定明細號【" + tmpinfo.BDtsbDecideSeq + "】之用途別資料與核定資料非同二級用途別。" + Environment.NewLine;
                            return resultMsg;
                        }
                    }

                    //實支
                    if (!string.IsNullOrEmpty(CPayOutlayCode))
                    {
                        // The settlement detail's code follows the same prefix rule, and a null or
                        // empty code is skipped.
                        if (!CPayOutlayCode.StartsWith(BDecideOutlayCode))
                        {
                            resultMsg += "會簽明細號【" + tmpinfo.BDtsbApplySeq + "】 核定明細號【" + tmpinfo.BDtsbDecideSeq + "】之用途別資料與核定資料非同二級用途別。" + Environment.NewLine;
                            return resultMsg;
                        }

                    }


                }
            }
            catch
            {

            }



            // Reached when no outlay mismatch is found, or after the catch, carrying whatever the
            // money checks added.
            return resultMsg;
        }

        /// <summary>
        /// Returns a message when the amount advanced for one approval detail, named by all five
        /// keys, exceeds the sum offset plus returned against advances. Otherwise it returns an
        /// empty string.
        /// </summary>
        public static string CheckTsbFinalKind(int tsbYear, int tsbApplyNo, int tsbDecideNo, int tsbApplySeq, int tsbDecideSeq)
        {

            // The batch fills one row of a table variable. An INSERT of an aggregate with no GROUP
            // BY always yields a row, even when no advance detail matches, so each UPDATE filtered
            // on RowNumber = 1 finds it. Offsets match on the Pre columns where set and fall back
            // to the row's own keys through ISNULL. Returns count only rows carrying an advance
            // year. TotalPrePayMoney is the only sum not wrapped in ISNULL.
            string comdstr = @"

--NORVIREX_Merge\NORVIREX\NORVIREX\shareFunction01\fun05.cs
--declare @tsbYear int  =105
--declare @tsbApplyNo int  =2957
--declare @tsbDecideNo int  =1
--declare @tsbApplySeq int  =1
--declare @tsbDecideSeq int  =1


   declare   @TempTable   table  (
[TotalPrePayMoney][money] NULL,    --預撥金額
[TotalPayOffsetMoney][money] NULL,  --沖抵金額
[TotaltsbReceiveMoney][money] NULL,  --繳回金額
[TotaltsbDecideDtlMoney][money] NULL,  --核定金額
[TotaltsbpayDtlMoney][money] NULL,  --核銷金額
[RowNumber][smallint] Not Null 
)
INSERT  INTO @TempTable ( TotalPrePayMoney ,[RowNumber])

SELECT 
SUM(tsbMoney) as TotalPrePayMoney,1  --預撥金額
--*
 from tsbPrePayDtl
where tsbYear=@tsbYear 
and tsbApplyNo =@tsbApplyNo
and tsbDecideNo =@tsbDecideNo
--and tsbPrePayYear=@tsbPrePayYear
--and tsbPrePayNo=1
and tsbApplySeq=@tsbApplySeq
and tsbDecideSeq=@tsbDecideSeq

;
 
--select * from  @TempTable  偵錯用


 Update   @TempTable 
 set  [TotalPayOffsetMoney] = (
select 
 ISNULL(SUM(tsbPreMoney), 0)  as TotalPayOffsetMoney   --沖抵金額
--,*
from tsbPayOffset WHERE
tsbYear=@tsbYear 
and ISNULL(tsbApplyNoPre, tsbApplyNo)=@tsbApplyNo  
and ISNULL(tsbDecideNoPre,tsbDecideNo)=@tsbDecideNo
and ISNULL(tsbApplySeqPre,tsbapplyseq)=@tsbapplyseq  
and ISNULL(tsbDecideSeqPre,tsbDecideSeq) =@tsbDecideSeq
)
where [RowNumber]=1;

--select * from  @TempTable  偵錯用

Update   @TempTable 
 set  [TotaltsbReceiveMoney] = (
select 
 ISNULL(SUM(tsbReceiveMoney), 0)  as TotaltsbReceiveMoney   --預撥繳回金額
--,*
from tsbReceipt WHERE
tsbYear=@tsbYear 
--AND tsbpayYear=105
--AND tsbPrePayYear =105
and  tsbApplyNo=@tsbApplyNo  
--and ISNULL(tsbDecideNoPre,tsbDecideNo)=1
and tsbDecideNo=@tsbDecideNo
and tsbapplyseq=@tsbapplyseq 
and tsbDecideSeq =@tsbDecideSeq
and tsbPrePayYear IS NOT NULL   --只算預撥的繳回
--and tsbPrepayNo 
--and tsbPayYear
--and tsbPayNo
)
where [RowNumber]=1;

-------核定金額


Update   @TempTable 
 set  [TotaltsbDecideDtlMoney] = (
select SUM(ISNULL(tsbMoney,0)) from tsbDecideDtl
where tsbyear=@tsbyear
and tsbapplyno =@tsbApplyNo
and tsbDecideNo=@tsbDecideNo
and tsbApplyseq =@tsbApplyseq
and tsbDecideSeq =@tsbDecideSeq
)
where [RowNumber]=1;



Update   @TempTable 
 set  [TotaltsbpayDtlMoney] = (
select ISNULL(sum(tsbMoney),0) from tsbPayDtl
where tsbyear=@tsbyear
and tsbapplyno =@tsbapplyno
and tsbDecideNo=@tsbDecideNo
and tsbApplyseq =@tsbApplyseq
and tsbDecideSeq =@tsbDecideSeq
)
where [RowNumber]=1;



select * from  @TempTable

";
            List<SqlParameter> dbParams = new List<SqlParameter>();


            dbParams.Add(new SqlParameter("@tsbYear", tsbYear));
            dbParams.Add(new SqlParameter("@tsbApplyNo", tsbApplyNo));
            dbParams.Add(new SqlParameter("@tsbDecideNo", tsbDecideNo));
            dbParams.Add(new SqlParameter("@tsbApplySeq", tsbApplySeq));
            dbParams.Add(new SqlParameter("@tsbDecideSeq", tsbDecideSeq));

            string rt = "";
            // Runs the whole batch as one command; its final SELECT supplies the single result row
            // read below.
            System.Data.DataTable dt = MyLibrary.DataBaseExt.SelectQueryData(comdstr, dbParams.ToArray());
            if (dt.Rows.Count > 0)
            {
                decimal TotalPrePayMoney = DBConver.ToDecimal(dt.Rows[0]["TotalPrePayMoney"]);
                decimal TotalPayOffsetMoney = DBConver.ToDecimal(dt.Rows[0]["TotalPayOffsetMoney"]);
                decimal TotaltsbReceiveMoney = DBConver.ToDecimal(dt.Rows[0]["TotaltsbReceiveMoney"]);
                decimal TotaltsbDecideDtlMoney = DBConver.ToDecimal(dt.Rows[0]["TotaltsbDecideDtlMoney"]);
                decimal TotaltsbpayDtlMoney = DBConver.ToDecimal(dt.Rows[0]["TotaltsbpayDtlMoney"]);

                // Example: advanced 1000, offset 600 and returned 300 give 900 < 1000, so the
                // message is set. An offset of 700 makes the two sides equal, and the result stays
                // empty.
                if (TotalPayOffsetMoney + TotaltsbReceiveMoney < TotalPrePayMoney)
                {
                    rt = "明細號【" + tsbDecideSeq.ToString() + "】之預撥尚未沖抵完畢";

                }






            }
            return rt;
        }



        /// <summary>
        /// Sums returned money recorded for one approval detail under the given advance year,
        /// matching all six keys exactly. SUM without GROUP BY gives one row even when nothing
        /// matches, so the final return 0 is reached only if the query returns no rows.
        /// </summary>
        public static decimal get_PrePaytsbReceiveMoney(int tmptsbYear, int tmptsbApplyNo, int tmptsbDecideNo, int tmptsbPrePayYear, int tmptsbApplySeq, int tmptsbDecideSeq)
        {

            string comstr = @"
  select   SUM(tsbReceiveMoney) as 預撥繳回金額  
from
tsbReceipt   AS R 
where  1=1
AND R.tsbYear=@tsbYear
AND R.tsbApplyNo=@tsbApplyNo
AND R.tsbDecideNo=@tsbDecideNo
AND R.tsbPrePayYear=@tsbPrePayYear
AND R.tsbApplySeq=@tsbApplySeq
AND R.tsbDecideSeq=@tsbDecideSeq";

            SqlParameter[] lstsqoarp = new SqlParameter[]{
                 new SqlParameter("@tsbYear", tmptsbYear ),
                 new SqlParameter("@tsbApplyNo", tmptsbApplyNo ),
                 new SqlParameter("@tsbDecideNo", tmptsbDecideNo ),
                 new SqlParameter("@tsbPrePayYear", tmptsbPrePayYear),
                 new SqlParameter("@tsbApplySeq", tmptsbApplySeq ),
                 new SqlParameter("@tsbDecideSeq", tmptsbDecideSeq)
            };



            DataTable rstbl = MyLibrary.DataBaseExt.SelectQueryData(comstr, lstsqoarp);

            if (rstbl.Rows.Count > 0)
            {
                return DBConver.ToDecimal(rstbl.Rows[0][0].ToString());
            }
            return 0;
        }


        /// <summary>
        /// Computes the same sum as get_PrePaytsbReceiveMoney, but filters on the settlement year
        /// (tsbPayYear) instead of the advance year. It therefore counts returns recorded against
        /// settlements.
        /// </summary>
        public static decimal get_PaytsbReceiveMoney(int tmptsbYear, int tmptsbApplyNo, int tmptsbDecideNo, int tmptsbPayYear, int tmptsbApplySeq, int tmptsbDecideSeq)
        {

            string comstr = @"
  select   SUM(tsbReceiveMoney) as 實支繳回金額  
from
tsbReceipt   AS R 
where  1=1
AND R.tsbYear=@tsbYear
AND R.tsbApplyNo=@tsbApplyNo
AND R.tsbDecideNo=@tsbDecideNo
AND R.tsbPayYear=@tsbPayYear
AND R.tsbApplySeq=@tsbApplySeq
AND R.tsbDecideSeq=@tsbDecideSeq";

            SqlParameter[] lstsqoarp = new SqlParameter[]{
                 new SqlParameter("@tsbYear", tmptsbYear ),
                 new SqlParameter("@tsbApplyNo", tmptsbApplyNo ),
                 new SqlParameter("@tsbDecideNo", tmptsbDecideNo ),
                 new SqlParameter("@tsbPayYear", tmptsbPayYear),
                 new SqlParameter("@tsbApplySeq", tmptsbApplySeq ),
                 new SqlParameter("@tsbDecideSeq", tmptsbDecideSeq)             
            };



            DataTable rstbl = MyLibrary.DataBaseExt.SelectQueryData(comstr, lstsqoarp);

            // The aggregate query gives one row even when no receipt matches, so this branch
            // normally runs and its value decides the result.
            if (rstbl.Rows.Count > 0)
            {
                return DBConver.ToDecimal(rstbl.Rows[0][0].ToString());
            }

            return 0;

        }

    }
}
