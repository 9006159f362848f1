/*
 * Adds hour and minute drop-downs to the SharePoint date/time control. If the control started with
 * time entry, CreateChildControls makes the base control date-only and adds its own two lists.
 * Render captures the base markup and inserts a cell with the lists before the last closing row
 * tag. GetTime then reads the chosen time.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;

namespace Prirador.SharePoint.BulkEdit
{
    public class DatePickerEx : DateTimeControl
    {

		private DropDownList cbHours { get; set; }
		private DropDownList cbMinutes { get; set; }

		public TimeSpan? GetTime() {
			if (cbHours == null)
				return null;
			// Hours are added from 0 to 23 in order, so the selected index equals the hour.
			// Minutes come from the item value in steps of five, so index 14 and "30" give 14:30.
			return new TimeSpan(cbHours.SelectedIndex, int.Parse(cbMinutes.SelectedValue), 0);
		}

		protected override void OnLoad(EventArgs e)
		{
		    try
		    {
		        base.OnLoad(e);
		    }
		    catch (Exception ex)
		    {
		        Console.Write(ex);
		    }
		}

		protected override void CreateChildControls()
		{
			base.CreateChildControls();

			// A control that is already date-only keeps cbHours null, so GetTime returns null for
			// it. Otherwise DateOnly is forced so that the base control renders no time input of
			// its own.
			if (!this.DateOnly){

				this.DateOnly = true;

				this.cbHours = new DropDownList();
				this.cbMinutes = new DropDownList();

				for (int hours = 0; hours < 24; hours++){
					string d = string.Format("{0:D2}", hours);
					// Only the display text changes. For example, 0 shows as 12 AM and 13 as 1 PM,
					// while the values stay 0 to 23.
					if (!this.HoursMode24) {
						if (hours == 0) d = "12 AM";
						else if (hours < 12) d = string.Format("{0} AM", hours);
						else if (hours == 12) d = string.Format("{0} PM", hours);
						else if (hours > 12) d = string.Format("{0} PM", hours - 12);
					}
					this.cbHours.Items.Add(new ListItem(d, hours.ToString()));
				}

				for (int minutes = 0; minutes < 60; minutes+= 5){
					cbMinutes.Items.Add(new ListItem(string.Format("{0:D2}", minutes), minutes.ToString()));
				}

				this.Controls.Add(cbHours);
				this.Controls.Add(cbMinutes);
			}

		}

		protected override void Render(HtmlTextWriter output)
		{
			StringWriter original = new StringWriter();
			using (HtmlTextWriter orig = new HtmlTextWriter(original))
			{
				base.Render(orig);
			}
			string html = original.ToString();

			if (cbHours != null) {

				StringWriter sw2 = new StringWriter();
				string newString;
				using (HtmlTextWriter writer2 = new HtmlTextWriter(sw2)) {
					cbHours.RenderControl(writer2);
					writer2.Write("&nbsp;");
					cbMinutes.RenderControl(writer2);
				}

				newString = "<td class=\"ms-dttimeinput\" nowrap=\"nowrap\">" + sw2.ToString() + "</td>";

				int pos = html.LastIndexOf("</tr>");

				// If the base markup has no row, the lists are silently left out.
				if (pos > -1)
				{
					html = html.Insert(pos, newString);
				}

			}

			output.Write(html);
		}
	}
}
