/*
 * Renders a SharePoint micro-blog posting form on the server and hands its settings to a
 * client-side script class of the same name, which takes over once the page loads.
 * CreateChildControls registers the Urlize script, keeps the board owner's follower row in the
 * MicroBlogFollowers list in step with MasterMail, and builds the form. OnPreRender then appends a
 * loader for sp.js. Render writes the user table as script calls, wraps the children in the
 * board's div, and adds the empty container and optional notifier. The ScriptControl pipeline
 * calls GetScriptDescriptors and GetScriptReferences to create the client instance under ClientID.
 * The host sets the public properties before CreateChildControls runs; most text properties fall
 * back to English defaults when left null or empty.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
using Microsoft.SharePoint.Administration;


namespace BELROREN.Web.UI.WebControls
{
    /// <summary>
    /// As a ScriptControl it needs a ScriptManager on the page to emit its descriptor and script
    /// reference. INamingContainer places the child IDs HeaderTXT and AddBlog under this control's
    /// ID, so two boards on one page get distinct server IDs for their form controls.
    /// </summary>
    public class MicroBlog : ScriptControl, INamingContainer
    {
        #region ControlAppearance

        /// <summary>
        /// Backing list for Users, created on first access. The host fills it before Render, and
        /// each entry becomes one registration call in the page script.
        /// </summary>
        protected List<MicroBlogUser> _Users;
        public string NoPortraitPath { get; set; }
        public string MasterDown { get; set; }
        public string MasterUp { get; set; }
        public string SlaveDown { get; set; }
        public string SlaveRight { get; set; }
        public string SlaveUp { get; set; }
        public string VoteUp { get; set; }
        public string VoteDown { get; set; }
        public string VoteUpActive { get; set; }
        public string VoteDownActive { get; set; }
        public string ImageUpload { get; set; }
        public string FormBackgroundColor { get; set; }
        public bool IsAnonymous { get; set; }
        public string PictureFieldName { get; set; }
        /// <summary>
        /// Together with NormalUserCanPost and AllowMasterToPost this decides whether
        /// CreatePostForm hides the form. It is also sent to the client as is.
        /// </summary>
        public MicroBlogUserType UserType { get; set; }
        public bool NormalUserCanPost { get; set; }
        public bool AllowMasterToPost { get; set; }
        public bool ParticipantSeesOnlyOwnPosts { get; set; }
        public string CurrentAccount { get; set; }
        public bool UseSubblogBackground { get; set; }
        public string UserProfileLink { get; set; }
        public string ListAccessLink { get; set; }
        /// <summary>
        /// Zero or below turns the countdown off: no "left" div and no CheckMax handlers. A value
        /// such as 280 renders "280 left" and wires the handlers with 280.
        /// </summary>
        public int PostMaxChars { get; set; }
        public string ContextUrl { get; set; }
        public bool ContextInNewWindow { get; set; }
        public int ContextWindowHeight { get; set; }
        public int ContextWindowWidth { get; set; }
        /// <summary>
        /// Never returns null, and returns the same list on every call for this instance, so
        /// callers can add to it directly.
        /// </summary>
        public List<MicroBlogUser> Users
        {
            get
            {
                if (_Users == null)
                {
                    _Users = new List<MicroBlogUser>();
                }
                return _Users;
            }
        }

        /// <summary>
        /// The defaults for these counts and intervals are set in the constructor. Render and the
        /// descriptor pass them to the client unchanged, with no range check on the server.
        /// </summary>
        public int VisibleSubBlogEntriesCount { get; set; }
        public int MoreEntriesCount { get; set; }
        public int StartEntriesCount { get; set; }
        public int DateUpdateInterval { get; set; }
        public int BlogUpdateInterval { get; set; }
        public int CurrentUserID { get; set; }
        public string CurrentPortraitPath { get; set; }
        public string CurrentName { get; set; }
        public string CurrentUserEmail { get; set; }
        public string Title { get; set; }
        public bool RightToLeft { get; set; }

        protected string _RecentDiscussion;
        /// <summary>
        /// This and the other text properties with a backing field below treat null and "" alike:
        /// either one gives the built-in English default. Because of that, a caption can't be
        /// blanked by setting it to an empty string.
        /// </summary>
        public string RecentDiscussion
        {
            get
            {
                if (String.IsNullOrEmpty(_RecentDiscussion))
                {
                    return "Recent discussions only";
                }
                else
                    return _RecentDiscussion;
            }
            set
            {
                _RecentDiscussion = value;
            }
        }
        protected string _AllReplies;
        public string AllReplies
        {
            get
            {
                if (String.IsNullOrEmpty(_AllReplies))
                {
                    return "All replies";
                }
                else
                    return _AllReplies;
            }
            set
            {
                _AllReplies = value;
            }
        }
        protected string _RecentRepliesOnly;
        public string RecentRepliesOnly
        {
            get
            {
                if (String.IsNullOrEmpty(_RecentRepliesOnly))
                {
                    return "Recent replies only";
                }
                else
                    return _RecentRepliesOnly;
            }
            set
            {
                _RecentRepliesOnly = value;
            }
        }
        protected string _ShowMoreText;
        public string ShowMoreText
        {
            get
            {
                if (String.IsNullOrEmpty(_ShowMoreText))
                {
                    return "Older discussions";
                }
                else
                    return _ShowMoreText;
            }
            set
            {
                _ShowMoreText = value;
            }
        }
        protected string _ReplyHeaderOf;
        public string ReplyHeaderOf
        {
            get
            {
                if (String.IsNullOrEmpty(_ReplyHeaderOf))
                {
                    return "of";
                }
                else
                    return _ReplyHeaderOf;
            }
            set
            {
                _ReplyHeaderOf = value;
            }
        }
        protected string _ReplyHeaderReply;
        public string ReplyHeaderReply
        {
            get
            {
                if (String.IsNullOrEmpty(_ReplyHeaderReply))
                {
                    return "reply";
                }
                else
                    return _ReplyHeaderReply;
            }
            set
            {
                _ReplyHeaderReply = value;
            }
        }

        protected string _ReplyHeaderReplies;
        public string ReplyHeaderReplies
        {
            get
            {
                if (String.IsNullOrEmpty(_ReplyHeaderReplies))
                {
                    return "replies";
                }
                else
                    return _ReplyHeaderReplies;
            }
            set
            {
                _ReplyHeaderReplies = value;
            }
        }
        protected string _CommentButtonText;
        public string CommentButtonText
        {
            get
            {
                if (String.IsNullOrEmpty(_CommentButtonText))
                {
                    return "Reply";
                }
                else
                    return _CommentButtonText;
            }
            set
            {
                _CommentButtonText = value;
            }
        }

        protected string _EmptyBoxText;
        public string EmptyBoxText
        {
            get
            {
                if (String.IsNullOrEmpty(_EmptyBoxText))
                {
                    return "Please enter a comment...";
                }
                else
                    return _EmptyBoxText;
            }
            set
            {
                _EmptyBoxText = value;
            }
        }

        protected string _ShareText;
        public string ShareText
        {
            get
            {
                if (String.IsNullOrEmpty(_ShareText))
                {
                    return "Submit";
                }
                else
                    return _ShareText;
            }
            set
            {
                _ShareText = value;
            }
        }

        protected string _SubBlogFormButtonText;
        public string SubBlogFormButtonText
        {
            get
            {
                if (String.IsNullOrEmpty(_SubBlogFormButtonText))
                {
                    return "Submit";
                }
                else
                    return _SubBlogFormButtonText;
            }
            set
            {
                _SubBlogFormButtonText = value;
            }
        }
        /// <summary>
        /// No fallback is given for these three, so null reaches the client descriptor if the host
        /// leaves them unset.
        /// </summary>
        public string SubBlogRecent { get; set; }
        public string SubBlogCollapsed { get; set; }
        public string SubBlogAll { get; set; }

        /// <summary>
        /// The Text* words are not used on the server. They are sent to the client through
        /// GetScriptDescriptors, with "ago" and the singular and plural unit names as defaults.
        /// </summary>
        protected string _TextBefore;
        public string TextBefore
        {
            get
            {
                if (String.IsNullOrEmpty(_TextBefore))
                {
                    return "ago";
                }
                else
                    return _TextBefore;
            }
            set
            {
                _TextBefore = value;
            }
        }

        protected string _TextSecond;
        public string TextSecond
        {
            get
            {
                if (String.IsNullOrEmpty(_TextSecond))
                {
                    return "second";
                }
                else
                    return _TextSecond;
            }
            set
            {
                _TextSecond = value;
            }
        }
        protected string _TextSeconds;
        public string TextSeconds
        {
            get
            {
                if (String.IsNullOrEmpty(_TextSeconds))
                {
                    return "seconds";
                }
                else
                    return _TextSeconds;
            }
            set
            {
                _TextSeconds = value;
            }
        }

        protected string _TextMinute;
        public string TextMinute
        {
            get
            {
                if (String.IsNullOrEmpty(_TextMinute))
                {
                    return "minute";
                }
                else
                    return _TextMinute;
            }
            set
            {
                _TextMinute = value;
            }
        }

        protected string _TextMinutes;
        public string TextMinutes
        {
            get
            {
                if (String.IsNullOrEmpty(_TextMinutes))
                {
                    return "minutes";
                }
                else
                    return _TextMinutes;
            }
            set
            {
                _TextMinutes = value;
            }
        }

        protected string _TextHour;
        public string TextHour
        {
            get
            {
                if (String.IsNullOrEmpty(_TextHour))
                {
                    return "hour";
                }
                else
                    return _TextHour;
            }
            set
            {
                _TextHour = value;
            }
        }

        protected string _TextHours;
        public string TextHours
        {
            get
            {
                if (String.IsNullOrEmpty(_TextHours))
                {
                    return "hours";
                }
                else
                    return _TextHours;
            }
            set
            {
                _TextHours = value;
            }
        }

        protected string _TextDay;
        public string TextDay
        {
            get
            {
                if (String.IsNullOrEmpty(_TextDay))
                {
                    return "day";
                }
                else
                    return _TextDay;
            }
            set
            {
                _TextDay = value;
            }
        }

        protected string _TextDays;
        public string TextDays
        {
            get
            {
                if (String.IsNullOrEmpty(_TextDays))
                {
                    return "days";
                }
                else
                    return _TextDays;
            }
            set
            {
                _TextDays = value;
            }
        }

        protected string _TextMonth;
        public string TextMonth
        {
            get
            {
                if (String.IsNullOrEmpty(_TextMonth))
                {
                    return "month";
                }
                else
                    return _TextMonth;
            }
            set
            {
                _TextMonth = value;
            }
        }

        protected string _TextMonths;
        public string TextMonths
        {
            get
            {
                if (String.IsNullOrEmpty(_TextMonths))
                {
                    return "months";
                }
                else
                    return _TextMonths;
            }
            set
            {
                _TextMonths = value;
            }
        }

        protected string _TextYear;
        public string TextYear
        {
            get
            {
                if (String.IsNullOrEmpty(_TextYear))
                {
                    return "year";
                }
                else
                    return _TextYear;
            }
            set
            {
                _TextYear = value;
            }
        }

        protected string _TextYears;
        public string TextYears
        {
            get
            {
                if (String.IsNullOrEmpty(_TextYears))
                {
                    return "years";
                }
                else
                    return _TextYears;
            }
            set
            {
                _TextYears = value;
            }
        }
        /// <summary>
        /// The LikeIt_ captions have no defaults and go to the client as set, null included.
        /// </summary>
        public string LikeIt_LikeIt { get; set; }
        public string LikeIt_DontLikeIt { get; set; }
        public string LikeIt_PersonsWhichLikeIt { get; set; }
        public string LikeIt_Close { get; set; }
        public string LikeIt_You { get; set; }
        public string LikeIt_And { get; set; }
        public string LikeIt_Others { get; set; }
        public string LikeIt_LikeThis { get; set; }
        public string SlaveFormTemplate { get; set; }
        
        protected string _Identifier1;
        /// <summary>
        /// Unlike the captions above, only null is replaced here, by ""; an explicit empty string
        /// is kept. Identifier1 is also the MB_Identifier value that CheckMasterMailEntry uses to
        /// find and create this board's owner row.
        /// </summary>
        public string Identifier1
        {
            get
            {
                if (_Identifier1 == null)
                {
                    return "";
                }
                else
                    return _Identifier1;
            }
            set
            {
                _Identifier1 = value;
            }
        }

        protected string _Identifier2;
        /// <summary>
        /// Same null-to-empty rule as Identifier1. On the server this value goes only to the client
        /// descriptor.
        /// </summary>
        public string Identifier2
        {
            get
            {
                if (_Identifier2 == null)
                {
                    return "";
                }
                else
                    return _Identifier2;
            }
            set
            {
                _Identifier2 = value;
            }
        }
        protected string _Identifier3;
        public string Identifier3
        {
            get
            {
                if (_Identifier3 == null)
                {
                    return "";
                }
                else
                    return _Identifier3;
            }
            set
            {
                _Identifier3 = value;
            }
        }
        /// <summary>
        /// The templates, picture, follow and rating flags, MasterMail, ViewQuery and notifier
        /// settings have no defaults. Only MasterMail, AllowPictures, ShowNotifier and NotifyMeText
        /// are used on the server; the rest pass straight to the client.
        /// </summary>
        public string MasterBlogTemplate { get; set; }
        public string SlaveBlogTemplate { get; set; }
        public bool AllowPictures { get; set; }
        public bool ShowFollows { get; set; }
        public bool ShowOtherFollowers { get; set; }
        public bool ShowRating { get; set; }
        public string MasterMail { get; set; }
        public string ViewQuery { get; set; }
        public string NotifyMeText { get; set; }
        public bool ShowNotifier { get; set; }
        
        #endregion

        /// <summary>
        /// Gives the counts and intervals their starting values and names the default picture
        /// field. Every other numeric property stays 0, so PostMaxChars is off unless the host sets
        /// it.
        /// </summary>
        public MicroBlog()
        {
            BlogUpdateInterval = 20000;
            DateUpdateInterval = 5000;
            StartEntriesCount = 5;
            MoreEntriesCount = 5;
            VisibleSubBlogEntriesCount = 3;
            UseSubblogBackground = true;
            PictureFieldName = "Picture";
        }

        /// <summary>
        /// True only when the request's combined parameters (query string, form, cookies, server
        /// variables) contain MicroBlogDebug with exactly the value "1". It needs Page to be set.
        /// It adds the debug div in Render and is sent to the client.
        /// </summary>
        public bool DebugMode
        {
            get
            {
                if (this.Page.Request.Params["MicroBlogDebug"] == "1")
                {
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Adds the loader as a child during PreRender, after the form built in
        /// CreateChildControls. The loader is then rendered by base.Render inside the board's div,
        /// after the form table. SP.SOD.executeFunc asks SharePoint's on-demand loader to fetch
        /// sp.js for SP.ClientContext.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            string script = "";

            script += "<script type=\"text/javascript\">\n";
            script += "SP.SOD.executeFunc('sp.js', 'SP.ClientContext', null);\n";
            script += "</script>\n";

            this.Controls.Add(new LiteralControl(script));
            base.OnPreRender(e);
        }


        /// <summary>
        /// These are created once with the control and set up in CreatePostForm, so each instance
        /// has exactly one text box and one button.
        /// </summary>
        protected TextBox TxtHeader = new TextBox();
        protected Button CmdHeaderAdd = new Button();

        /// <summary>
        /// Runs once per request when children are first needed, postbacks included. So the
        /// owner-row sync in CheckMasterMailEntry can write to the list on any page view. It
        /// reaches the site before the form is built, which means a list lookup failure stops the
        /// form from being built at all.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.Page.ClientScript.RegisterClientScriptInclude("Urlize", this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "BELROREN.Web.UI.WebControls.Urlize.js"));

            CheckMasterMailEntry();

            CreatePostForm();

            base.CreateChildControls();
        }


        /// <summary>
        /// Keeps at most the first matching owner row in step with MasterMail. Set and found: the
        /// row's e-mail is updated only if it differs. Set and not found: a row is added with
        /// MB_User 0, MasterBlogID 0 and this Identifier1. Empty and found: the first row is
        /// deleted. Empty and not found: nothing happens. For example, MasterMail "x@y" with no row
        /// adds one, and clearing MasterMail later removes it.
        /// </summary>
        protected void CheckMasterMailEntry()
        {
            bool MasterMailEntered = !String.IsNullOrEmpty(MasterMail);
            bool Exists = false;
            SPWeb web = GetWeb();
            // The title indexer throws if the web has no list named MicroBlogFollowers, which
            // stops CreateChildControls.
            SPList list = web.Lists["MicroBlogFollowers"];

            SPQuery query = new SPQuery();
            // SharePoint rejects writes during a GET without a form digest unless this is set. The
            // flag is switched off again after the last branch.
            web.AllowUnsafeUpdates = true;
            // Owner rows are told apart from ordinary follower rows only by MasterBlogID 0. Rows
            // for real boards must never use 0 here, or they would be taken for the owner entry.
            // Each board has its own owner row, found by its identifier.
            query.Query = "<Where><And><Eq><FieldRef Name=\"MB_MasterBlogID\"/><Value Type=\"Integer\">0</Value></Eq><Eq><FieldRef Name=\"MB_Identifier\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(Identifier1) + "</Value></Eq></And></Where>";


            SPListItemCollection items = list.GetItems(query);

            // Duplicates, e.g. from two concurrent first visits, count as existing; the first is used.
            if (items.Count > 0)
            {
                Exists = true;
            }

            if (MasterMailEntered && Exists)
            {
                SPListItem item = items[0];
                // An empty field reads as null, which never equals a non-empty MasterMail, so such
                // a row gets the address written in.
                if ((string)item["MB_UserEmail"] != MasterMail)
                {
                    item["MB_UserEmail"] = MasterMail;
                    item.Update();
                }
            }
            else if (MasterMailEntered && !Exists)
            {
                SPListItem newItem = list.AddItem();
                newItem["MB_UserEmail"] = MasterMail;
                newItem["MB_User"] = 0;
                newItem["MB_MasterBlogID"] = 0;
                newItem["MB_Identifier"] = Identifier1;
                // Stores the full URL of the current request, query string included, so the value
                // depends on the page the board was viewed on.
                newItem["MB_SiteURL"] = HttpContext.Current.Request.Url;
                newItem.Update();
            }
            else if (Exists)
            {
                SPListItem item = items[0];
                item.Delete();
            }
            web.AllowUnsafeUpdates = false;
        }

        /// <summary>
        /// With no ListAccessLink the lists come from the current web. Otherwise that string is
        /// looked up in the current site collection's AllWebs, so several pages can share one set
        /// of lists. The same string is also sent to the client.
        /// </summary>
        protected SPWeb GetWeb()
        {
            if (String.IsNullOrEmpty(this.ListAccessLink))
            {
                return SPContext.Current.Web;
            }
            else
            {
                // The web is opened from the context site, which SharePoint closes with the
                // webs it opened when the request ends.
                return SPContext.Current.Site.AllWebs[this.ListAccessLink];
            }

        }

        /// <summary>
        /// Adds the optional title span, then a table. Row one holds the text box and a cell with
        /// the countdown and the button; row two holds the picture upload. A script that attaches
        /// the upload listener follows the table.
        /// </summary>
        protected void CreatePostForm()
        {
            if (!String.IsNullOrEmpty(this.Title))
            {
                this.Controls.Add(new LiteralControl("<span class=\"GALVEVIK_MicroBlogHeaderText\">&nbsp;" + this.Title + "</span>"));
            }
            // The box width is 100%, except when the farm build's major version is 15, where it is
            // 98%.
            Unit headerWidth = Unit.Parse("100%");
            int OfficeVersion = SPFarm.Local.BuildVersion.Major;
            if (OfficeVersion == 15)
            {
                headerWidth = Unit.Parse("98%");
            }
            // With PostMaxChars 140 this gives a div reading "140 left"; otherwise it is a single
            // line break. Either way another break is appended when it is added to the cell.
            String countdownDiv = PostMaxChars > 0 ? "<div id=\"CountdownMaster\" class=\"CwMicroBlogCountdownMaster\">" + PostMaxChars + " left</div>" : "<br>";
            Table ObjTable = new Table();
            TableRow TableRow1 = new TableRow();
            TableRow TableRow2 = new TableRow();
            TableCell Cell1 = new TableCell();
            TableCell Cell2 = new TableCell();
            TableCell Cell3 = new TableCell();
            ObjTable.Width = Unit.Parse("100%");
            Cell1.Style.Add("background-color", "transparent");
            Cell1.Style.Add("border", "0px");
            Cell2.Width = Unit.Parse("80px");
            Cell2.HorizontalAlign = HorizontalAlign.Right;
            Cell2.VerticalAlign = VerticalAlign.Bottom;
            Cell2.Style.Add("background-color", "transparent");
            Cell2.Style.Add("border", "0px");
            Cell3.Style.Add("background-color", "transparent");
            Cell3.Style.Add("border", "0px");
            Cell3.Style.Add("padding-left", "6px");
            TxtHeader.ID = "HeaderTXT";
            // The box starts filled with EmptyBoxText rather than empty. CheckMax receives the
            // same text, and the client gets it too through the descriptor.
            TxtHeader.Text = EmptyBoxText;
            TxtHeader.TextMode = TextBoxMode.MultiLine;
            TxtHeader.CssClass = "GALVEVIK_MicroBlogHeaderTXT";
            TxtHeader.Width = headerWidth;
            TxtHeader.Rows = 3;

            if (PostMaxChars > 0)
            {
                // The same check is wired to keydown, keyup and paste so that typing and pasting
                // both update the count. EmptyBoxText is escaped for the single-quoted script
                // string.
                TxtHeader.Attributes.Add("onkeydown", "$find('" + this.ClientID + "').CheckMax(" + PostMaxChars + ", '" + HttpUtility.JavaScriptStringEncode(EmptyBoxText) + "')");
                TxtHeader.Attributes.Add("onkeyup", "$find('" + this.ClientID + "').CheckMax(" + PostMaxChars + ", '" + HttpUtility.JavaScriptStringEncode(EmptyBoxText) + "')");
                TxtHeader.Attributes.Add("onpaste", "$find('" + this.ClientID + "').CheckMax(" + PostMaxChars + ", '" + HttpUtility.JavaScriptStringEncode(EmptyBoxText) + "')");
            }

            CmdHeaderAdd.ID = "AddBlog";
            CmdHeaderAdd.Text = ShareText;
            // Returning false stops the submit button from posting back, so posting is left to
            // AddMasterBlog on the client instance that $find looks up by ClientID.
            CmdHeaderAdd.Attributes.Add("onclick", "$find('" + this.ClientID + "').AddMasterBlog();return false;");
            CmdHeaderAdd.CssClass = "GALVEVIK_MicroBlogButton";
            Cell1.Controls.Add(TxtHeader);
            Cell2.Controls.Add(new LiteralControl(countdownDiv + "<br>"));
            Cell2.Controls.Add(CmdHeaderAdd);
            
            // Every upload element id starts with ClientID so several boards on a page don't
            // clash. The label wraps the preview image, so clicking the image opens the file
            // picker. IsHtml5Supported must be defined as a global function before this inline
            // script runs, or the script throws.
            if (AllowPictures)
            {
                String uploadHtml = "<div id=\"" + this.ClientID + "image-upload\" class=\"image-upload\"><label for=\"" + this.ClientID + "imageButton\"><img id=\"" + this.ClientID + "imagePreview\" src=\"" + ImageUpload + "\" style=\"max-height: 60px; max-width: 180px\"/></label><input id=\"" + this.ClientID + "imageButton\" type=\"file\"></input></div>";
                uploadHtml += "<script type=\"text/javascript\">if (!IsHtml5Supported()) { document.getElementById('" + this.ClientID + "image-upload').style.display = \"none\"; }</script>";
                Cell3.Controls.Add(new LiteralControl(uploadHtml));
            }

            TableRow1.Cells.Add(Cell1);
            TableRow1.Cells.Add(Cell2);
            TableRow2.Cells.Add(Cell3);

            // A NormalUser sees the form only with NormalUserCanPost, and a Master only with
            // AllowMasterToPost; any other type always sees it. A hidden table is still rendered,
            // just styled display:none, so its elements stay in the page.
            if (!((UserType != MicroBlogUserType.NormalUser || NormalUserCanPost) && (UserType != MicroBlogUserType.Master || AllowMasterToPost)))
            {
                ObjTable.Style.Add("display", "none");
            }

            ObjTable.Rows.Add(TableRow1);
            ObjTable.Rows.Add(TableRow2);
        
            this.Controls.Add(ObjTable);

            // This is added whether or not AllowPictures is set, and it runs in place as the page
            // parses. The '0' argument is passed as a literal.
            Controls.Add(new LiteralControl("<script>if (IsHtml5Supported()) {AddListener('" + this.ClientID + "imageButton', '" + this.ClientID + "imagePreview', '0') }</script>"));
        }

        /// <summary>
        /// User data is written as global script calls before the control's div.
        /// Add_GALVEVIK_MicroBlog_User must therefore already be defined when the page parses this
        /// block. Text values are JavaScript-encoded, but UserID is written as a raw number.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.WriteLine("<script language=\"javascript\">");
            // With an empty Users list, an empty script block is written.
            foreach (MicroBlogUser user in Users)
            {
                writer.WriteLine("Add_GALVEVIK_MicroBlog_User(" + user.UserID + ",\"" + HttpUtility.JavaScriptStringEncode(user.PicturePath) + "\",\"" + HttpUtility.JavaScriptStringEncode(user.UserName) + "\",\"" + HttpUtility.JavaScriptStringEncode(user.Account) + "\");");
            }
            writer.WriteLine("</script>");

            if (DebugMode)
            {
                // The debug panel's id is ClientID plus "_Debug", so each board on the page has
                // its own.
                writer.WriteLine("<div id=\"" + this.ClientID + "_Debug\" style=\"height: 250px; overflow: auto; border-style: solid; border-width: 1px; border-color: #000000;\"></div>");
            }
            // The outer div carries exactly ClientID, which is the element id in the descriptor.
            // The client component is bound to this element.
            writer.WriteLine("<div id=\"" + this.ClientID + "\" ");
            if (!string.IsNullOrEmpty(this.FormBackgroundColor))
            {
                // A missing "#" is added to hex digits, so "FFEEDD" becomes "#FFEEDD". This changes
                // the stored property during Render. Named colors such as "red" stay as they are.
                if (System.Text.RegularExpressions.Regex.IsMatch(FormBackgroundColor, "^([0-9A-Fa-f]{3}){1,2}$"))
                {
                    FormBackgroundColor = "#" + FormBackgroundColor;
                }
                // The value is written into the style attribute without encoding and marked
                // !important, so it overrides background rules from the stylesheet.
                writer.Write("style=\"background-color: " + FormBackgroundColor + " !important;\" ");
            }
            writer.Write("class=\"GALVEVIK_MicroBlogHeader\">");
            // ScriptControl's own Render writes the children (title, table, scripts) and registers
            // the script descriptors with the ScriptManager. Without this call the client instance
            // would not be created.
            base.Render(writer);
            writer.WriteLine("</div>");
            // The server leaves this div empty. Its id, ClientID plus "_Container", is fixed by
            // this format.
            writer.WriteLine("<div id=\"" + this.ClientID + "_Container\" class=\"GALVEVIK_Container\">");
            writer.WriteLine("</div>");
            if (ShowNotifier)
            {
                // Rendered only when ShowNotifier is set. The checkbox calls SwitchNotifier on the
                // client instance, and NotifyMeText is written after it as raw markup.
                writer.WriteLine("<div id=\"" + this.ClientID + "_Notifier\" class=\"GALVEVIK_Notifier\">");
                writer.WriteLine("<form action=\"#\">");
                writer.WriteLine("\t<input id=\"GALVEVIK_Notifier\" type=\"checkbox\" onclick=\"$find('" + this.ClientID + "').SwitchNotifier();\" name=\"notifier\" value=\"\"> " + NotifyMeText);
                writer.WriteLine("</form>");
                writer.WriteLine("</div>");
            }
        }

        /// <summary>
        /// Property names here must match the client class BELROREN.Web.UI.WebControls.MicroBlog
        /// exactly. A renamed or missing entry leaves that client field undefined without any
        /// error. The id is ClientID, so $find(ClientID) in the handlers resolves to this instance.
        /// </summary>
        protected override IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {
            ScriptControlDescriptor descriptor = new ScriptControlDescriptor("BELROREN.Web.UI.WebControls.MicroBlog", this.ClientID);

            // Each value is serialized when the descriptor script is built, after
            // CreateChildControls and Render-time changes, so the getters' fallback texts are what
            // the client receives.
            descriptor.AddProperty("ClientID", this.ClientID);
            descriptor.AddProperty("MasterBlogTemplate", this.MasterBlogTemplate);
            descriptor.AddProperty("SlaveBlogTemplate", this.SlaveBlogTemplate);

            descriptor.AddProperty("TextBefore", this.TextBefore);
            descriptor.AddProperty("TextSecond", this.TextSecond);
            descriptor.AddProperty("TextSeconds", this.TextSeconds);
            descriptor.AddProperty("TextMinute", this.TextMinute);
            descriptor.AddProperty("TextMinutes", this.TextMinutes);
            descriptor.AddProperty("TextHour", this.TextHour);
            descriptor.AddProperty("TextHours", this.TextHours);
            descriptor.AddProperty("TextDay", this.TextDay);
            descriptor.AddProperty("TextDays", this.TextDays);
            descriptor.AddProperty("TextMonth", this.TextMonth);
            descriptor.AddProperty("TextMonths", this.TextMonths);
            descriptor.AddProperty("TextYear", this.TextYear);
            descriptor.AddProperty("TextYears", this.TextYears);

            
            // The intervals and counts go over as plain numbers; the constructor defaults apply
            // unless the host changed them.
            descriptor.AddProperty("DateUpdateInterval", this.DateUpdateInterval);
            descriptor.AddProperty("BlogUpdateInterval", this.BlogUpdateInterval);

            descriptor.AddProperty("NoPortraitPath", this.NoPortraitPath);
            descriptor.AddProperty("CurrentUserID", this.CurrentUserID);
            descriptor.AddProperty("CurrentUserEmail", this.CurrentUserEmail);
            descriptor.AddProperty("CurrentPortraitPath", this.CurrentPortraitPath);
            descriptor.AddProperty("EmptyBoxText", this.EmptyBoxText);
            descriptor.AddProperty("CommentButtonText", this.CommentButtonText);
            descriptor.AddProperty("CurrentName", this.CurrentName);
            descriptor.AddProperty("ShowMoreText", this.ShowMoreText);
            descriptor.AddProperty("StartEntriesCount", this.StartEntriesCount);
            descriptor.AddProperty("MoreEntriesCount", this.MoreEntriesCount);
            descriptor.AddProperty("VisibleSubBlogEntriesCount", this.VisibleSubBlogEntriesCount);
            descriptor.AddProperty("Identifier1", this.Identifier1);
            descriptor.AddProperty("Identifier2", this.Identifier2);
            descriptor.AddProperty("Identifier3", this.Identifier3);
            
            descriptor.AddProperty("UserProfileLink", this.UserProfileLink);
            descriptor.AddProperty("ListAccessLink", this.ListAccessLink);
            descriptor.AddProperty("PostMaxChars", this.PostMaxChars);

            descriptor.AddProperty("MasterUp", this.MasterUp);
            descriptor.AddProperty("MasterDown", this.MasterDown);
            descriptor.AddProperty("SlaveDown", this.SlaveDown);
            descriptor.AddProperty("SlaveRight", this.SlaveRight);
            descriptor.AddProperty("SlaveUp", this.SlaveUp);
            descriptor.AddProperty("ReplyHeaderOf", this.ReplyHeaderOf);
            descriptor.AddProperty("ReplyHeaderReply", this.ReplyHeaderReply);
            descriptor.AddProperty("ReplyHeaderReplies", this.ReplyHeaderReplies);
            descriptor.AddProperty("AllReplies", this.AllReplies);
            descriptor.AddProperty("RecentRepliesOnly", this.RecentRepliesOnly);
            descriptor.AddProperty("RecentDiscussion", this.RecentDiscussion);
            
            descriptor.AddProperty("SlaveFormTemplate", this.SlaveFormTemplate);
            descriptor.AddProperty("SubBlogFormButtonText", this.SubBlogFormButtonText);
            descriptor.AddProperty("UseSubblogBackground", this.UseSubblogBackground);
            descriptor.AddProperty("CurrentAccount", this.CurrentAccount);
            // This reads the request again through the DebugMode getter, so it always agrees with
            // whether Render wrote the debug div.
            descriptor.AddProperty("DebugMode", this.DebugMode);

            descriptor.AddProperty("ContextUrl", this.ContextUrl);
            descriptor.AddProperty("ContextInNewWindow", this.ContextInNewWindow);
            descriptor.AddProperty("ContextWindowHeight", this.ContextWindowHeight);
            descriptor.AddProperty("ContextWindowWidth", this.ContextWindowWidth);
            descriptor.AddProperty("UserType", this.UserType);
            descriptor.AddProperty("ParticipantSeesOnlyOwnPosts", this.ParticipantSeesOnlyOwnPosts);
            descriptor.AddProperty("NormalUserCanPost", this.NormalUserCanPost);
            descriptor.AddProperty("PictureFieldName", this.PictureFieldName);
            // The server's local clock at the moment the descriptors are built, not UTC. It is
            // sent alongside the Text* words and DateUpdateInterval.
            descriptor.AddProperty("ServerTime", DateTime.Now);

            descriptor.AddProperty("LikeIt_LikeIt", this.LikeIt_LikeIt);
            descriptor.AddProperty("LikeIt_DontLikeIt", this.LikeIt_DontLikeIt);
            descriptor.AddProperty("LikeIt_PersonsWhichLikeIt", this.LikeIt_PersonsWhichLikeIt);
            descriptor.AddProperty("LikeIt_Close", this.LikeIt_Close);
            descriptor.AddProperty("LikeIt_You", this.LikeIt_You);
            descriptor.AddProperty("LikeIt_And", this.LikeIt_And);
            descriptor.AddProperty("LikeIt_Others", this.LikeIt_Others);
            descriptor.AddProperty("LikeIt_LikeThis", this.LikeIt_LikeThis);

            descriptor.AddProperty("ShowFollows", this.ShowFollows);
            descriptor.AddProperty("ShowOtherFollowers", this.ShowOtherFollowers);

            descriptor.AddProperty("ShowRating", this.ShowRating);

            descriptor.AddProperty("VoteUp", this.VoteUp);
            descriptor.AddProperty("VoteDown", this.VoteDown);
            descriptor.AddProperty("VoteUpActive", this.VoteUpActive);
            descriptor.AddProperty("VoteDownActive", this.VoteDownActive);
            descriptor.AddProperty("ImageUpload", this.ImageUpload);
            descriptor.AddProperty("AllowPictures", this.AllowPictures);
            
            // ViewQuery is not used on the server; it reaches the client unchanged.
            descriptor.AddProperty("ViewQuery", this.ViewQuery);

            descriptor.AddProperty("SubBlogAll", this.SubBlogAll);
            descriptor.AddProperty("SubBlogRecent", this.SubBlogRecent);
            descriptor.AddProperty("SubBlogCollapsed", this.SubBlogCollapsed);
            descriptor.AddProperty("RightToLeft", this.RightToLeft);
            
            yield return descriptor;
        }

        /// <summary>
        /// Points the ScriptManager to the script embedded in this control's own assembly. The
        /// resource name must match the embedded file, and that file must define the client class
        /// named in GetScriptDescriptors.
        /// </summary>
        protected override IEnumerable<ScriptReference> GetScriptReferences()
        {
            yield return new ScriptReference("BELROREN.Web.UI.WebControls.MicroBlog.js", this.GetType().Assembly.FullName);
        }
    }
}
