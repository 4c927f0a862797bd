/*
 * Extension helpers that turn loosely typed values into dates, numbers and display strings, with
 * much of the date work moving between ROC (Minguo) years and Gregorian years. ROC year numbers
 * become Gregorian by adding 1911, and Gregorian dates become ROC text through TaiwanCalendar.
 * Integer conversion, which the year helpers and ToMoney rely on, goes through ToInt.
 */
using System;

public static class DBConver
{
    /// <summary>
    /// 轉換成年初第一天
    /// </summary>
    public static DateTime ToNewYearDay(this object value)
    {
        // An ROC year becomes its Gregorian year by adding 1911. For example, 113 gives 2024, so
        // the result is 2024/01/01.
        int to_year1 = ToInt(value) + 1911;
        
        return Convert.ToDateTime(to_year1 + "/01/01");
    }

    /// <summary>
    /// 轉換成年底最後一天
    /// </summary>
    public static DateTime ToYearEndDay(this object value)
    {
        int to_year1 = ToInt(value) + 1911;
        
        return Convert.ToDateTime(to_year1 + "/12/31");
    }

    /// <summary>
    /// 計算月初第一天
    /// </summary>
    public static DateTime ToMonthStartDay(this DateTime tmpDT)
    {
        return tmpDT.AddDays(1 - tmpDT.Day);
    }

    /// <summary>
    /// 計算月底最後一天
    /// </summary>
    public static DateTime ToMonthEndDay(this DateTime tmpDT)
    {
        //取得當月月底
        DateTime tmpDT2 = tmpDT.AddDays(1 - tmpDT.Day);
        // Going one month ahead from the first of the month and then one day back gives the last
        // day, whatever the month's length. For example, 2024-02-15 goes to 02-01, then 03-01,
        // then 2024-02-29.
        tmpDT2 = tmpDT2.AddMonths(1);
        return tmpDT2.AddDays(-1);
    }

    public static int ToInt(this object value)
    {
        return ToolsFun.StrFun.atoi(value);
    }

    public static short ToShort(this object value)
    {
        return (short)ToolsFun.StrFun.atoi(value);
    }

    public static decimal ToDecimal(this object value)
    {
        try
        {
            return Convert.ToDecimal(value);
        }
        catch
        {
            // Any conversion failure yields 0 instead of an exception, so an unparseable value
            // looks the same as a real zero.
            return 0M;
        }
    }

    /// <summary>
    /// 轉換成民國年月日
    /// </summary>
    public static string ToRocDate(this object value)
    {
        if (value == null)
            return "";

        DateTime dt = Convert.ToDateTime(value);
        System.Globalization.TaiwanCalendar tc = new System.Globalization.TaiwanCalendar();

        // TaiwanCalendar supplies the ROC year, and the month and day are appended to it, so
        // 2024-03-05 becomes "113/03/05".
        return (tc.GetYear(dt) + dt.ToString("/MM/dd"));
    }

    public static string ToRocDate(this object value, string format)
    {
        if (value == null)
            return "";

        DateTime dt = Convert.ToDateTime(value);
        System.Globalization.TaiwanCalendar tc = new System.Globalization.TaiwanCalendar();

        // Removing "yyyy" keeps the Gregorian year out of the pattern, so only the ROC year prefix
        // appears. With this, "yyyy/MM/dd" becomes "/MM/dd" and gives the same text as the
        // one-argument overload.
        format = format.Replace("yyyy", "");
        return (tc.GetYear(dt) + dt.ToString(format));
    }

    public static string ToRocDT(this object value)
    {
        if (value == null)
            return "";

        DateTime dt = Convert.ToDateTime(value);
        System.Globalization.TaiwanCalendar tc = new System.Globalization.TaiwanCalendar();

        return (tc.GetYear(dt) + dt.ToString("/MM/dd HH:mm:ss"));
    }

    public static DateTime? ToDate(this object value)
    {
        if (!MyLibrary.DateTimeExt.IsValidDateTime((string)value))
            return null;

        string valStr = (string)value;
        // Expects a three-digit ROC year followed by "/MM/dd", e.g. "113/03/05" becomes
        // "2024/03/05"; IsValidDateTime lets nothing else through. A non-string value throws on
        // the cast.
        int to_year1 = DBConver.ToInt(valStr.Substring(0, 3)) + 1911;
        string strTodate = to_year1 + valStr.Substring(3, 6);

        return Convert.ToDateTime(strTodate);
    }

    /// <summary>
    /// 轉成成西元年的日期字串(yyyy/MM/dd)
    /// </summary>
    public static string ToADDate(this object value)
    {
        // There is no null check here. Convert.ToDateTime(null) gives DateTime.MinValue, so null
        // formats as "0001/01/01", whereas ToADDT returns an empty string.
        return Convert.ToDateTime(value).ToString("yyyy/MM/dd");
    }

    public static string ToADDT(this object value)
    {
        if (value == null)
            return "";

        return Convert.ToDateTime(value).ToString("yyyy/MM/dd HH:mm:ss");
    }

    public static string ToMoney(this object value)
    {
        // Zero short-circuits to "0". Otherwise the original value is formatted with group
        // separators and no decimals, e.g. 1234567 gives "1,234,567" under a culture that uses
        // commas.
        if (DBConver.ToInt(value) == 0)
            return "0";

        return string.Format("{0:N0}", value);
    }

    public static string ToNewLine(this object value)
    {
        return value.ToString().Replace("\n", "<br>");
    }

    public static string ToSQLString<T>(this object value)
    {
        var query = value as System.Data.Objects.ObjectQuery<T>;
        return query.ToTraceString();
    }

    public static string ToErrorMsg(this object value)
    {
        string msg = value.ToString();

        // The message is checked for the truncated-data phrase first and then the duplicate-key
        // phrase, and each is swapped for a user-facing notice. Any other text passes through
        // unchanged, and every result ends with a newline.
        if (msg.IndexOf("二進位資料會被截斷") != -1)
        {
            return "此筆資料的某個欄位輸入過長，無法儲存！" + Environment.NewLine;
        }
        else if (msg.IndexOf("插入重複的索引鍵") != -1)
        {
            return "此筆資料已存在，不可重複建立！" + Environment.NewLine;
        }

        return msg + Environment.NewLine;
    }

    /// <summary>
    /// 判斷是否只由數字組成
    /// </summary>
    public static bool IsWholeNumber(this string value)
    {
        return value != string.Empty && !System.Text.RegularExpressions.Regex.IsMatch(value, "[^0-9]");
    }

    /// <summary>
    /// 電話號碼的規則
    /// </summary>
    public static bool IsTelePhone(this string value)
    {
        // Each of the four digit groups may hold zero to four digits, with optional parentheses,
        // an optional space or hyphen, hyphens and a '#' between them. For example,
        // "(02)2345-6789" matches as 02, 2345, 6789 and an empty last group.
        return value != string.Empty && 
            System.Text.RegularExpressions.Regex.IsMatch(value, @"^\(?(\d{0,4})\)?[\s\-]?(\d{0,4})\-?(\d{0,4})\-?#?(\d{0,4})$");
    }
}
