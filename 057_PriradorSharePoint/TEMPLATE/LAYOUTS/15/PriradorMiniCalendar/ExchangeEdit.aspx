<%@ Page Language="C#" EnableEventValidation="false" %>
<%@ Import Namespace="Prirador.SharePoint.MiniCalendar" %>
<%-- The host's page for the Exchange edit control, which no page of the product loads (event validation is off:
     Mono refuses a postback in which a radio group has none checked):
     ?ds=<the Exchange data source as DataSourceSetting JSON>&ID=<appointment id>[&type=master][&source=<return URL>]. --%>
<script runat="server">
    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        var editor = (Prirador.SharePoint.MiniCalendar.Exchange.Controls.ExchangeEditControl)LoadControl("~/_controltemplates/15/PriradorMiniCalendar/ExchangeEditControl.ascx");
        editor.ID = "ExchangeEditCtrl";
        editor.DataSource = DataSourceSetting.Deserialize(Request.QueryString["ds"]);
        form1.Controls.Add(editor);
        foreach (var id in new[] { "RequiredUsers", "OptionalUsers", "ResourceUsers" })
            ((Prirador.SharePoint.Exchange.ExchangeUserEntityEditor)editor.FindControl(id)).DataSource = editor.DataSource;
    }
</script>
<html><head><title>Exchange appointment</title></head><body><form id="form1" runat="server"></form></body></html>
