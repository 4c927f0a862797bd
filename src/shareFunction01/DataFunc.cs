/*
 * Moves values between ASP.NET Web Forms controls and model objects by matching each control's
 * ClientID, with a fixed-length prefix cut off, to a property of that name found by reflection.
 * SetModel walks the direct children of a control collection and hands each match to SetProperty,
 * which converts the control's text by the property's type and reads dates as ROC text through
 * DBConver.ToDate. GetModel does the reverse, writing dates back as ROC text with
 * DBConver.ToRocDate. The other helpers build and restore search dictionaries keyed by trimmed
 * control IDs, reset controls to defaults, and check one value, raising a browser alert when it
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;
using System.Text.RegularExpressions;

namespace shareFunction01
{
    public static class DataFunc
    {
        /// <summary>
        /// 取控制項的值，放到model中
        /// </summary>
        public static T SetModel<T>(T item, ControlCollection Controls, int loseChar = 4)
        {
            // Only the direct children are visited, so controls nested in another container are
            // reached only if that container's own Controls collection is passed.
            foreach (Control tmpItem in Controls)
            {
                var ControlName = tmpItem.ClientID;

                // Naming-container fragments are stripped before the prefix is cut. For example,
                // "GridView1_abcdName_3" loses "GridView1_" and then "_3", leaving "abcdName";
                // with loseChar 4, the property looked up is "Name". The last pattern removes an
                // underscore followed by digits anywhere in the ID, not only at the end.
                ControlName = Regex.Replace(ControlName, @"GridView[0-9]{1}_", "");
                ControlName = Regex.Replace(ControlName, @"FormView[0-9]{1}_", "");
                ControlName = Regex.Replace(ControlName, @"ctl[0-9]{2}_", "");
                ControlName = Regex.Replace(ControlName, @"_[0-9]{1,2}", "");

                // IDs no longer than loseChar are used whole. A name with no matching property
                // gives null here, and SetProperty then leaves the item untouched.
                if (ControlName.Length > loseChar)
                    ControlName = ControlName.Substring(loseChar);

                PropertyInfo piShort = item.GetType().GetProperty(ControlName);

                item = SetProperty(item, piShort, tmpItem);
            }

            return item;
        }

        private static T SetProperty<T>(T item, PropertyInfo tmpInfo, Control xControl)
        {
            if (tmpInfo != null)
            {
                Type thisType = tmpInfo.PropertyType;
                string thisControlValue = "";

                // Only these control types supply a value, and a check box becomes "1" or "0". Any
                // other control leaves the string empty, and an empty value never overwrites the
                // property, so clearing a text box keeps the model's old value.
                if (xControl is TextBox) thisControlValue = ((TextBox)xControl).Text;
                if (xControl is Label) thisControlValue = ((Label)xControl).Text;
                if (xControl is HiddenField) thisControlValue = ((HiddenField)xControl).Value;
                if (xControl is DropDownList) thisControlValue = ((DropDownList)xControl).SelectedValue;
                if (xControl is RadioButtonList) thisControlValue = ((RadioButtonList)xControl).SelectedValue;
                if (xControl is CheckBox) thisControlValue = ((CheckBox)xControl).Checked ? "1" : "0";

                if (!String.IsNullOrEmpty(thisControlValue))
                {
                    // A Nullable<T> property is handled as its underlying type, so int? and int
                    // take the same branch.
                    if (thisType.IsGenericType && thisType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        thisType = thisType.GetGenericArguments()[0];

                    // Only DateTime, Decimal, Double, Int32, Int16 and String properties are
                    // written; properties of any other type, such as bool, are skipped.
                    if (thisType == typeof(DateTime))
                    {
                        // DBConver.ToDate expects ROC text such as "113/03/05" and gives null when
                        // the text fails its date check.
                        tmpInfo.SetValue(item, DBConver.ToDate(thisControlValue), null);
                    }
                    else if (thisType == typeof(Decimal))
                    {
                        Decimal tmpVal = 0;
                        Decimal.TryParse(thisControlValue, out tmpVal);
                        tmpInfo.SetValue(item, tmpVal, null);
                    }
                    else if (thisType == typeof(Double))
                    {
                        Double tmpVal = 0;
                        Double.TryParse(thisControlValue, out tmpVal);
                        tmpInfo.SetValue(item, tmpVal, null);
                    }
                    else if (thisType == typeof(Int32))
                    {
                        int tmpVal = 0;
                        // Unlike the decimal and double branches, which store 0 on bad text,
                        // invalid integer text stores null, which clears a nullable property.
                        if (Int32.TryParse(thisControlValue, out tmpVal))
                            tmpInfo.SetValue(item, tmpVal, null);
                        else
                            tmpInfo.SetValue(item, null, null);
                    }
                    else if (thisType == typeof(Int16))
                    {
                        Int16 tmpVal = 0;
                        if (Int16.TryParse(thisControlValue, out tmpVal))
                            tmpInfo.SetValue(item, tmpVal, null);
                        else
                            tmpInfo.SetValue(item, null, null);
                    }
                    else if (thisType == typeof(String))
                    {
                        tmpInfo.SetValue(item, thisControlValue, null);
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// 取model的value，放到控制項
        /// </summary>
        public static void GetModel<T>(T item, ControlCollection Controls, int loseChar = 4)
        {
            foreach (Control tmpItem in Controls)
            {
                // Only the fixed prefix is cut here, without the naming-container stripping that
                // SetModel does. Each direct child's ClientID must be at least loseChar characters
                // long, or Substring throws.
                string ControlName = tmpItem.ClientID.Substring(loseChar);

                PropertyInfo piShort = item.GetType().GetProperty(ControlName);

                if (piShort != null)
                {
                    Type thisType = piShort.PropertyType;
                    string thisValue = "";

                    if (thisType.IsGenericType && thisType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        thisType = thisType.GetGenericArguments()[0];

                    if (thisType == typeof(DateTime))
                    {
                        DateTime tryTime;
                        // The value goes through text, so a null DateTime? becomes "" and a set
                        // date is shown as ROC text, e.g. 2024-03-05 becomes "113/03/05".
                        if (DateTime.TryParse(Convert.ToString(piShort.GetValue(item, null)), out tryTime))
                            thisValue = DBConver.ToRocDate(tryTime);
                        else
                            thisValue = "";
                    }
                    else
                        thisValue = Convert.ToString(piShort.GetValue(item, null));

                    // Only text boxes, drop-down lists, radio button lists and check boxes are
                    // filled. Labels and hidden fields, which SetModel reads, are not written.
                    if (tmpItem is TextBox)
                        ((TextBox)tmpItem).Text = thisValue;

                    if (tmpItem is DropDownList)
                    {
                        try
                        {
                            DropDownList myItem = (DropDownList)tmpItem;
                            // The current item is deselected first so that only the matching item
                            // ends up selected. If thisValue matches no item, FindByValue returns
                            // null and the exception is swallowed, leaving the list with no
                            // explicit selection.
                            if (myItem.SelectedIndex > -1) myItem.Items.FindByValue(myItem.SelectedValue).Selected = false;
                            myItem.Items.FindByValue(thisValue).Selected = true;
                        }
                        catch { }
                    }

                    if (tmpItem is RadioButtonList)
                    {
                        try
                        {
                            RadioButtonList myItem = (RadioButtonList)tmpItem;
                            if (myItem.SelectedIndex > -1) myItem.Items.FindByValue(myItem.SelectedValue).Selected = false;
                            myItem.Items.FindByValue(thisValue).Selected = true;
                        }
                        catch { }
                    }

                    if (tmpItem is CheckBox)
                    {
                        try
                        {
                            CheckBox mytItem = (CheckBox)tmpItem;
                            // A check box is checked only for "1", the same encoding SetProperty
                            // produces when it reads one.
                            if (thisValue == "1")
                                mytItem.Checked = true;
                            else
                                mytItem.Checked = false;
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// 將Search裡的值，設定到inputs裡面
        /// </summary>
        public static void SetSearchValue(Dictionary<string, string> Search, ControlCollection Controls, int loseChar = 3)
        {
            if (Search != null)
            {
                foreach (Control tmpItem in Controls)
                {
                    string ControlName = tmpItem.ClientID.Substring(loseChar);
                    // Matches the key with the same name, so a similar longer name never lends
                    // its value. When nothing matches, the value is null.
                    var checkedValue = Search.FirstOrDefault(x => x.Key == ControlName);

                    if (tmpItem is TextBox)
                        ((TextBox)tmpItem).Text = checkedValue.Value;

                    if (tmpItem is DropDownList)
                        ((DropDownList)tmpItem).SelectedValue = checkedValue.Value;
                }
            }
        }

        /// <summary>
        /// 取搜尋條件的值，形成dictionary
        /// </summary>
        public static Dictionary<string, string> GetSearchData(Control pCtrl, string Default_Year = "")
        {
            Dictionary<String, String> tmpReturn = new Dictionary<String, String>();
            Dictionary<String, String> tmpReturn2 = new Dictionary<String, String>();

            // GetControlsValue fills tmpReturn, and each value is then passed through
            // DBfun.CleanInput into a second dictionary, which is the one returned.
            MyLibrary.WebControlExt.GetControlsValue(pCtrl, tmpReturn);

            foreach (var item in tmpReturn)
                tmpReturn2.Add(item.Key, DBfun.CleanInput(item.Value));

            if (!String.IsNullOrWhiteSpace(Default_Year))
            {
                // A non-blank Default_Year replaces whatever the tsbYear control held, and it is
                // added when no such key was collected.
                if (tmpReturn2.ContainsKey("tsbYear")) tmpReturn2["tsbYear"] = Default_Year;
                else tmpReturn2.Add("tsbYear", Default_Year);
            }

            return tmpReturn2;
        }

        public static void ClearCtrlsData(ControlCollection Controls, string Default_Year = "", string WorkUnitNo = "", string Mod = "")
        {
            foreach (Control tmpItem in Controls)
            {
                if (tmpItem is TextBox)
                {
                    TextBox text1 = (TextBox)tmpItem;

                    // Date text boxes get a default only when a year is given: today's ROC date if
                    // that ROC year is the current year, otherwise that year's last day. With
                    // Default_Year "113" during 2024 this gives today's date; with "112" it gives
                    // "112/12/31".
                    if (!String.IsNullOrWhiteSpace(Default_Year) && text1.ID.Contains("Date"))
                    {
                        if (DateTime.Now.Year == DBConver.ToInt(Default_Year) + 1911)
                            text1.Text = DBConver.ToRocDate(DateTime.Now);
                        else
                            text1.Text = Default_Year + "/12/31";
                    }
                    else
                        text1.Text = "";
                }

                if (tmpItem is DropDownList)
                {
                    DropDownList selec1 = (DropDownList)tmpItem;

                    // Lists whose ID contains "WorkUnitNo" are set to WorkUnitNo, except when Mod
                    // is "2", where they keep their current selection. Every other list, and all
                    // lists when WorkUnitNo is blank, is set to the empty value.
                    if (!String.IsNullOrWhiteSpace(WorkUnitNo)
                        && selec1.ID.Contains("WorkUnitNo"))
                    {
                        if (Mod != "2")
                            selec1.SelectedValue = WorkUnitNo;
                    }
                    else
                        selec1.SelectedValue = "";
                }
            }
        }

        /// <summary>
        /// checkType : required , maxLength
        /// </summary>
        public static Boolean CheckValue(string ControlValue, string ControlName, string CheckType = "required", string CheckValue = "")
        {
            // Any CheckType other than the two handled ones passes. A failed check shows an alert
            // naming the field and returns false.
            switch (CheckType)
            {
                case "required":
                    if (String.IsNullOrWhiteSpace(ControlValue))
                    {
                        MyLibrary.JavaScriptExt.Alert(ControlName + "欄位，不可為空白。");
                        return false;
                    }
                    break;

                case "maxLength":
                    // The limit comes from DBConver.ToInt, so with CheckValue "10" an 11-character
                    // value fails while a 10-character one passes.
                    if (ControlValue.Length > DBConver.ToInt(CheckValue))
                    {
                        MyLibrary.JavaScriptExt.Alert(ControlName + "欄位，長度不可大於 " + CheckValue + "。");
                        return false;
                    };
                    break;
            }

            return true;
        }
    }
}
