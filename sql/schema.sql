-- The database that the library reads and writes: the tables with the columns its SQL uses, and
-- the two scalar functions ApplyBudgetChecker calls. Plain T-SQL; batches are separated by GO.

CREATE TABLE dbo.bgtBudget (
    bgtYear int NOT NULL, bgtPlanCode nvarchar(50) NOT NULL, bgtBgtSourceCode nvarchar(50) NULL,
    bgtAccKind nvarchar(10) NULL, bgtOutlayCode nvarchar(50) NULL,
    bgtMoney money NULL, bgtCutMoney money NULL, bgtSavingMoney money NULL)
GO
CREATE TABLE dbo.tsbInterestData (codCodeVer int NOT NULL, plnPlanCode nvarchar(50) NOT NULL, IsInterest char(1) NULL)
GO
CREATE TABLE dbo.tsbApply (
    tsbYear int NOT NULL, tsbApplyNo int NOT NULL, tsbApplyWordNum nvarchar(50) NULL, tsbPlanCode nvarchar(50) NULL,
    tsbTrustSubsidyName nvarchar(200) NULL, tsbBgtYear int NULL, tsbMoney money NULL,
    CONSTRAINT PK_tsbApply PRIMARY KEY (tsbYear, tsbApplyNo))
GO
CREATE TABLE dbo.tsbApplyDtl (
    tsbYear int NOT NULL, tsbApplyNo int NOT NULL, tsbApplySeq int NOT NULL, tsbPlanCode nvarchar(50) NULL,
    tsbOutlayYear int NULL, tsbOutlayCode nvarchar(50) NULL, tsbMoney money NULL, tsbMoney1 money NULL)
GO
CREATE TABLE dbo.tsbDecide (
    tsbYear int NOT NULL, tsbApplyNo int NOT NULL, tsbDecideNo int NOT NULL, tsbMoney money NULL, tsbDecideFlag nvarchar(10) NULL,
    tsbMarkUnitNo nvarchar(20) NULL, tsbMarkUserNo nvarchar(20) NULL, tsbMemo nvarchar(400) NULL,
    tsbWorkUnitNo nvarchar(20) NULL, tsbWorkUserNo nvarchar(20) NULL,
    tsbCreateDTime datetime NULL, tsbCreateUser nvarchar(20) NULL, tsbModifyDTime datetime NULL, tsbModifyUser nvarchar(20) NULL,
    tsbPassFlag nvarchar(10) NULL, tsbPassDTime datetime NULL, tsbPassUser nvarchar(20) NULL)
GO
CREATE TABLE dbo.tsbDecideDtl (
    tsbYear int NOT NULL, tsbApplyNo int NOT NULL, tsbDecideNo int NOT NULL, tsbApplySeq int NOT NULL, tsbDecideSeq int NOT NULL,
    tsbOutlayCode nvarchar(50) NULL, tsbMoney money NULL, tsbMoney1 money NULL,
    tsbPayeeKind nvarchar(10) NULL, tsbPayeeNo nvarchar(50) NULL, tsbPayeeName nvarchar(200) NULL)
GO
CREATE TABLE dbo.tsbPrePay (
    tsbYear int NOT NULL, tsbApplyNo int NOT NULL, tsbDecideNo int NOT NULL, tsbPrePayYear int NOT NULL, tsbPrePayNo int NOT NULL,
    tsbMoney money NULL, tsbMarkDate datetime NULL, tsbMarkUnitNo nvarchar(20) NULL, tsbMarkUserNo nvarchar(20) NULL,
    tsbMemo nvarchar(400) NULL, tsbProdVisaKind nvarchar(10) NULL, tsbGroupNo nvarchar(50) NULL,
    tsbCreateDTime datetime NULL, tsbCreateUser nvarchar(20) NULL, tsbModifyDTime datetime NULL, tsbModifyUser nvarchar(20) NULL,
    tsbPassFlag nvarchar(10) NULL, tsbPassDTime datetime NULL, tsbPassUser nvarchar(20) NULL,
    isEtcPayment nvarchar(10) NULL, tsbEtcPayWordNum nvarchar(50) NULL)
GO
CREATE TABLE dbo.tsbPrePayDtl (
    tsbYear int NOT NULL, tsbApplyNo int NOT NULL, tsbDecideNo int NOT NULL, tsbPrePayYear int NOT NULL, tsbPrePayNo int NOT NULL,
    tsbApplySeq int NOT NULL, tsbDecideSeq int NOT NULL, tsbOutlayCode nvarchar(50) NULL, tsbMoney money NULL,
    tsbPayeeNo nvarchar(50) NULL, tsbPayeeName nvarchar(200) NULL, tsbPayNoMapping int NULL)
