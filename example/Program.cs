/*
 * Reads a year, an application number and a plan code from the command line, runs the three checks
 * on them in turn and prints each result, or prints a usage line and returns 1 when the arguments
 * are malformed.
 */
using System;
using shareFunction01;

namespace example
{
    /// <summary>
    /// Checks one application: its money flow (FeeApplyChecks.ChekALL), its plan's budget
    /// (BudgetApplyChecker.checkAppaly) and the next word number of the year (SequenceNumbers.getWordNum).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int tmpYear, tmpApplyNo;
            // Exactly three arguments are needed and the first two must parse as int, while the
            // plan code in args[2] goes on unchecked; for example "113 1 P01" gives year 113 and
            // application 1.
            if (args.Length != 3 || !int.TryParse(args[0], out tmpYear) || !int.TryParse(args[1], out tmpApplyNo))
            {
                Console.WriteLine("usage: example <ROC year> <application number> <plan code>   e.g. example 113 1 P01");
                return 1;
            }

            string tmpMsg = FeeApplyChecks.ChekALL(tmpYear, tmpApplyNo);
            // An empty message from ChekALL prints as "no faults", and any other text starts on a
            // new line.
            Console.WriteLine("FeeApplyChecks.ChekALL({0}, {1}): {2}", tmpYear, tmpApplyNo, tmpMsg == "" ? "no faults" : Environment.NewLine + tmpMsg);

            BudgetApplyChecker.checkApplyResult tmpResult = BudgetApplyChecker.checkAppaly(tmpYear, args[2]);
            Console.WriteLine("BudgetApplyChecker.checkAppaly({0}, {1}): IsPass={2}, budget {3}, requested {4}, left {5}", tmpYear, args[2], tmpResult.IsPass,
                tmpResult.chkMoneyData.bgtMoneyAll.ToMoney(), tmpResult.chkMoneyData.applyMoneyAll.ToMoney(), tmpResult.chkMoneyData.DifferenceMoneyAll.ToMoney());

            Console.WriteLine("SequenceNumbers.getWordNum({0}, tsbApply, tsbYear, tsbApplyWordNum): {1}", tmpYear,
                SequenceNumbers.getWordNum(tmpYear, "tsbApply", "tsbYear", "tsbApplyWordNum"));
            return 0;
        }
    }
}
