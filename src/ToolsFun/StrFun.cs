using System;

namespace ToolsFun
{
    public static class StrFun
    {
        /// <summary>
        /// C 語言 atoi：取字串開頭的整數("600.0000" → 600，"12ab" → 12)，沒有數字時為 0
        /// </summary>
        public static int atoi(object tmpValue)
        {
            if (tmpValue == null || tmpValue == DBNull.Value)
                return 0;

            string tmpText = tmpValue.ToString().TrimStart();
            int tmpIndex = 0;
            bool tmpNegative = false;
            if (tmpIndex < tmpText.Length && (tmpText[tmpIndex] == '-' || tmpText[tmpIndex] == '+'))
            {
                tmpNegative = tmpText[tmpIndex] == '-';
                tmpIndex++;
            }

            // Digits are read until the first other character; the value wraps like an int would.
            int tmpResult = 0;
            while (tmpIndex < tmpText.Length && tmpText[tmpIndex] >= '0' && tmpText[tmpIndex] <= '9')
            {
                tmpResult = unchecked(tmpResult * 10 + (tmpText[tmpIndex] - '0'));
                tmpIndex++;
            }

            return tmpNegative ? -tmpResult : tmpResult;
        }
    }
}