GO
CREATE TABLE dbo.tsbPay (
    tsbYear int NOT NULL, tsbApplyNo int NOT NULL, tsbDecideNo int NOT NULL, tsbPayYear int NOT NULL, tsbPayNo int NOT NULL,
    tsbMoney money NULL, tsbMarkDate datetime NULL, tsbMarkUnitNo nvarchar(20) NULL, tsbMarkUserNo nvarchar(20) NULL,
    tsbMemo nvarchar(400) NULL, tsbProdVisaKind nvarchar(10) NULL, tsbGroupNo nvarchar(50) NULL,
    tsbCreateDTime datetime NULL, tsbCreateUser nvarchar(20) NULL, tsbModifyDTime datetime NULL, tsbModifyUser nvarchar(20) NULL,
    tsbPassFlag nvarchar(10) NULL, tsbPassDTime datetime NULL, tsbPassUser nvarchar(20) NULL,
    isEtcPayment nvarchar(10) NULL, tsbEtcPayWordNum nvarchar(50) NULL)
GO
CREATE TABLE dbo.tsbPayDtl (
    tsbYear int NOT NULL, tsbApplyNo int NOT NULL, tsbDecideNo int NOT NULL, tsbPayYear int NOT NULL, tsbPayNo int NOT NULL,
    tsbApplySeq int NOT NULL, tsbDecideSeq int NOT NULL, tsbPlanCode nvarchar(50) NULL, tsbOutlayYear int NULL,
    tsbOutlayCode nvarchar(50) NULL, tsbMoney money NULL, tsbFee money NULL, tsbPreMoney money NULL, tsbCash money NULL,
    tsbPayeeNo nvarchar(50) NULL, tsbPayeeName nvarchar(200) NULL, tsbPayNoMapping int NULL, tsbBgtDepCode nvarchar(20) NULL,
    FK_VisaNo int NULL, FK_DetailNo int NULL, tsbExchMakeDate datetime NULL, tsbExchPassDate datetime NULL)
GO
CREATE TABLE dbo.tsbPayOffset (
    tsbYear int NOT NULL, tsbApplyNo int NOT NULL, tsbDecideNo int NOT NULL, tsbPayYear int NULL, tsbPayNo int NULL,
    tsbApplySeq int NULL, tsbDecideSeq int NULL, tsbEstimateNo int NULL, tsbApplyNoEst int NULL, tsbDecideNoEst int NULL,
    tsbApplySeqEst int NULL, tsbDecideSeqEst int NULL, tsbPrePayNo int NULL, tsbPrePayYear int NULL,
    tsbApplyNoPre int NULL, tsbDecideNoPre int NULL, tsbApplySeqPre int NULL, tsbDecideSeqPre int NULL,
    tsbPayeeNo nvarchar(50) NULL, tsbPayeeName nvarchar(200) NULL, tsbOutlayCode nvarchar(50) NULL, tsbPreMoney money NULL)
GO
CREATE TABLE dbo.tsbEstimate (
    tsbYear int NOT NULL, tsbApplyNo int NOT NULL, tsbEstimateNo int NULL, tsbApplySeq int NULL, tsbDecideNo int NULL,
    tsbDecideSeq int NULL, tsbOutlayCode nvarchar(50) NULL)
GO
CREATE TABLE dbo.tsbReceipt (
    tsbYear int NOT NULL, tsbApplyNo int NOT NULL, tsbApplySeq int NULL, tsbDecideNo int NULL, tsbDecideSeq int NULL,
    tsbPrePayYear int NULL, tsbPrePayNo int NULL, tsbPayYear int NULL, tsbPayNo int NULL, tsbReceiveMoney money NULL)
GO
CREATE TABLE dbo.tsbSystemNo (tsbYear int NOT NULL, tsbNo int NULL)
GO
CREATE TABLE dbo.actMain1 (
    acmYear int NOT NULL, acmNo int NOT NULL, acmNo1 int NOT NULL, acmDate datetime NULL, acmMonth int NULL, acmDay int NULL,
    acmMarkDate datetime NULL, acmMarkUnitNo nvarchar(20) NULL, acmMarkUserNo nvarchar(20) NULL, acmMoney money NULL,
    acmMemo nvarchar(400) NULL, acmCreateUser nvarchar(20) NULL, acmModifyDTime datetime NULL, acmModifyUser nvarchar(20) NULL,
    acmPassFlag nvarchar(10) NULL, acmPassDate datetime NULL, acmPassDTime datetime NULL, acmPassUser nvarchar(20) NULL,
    acmPayName nvarchar(200) NULL, acmCreateDTime datetime NULL, acmKidNum nvarchar(20) NULL,
    acmWorkUnitNo nvarchar(20) NULL, acmWorkUserNo nvarchar(20) NULL)
