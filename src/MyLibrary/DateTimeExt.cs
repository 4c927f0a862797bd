using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MyLibrary
{
    public static class DateTimeExt
    {
        /// <summary>
        /// 判斷是否為合法的民國年月日(例如 113/03/05)
        /// </summary>
        public static bool IsValidDateTime(string tmpValue)
        {
            // Only what DBConver.ToDate reads passes: the text as it stands, a three-digit ROC year,
            // "/MM/dd", and a real date once 1911 is added, e.g. "113/02/30" is rejected.
            if (tmpValue == null || !Regex.IsMatch(tmpValue, @"^[0-9]{3}/[0-9]{2}/[0-9]{2}\z"))
                return false;

            DateTime tmpDate;
            return DateTime.TryParseExact((int.Parse(tmpValue.Substring(0, 3)) + 1911) + tmpValue.Substring(3), "yyyy/MM/dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out tmpDate);
        }
    }
}
