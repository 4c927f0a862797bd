-- Rows for the example (./example.sh 113 1 P01): plan P01's budget for ROC year 113 and one
-- application of 1,000 in two details, decided in full, prepaid in part and paid in part.
INSERT INTO bgtBudget (bgtYear, bgtPlanCode, bgtOutlayCode, bgtMoney, bgtCutMoney) VALUES (113, 'P01', '72', 1000, 100)
INSERT INTO bgtBudget (bgtYear, bgtPlanCode, bgtOutlayCode, bgtMoney) VALUES (113, 'P01', '51', 500)
INSERT INTO tsbApply (tsbYear, tsbApplyNo, tsbApplyWordNum, tsbPlanCode, tsbMoney) VALUES (113, 1, 'TS00041', 'P01', 1000)
INSERT INTO tsbApplyDtl (tsbYear, tsbApplyNo, tsbApplySeq, tsbPlanCode, tsbOutlayCode, tsbMoney) VALUES (113, 1, 1, 'P01', '7201', 600)
INSERT INTO tsbApplyDtl (tsbYear, tsbApplyNo, tsbApplySeq, tsbPlanCode, tsbOutlayCode, tsbMoney) VALUES (113, 1, 2, 'P01', '5101', 400)
INSERT INTO tsbDecide (tsbYear, tsbApplyNo, tsbDecideNo, tsbMoney) VALUES (113, 1, 1, 1000)
INSERT INTO tsbDecideDtl (tsbYear, tsbApplyNo, tsbDecideNo, tsbApplySeq, tsbDecideSeq, tsbOutlayCode, tsbMoney) VALUES (113, 1, 1, 1, 1, '72', 600)
INSERT INTO tsbDecideDtl (tsbYear, tsbApplyNo, tsbDecideNo, tsbApplySeq, tsbDecideSeq, tsbOutlayCode, tsbMoney) VALUES (113, 1, 1, 2, 2, '51', 400)
INSERT INTO tsbPrePay (tsbYear, tsbApplyNo, tsbDecideNo, tsbPrePayYear, tsbPrePayNo, tsbMoney) VALUES (113, 1, 1, 113, 1, 300)
INSERT INTO tsbPrePayDtl (tsbYear, tsbApplyNo, tsbDecideNo, tsbPrePayYear, tsbPrePayNo, tsbApplySeq, tsbDecideSeq, tsbOutlayCode, tsbMoney) VALUES (113, 1, 1, 113, 1, 1, 1, '7201', 300)
INSERT INTO tsbPay (tsbYear, tsbApplyNo, tsbDecideNo, tsbPayYear, tsbPayNo, tsbMoney) VALUES (113, 1, 1, 113, 1, 500)
INSERT INTO tsbPayDtl (tsbYear, tsbApplyNo, tsbDecideNo, tsbPayYear, tsbPayNo, tsbApplySeq, tsbDecideSeq, tsbOutlayCode, tsbMoney, tsbCash, tsbPreMoney) VALUES (113, 1, 1, 113, 1, 1, 1, '7201', 500, 200, 300)
