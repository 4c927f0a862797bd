/*
 * Builds Web Forms controls in memory and checks that DataFunc copies values between controls and
 * model properties or a search dictionary, resets controls to defaults, and writes validation
 * alerts into the response. Each control ID is a type prefix followed by the property or search
 * key name, and that name is how the two sides are paired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Xunit;

namespace shareFunction01.Tests
{
    public class WebFormsTests
    {
        /// <summary>
        /// Each property pairs with one control in getPage by the name after its prefix; the
        /// nullable ones show what happens when a control's text cannot be parsed.
        /// </summary>
        public class ApplyModel
        {
            public string Name { get; set; }
            public decimal? Amount { get; set; }
            public int? ApplyNo { get; set; }
            public DateTime? ApplyDate { get; set; }
            public string IsUse { get; set; }
            public string PlanCode { get; set; }
            public string Kind { get; set; }
            public string Memo { get; set; }
            public string Title { get; set; }
        }

        /// <summary>
        /// Each call returns a fresh page, so both halves of the test below start from the same
        /// control values.
        /// </summary>
        private static Page getPage()
        {
            Page tmpPage = new Page();
            tmpPage.Controls.Add(new TextBox { ID = "txt_Name", Text = "Chen" });
            tmpPage.Controls.Add(new TextBox { ID = "txt_Amount", Text = "1234.5" });
            tmpPage.Controls.Add(new TextBox { ID = "txt_ApplyNo", Text = "x7" });
            // Three-digit year: 113/03/05 is expected to become 5 March 2024, that is 113 + 1911.
            tmpPage.Controls.Add(new TextBox { ID = "txt_ApplyDate", Text = "113/03/05" });
            tmpPage.Controls.Add(new CheckBox { ID = "chk_IsUse", Checked = true });
            DropDownList tmpList = new DropDownList { ID = "ddl_PlanCode" };
            tmpList.Items.Add(new ListItem("P01")); tmpList.Items.Add(new ListItem("P02"));
            tmpList.SelectedValue = "P02";
            tmpPage.Controls.Add(tmpList);
            // No item is selected here, so reading this list must leave the model's Kind
            // untouched.
            RadioButtonList tmpRadio = new RadioButtonList { ID = "rbl_Kind" };
            tmpRadio.Items.Add(new ListItem("A")); tmpRadio.Items.Add(new ListItem("B"));
            tmpPage.Controls.Add(tmpRadio);
            tmpPage.Controls.Add(new HiddenField { ID = "hid_Memo", Value = "note" });
            tmpPage.Controls.Add(new Label { ID = "lbl_Title", Text = "T" });
            return tmpPage;
        }

        [Fact]
        public void ModelIsFilledFromControlsAndControlsFromModel()
        {
            ApplyModel tmpModel = DataFunc.SetModel(new ApplyModel { Kind = "keep" }, getPage().Controls);
            Assert.Equal("Chen", tmpModel.Name);
            Assert.Equal(1234.5m, tmpModel.Amount);
            // x7 is not a number, so ApplyNo stays null.
            Assert.Null(tmpModel.ApplyNo);
            Assert.Equal(new DateTime(2024, 3, 5), tmpModel.ApplyDate);
            // A checked box becomes the string 1; in the reverse direction IsUse 0 unchecks it.
            Assert.Equal("1", tmpModel.IsUse);
            Assert.Equal("P02", tmpModel.PlanCode);
            Assert.Equal("keep", tmpModel.Kind);
            Assert.Equal("note", tmpModel.Memo);
            Assert.Equal("T", tmpModel.Title);

            Page tmpPage = getPage();
            DataFunc.GetModel(new ApplyModel { Name = "Lin", Amount = 99m, ApplyDate = new DateTime(2023, 12, 31), IsUse = "0", PlanCode = "P01", Kind = "B" }, tmpPage.Controls);
            Assert.Equal("Lin", ((TextBox)tmpPage.FindControl("txt_Name")).Text);
            // 99m is written without decimals, and 2023-12-31 goes back as 112/12/31, reversing
            // the 1911 offset.
            Assert.Equal("99", ((TextBox)tmpPage.FindControl("txt_Amount")).Text);
            Assert.Equal("112/12/31", ((TextBox)tmpPage.FindControl("txt_ApplyDate")).Text);
            Assert.False(((CheckBox)tmpPage.FindControl("chk_IsUse")).Checked);
            Assert.Equal("P01", ((DropDownList)tmpPage.FindControl("ddl_PlanCode")).SelectedValue);
            Assert.Equal("B", ((RadioButtonList)tmpPage.FindControl("rbl_Kind")).SelectedValue);
        }

        [Fact]
        public void SearchValuesGoOutAndBackIn()
        {
            Panel tmpPanel = new Panel { ID = "pnlSearch" };
            tmpPanel.Controls.Add(new TextBox { ID = "txttsbYear", Text = "112" });
            tmpPanel.Controls.Add(new TextBox { ID = "txtPayeeName", Text = "Wang" });
            // The quote and semicolon are dropped from the search value, leaving Chen--.
            tmpPanel.Controls.Add(new TextBox { ID = "txtName", Text = "Chen';--" });
            DropDownList tmpList = new DropDownList { ID = "ddlPlanCode" };
            tmpList.Items.Add(new ListItem("")); tmpList.Items.Add(new ListItem("P01"));
            tmpList.SelectedValue = "P01";
            tmpPanel.Controls.Add(tmpList);

            // The year argument 113 replaces the 112 typed in txttsbYear, and each key is the
            // control ID without its txt or ddl prefix.
            Dictionary<string, string> tmpSearch = DataFunc.GetSearchData(tmpPanel, "113");
            Assert.Equal("113", tmpSearch["tsbYear"]);
            Assert.Equal("Chen--", tmpSearch["Name"]);
            Assert.Equal("P01", tmpSearch["PlanCode"]);

            Page tmpPage = new Page();
            tmpPage.Controls.Add(new TextBox { ID = "txttsbYear" });
            tmpPage.Controls.Add(new TextBox { ID = "txtName" });
            DropDownList tmpBack = new DropDownList { ID = "ddlPlanCode" };
            tmpBack.Items.Add(new ListItem("")); tmpBack.Items.Add(new ListItem("P01"));
            tmpPage.Controls.Add(tmpBack);
            // Only controls whose IDs match a key receive a value; this page has no box for
            // PayeeName, and the list selects its matching item.
            DataFunc.SetSearchValue(tmpSearch, tmpPage.Controls);
            Assert.Equal("113", ((TextBox)tmpPage.FindControl("txttsbYear")).Text);
            Assert.Equal("Chen--", ((TextBox)tmpPage.FindControl("txtName")).Text);
            Assert.Equal("P01", tmpBack.SelectedValue);
        }

        [Fact]
        public void ControlsAreClearedWithDefaultYearAndUnit()
        {
            Page tmpPage = new Page();
            tmpPage.Controls.Add(new TextBox { ID = "txtApplyDate", Text = "x" });
            tmpPage.Controls.Add(new TextBox { ID = "txtName", Text = "x" });
            DropDownList tmpUnit = new DropDownList { ID = "ddlWorkUnitNo" };
            tmpUnit.Items.Add(new ListItem("")); tmpUnit.Items.Add(new ListItem("U01"));
            tmpPage.Controls.Add(tmpUnit);

            // The date box gets the last day of the given year, other text boxes are emptied, and
            // the unit list selects U01.
            DataFunc.ClearCtrlsData(tmpPage.Controls, "112", "U01");
            Assert.Equal("112/12/31", ((TextBox)tmpPage.FindControl("txtApplyDate")).Text);
            Assert.Equal("", ((TextBox)tmpPage.FindControl("txtName")).Text);
            Assert.Equal("U01", tmpUnit.SelectedValue);
        }

        [Fact]
        public void CheckValueShowsTheAlertInThePage()
        {
            StringWriter tmpPageOutput = new StringWriter();
            // CheckValue reaches the response through HttpContext.Current, so a context writing
            // into a StringWriter lets the test read what it emitted.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(tmpPageOutput));

            // A single space counts as blank, and the maxLength rule fails at 6 characters against
            // a limit of 5 but passes at 3.
            Assert.False(DataFunc.CheckValue(" ", "申請人"));
            Assert.False(DataFunc.CheckValue("abcdef", "計畫", "maxLength", "5"));
            Assert.True(DataFunc.CheckValue("abc", "計畫", "maxLength", "5"));
            // Flush pushes the buffered response into the StringWriter so the alerts can be read
            // from it.
            HttpContext.Current.Response.Flush();

            string tmpHtml = tmpPageOutput.ToString();
            Assert.Contains("alert('申請人欄位，不可為空白。');", tmpHtml);
            Assert.Contains("alert('計畫欄位，長度不可大於 5。');", tmpHtml);
            // Exactly two alerts means the passing call wrote nothing.
            Assert.Equal(2, tmpHtml.Split(new[] { "alert(" }, StringSplitOptions.None).Length - 1);
        }
    }
}
