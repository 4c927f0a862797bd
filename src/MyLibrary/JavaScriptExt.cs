/*
 * Writes a script into the current HTTP response that shows the text in a browser alert, encoded
 * as a JavaScript string.
 */
using System.Web;

namespace MyLibrary
{
    public static class JavaScriptExt
    {
        /// <summary>
        /// 在回傳給使用者的頁面中以 javascript alert 顯示訊息
        /// </summary>
        public static void Alert(string tmpMessage)
        {
            HttpContext.Current.Response.Write("<script type=\"text/javascript\">alert('"
                + HttpUtility.JavaScriptStringEncode(tmpMessage) + "');</script>");
        }
    }
}
