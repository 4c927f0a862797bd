/*
 * Checks, without reading from the database, the DBConver extension methods for dates, numbers,
 * text and messages, the input checks and SQL builders of DBfun and DBAccessDapper, and the SQL
 * log writer. Dates use years of the Republic of China calendar, where year 113 is Western year
 * 2024. The asserts show how each conversion treats bad, null or empty input.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using shareFunction01;
using Xunit;

namespace shareFunction01.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void RocAndWesternDatesConvertBothWays()
        {
            // Three-digit ROC year text becomes 1 January of Western year 113 + 1911.
            Assert.Equal(new DateTime(2024, 1, 1), "113".ToNewYearDay());
            Assert.Equal(new DateTime(2024, 12, 31), DBConver.ToYearEndDay(113));
            // Only the day moves to the 1st; the time of day is kept.
            Assert.Equal(new DateTime(2024, 3, 1, 10, 30, 0), new DateTime(2024, 3, 15, 10, 30, 0).ToMonthStartDay());
            // 2024 is a leap year, so February ends on the 29th.
            Assert.Equal(new DateTime(2024, 2, 29), new DateTime(2024, 2, 10).ToMonthEndDay());
            Assert.Equal("113/03/05", new DateTime(2024, 3, 5).ToRocDate());
            // The yyyy in the format is filled with the ROC year, not the Western one.
            Assert.Equal("113/03", DBConver.ToRocDate(new DateTime(2024, 3, 5), "yyyy/MM"));
            Assert.Equal("113/03/05 14:07:09", new DateTime(2024, 3, 5, 14, 7, 9).ToRocDT());
            Assert.Equal(new DateTime(2024, 3, 5), "113/03/05".ToDate());
            Assert.Equal("2024/03/05", "2024-03-05".ToADDate());
            Assert.Equal("2024/03/05 14:07:09", new DateTime(2024, 3, 5, 14, 7, 9).ToADDT());
            // Null gives an empty string rather than an exception.
            Assert.Equal("", DBConver.ToRocDate(null));
        }

        [Fact]
        public void ToDateRejectsTextThatIsNoRocDate()
        {
            // Each bad input gives null rather than an exception: a day that doesn't exist, text
            // that is no date, an empty string, an unpadded month and day, a two-digit year and a
            // leading space.
            Assert.Null("113/02/30".ToDate());
            Assert.Null("abc".ToDate());
            Assert.Null("".ToDate());
            Assert.Null("113/3/5".ToDate());
            Assert.Null("99/12/31".ToDate());
            Assert.Null(" 113/03/05".ToDate());
        }

        [Fact]
        public void NumbersConvertAndFormat()
        {
            // Text with a decimal part is still read as a whole number.
            Assert.Equal(600, "600.0000".ToInt());
            // A leading space and a sign are accepted, and reading stops at the first letter.
            Assert.Equal(-12, " -12ab".ToInt());
            // Null and non-numeric text both give 0.
            Assert.Equal(0, DBConver.ToInt(null));
            Assert.Equal(0, "abc".ToInt());
            // 70000 does not fit a short and wraps around: 70000 − 65536 = 4464.
            Assert.Equal((short)4464, 70000.ToShort());
            Assert.Equal(12.5m, "12.5".ToDecimal());
            Assert.Equal(0m, "abc".ToDecimal());
            // Thousands separators are added; text that isn't a number formats as 0.
            Assert.Equal("1,234,567", 1234567.ToMoney());
            Assert.Equal("0", "abc".ToMoney());
            Assert.Equal("a<br>b", "a\nb".ToNewLine());
        }

        [Fact]
        public void ErrorMessagesBecomeFriendlyText()
        {
            // The two server messages for truncated data and a duplicate key are replaced by text
            // for the user. Any other message passes through unchanged, and each result ends with
            // Environment.NewLine.
            Assert.Equal("此筆資料的某個欄位輸入過長，無法儲存！" + Environment.NewLine, "字串或二進位資料會被截斷。".ToErrorMsg());
            Assert.Equal("此筆資料已存在，不可重複建立！" + Environment.NewLine, "無法在物件中插入重複的索引鍵".ToErrorMsg());
            Assert.Equal("timeout" + Environment.NewLine, "timeout".ToErrorMsg());
        }

        [Fact]
        public void InputChecksAndInjectionCleaning()
        {
            // Leading zeros are allowed, but any letter or an empty string fails.
            Assert.True("0123".IsWholeNumber());
            Assert.False("12a".IsWholeNumber());
            Assert.False("".IsWholeNumber());
            // Digits with parentheses, a dash and a # extension pass; letters fail.
            Assert.True("(02)2345-6789#12".IsTelePhone());
            Assert.False("02-ABCD".IsTelePhone());

            // The instance methods of DBAccessDapper give the same results as the static ones of
            // DBfun for the same input.
            DBAccessDapper tmpDb = new DBAccessDapper();
            // Semicolons and apostrophes are dropped, while the double dash is kept.
            Assert.Equal("ab--c", DBfun.CleanInput("a;b'--c"));
            Assert.Equal("ab--c", tmpDb.CleanInput("a;b'--c"));
            Assert.Equal("", DBfun.CleanInput(null));
            // DoCleanInput returns DBNull for "%%" and "';" but passes "a;b" through with its
            // semicolon, unlike CleanInput.
            Assert.Equal(DBNull.Value, DBfun.DoCleanInput("%%"));
            Assert.Equal("a;b", DBfun.DoCleanInput("a;b"));
            Assert.Equal(DBNull.Value, tmpDb.DoCleanInput("';"));
            // Null and DBNull both become DBNull, and date text becomes a DateTime.
            Assert.Equal(DBNull.Value, DBfun.NullToDBNullValue(null));
            Assert.Equal(DBNull.Value, tmpDb.NullToDBNullValue_DateTime(DBNull.Value));
            Assert.Equal(new DateTime(2024, 3, 5), DBfun.NullToDBNullValue_DateTime("2024/03/05"));
        }

        [Fact]
        public void ToSqlStringNeedsAnObjectQueryOfTheGivenType()
        {
            // Mono's System.Data.Entity cannot load an EDM model (its schema resources are
            // missing), so only the documented failure for a value that is no ObjectQuery is run.
            Assert.Throws<NullReferenceException>(() => "select 1".ToSQLString<string>());
        }

        /// <summary>
        /// Row 1 holds an apostrophe to check quoting, and row 2 has a DBNull plan code.
        /// </summary>
        private static DataTable getSampleTable()
        {
            DataTable tmpTable = new DataTable("tsbApply");
            tmpTable.Columns.Add("tsbYear", typeof(int));
            tmpTable.Columns.Add("tsbApplyNo", typeof(int));
            tmpTable.Columns.Add("tsbPlanCode", typeof(string));
            tmpTable.Rows.Add(113, 1, "P'01");
            tmpTable.Rows.Add(113, 2, DBNull.Value);
            return tmpTable;
        }

        [Fact]
        public void SqlIsBuiltFromDataTables()
        {
            List<SqlParameter> tmpParameters = new List<SqlParameter>();
            // Parameters are named column_row with rows counted from 1. Two rows × 3 columns give
            // 6 parameters in row order, so index 2 is row 1's plan code and index 5 is row 2's
            // null.
            string tmpInsert = DBfun.GetInsetStringFromDataTable("tsbApply", getSampleTable(), ref tmpParameters);
            Assert.Contains("tsbYear,tsbApplyNo,tsbPlanCode", tmpInsert);
            Assert.Contains("@tsbPlanCode_2", tmpInsert);
            Assert.Equal(6, tmpParameters.Count);
            Assert.Equal("P'01", tmpParameters[2].Value);
            Assert.Equal(DBNull.Value, tmpParameters[5].Value);

            tmpParameters = new List<SqlParameter>();
            // Key columns go into the WHERE clause joined by AND and the other columns are set by
            // parameter, so the tsbYear key does not appear in the SET list.
            string tmpUpdate = DBfun.GetUpdateStringFromDataTable("tsbApply", getSampleTable(), new List<string> { "tsbYear", "tsbApplyNo" }, ref tmpParameters);
            Assert.Contains("tsbPlanCode = @tsbPlanCode_1", tmpUpdate);
            Assert.Contains("AND tsbApplyNo = @tsbApplyNo_2", tmpUpdate);
            Assert.DoesNotContain("tsbYear = @tsbYear_1\r\n,", tmpUpdate);

            // The DELETE statements use literals instead of parameters, with the apostrophe
            // doubled, one statement for each of the 2 rows.
            string tmpDelete = DBfun.GetDelStringFromDataTable("tsbApply", getSampleTable(), new List<string> { "tsbApplyNo", "tsbPlanCode" });
            Assert.Contains("AND tsbPlanCode = 'P''01'", tmpDelete);
            Assert.Contains("AND tsbApplyNo = 2", tmpDelete);
            Assert.Equal(2, tmpDelete.Split(new[] { "Delete    tsbApply" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void SqlLogGoesToTheConfiguredFileWithPasswordMasked()
        {
            // The log path comes from the SQLLogFile app setting; deleting the file first leaves
            // only this call's output to read.
            string tmpLogFile = ConfigurationManager.AppSettings["SQLLogFile"];
            File.Delete(tmpLogFile);
            // The connection is never opened; its string only appears in the log, with the
            // password replaced by asterisks.
            SqlCommand tmpCmd = new SqlCommand("select 1", new SqlConnection("Data Source=x;User ID=sa;Password=secret"));
            tmpCmd.Parameters.Add("@tsbPlanCode", SqlDbType.NVarChar).Value = "abc";
            tmpCmd.Parameters.Add("@tsbDate", SqlDbType.DateTime).Value = new DateTime(2024, 3, 5);

            DBfun.WriteSqlLog("select * from tsbApply", tmpCmd);

            string tmpLog = File.ReadAllText(tmpLogFile);
            Assert.Contains("Password=****", tmpLog);
            Assert.DoesNotContain("secret", tmpLog);
            // Each parameter is written as a DECLARE with its type, here NVARCHAR(6) for the
            // three-character value, followed by a SET of its value. DateTime values are formatted
            // to milliseconds.
            Assert.Contains("DECLARE @tsbPlanCode AS NVARCHAR(6)", tmpLog);
            Assert.Contains("SET @tsbDate = '2024/03/05 00:00:00.000'", tmpLog);
            Assert.Contains("select * from tsbApply", tmpLog);
        }
    }
}
