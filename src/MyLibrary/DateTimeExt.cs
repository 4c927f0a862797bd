using System;
using System.Globalization;

namespace MyLibrary
{
    public static class DateTimeExt
    {
        /// <summary>
        /// 判斷是否為合法的民國年月日(例如 113/03/05)
        /// </summary>
        public static bool IsValidDateTime(string tmpValue)
        {
            if (string.IsNullOrWhiteSpace(tmpValue))
                return false;

            // The ROC year is the part before the first '/', and the month and day must make a
            // real date once 1911 is added to it, e.g. "113/02/30" is rejected.
            string[] tmpParts = tmpValue.Trim().Split('/');
            int tmpYear;
            if (tmpParts.Length != 3 || !int.TryParse(tmpParts[0], out tmpYear) || tmpYear < 1)
                return false;

            DateTime tmpDate;
            return DateTime.TryParseExact((tmpYear + 1911) + "/" + tmpParts[1] + "/" + tmpParts[2], "yyyy/M/d",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out tmpDate);
        }
    }
}
