<%@ Application Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<script runat="server">
    // The farm's outbound mail server for the example: every mail lands in example/mail as an .eml file.
    static MailPickupServer mailServer;

    void Application_Start(object sender, EventArgs e)
    {
        var smtp = (System.Net.Configuration.SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
        mailServer = new MailPickupServer(smtp.Network.Port, Server.MapPath("~/mail"));
    }

    // What a site administrator does once the board has made its lists: a MicroBlogMail subscriber list, whose
    // Members group gets every post of the example board, and the library's MicroBlogMailEventReceiver on MicroBlog.
    void Application_EndRequest(object sender, EventArgs e)
    {
        SPWeb web = SPContext.Current == null ? null : SPContext.Current.Web;
        if (web == null) return;
        lock (mailServer)
        {
            if (!web.Lists.Cast<SPList>().Any(l => l.Title == "MicroBlog") || web.Lists.Cast<SPList>().Any(l => l.Title == "MicroBlogMail")) return;
            web.Lists.Add("MicroBlogMail", "Micro Blog mail subscribers", SPListTemplateType.CustomGrid);
            SPList mail = web.Lists["MicroBlogMail"];
            foreach (string field in new[] { "MB_Name", "MB_Url", "MB_Identifier_1", "MB_Identifier_2", "MB_Identifier_3" }) mail.Fields.Add(field, SPFieldType.Text, false);
            mail.Fields.Add("MB_SendMode", SPFieldType.Integer, false);
            mail.Fields.Add("MB_IsGroup", SPFieldType.Boolean, false);
            SPListItem subscriber = mail.AddItem();
            subscriber["MB_Name"] = "Members";
            subscriber["MB_IsGroup"] = true;
            subscriber["MB_SendMode"] = 0;
            subscriber["MB_Url"] = Request.Url.GetLeftPart(UriPartial.Authority) + "/Default.aspx";
            subscriber["MB_Identifier_1"] = "example-board";
            subscriber["MB_Identifier_2"] = "2";
            subscriber["MB_Identifier_3"] = "3";
            subscriber.Update();
            SPEventReceiverDefinition receiver = web.Lists["MicroBlog"].EventReceivers.Add();
            receiver.Assembly = typeof(BELROREN.Web.UI.WebControls.MicroBlogMailEventReceiver).Assembly.FullName;
            receiver.Class = typeof(BELROREN.Web.UI.WebControls.MicroBlogMailEventReceiver).FullName;
            receiver.Type = SPEventReceiverType.ItemAdded;
            receiver.SequenceNumber = 2000;
            receiver.Update();
        }
    }
</script>
