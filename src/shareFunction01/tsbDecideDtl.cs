/*
 * Declares four serializable data-transfer classes made only of auto-properties, with no behavior.
 * Each starts with int fields tsbYear, tsbApplyNo and tsbDecideNo, and all four share names such
 * as tsbPayeeNo, tsbOutlayCode, tsbBgtSourceCode, tsbAccKind, tsbBizCode and tsbPlanCode. Plain
 * int fields hold 0 on a new instance, while the int?, decimal? and DateTime? fields start as
 * null, so a caller can tell an unset value from zero.
 */
using System;
using MyLibrary;
using System.Data.SqlClient;

namespace shareFunction01
{
    /// <summary>
    /// SerializableAttribute lets instances pass through formatters that require it; every property
    /// type here is itself serializable.
    /// </summary>
    [Serializable]
    public class tsbDecideDtlDTO
    {
        /// <summary>
        /// These five identifying ints are not nullable, so an object built without them carries 0
        /// in each.
        /// </summary>
        public int tsbYear { get; set; }
        public int tsbApplyNo { get; set; }
        public int tsbApplySeq { get; set; }
        public int tsbDecideNo { get; set; }
        public int tsbDecideSeq { get; set; }
        public string tsbBgtKind { get; set; }
        public int? tsbBgtYear { get; set; }
        public int? tsbBgtMonth { get; set; }
        public string tsbPayeeKind { get; set; }
        public string tsbPayeeNo { get; set; }
        public string tsbPayeeName { get; set; }
        public int? tsbOutlayYear { get; set; }
        public string tsbOutlayCode { get; set; }
        public string tsbBgtSourceCode { get; set; }
        public string tsbAccKind { get; set; }
        public string tsbBizCode { get; set; }
        /// <summary>
        /// The class computes nothing, so tsbMoneyTotal is not kept in step with tsbMoney and
        /// tsbMoney1; each is set on its own.
        /// </summary>
        public decimal? tsbMoney { get; set; }
        public decimal? tsbMoney1 { get; set; }
        public decimal? tsbMoneyTotal { get; set; }
        public string tsbMemo { get; set; }
        public DateTime? tsbContractDTime { get; set; }
        public string tsbPlanCode { get; set; }
        public string tsbBgtDepCode { get; set; }
        public string tsbHostName { get; set; }
        /// <summary>
        /// IsUse and inspect are strings rather than bool, so whatever text a caller stores is kept
        /// as is.
        /// </summary>
        public string IsUse { get; set; }
        public string tsbCaseKind { get; set; }
        public string inspect { get; set; }
        public decimal? tsbContractMoney { get; set; }
    }

    /// <summary>
    /// Shares most payee, outlay, account and plan fields with tsbDecideDtlDTO, adding
    /// tsbPrePayYear and tsbPrePayNo as further non-nullable ints.
    /// </summary>
    [Serializable]
    public class tsbPrePayDtlDTO
    {
        public int tsbYear { get; set; }
        public int tsbApplyNo { get; set; }
        public int tsbDecideNo { get; set; }
        public int tsbPrePayYear { get; set; }
        public int tsbPrePayNo { get; set; }
        public int tsbApplySeq { get; set; }
        public int tsbDecideSeq { get; set; }
        public string tsbPayeeNo { get; set; }
        public string tsbPayeeName { get; set; }
        public int? tsbOutlayYear { get; set; }
        public string tsbOutlayCode { get; set; }
        public string tsbBgtSourceCode { get; set; }
        public string tsbAccKind { get; set; }
        public string tsbBizCode { get; set; }
        public decimal? tsbMoney { get; set; }
        public string tsbMemo { get; set; }
        public string tsbPlanCode { get; set; }
        public string tsbExchNo { get; set; }
        public DateTime? tsbExchMakeDate { get; set; }
        public DateTime? tsbExchPassDate { get; set; }
        public string tsbtemp { get; set; }
        public string tsbBgtDepCode { get; set; }
        /// <summary>
        /// tsbPayNoMapping, FK_VisaNo and FK_DetailNo are nullable, so they may stay null where the
        /// int keys above cannot.
        /// </summary>
        public int? tsbPayNoMapping { get; set; }
        public string tsbGroupNo { get; set; }
        public int? FK_VisaNo { get; set; }
        public int? FK_DetailNo { get; set; }
    }