GO
CREATE TABLE dbo.actMain2 (
    acmYear int NOT NULL, acmNo int NOT NULL, acmNo1 int NOT NULL, acmNo2 int NOT NULL, acmDate datetime NULL, acmMonth int NULL,
    acmDay int NULL, acmMarkDate datetime NULL, acmMarkUnitNo nvarchar(20) NULL, acmMarkUserNo nvarchar(20) NULL,
    acmMoney money NULL, acmMemo nvarchar(400) NULL, acmCreateUser nvarchar(20) NULL, acmModifyDTime datetime NULL,
    acmModifyUser nvarchar(20) NULL, acmPassFlag nvarchar(10) NULL, acmPassDate datetime NULL, acmPassDTime datetime NULL,
    acmPassUser nvarchar(20) NULL, acmPayName nvarchar(200) NULL, acmCreateDTime datetime NULL, acmProdCaseKind int NULL)
GO
CREATE TABLE dbo.actVisa1 (
    acmYear int NOT NULL, acmNo int NOT NULL, acvNo int NOT NULL, acmNo1 int NOT NULL, acvNo1 int NOT NULL,
    acvBgtYear int NULL, acvBgtMonth int NULL, acvOutlayYear int NULL, acvOutlayCode nvarchar(50) NULL, acvAccKind nvarchar(10) NULL,
    acvBizCode nvarchar(50) NULL, acvPrePayFlag int NULL, acvMoney money NULL, acvMemo nvarchar(400) NULL, acmNoPrv int NULL,
    acvBgtDepCode nvarchar(20) NULL, inspect nvarchar(10) NULL)
GO
CREATE TABLE dbo.actVisa2 (
    acmYear int NOT NULL, acmNo int NOT NULL, acvNo int NOT NULL, acmNo1 int NOT NULL, acvNo1 int NOT NULL, acmNo2 int NOT NULL,
    acvNo2 int NOT NULL, acvBgtYear int NULL, acvBgtMonth int NULL, acvOutlayYear int NULL, acvOutlayCode nvarchar(50) NULL,
    acvAccKind nvarchar(10) NULL, acvBizCode nvarchar(50) NULL, acvPrePayFlag int NULL, acvMoney money NULL,
    acvMemo nvarchar(400) NULL, acmNoPrv int NULL, acvBgtDepCode nvarchar(20) NULL, inspect nvarchar(10) NULL)
GO
CREATE TABLE dbo.actPay (
    acmYear int NOT NULL, acmNo int NOT NULL, acpPayYear int NOT NULL, acpPayNo int NULL, acmDate datetime NULL,
    acpPayMonth int NULL, acpPayDay int NULL, acpPayKind int NULL, acpMarkDate datetime NULL, acpMarkUnitNo nvarchar(20) NULL,
    acpMarkUserNo nvarchar(20) NULL, acpMoney money NULL, acpMemo nvarchar(400) NULL, acpSubMemo nvarchar(400) NULL,
    acpProdVisaKind nvarchar(10) NULL, acpGroupNo nvarchar(50) NULL, acpCreateDTime datetime NULL, acpCreateUser nvarchar(20) NULL,
    acpModifyDTime datetime NULL, acpModifyUser nvarchar(20) NULL, acpPassFlag nvarchar(10) NULL, acpPassDate datetime NULL,
    acpPassDTime datetime NULL, acpPassUser nvarchar(20) NULL, acmNo1 int NULL, acpPayName nvarchar(200) NULL,
    acpUnitPassFlag nvarchar(10) NULL, acpUnitPassDate datetime NULL, acpUnitPassDTime datetime NULL, acpUnitPassUser nvarchar(20) NULL,
    acpAutoPrePayFlag int NULL, acpEtcPayment nvarchar(10) NULL, acpEtcPayWordNum nvarchar(50) NULL, acpPayNoPrv int NULL)
GO
CREATE TABLE dbo.actPay1 (
    acmYear int NOT NULL, acmNo int NOT NULL, acpPayYear int NOT NULL, acpPayNo int NULL, acpPayNo1 int NULL, acpPayYear1 int NULL,
    acpPayMonth int NULL, acpPayDay int NULL, acmDate datetime NULL, acpMarkDate datetime NULL, acpMarkUnitNo nvarchar(20) NULL,
    acpMoney money NULL, acpMemo nvarchar(400) NULL, acpCreateDTime datetime NULL, acpCreateUser nvarchar(20) NULL,
    acpModifyDTime datetime NULL, acpModifyUser nvarchar(20) NULL, acpPassFlag nvarchar(10) NULL, acpPassDate datetime NULL,
    acpPassDTime datetime NULL, acpPassUser nvarchar(20) NULL, acpPayNoPrv int NULL, acmNo1 int NULL)
