/*
 * Renders the microblog web part. It writes optional style overrides and loads jQuery unless
 * configuration says the page already has it. It then either shows the blog or, for a generate
 * request from a site collection administrator, bulk-creates test entries with replies in the
 * MicroBlog list. The display path registers the part's scripts and styles, needs both base-class
 * licence checks to pass, registers the mail event receiver under elevated rights, and then calls
 * the base helpers that draw the blog.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Reflection;
using Microsoft.SharePoint.Administration;
using System.Web;
using BELROREN.Web.UI.WebControls;
using System.Configuration;


namespace MicroBlogPlus.MicroBlogPlus
{
    [ToolboxItem(false)]
    public class MicroBlogPlus : MicroBlogWebPart
    {
        protected override void CreateChildControls()
        {
            if (!string.IsNullOrEmpty(Css))
            {
                Controls.Add(new LiteralControl("<style>"+Css+"</style>"));
            }

            // A title that is empty or a single space hides the header text.
            if (string.IsNullOrEmpty(MicroBlogTitle) || MicroBlogTitle == " ")
            {
                Controls.Add(new LiteralControl("<style>.GALVEVIK_MicroBlogHeaderText {display: none !Important;}</style>"));
            }

            if (ContainerMaxHeight > 0)
            {
                // A positive ContainerMaxHeight fixes the height and adds a vertical scrollbar:
                // 300 yields "height: 300px"; zero or less leaves the height free.
                Controls.Add(new LiteralControl("<style>.GALVEVIK_Container {overflow-y: auto !important; padding-right: 3px; height: "+ContainerMaxHeight+"px;}</style>"));
            }
            
            // embed jQuery anyway?
            bool EmbedJQuery = true;
            // Only the value "1" for CW.UseExistingJQuery in appSettings skips the include; any
            // other value or no key keeps it.
            if (ConfigurationManager.AppSettings["CW.UseExistingJQuery"] != null)
            {
                if (ConfigurationManager.AppSettings["CW.UseExistingJQuery"] == "1")
                {
                    EmbedJQuery = false;
                }
            }


            if(EmbedJQuery){
                // Embed jQuery
                Page.ClientScript.RegisterClientScriptInclude("JQuery", "https://ajax.googleapis.com/ajax/libs/jquery/1.10.2/jquery.min.js");
            }

            //No output for generate calls; only a site collection administrator may generate
            if (Convert.ToInt32(Page.Request.QueryString["generate"]) <= 0 || string.IsNullOrEmpty(Page.Request.QueryString["generate"]) || !SPContext.Current.Web.UserIsSiteAdmin)
            {

                // initialize
                CreateStyles();
                // Reached when the generate parameter is missing, zero or negative, or the user is
                // not a site collection administrator; Convert.ToInt32 reads a missing parameter
                // as 0, and a non-numeric value makes it throw.
                Literal err = new Literal();
                // If either licence check fails, the base class's err text is shown instead of the
                // blog.
                if (initLicence())
                {
                    if (validateLicence())
                    {
                        // check lists
                        CheckLists();

                        // Mail notification
                        SPSecurity.RunWithElevatedPrivileges(InitializeMailEventReceiver);

                        // calculate date strings
                        CalculateDates();

                        // Textcolor Override
                        if (!string.IsNullOrEmpty(MicroBlogTextColor))
                        {
                            // The color is a hex value without the leading '#': "336699" becomes
                            // color: #336699.
                            Controls.Add(new LiteralControl("<style>.GALVEVIK_MicroBlogText {color: #" + MicroBlogTextColor + " !important;}</style>"));
                        }

                        // display microblog
                        CreateMicroBlog(MicroBlogType.MicroBlog);
                    }
                    else
                    {
                        err.Text = base.err; // Fill error message
                        Controls.Add(err);
                    }
                }
                else
                {
                    err.Text = base.err; // Fill error message
                    Controls.Add(err);
                }
            }
            else
            {
                // Generate a number of entries

                string filler1 = @"<br>TesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttest<br>TesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttestTesttest";
                string filler2 = @"<br>TestanswerTestanswerTestanswerTestanswerTestanswerTestanswerTestanswerTestanswerTestanswerTestanswer<br>TestanswerTestanswerTestanswerTestanswerTestanswerTestanswerTestanswerTestanswerTestanswerTestanswer";
                
                SPWeb web = SPContext.Current.Web;
                // Unsafe updates let items be written while handling this request; they are
                // switched off again after the loop.
                web.AllowUnsafeUpdates = true;
                SPListItemCollection items = web.Lists["MicroBlog"].Items;
                
                // The existing item count offsets the numbering: with 10 items, the first pass
                // writes "Test entry 11".
                int count = items.Count;

                // Each pass adds one top-level entry and one reply, so generate=5 adds ten items.
                for (int i = 1; i <= Convert.ToInt32(Page.Request.QueryString["generate"]); i++)
                {
                    SPListItem newItem = items.Add();
                    newItem["Title"] = "test";
                    newItem["MB_MasterBlogID"] = 0;
                    newItem["MB_Message"] = "Test entry " + (count+i) + filler1;
                    newItem["MB_Identifier_1"] = "test"; //Site
                    newItem["MB_Identifier_2"] = "2";
                    newItem["MB_Identifier_3"] = "3";
                    // Timestamps are a fixed base time plus count+i seconds, and the reply gets
                    // one second more so it sorts after its entry.
                    newItem["MB_LastUpdate"] = new DateTime(2013,1,1,12,30,0).AddSeconds(count + i);
                    newItem["MB_NewSubEntry"] = 0;
                    newItem.Update();

                    // The entry must be saved before its ID exists; the reply links to it through
                    // MB_MasterBlogID.
                    int newItemId = Convert.ToInt32(newItem["ID"]);

                    SPListItem newSubItem = items.Add();
                    newSubItem["Title"] = "test";
                    newSubItem["MB_MasterBlogID"] = newItemId;
                    newSubItem["MB_Message"] = "Test answer "+(count+i)+filler2;
                    newSubItem["MB_Identifier_1"] = "Test"; //Site
                    newSubItem["MB_Identifier_2"] = "2";
                    newSubItem["MB_Identifier_3"] = "3";
                    newSubItem["MB_LastUpdate"] = new DateTime(2013, 1, 1, 12, 30, 0).AddSeconds(count + i+1);
                    newSubItem["MB_NewSubEntry"] = 0;
                    newSubItem.Update();
                }

                web.AllowUnsafeUpdates = false;
                // The total counts the replies, so it is twice the requested number.
                int totalEntries = Convert.ToInt32(Page.Request.QueryString["generate"]) * 2;
                Controls.Add(new LiteralControl(Page.Request.QueryString["generate"] + "entries (with subentries) generated. Totally "+totalEntries));
            }
            // The base class builds its child controls on every path, after the controls added
            // here.
            base.CreateChildControls();
        }

        /// <summary>
        /// Registers MicroBlog.css and the SPMicroBlog.js script embedded in this assembly. The
        /// assembly's embedded stylesheet is linked straight into the page header.
        /// </summary>
        protected void CreateStyles()
        {

            // standard CU WP - Styles
            // new Styles & scripts:
            Microsoft.SharePoint.WebControls.CssRegistration.Register("MicroBlog.css", true);
            // Link new SPMicroBlog.js javascript embedded in this webpart assembly
            Page.ClientScript.RegisterClientScriptInclude("MicroBlogPlus", Page.ClientScript.GetWebResourceUrl(GetType(), "MicroBlogPlus.SPMicroBlog.js"));
            // Link new CSS embedded in this webpart assembly
            Page.Header.Controls.Add(new LiteralControl("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + Page.ClientScript.GetWebResourceUrl(GetType(), "MicroBlogPlus.MicroBlog.css") + "\"/>"));
        }

        /// <summary>
        /// Adds the asynchronous ItemAdded receiver that sends notification mails, once per
        /// MicroBlog list.
        /// </summary>
        protected void InitializeMailEventReceiver()
        {
            // runs elevated: a web opened here has the elevated rights, the context web keeps the user's
            using SPSite site = new SPSite(SPContext.Current.Web.Url);
            using SPWeb web = site.OpenWeb();
            SPList list = web.Lists["MicroBlog"];
            web.AllowUnsafeUpdates = true;
            if (list != null)
            {

                // A registration is matched by class name alone, so any receiver already
                // registered with that class prevents another.
                bool exists = list.EventReceivers.Cast<SPEventReceiverDefinition>()
                    .Any(er => (er.Class == "MicroBlogPlus.MicroBlogEventReceiver"));

                if (!exists)
                {
                    SPEventReceiverDefinition eventReceiver = list.EventReceivers.Add();

                    eventReceiver.Assembly = Assembly.GetExecutingAssembly().FullName;
                    eventReceiver.Class = "MicroBlogPlus.MicroBlogEventReceiver";
                    eventReceiver.SequenceNumber = 1000;
                    eventReceiver.Type = SPEventReceiverType.ItemAdded;
                    eventReceiver.HostId = list.ID;
                    eventReceiver.HostType = SPEventHostType.List;
                    // Asynchronous registration runs the receiver after the add completes, without
                    // delaying the user's request.
                    eventReceiver.Synchronization = SPEventReceiverSynchronization.Asynchronous;
                    eventReceiver.Update();
                    list.Update();
                }
            }

            // The using declarations dispose the web and site when the method returns.
            web.AllowUnsafeUpdates = false;

        }

        
        protected override string GetLocalizedString(string resourceName)
        {
            string resourceClassName = "CW.MicroBlog";

            if (string.IsNullOrEmpty(resourceName))
            {
                return string.Empty;
            }

            // Builds a token such as "$Resources:Title" and resolves it from CW.MicroBlog for the
            // current UI culture's LCID; an empty name returns an empty string before any lookup.
            string varInvariant = string.Format("$Resources:{0}", resourceName);

            return SPUtility.GetLocalizedString(varInvariant, resourceClassName, (uint)System.Globalization.CultureInfo.CurrentUICulture.LCID);

        }

        public override EditorPartCollection CreateEditorParts()
        {
            var list = new System.Collections.ArrayList();
            list.Add(new MicroBlogEditor());
            // The base editor parts come first, followed by MicroBlogEditor.
            return new EditorPartCollection(base.CreateEditorParts(), list);
        }
    }
}