    /// <summary>
    /// Mirrors tsbPrePayDtlDTO with tsbPayYear and tsbPayNo in place of the pre-pay pair, and adds
    /// money and final-state fields.
    /// </summary>
    [Serializable]
    public class PayDetailDto
    {
        public int tsbYear { get; set; }
        public int tsbApplyNo { get; set; }
        public int tsbDecideNo { get; set; }
        public int tsbPayYear { get; set; }
        public int tsbPayNo { get; set; }
        public int tsbApplySeq { get; set; }
        public int tsbDecideSeq { get; set; }
        public string tsbPayeeNo { get; set; }
        public string tsbPayeeName { get; set; }
        public int? tsbOutlayYear { get; set; }
        public string tsbOutlayCode { get; set; }
        public string tsbBgtSourceCode { get; set; }
        public string tsbAccKind { get; set; }
        public string tsbBizCode { get; set; }
        /// <summary>
        /// Five separate nullable amounts; none is derived from another inside this class.
        /// </summary>
        public decimal? tsbMoney { get; set; }
        public decimal? tsbEstimateMoney { get; set; }
        public decimal? tsbFee { get; set; }
        public decimal? tsbPreMoney { get; set; }
        public decimal? tsbCash { get; set; }
        public string tsbMemo { get; set; }
        public string tsbFinalKind { get; set; }
        public DateTime? tsbFinalDate { get; set; }
        public int? FK_VisaNo { get; set; }
        public int? FK_DetailNo { get; set; }
        public string tsbPlanCode { get; set; }
        public string tsbExchNo { get; set; }
        public DateTime? tsbExchMakeDate { get; set; }
        public DateTime? tsbExchPassDate { get; set; }
        public string tsbBgtDepCode { get; set; }
        public string tsbtemp { get; set; }
        public int? tsbPayNoMapping { get; set; }
        public string tsbGroupNo { get; set; }
    }

    /// <summary>
    /// Holds three sets of apply/decide numbers and sequences: an unsuffixed set, one ending in Est
    /// and one ending in Pre.
    /// </summary>
    [Serializable]
    public class tsbPayOffsetDTO
    {
        public int tsbYear { get; set; }
        public int tsbApplyNo { get; set; }
        public int tsbDecideNo { get; set; }
        public int tsbPayYear { get; set; }
        public int tsbPayNo { get; set; }
        public int tsbApplySeq { get; set; }
        public int tsbDecideSeq { get; set; }
        /// <summary>
        /// The Est and Pre groups are plain ints, so every instance carries both groups, with 0 in
        /// any group left unset.
        /// </summary>
        public int tsbEstimateNo { get; set; }
        public int tsbApplyNoEst { get; set; }
        public int tsbDecideNoEst { get; set; }
        public int tsbApplySeqEst { get; set; }
        public int tsbDecideSeqEst { get; set; }
        public int tsbPrePayNo { get; set; }
        public int tsbPrePayYear { get; set; }
        public int tsbDecideNoPre { get; set; }
        public int tsbApplyNoPre { get; set; }
        public int tsbApplySeqPre { get; set; }
        public int tsbDecideSeqPre { get; set; }
        public string tsbPayeeNo { get; set; }
        public string tsbPayeeName { get; set; }
        public string tsbPlanCode { get; set; }
        public int? tsbOutlayYear { get; set; }
        public string tsbOutlayCode { get; set; }
        public string tsbBgtSourceCode { get; set; }
        public string tsbAccKind { get; set; }
        public string tsbBizCode { get; set; }
        /// <summary>
        /// Only two amounts are kept here, both nullable, under the same names as in PayDetailDto.
        /// </summary>
        public decimal? tsbEstimateMoney { get; set; }
        public decimal? tsbPreMoney { get; set; }
    }
}
