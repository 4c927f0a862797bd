using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MyLibrary
{
    public static class WebControlExt
    {
        /// <summary>
        /// 取出容器內所有輸入控制項的值，key 為去掉前三碼型別字首的控制項 ID (txttsbYear → tsbYear)
        /// </summary>
        public static void GetControlsValue(Control pCtrl, Dictionary<string, string> tmpValues, int loseChar = 3)
        {
            foreach (Control tmpItem in pCtrl.Controls)
            {
                // The keys are the ones DataFunc.SetSearchValue looks up with the same prefix
                // length, so the values go back into the same controls.
                if (tmpItem.ID != null && tmpItem.ID.Length > loseChar && !tmpValues.ContainsKey(tmpItem.ID.Substring(loseChar)))
                {
                    if (tmpItem is TextBox)
                        tmpValues.Add(tmpItem.ID.Substring(loseChar), ((TextBox)tmpItem).Text);
                    else if (tmpItem is DropDownList)
                        tmpValues.Add(tmpItem.ID.Substring(loseChar), ((DropDownList)tmpItem).SelectedValue);
                }

                // Panels and other containers are walked too.
                if (tmpItem.HasControls())
                    GetControlsValue(tmpItem, tmpValues, loseChar);
            }
        }
    }
}