GO
CREATE TABLE dbo.actPayVisa (
    acmYear int NOT NULL, acmNo int NOT NULL, acpPayYear int NOT NULL, acpPayNo int NULL, acvNo int NOT NULL, acmNo1 int NULL,
    acvNo1 int NULL, acmNo2 int NULL, acvNo2 int NULL, acvSubNo int NULL, acmNoPrv int NULL, acvPlanCode nvarchar(50) NULL,
    acvOutlayYear int NULL, acvOutlayCode nvarchar(50) NULL, acvBgtSourceCode nvarchar(50) NULL, acvAccKind nvarchar(10) NULL,
    acvBizCode nvarchar(50) NULL, acvPrePayFlag int NULL, acvMoney money NULL, acvMemo nvarchar(400) NULL, acvExchNo nvarchar(50) NULL,
    acvBgtDepCode nvarchar(20) NULL, acpPayNoPrv int NULL, FK_VisaNo int NULL, FK_DetailNo int NULL,
    acvExchMakeDate datetime NULL, acvExchPassDate datetime NULL)
GO
CREATE TABLE dbo.actPayVisa1 (
    acmYear int NOT NULL, acmNo int NOT NULL, acpPayYear int NOT NULL, acpPayNo int NULL, acvNo int NOT NULL, acmNo1 int NULL,
    acvNo1 int NULL, acmNo2 int NULL, acvNo2 int NULL, acvSubNo int NULL, acpPayNo1 int NULL, acvSubNo1 int NULL,
    acvPlanCode nvarchar(50) NULL, acvOutlayYear int NULL, acvOutlayCode nvarchar(50) NULL, acvPrePayFlag int NULL,
    acvMoney money NULL, acvMemo nvarchar(400) NULL, acmNoPrv int NULL, acvBgtDepCode nvarchar(20) NULL, acpPayNoPrv int NULL,
    acpPayYear1 int NULL, FK_VisaNo int NULL, FK_DetailNo int NULL, acvExchMakeDate datetime NULL, acvExchPassDate datetime NULL)
GO
-- Budget of a year, a plan and an outlay code (a prefix: '72' takes '7201'), net of cuts and
-- savings, as BudgetApplyChecker.GetBgtbudgetMoneyGroupbyDT counts it. A NULL code takes every
-- code; the PN codes narrow it further the same way. The budget table keeps no dates, so
-- @XprnDate changes nothing.
CREATE FUNCTION dbo.fn_getbgtBudgetVal2 (@XPK_Year int, @XbgtPlanCode nvarchar(50), @XbgtOutlayCode nvarchar(50),
    @bgtPlanCodePN nvarchar(50), @bgtOutlayCodePN nvarchar(50), @XprnDate datetime)
RETURNS money
AS
BEGIN
    RETURN (SELECT ISNULL(SUM(ISNULL(B.bgtMoney, 0) - ISNULL(B.bgtCutMoney, 0) - ISNULL(B.bgtSavingMoney, 0)), 0)
            FROM dbo.bgtBudget AS B
            WHERE B.bgtYear = @XPK_Year
              AND (@XbgtPlanCode IS NULL OR B.bgtPlanCode = @XbgtPlanCode)
              AND (@XbgtOutlayCode IS NULL OR B.bgtOutlayCode LIKE @XbgtOutlayCode + '%')
              AND (@bgtPlanCodePN IS NULL OR B.bgtPlanCode LIKE @bgtPlanCodePN + '%')
              AND (@bgtOutlayCodePN IS NULL OR B.bgtOutlayCode LIKE @bgtOutlayCodePN + '%'))
END
GO
-- Money already requested on a plan and outlay code (a prefix; '' takes every code) by the year's
-- other applications, as BudgetApplyChecker.GetApplyMoneyGroupbyDT sums the details; the
-- application being checked, by number or word number, is left out.
CREATE FUNCTION dbo.fn_GetApplyMoneySum (@tsbYear int, @Y_tsbPlanCode nvarchar(50), @Y_tsbOutlayCode nvarchar(50),
    @Y_tsbOutlayYear int, @tsbApplyNo int, @tsbApplyWordNum nvarchar(50))
RETURNS money
AS
BEGIN
    RETURN (SELECT ISNULL(SUM(B.tsbMoney), 0)
            FROM dbo.tsbApply AS A, dbo.tsbApplyDtl AS B
            WHERE A.tsbYear = B.tsbYear AND A.tsbApplyNo = B.tsbApplyNo
              AND A.tsbYear = @tsbYear AND A.tsbPlanCode = @Y_tsbPlanCode
              AND B.tsbOutlayCode LIKE ISNULL(@Y_tsbOutlayCode, '') + '%'
              AND (@Y_tsbOutlayYear IS NULL OR B.tsbOutlayYear = @Y_tsbOutlayYear)
              AND A.tsbApplyNo <> @tsbApplyNo
              AND (ISNULL(@tsbApplyWordNum, '') = '' OR ISNULL(A.tsbApplyWordNum, '') <> @tsbApplyWordNum))
END
GO
