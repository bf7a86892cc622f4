/*
 * Builds a SharePoint micro blog web part out of personalized settings and a single MicroBlog
 * control. CreateMicroBlog normalizes the tool pane settings and copies them onto the shared Blog
 * control. It adds localized texts, HTML row templates, the resolved conversation identifier, the
 * current user's details and the list of posting users, then adds the control to the part. Every
 * visible text comes from the abstract GetLocalizedString, and the MicroBlogType passed to
 * CreateMicroBlog decides whether posting rights come from fixed values or from the hidden
 * propagation settings. Lists are read from the web GetWeb returns, which is the context web
 * unless ListAccessLink names another web of the same site collection. CheckLists creates the
 * three lists and any later fields under elevated privileges, and a license section records a
 * first-use date and checks a key, collecting messages in err.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using Microsoft.SharePoint;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.InteropServices;
using System.Web;
using Microsoft.Office.Server.UserProfiles;
using System.Data;
using System.Resources;
using System.IO;
using System.Web.Caching;

namespace BELROREN.Web.UI.WebControls
{
    /// <summary>
    /// Abstract base: derived types must supply GetLocalizedString, and everything else works on
    /// the one Blog instance during a request.
    /// </summary>
    public abstract class MicroBlogWebPart : WebPart
    {
        #region Debug Methoden
        /// <summary>
        /// HTML text that initLicence and validateLicence append to, each message after a prefix or
        /// a &lt;br /&gt;; neither method clears it, so messages accumulate on the instance.
        /// </summary>
        protected string err;
        /// <summary>
        /// True only when the request value MicroBlogDebug is exactly "1". Request.Params combines
        /// query string, form, cookies and server variables, so any of them can switch it on.
        /// LoadMicroBlogUsers then writes HTML-encoded diagnostics into the page.
        /// </summary>
        public bool DebugMode
        {
            get
            {
                if (Page.Request.Params["MicroBlogDebug"] == "1")
                {
                    return true;
                }
                else
                    return false;
            }
        }
        #endregion
        #region Properties
        #region Display Settings

        bool _HideProfilePicture;
        [Personalizable(PersonalizationScope.Shared)]
        [System.ComponentModel.Category("Micro Blog Settings")]
        [WebDisplayName("Hide Profile Pictures")]
        [WebDescription("Whether to use Profile Pictures or not")]
        [WebBrowsable(true)]
        public bool HideProfilePicture
        {
            get { return _HideProfilePicture; }
            set { _HideProfilePicture = value; }
        }

        bool _HideSubblogBackground;
        [System.ComponentModel.Category("Micro Blog Settings")]
        [WebDisplayName("Hide Subblog Background")]
        [WebDescription("Hide Subblog Background")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public bool HideSubblogBackground
        {
            get { return _HideSubblogBackground; }
            set { _HideSubblogBackground = value; }
        }

        /// <summary>
        /// Copied unchanged to Blog.UserProfileLink by CreateMicroBlog; nothing here checks or
        /// normalizes it.
        /// </summary>
        string _UserProfileLink;
        [Personalizable(PersonalizationScope.Shared)]
        [System.ComponentModel.Category("Micro Blog Settings")]
        [WebBrowsable(true)]
        [WebDescription("The URL to the root of your My Site.")]
        [WebDisplayName("My Site Host URL")]
        public string UserProfileLink
        {
            get { return _UserProfileLink; }
            set { _UserProfileLink = value; }
        }

        /// <summary>
        /// When null or empty, GetWeb returns the context web. Otherwise the value indexes the site
        /// collection's AllWebs, so list reads, the view lookup and list creation all go to that
        /// web.
        /// </summary>
        string _ListAccessLink;
        [Personalizable(PersonalizationScope.Shared)]
        [System.ComponentModel.Category("Micro Blog Settings")]
        [WebDescription("If entered a relative path, it's possible to access lists on other sites")]
        [WebDisplayName("List Host URL")]
        [WebBrowsable(true)]
        public string ListAccessLink
        {
            get { return _ListAccessLink; }
            set { _ListAccessLink = value; }
        }

        /// <summary>
        /// CreateMicroBlog passes values above 0 through and turns 0 or any negative value into 0,
        /// for example -10 becomes 0.
        /// </summary>
        int _PostMaxChars;
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("If set a value above 0 there will be a limit of characters each post")]
        [System.ComponentModel.Category("Micro Blog Settings")]
        [WebDisplayName("Restrict post length")]
        [WebBrowsable(true)]
        public int PostMaxChars
        {
            get { return _PostMaxChars; }
            set { _PostMaxChars = value; }
        }

        /// <summary>
        /// Seconds. CreateMicroBlog replaces 0 with 5 and multiplies by 1000, so the blog receives
        /// milliseconds: 5 becomes 5000. Values above 2147483 overflow that multiplication and, in
        /// the default unchecked context, wrap around.
        /// </summary>
        int _BlogUpdateInterval;
        [WebDescription("The time interval in seconds, after which the micro blog will check for new posts. Make longer to reduce load on server.")]
        [WebBrowsable(true)]
        [System.ComponentModel.Category("Micro Blog Settings")]
        [WebDisplayName("Blog Update Interval")]
        [Personalizable(PersonalizationScope.Shared)]
        public int BlogUpdateInterval
        {
            get { return _BlogUpdateInterval; }
            set { _BlogUpdateInterval = value; }
        }

        /// <summary>
        /// Same handling as BlogUpdateInterval: 0 becomes 5, and the value is passed on multiplied
        /// by 1000.
        /// </summary>
        int _DateUpdateInterval;
        [WebDisplayName("Time Update Interval")]
        [System.ComponentModel.Category("Micro Blog Settings")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("The time interval in seconds, after which the micro blog will update the date/time text of posts. Make longer to reduce load on server.")]
        public int DateUpdateInterval
        {
            get { return _DateUpdateInterval; }
            set { _DateUpdateInterval = value; }
        }

        /// <summary>
        /// An int property starts at 0, so 0 is read as unset and CreateMicroBlog writes the
        /// default 5 back into this property.
        /// </summary>
        int _StartEntriesCount;
        [WebDescription("The maximum number of conversations that are visible without expanding the list of conversations")]
        [System.ComponentModel.Category("Micro Blog Settings")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Directly visible conversations")]
        public int StartEntriesCount
        {
            get { return _StartEntriesCount; }
            set { _StartEntriesCount = value; }
        }

        /// <summary>
        /// 0 becomes the default 3, so a stored 0 cannot mean zero. -1 is the way to get 0 visible
        /// replies; other negative values pass through unchanged.
        /// </summary>
        int _VisibleSubBlogEntriesCount;
        [WebBrowsable(true)]
        [WebDisplayName("Directly visible replies")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("The maximum number of replies that are visible without expanding the list of replies")]
        [System.ComponentModel.Category("Micro Blog Settings")]
        public int VisibleSubBlogEntriesCount
        {
            get { return _VisibleSubBlogEntriesCount; }
            set { _VisibleSubBlogEntriesCount = value; }
        }

        /// <summary>
        /// 0 is replaced with 5 by CreateMicroBlog, like StartEntriesCount.
        /// </summary>
        int _MoreEntriesCount;
        [WebDisplayName("More entries count")]
        [WebDescription("Number of additionally visible conversations for each expansion of the list")]
        [System.ComponentModel.Category("Micro Blog Settings")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public int MoreEntriesCount
        {
            get { return _MoreEntriesCount; }
            set { _MoreEntriesCount = value; }
        }

        /// <summary>
        /// When set, CreateMicroBlog copies the CAML query of the view with this name on the
        /// MicroBlog list. If the name cannot be resolved, the part shows the invalid view message
        /// instead of the blog.
        /// </summary>
        string _ViewName;
        [WebDescription("Restrict shown entries with a view")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDisplayName("View name")]
        [WebBrowsable(true)]
        [System.ComponentModel.Category("Micro Blog Settings")]
        public string ViewName
        {
            get { return _ViewName; }
            set { _ViewName = value; }
        }

        string _MicroBlogTextColor;
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Sets the text color for the entries as a Hex Value (e.g. 000000)")]
        [System.ComponentModel.Category("Micro Blog Styles")]
        [WebDisplayName("Micro Blog Text Color")]
        public string MicroBlogTextColor
        {
            get { return _MicroBlogTextColor; }
            set { _MicroBlogTextColor = value; }
        }

        string _MicroBlogFormBackgroundColor;
        [Personalizable(PersonalizationScope.Shared)]
        [WebDisplayName("Micro Blog Form background color")]
        [WebBrowsable(true)]
        [System.ComponentModel.Category("Micro Blog Styles")]
        [WebDescription("Sets the background color of the Micro Blog Form as a Hex Value (e.g. 000000)")]
        public string MicroBlogFormBackgroundColor
        {
            get { return _MicroBlogFormBackgroundColor; }
            set { _MicroBlogFormBackgroundColor = value; }
        }

        /// <summary>
        /// GetSubTemplate and GetFormTemplate add a leading # when none is present and store the
        /// result back, so "eeeeee" becomes "#eeeeee". The value is then concatenated as it stands
        /// into a style attribute.
        /// </summary>
        string _RepliesBackgroundColor;
        [WebDescription("Sets the background color of replies as a Hex Value (e.g. 000000)")]
        [System.ComponentModel.Category("Micro Blog Styles")]
        [WebDisplayName("Replies background color")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string RepliesBackgroundColor
        {
            get { return _RepliesBackgroundColor; }
            set { _RepliesBackgroundColor = value; }
        }

        /// <summary>
        /// When true, CreateMicroBlog never assigns Blog.Title, so CustomTitle has no effect.
        /// </summary>
        bool _HideTitle;
        [System.ComponentModel.Category("Micro Blog Styles")]
        [WebBrowsable(true)]
        [WebDescription("Deactivates the title when checked")]
        [WebDisplayName("Deactivate Micro Blog Title")]
        [Personalizable(PersonalizationScope.Shared)]
        public bool HideTitle
        {
            get { return _HideTitle; }
            set { _HideTitle = value; }
        }

        /// <summary>
        /// Used as the title when not null or empty; otherwise the localized "Title" resource is
        /// used.
        /// </summary>
        string _CustomTitle;
        [System.ComponentModel.Category("Micro Blog Styles")]
        [WebDisplayName("Custom Micro Blog Title")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Sets a custom title, when empty standard title will be displayed")]
        public string CustomTitle
        {
            get { return _CustomTitle; }
            set { _CustomTitle = value; }
        }

        string _Css;
        [Personalizable(PersonalizationScope.Shared)]
        [System.ComponentModel.Category("Micro Blog Styles")]
        [WebBrowsable(true)]
        [WebDisplayName("CSS")]
        [WebDescription("Cusomize the MicroBlog further")]
        public string Css
        {
            get { return _Css; }
            set { _Css = value; }
        }

        bool _RightToLeft;
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("If checked, changes some style elements to fit the rtl mode")]
        [System.ComponentModel.Category("Micro Blog Styles")]
        [WebDisplayName("Right-to-left mode")]
        public bool RightToLeft
        {
            get { return _RightToLeft; }
            set { _RightToLeft = value; }
        }

        int _ContainerMaxHeight;
        [System.ComponentModel.Category("Micro Blog Styles")]
        [WebDescription("If there is not much space you can set a maximum height for the posts, it will appear a scrollbar if reached.")]
        [WebDisplayName("Max height of post container")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public int ContainerMaxHeight
        {
            get { return _ContainerMaxHeight; }
            set { _ContainerMaxHeight = value; }
        }

        #endregion

        #region Context Settings

        /// <summary>
        /// Passed unchanged to Blog.ContextUrl together with the window mode and size settings
        /// below.
        /// </summary>
        string _ContextUrl;
        [WebBrowsable(true)]
        [WebDescription("The Url to the Context Information Page (Use [UserID] to print the ID of the current User)")]
        [WebDisplayName("Context Url")]
        [Personalizable(PersonalizationScope.Shared)]
        [System.ComponentModel.Category("Micro Blog Context")]
        public string ContextUrl
        {
            get { return _ContextUrl; }
            set { _ContextUrl = value; }
        }

        bool _ParticipantSeeContext;
        [WebDisplayName("Participant see Context")]
        [WebDescription("Whether participants can see Context Information")]
        [WebBrowsable(false)]
        [System.ComponentModel.Category("Micro Blog Context")]
        [Personalizable(PersonalizationScope.Shared)]
        public bool ParticipantSeeContext
        {
            get { return _ParticipantSeeContext; }
            set { _ParticipantSeeContext = value; }
        }

        bool _ContextInNewWindow;
        [System.ComponentModel.Category("Micro Blog Context")]
        [WebDescription("If true, context is opened in a new Window, else in a hover pop up.")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Context in new Window")]
        public bool ContextInNewWindow
        {
            get { return _ContextInNewWindow; }
            set { _ContextInNewWindow = value; }
        }

        int _ContextWindowWidth;
        [Personalizable(PersonalizationScope.Shared)]
        [WebDisplayName("Context Window Width")]
        [System.ComponentModel.Category("Micro Blog Context")]
        [WebBrowsable(true)]
        [WebDescription("The Width of the Windows")]
        public int ContextWindowWidth
        {
            get { return _ContextWindowWidth; }
            set { _ContextWindowWidth = value; }
        }

        int _ContextWindowHeight;
        [System.ComponentModel.Category("Micro Blog Context")]
        [WebBrowsable(true)]
        [WebDisplayName("Context Window Height")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("The Height of the Windows")]
        public int ContextWindowHeight
        {
            get { return _ContextWindowHeight; }
            set { _ContextWindowHeight = value; }
        }
        #endregion

        #region Tools

        /// <summary>
        /// Only copied to the blog for signed-in users; the anonymous branch of CreateMicroBlog
        /// does not assign Blog.AllowPictures.
        /// </summary>
        bool _AllowPictures;
        [WebBrowsable(true)]
        [System.ComponentModel.Category("Micro Blog Tools")]
        [WebDisplayName("Allow Picutre Upload")]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Whether the upload of picutres is available or not")]
        public bool AllowPictures
        {
            get { return _AllowPictures; }
            set { _AllowPictures = value; }
        }

        /// <summary>
        /// Forced to false for anonymous visitors, whatever the stored value.
        /// </summary>
        bool _ShowFollows;
        [WebDisplayName("Show Follow It")]
        [System.ComponentModel.Category("Micro Blog Tools")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Whether following is available or not")]
        public bool ShowFollows
        {
            get { return _ShowFollows; }
            set { _ShowFollows = value; }
        }

        bool _ShowOtherFollowers;
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Whether link to other Persons which like it is available")]
        [System.ComponentModel.Category("Micro Blog Tools")]
        [WebDisplayName("Show Other Followers")]
        public bool ShowOtherFollowers
        {
            get { return _ShowOtherFollowers; }
            set { _ShowOtherFollowers = value; }
        }

        /// <summary>
        /// Also controls layout: GetMasterTemplate and GetSubTemplate add the [Row.FeatureBar]
        /// placeholder only when this is true.
        /// </summary>
        bool _ShowRating;
        [WebDisplayName("Show Rating")]
        [System.ComponentModel.Category("Micro Blog Tools")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Whether blog rating is available or not")]
        public bool ShowRating
        {
            get { return _ShowRating; }
            set { _ShowRating = value; }
        }

        /// <summary>
        /// Copied to the blog for signed-in and anonymous users alike.
        /// </summary>
        bool _ShowNotifier;
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        [WebDescription("Whether a checkbox is shown underneath the blog to receive mail updates for every entry")]
        [System.ComponentModel.Category("Micro Blog Tools")]
        [WebDisplayName("Show Notify me")]
        public bool ShowNotifier
        {
            get { return _ShowNotifier; }
            set { _ShowNotifier = value; }
        }

        /// <summary>
        /// Copied unchanged to Blog.MasterMail; its format is not checked here.
        /// </summary>
        string _MasterMail;
        [Personalizable(PersonalizationScope.Shared)]
        [System.ComponentModel.Category("Micro Blog Tools")]
        [WebDescription("With a valid email adress provided, there will be sent an email for every post in the blog (moderator)")]
        [WebDisplayName("Set Master Mail")]
        [WebBrowsable(true)]
        public string MasterMail
        {
            get { return _MasterMail; }
            set { _MasterMail = value; }
        }
        #endregion

        #region Propagation List Settings
        /// <summary>
        /// Template from which GetIdentifier builds Blog.Identifier1. While it is null or empty,
        /// CreateMicroBlog only adds an instruction text and builds no blog. It is hidden from the
        /// tool pane.
        /// </summary>
        private string _Identifier1Template;
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string Identifier1Template
        {
            get { return _Identifier1Template; }
            set { _Identifier1Template = value; }
        }

        /// <summary>
        /// Comma-separated login names or group login names. GetCurrentUserType compares each item
        /// exactly, without trimming, against the user's login name and the login names of the
        /// user's groups.
        /// </summary>
        private string _Masters;
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public string Masters
        {
            get { return _Masters; }
            set { _Masters = value; }
        }

        private int _MasterAlert;
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public int MasterAlert
        {
            get { return _MasterAlert; }
            set { _MasterAlert = value; }
        }

        /// <summary>
        /// Same format as Masters. It is consulted only when no Masters entry matched.
        /// </summary>
        private string _Participants;
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string Participants
        {
            get { return _Participants; }
            set { _Participants = value; }
        }

        private int _ParticipantAlerts;
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public int ParticipantAlerts
        {
            get { return _ParticipantAlerts; }
            set { _ParticipantAlerts = value; }
        }

        /// <summary>
        /// Takes effect only for MicroForum; the MicroBlog type always sets Blog.NormalUserCanPost
        /// to true.
        /// </summary>
        private bool _NormalUserCanPost;
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public bool NormalUserCanPost
        {
            get { return _NormalUserCanPost; }
            set { _NormalUserCanPost = value; }
        }

        /// <summary>
        /// Takes effect only for MicroForum; MicroBlog always sets Blog.AllowMasterToPost to false.
        /// </summary>
        private bool _AllowMasterToPost;
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public bool AllowMasterToPost
        {
            get { return _AllowMasterToPost; }
            set { _AllowMasterToPost = value; }
        }

        /// <summary>
        /// Takes effect only for MicroForum; MicroBlog always sets Blog.ParticipantSeesOnlyOwnPosts
        /// to false.
        /// </summary>
        private bool _ParticipantSeesOnlyOwnPosts;
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public bool ParticipantSeesOnlyOwnPosts
        {
            get { return _ParticipantSeesOnlyOwnPosts; }
            set { _ParticipantSeesOnlyOwnPosts = value; }
        }
        #endregion

        #region Internal Resources        
        /// <summary>
        /// Implemented by derived types. Each text property below passes a fixed key equal to its
        /// own name, except MicroBlogTitle, which asks for "Title".
        /// </summary>
        protected abstract string GetLocalizedString(string resourceName);

        protected string MicroBlogTitle
        {
            get
            {
                return GetLocalizedString("Title");
            }
        }

        protected string SubBlogAll
        {
            get
            {
                return GetLocalizedString("SubBlogAll");
            }
        }

        protected string SubBlogRecent
        {
            get
            {
                return GetLocalizedString("SubBlogRecent");
            }
        }

        protected string SubBlogCollapsed
        {
            get
            {
                return GetLocalizedString("SubBlogCollapsed");
            }
        }

        protected string RecentDiscussion
        {
            get
            {
                return GetLocalizedString("RecentDiscussion");
            }
        }

        protected string AllReplies
        {
            get
            {
                return GetLocalizedString("AllReplies");
            }
        }

        protected string RecentRepliesOnly
        {
            get
            {
                return GetLocalizedString("RecentRepliesOnly");
            }
        }

        protected string ShowMoreText
        {
            get
            {
                return GetLocalizedString("ShowMoreText");
            }
        }

        protected string ReplyHeaderOf
        {
            get
            {
                return GetLocalizedString("ReplyHeaderOf");
            }
        }

        protected string ReplyHeaderReply
        {
            get
            {
                return GetLocalizedString("ReplyHeaderReply");
            }
        }

        protected string ReplyHeaderReplies
        {
            get
            {
                return GetLocalizedString("ReplyHeaderReplies");
            }
        }

        protected string CommentButtonText
        {
            get
            {
                return GetLocalizedString("CommentButtonText");
            }
        }

        protected string EmptyBoxText
        {
            get
            {
                return GetLocalizedString("EmptyBoxText");
            }
        }

        protected string ShareText
        {
            get
            {
                return GetLocalizedString("ShareText");
            }
        }

        protected string SubBlogFormButtonText
        {
            get
            {
                return GetLocalizedString("SubBlogFormButtonText");
            }
        }

        protected string TextBefore
        {
            get
            {
                return GetLocalizedString("TextBefore");
            }
        }

        protected string TextSecond
        {
            get
            {
                return GetLocalizedString("TextSecond");
            }
        }

        protected string TextSeconds
        {
            get
            {
                return GetLocalizedString("TextSeconds");
            }
        }

        protected string TextMinute
        {
            get
            {
                return GetLocalizedString("TextMinute");
            }
        }

        protected string TextMinutes
        {
            get
            {
                return GetLocalizedString("TextMinutes");
            }
        }

        protected string TextHour
        {
            get
            {
                return GetLocalizedString("TextHour");
            }
        }

        protected string TextHours
        {
            get
            {
                return GetLocalizedString("TextHours");
            }
        }

        protected string TextDay
        {
            get
            {
                return GetLocalizedString("TextDay");
            }
        }

        protected string TextDays
        {
            get
            {
                return GetLocalizedString("TextDays");
            }
        }

        protected string TextMonth
        {
            get
            {
                return GetLocalizedString("TextMonth");
            }
        }

        protected string TextMonths
        {
            get
            {
                return GetLocalizedString("TextMonths");
            }
        }

        protected string TextYear
        {
            get
            {
                return GetLocalizedString("TextYear");
            }
        }

        protected string TextYears
        {
            get
            {
                return GetLocalizedString("TextYears");
            }
        }

        protected string LikeIt_LikeIt
        {
            get
            {
                return GetLocalizedString("LikeIt_LikeIt");
            }
        }

        protected string LikeIt_DontLikeIt
        {
            get
            {
                return GetLocalizedString("LikeIt_DontLikeIt");
            }
        }

        protected string LikeIt_PersonsWhichLikeIt
        {
            get
            {
                return GetLocalizedString("LikeIt_PersonsWhichLikeIt");
            }
        }

        protected string LikeIt_Close
        {
            get
            {
                return GetLocalizedString("LikeIt_Close");
            }
        }

        protected string LikeIt_You
        {
            get
            {
                return GetLocalizedString("LikeIt_You");
            }
        }

        protected string LikeIt_And
        {
            get
            {
                return GetLocalizedString("LikeIt_And");
            }
        }

        protected string LikeIt_Others
        {
            get
            {
                return GetLocalizedString("LikeIt_Others");
            }
        }

        protected string LikeIt_LikeThis
        {
            get
            {
                return GetLocalizedString("LikeIt_LikeThis");
            }
        }

        protected string NotifyMeText
        {
            get
            {
                return GetLocalizedString("NotifyMeText");
            }
        }
        #endregion
        #endregion

        #region Methods

        #region WebPart Generation
        /// <summary>
        /// Adds the diagnostic tables before calling the base, so they precede anything added
        /// later; the blog itself is built only through CreateMicroBlog.
        /// </summary>
        protected override void CreateChildControls()
        {
            ShowUserInformationListInfo();
            base.CreateChildControls();
        }
        /// <summary>
        /// The single control every helper shares. GetUserEmail, LoadMicroBlogUsers and UserInList
        /// read or fill this same instance, and CreateMicroBlog adds it to Controls only after they
        /// have run.
        /// </summary>
        protected MicroBlog Blog = new MicroBlog();

        /// <summary>
        /// Fills Blog in order: defaults for counts and intervals, then templates and identifier,
        /// image paths and texts, posting rights by blog type, and user details. The view query and
        /// user list are loaded in a try block last, and the control is added only if that block
        /// succeeds. An empty Identifier1Template returns after adding an instruction text.
        /// </summary>
        protected void CreateMicroBlog(MicroBlogType blogType)
        {
            if (string.IsNullOrEmpty(Identifier1Template))
            {
                this.Controls.Add(new LiteralControl("This Micro Blog Web Part is about to create a unique identifier for this Micro Blog. Please select 'Edit Web Part' to finish that operation.<br>If you want to refer to an existing Micro Blog on a different page, please copy and paste the identifier of that Micro Blog."));
                return;
            }
            #region Load Settings
            // Anonymity is judged from the context web's user even when GetWeb returns another
            // web; webToUse.CurrentUser is read below only when this is false.
            bool guest = (SPContext.Current.Web.CurrentUser == null);

            // The defaults are written back into the personalized properties, so later reads in
            // this request see the default values.
            if (BlogUpdateInterval == 0)
            {
                BlogUpdateInterval = 5;
            }
            int blogInterval = BlogUpdateInterval * 1000;

            if (DateUpdateInterval == 0)
            {
                DateUpdateInterval = 5;
            }
            int dateInterval = DateUpdateInterval * 1000;

            if (StartEntriesCount == 0)
            {
                StartEntriesCount = 5;
            }

            if (MoreEntriesCount == 0)
            {
                MoreEntriesCount = 5;
            }

            if (VisibleSubBlogEntriesCount == 0)
            {
                VisibleSubBlogEntriesCount = 3;
            }

            // This check runs after the 0 check, so a stored -1 ends as 0 while a stored 0 ends as
            // 3.
            if (VisibleSubBlogEntriesCount == -1)
            {
                VisibleSubBlogEntriesCount = 0;
            }

            // The web holding the MicroBlog list; it also supplies the current user's name and ID
            // below.
            SPWeb webToUse = GetWeb();


            // The templates reflect HideProfilePicture, RightToLeft, ShowRating and
            // RepliesBackgroundColor as they stand now, and GetSubTemplate may add a # to
            // RepliesBackgroundColor as a side effect.
            Blog.MasterBlogTemplate = GetMasterTemplate();
            Blog.SlaveBlogTemplate = GetSubTemplate();
            Blog.SlaveFormTemplate = GetFormTemplate();
            // Only the first identifier comes from a template; the other two are always the
            // constant strings "2" and "3".
            Blog.Identifier1 = GetIdentifier(Identifier1Template);
            Blog.Identifier2 = "2";
            Blog.Identifier3 = "3";

            Blog.BlogUpdateInterval = blogInterval;
            Blog.DateUpdateInterval = dateInterval;
            Blog.StartEntriesCount = StartEntriesCount;
            Blog.MoreEntriesCount = MoreEntriesCount;
            Blog.VisibleSubBlogEntriesCount = VisibleSubBlogEntriesCount;
            Blog.UserProfileLink = UserProfileLink;
            Blog.ListAccessLink = ListAccessLink;
            Blog.PostMaxChars = PostMaxChars > 0 ? PostMaxChars : 0;
            // The stored setting is negated, so HideSubblogBackground true gives
            // UseSubblogBackground false.
            Blog.UseSubblogBackground = !HideSubblogBackground;

            // Image paths are fixed server-relative paths under /_layouts and do not depend on
            // GetWeb or ListAccessLink.
            Blog.MasterUp = "/_layouts/images/MicroBlogPlus/arrow_discussions_up.png";
            Blog.MasterDown = "/_layouts/images/MicroBlogPlus/arrow_discussions_down.png";
            Blog.SlaveDown = "/_layouts/images/MicroBlogPlus/arrow_replies_down.png";
            Blog.SlaveUp = "/_layouts/images/MicroBlogPlus/arrow_replies_up.png";
            Blog.SlaveRight = "/_layouts/images/MicroBlogPlus/arrow_replies_right.png";
            Blog.NoPortraitPath = "/_layouts/images/MicroBlogPlus/NoPortrait.png";
            Blog.VoteDown = "/_layouts/images/MicroBlogPlus/vote_down.png";
            Blog.VoteUp = "/_layouts/images/MicroBlogPlus/vote_up.png";
            Blog.VoteDownActive = "/_layouts/images/MicroBlogPlus/vote_down_active.png";
            Blog.VoteUpActive = "/_layouts/images/MicroBlogPlus/vote_up_active.png";

            Blog.ImageUpload = "/_layouts/images/MicroBlogPlus/cam.png";

            // Each assignment calls GetLocalizedString once, so the texts are resolved in the
            // culture in effect while this method runs.
            Blog.SubBlogAll = SubBlogAll;
            Blog.SubBlogRecent = SubBlogRecent;
            Blog.SubBlogCollapsed = SubBlogCollapsed;

            Blog.RecentDiscussion = RecentDiscussion;
            Blog.AllReplies = AllReplies;
            Blog.RecentRepliesOnly = RecentRepliesOnly;
            Blog.ShowMoreText = ShowMoreText;

            Blog.ReplyHeaderOf = ReplyHeaderOf;
            Blog.ReplyHeaderReply = ReplyHeaderReply;
            Blog.ReplyHeaderReplies = ReplyHeaderReplies;

            Blog.CommentButtonText = CommentButtonText;
            Blog.EmptyBoxText = EmptyBoxText;
            Blog.ShareText = ShareText;

            Blog.SubBlogFormButtonText = SubBlogFormButtonText;

            Blog.TextBefore = TextBefore;
            Blog.TextSecond = TextSecond;
            Blog.TextSeconds = TextSeconds;
            Blog.TextMinute = TextMinute;
            Blog.TextMinutes = TextMinutes;
            Blog.TextHour = TextHour;
            Blog.TextHours = TextHours;
            Blog.TextDay = TextDay;
            Blog.TextDays = TextDays;
            Blog.TextMonth = TextMonth;
            Blog.TextMonths = TextMonths;
            Blog.TextYear = TextYear;
            Blog.TextYears = TextYears;

            // With HideTitle set, Blog.Title is left as it was; otherwise an empty CustomTitle
            // falls back to the localized title.
            if (!HideTitle)
            {
                Blog.Title = !string.IsNullOrEmpty(CustomTitle) ? CustomTitle : MicroBlogTitle;
            }

            Blog.LikeIt_LikeIt = LikeIt_LikeIt;

            Blog.LikeIt_DontLikeIt = LikeIt_DontLikeIt;

            Blog.LikeIt_PersonsWhichLikeIt = LikeIt_PersonsWhichLikeIt;

            Blog.LikeIt_Close = LikeIt_Close;

            Blog.LikeIt_You = LikeIt_You;

            Blog.LikeIt_And = LikeIt_And;

            Blog.LikeIt_Others = LikeIt_Others;

            Blog.LikeIt_LikeThis = LikeIt_LikeThis;

            Blog.RightToLeft = RightToLeft;

            Blog.FormBackgroundColor = MicroBlogFormBackgroundColor;

            Blog.ContextUrl = ContextUrl;
            Blog.ContextInNewWindow = ContextInNewWindow;
            Blog.ContextWindowHeight = ContextWindowHeight;
            Blog.ContextWindowWidth = ContextWindowWidth;
            // MicroBlog ignores the three propagation settings and treats everyone as a normal
            // user who can post. MicroForum takes the settings from the properties and ranks the
            // user with GetCurrentUserType. Any other type leaves these Blog members unchanged.
            if (blogType == MicroBlogType.MicroBlog)
            {
                Blog.ParticipantSeesOnlyOwnPosts = false;
                Blog.AllowMasterToPost = false;
                Blog.NormalUserCanPost = true;
                Blog.UserType = MicroBlogUserType.NormalUser;
            }
            else if (blogType == MicroBlogType.MicroForum)
            {
                Blog.ParticipantSeesOnlyOwnPosts = ParticipantSeesOnlyOwnPosts;
                Blog.AllowMasterToPost = AllowMasterToPost;
                Blog.NormalUserCanPost = NormalUserCanPost;
                Blog.UserType = GetCurrentUserType();
            }
            Blog.MasterMail = MasterMail;
            // Signed-in users get their name and ID from webToUse, an email from the profile and
            // the tool flags from the properties.
            if (!guest)
            {
                Blog.CurrentName = webToUse.CurrentUser.Name;
                Blog.CurrentUserID = webToUse.CurrentUser.ID;

                // GetUserEmail runs as an elevated delegate and sets Blog.CurrentUserEmail itself;
                // if it fails, the email becomes an empty string.
                SPSecurity.RunWithElevatedPrivileges(GetUserEmail);
                Blog.AllowPictures = AllowPictures;
                Blog.ShowFollows = ShowFollows;
                Blog.ShowOtherFollowers = ShowOtherFollowers;
                Blog.ShowRating = ShowRating;
            }
            else
            {
                // Anonymous visitors get the name Anonymous, ID 0, an empty email and no follow,
                // other-followers or rating tools.
                Blog.CurrentName = "Anonymous";
                Blog.CurrentUserID = 0;
                Blog.CurrentUserEmail = "";
                Blog.ShowFollows = false;
                Blog.ShowOtherFollowers = false;
                Blog.ShowRating = false;
            }
            Blog.NotifyMeText = NotifyMeText;
            Blog.ShowNotifier = ShowNotifier;

            // Any exception in this block replaces the blog with the invalid view message and
            // leaves it out of Controls. Causes include a missing MicroBlog list or view, a
            // failure in LoadMicroBlogUsers, or an error adding the control.
            try
            {
                // An empty ViewName gives an empty query. Otherwise the indexers look up the list
                // by title and the view by name on webToUse.
                Blog.ViewQuery = string.IsNullOrEmpty(ViewName) ? "" : webToUse.Lists["MicroBlog"].Views[ViewName].Query;

                // Users are loaded only after the view lookup succeeded, so a failing view also
                // skips them.
                SPSecurity.RunWithElevatedPrivileges(LoadMicroBlogUsers);

                this.Controls.Add(Blog);
            }
            catch
            {
                this.Controls.Add(new LiteralControl("There is an invalid View defined, please correct in the properties."));
            }
            #endregion
        }

        /// <summary>
        /// Reads the WorkEmail profile value of GetWeb's current user through the user profile
        /// service. A null value or any exception, for example with no profile for the login or for
        /// an anonymous user, leaves Blog.CurrentUserEmail as an empty string rather than null.
        /// </summary>
        protected void GetUserEmail()
        {
            try
            {
                SPWeb web = GetWeb();
                UserProfileManager profileManager = new UserProfileManager(SPServiceContext.Current);
                UserProfile profile = profileManager.GetUserProfile(web.CurrentUser.LoginName);

                string CurrentUserEmail = "";

                if (profile["WorkEmail"].Value != null)
                {
                    CurrentUserEmail = profile["WorkEmail"].Value.ToString();
                }

                Blog.CurrentUserEmail = (!string.IsNullOrEmpty(CurrentUserEmail)) ? CurrentUserEmail : "";
            }
            catch
            {
                Blog.CurrentUserEmail = "";
            }
        }

        /// <summary>
        /// Expands two kinds of tokens. [Params.name] becomes the request value of that name, and
        /// [Blog.name] becomes the request file path, a hyphen and that value. Params tokens are
        /// expanded first, and the Blog pass searches the whole result from the start, so a [Blog.]
        /// token that arrived inside a parameter value is expanded too. Null or empty input is
        /// returned unchanged.
        /// </summary>
        protected string GetIdentifier(string identifier)
        {
            if (!string.IsNullOrEmpty(identifier))
            {
                if (identifier.IndexOf("[Params.") != -1)
                {
                    // "[Params.CurrentUserID]" is resolved from the current user before the
                    // generic loop runs, as 0 for an anonymous visitor. Otherwise the loop would
                    // treat "CurrentUserID" as a request parameter name.
                    identifier = identifier.Replace("[Params.CurrentUserID]", (SPContext.Current.Web.CurrentUser == null ? 0 : SPContext.Current.Web.CurrentUser.ID).ToString());
                    // Each pass replaces the first "[Params." token after the last substituted value
                    // with the request parameter of that name, so a value is never expanded again.
                    // A missing parameter is replaced by nothing, because concatenating a null
                    // string adds no characters.
                    int next = 0;
                    while (identifier.IndexOf("[Params.", next) != -1)
                    {
                        int leftPos = identifier.IndexOf("[Params.", next);
                        int rightPos = identifier.IndexOf("]", leftPos);

                        string leftString = identifier.Substring(0, leftPos);
                        // Adding 8 skips "[Params.". For "x[Params.team]y", leftPos is 1 and
                        // rightPos 13, so getVar is "team" (13 - 1 - 8 = 4 characters) and
                        // rightString is "y". A token without a closing ] gives rightPos -1 and
                        // Substring throws.
                        string getVar = identifier.Substring(leftPos + 8, rightPos - leftPos - 8);
                        string rightString = identifier.Substring(rightPos + 1, identifier.Length - rightPos - 1);

                        string getValue = HttpContext.Current.Request.Params[getVar];

                        identifier = leftString + getValue + rightString;
                        // With team=7 the identifier becomes "x7y" and next is 2, so the search
                        // resumes at "y" and never looks inside the inserted value.
                        next = (leftString + getValue).Length;
                    }
                }

                if (identifier.IndexOf("[Blog.") != -1)
                {
                    int next = 0;
                    while (identifier.IndexOf("[Blog.", next) != -1)
                    {
                        int leftPos = identifier.IndexOf("[Blog.", next);
                        int rightPos = identifier.IndexOf("]", leftPos);

                        string leftString = identifier.Substring(0, leftPos);
                        // Adding 6 skips "[Blog."; the rest works as in the Params loop, including
                        // the exception for a missing closing ].
                        string getVar = identifier.Substring(leftPos + 6, rightPos - leftPos - 6);
                        string rightString = identifier.Substring(rightPos + 1, identifier.Length - rightPos - 1);

                        // On /SitePages/Home.aspx with no request value for the token, "[Blog.id]"
                        // becomes "/SitePages/Home.aspx-", because the missing value adds nothing
                        // after the hyphen. FilePath makes the identifier differ per page.
                        string getValue = HttpContext.Current.Request.FilePath + "-" + HttpContext.Current.Request.Params[getVar];

                        identifier = leftString + getValue + rightString;
                        // Resumes after the inserted path and value, so a "[Blog." sequence inside
                        // them is not expanded again.
                        next = (leftString + getValue).Length;
                    }
                }
            }
            return identifier;
        }

        /// <summary>
        /// Returns the internal name of a field of the site user information list, always from the
        /// context web even when GetWeb points elsewhere. A field ID not in the list makes the
        /// indexer throw.
        /// </summary>
        protected static string GetUserInformationField(Guid fieldId)
        {
            SPWeb web = SPContext.Current.Web;
            SPList siteUserInfoList = web.SiteUserInfoList;
            return siteUserInfoList.Fields[fieldId].InternalName;
        }

        protected string CorrectAccountValue(string accountValue)
        {
            if (accountValue.StartsWith("i:0#.w|", StringComparison.Ordinal))
            {
                return accountValue.Substring(7, accountValue.Length - 7);
            }
            else
            {
                return accountValue;
            }
        }

        /// <summary>
        /// A diagnostic view selected by request parameters. "ShowUserInformationListInfo=1" lists
        /// the fields of the user information list, and "ShowUserInformationListSample=1" shows a
        /// site collection administrator at most 20 users.
        /// </summary>
        protected void ShowUserInformationListInfo()
        {
            // Builds a table of every field of GetWeb's user information list. Title, names and
            // description are HTML-encoded because TableCell.Text is written as raw HTML, while
            // the GUID needs no encoding.
            if (HttpContext.Current.Request.Params["ShowUserInformationListInfo"] == "1")
            {
                SPWeb web = GetWeb();
                SPList userInformationLst = web.SiteUserInfoList;

                Table t = new Table();

                #region User Information List Fields
                TableRow tr = new TableRow();
                tr.Cells.Add(new TableCell() { Text = "<b>Id</b>" });
                tr.Cells.Add(new TableCell() { Text = "<b>Title</b>" });
                tr.Cells.Add(new TableCell() { Text = "<b>Internal Name</b>" });
                tr.Cells.Add(new TableCell() { Text = "<b>Static Name</b>" });
                tr.Cells.Add(new TableCell() { Text = "<b>Description</b>" });
                t.Rows.Add(tr);

                foreach (SPField fld in userInformationLst.Fields)
                {
                    tr = new TableRow();
                    tr.Cells.Add(new TableCell() { Text = fld.Id.ToString() });
                    tr.Cells.Add(new TableCell() { Text = HttpUtility.HtmlEncode(fld.Title) });
                    tr.Cells.Add(new TableCell() { Text = HttpUtility.HtmlEncode(fld.InternalName) });
                    tr.Cells.Add(new TableCell() { Text = HttpUtility.HtmlEncode(fld.StaticName) });
                    tr.Cells.Add(new TableCell() { Text = HttpUtility.HtmlEncode(fld.Description) });
                    t.Rows.Add(tr);
                }
                #endregion

                this.Controls.Add(t);
            }
            // Needs both the request value and site collection admin rights of the context user,
            // and reads the context web's list, not GetWeb's.
            if (HttpContext.Current.Request.Params["ShowUserInformationListSample"] == "1" && SPContext.Current.Web.UserIsSiteAdmin)
            {
                SPWeb web = SPContext.Current.Web;
                SPList userInformationLst = web.SiteUserInfoList;

                Table t = new Table();

                #region User List Sample
                TableRow tr = new TableRow();
                tr.Cells.Add(new TableCell() { Text = "<b>Firstname</b>" });
                tr.Cells.Add(new TableCell() { Text = "<b>Lastname</b>" });
                tr.Cells.Add(new TableCell() { Text = "<b>Name</b>" });
                tr.Cells.Add(new TableCell() { Text = "<b>Username</b>" });
                tr.Cells.Add(new TableCell() { Text = "<b>Picture</b>" });
                t.Rows.Add(tr);

                int rowCount = 0;
                // Items are read in list order, and the loop stops after 20 data rows; the header
                // row is not counted.
                foreach (SPListItem userItem in userInformationLst.Items)
                {
                    if (rowCount >= 20) break;
                    tr = new TableRow();
                    tr.Cells.Add(new TableCell() { Text = HttpUtility.HtmlEncode(userItem.GetFormattedValue("FirstName")) });
                    tr.Cells.Add(new TableCell() { Text = HttpUtility.HtmlEncode(userItem.GetFormattedValue("LastName")) });
                    tr.Cells.Add(new TableCell() { Text = HttpUtility.HtmlEncode(userItem.GetFormattedValue("Name")) });
                    tr.Cells.Add(new TableCell() { Text = HttpUtility.HtmlEncode(userItem.GetFormattedValue("UserName")) });
                    tr.Cells.Add(new TableCell() { Text = HttpUtility.HtmlEncode(userItem.GetFormattedValue("Picture")) });
                    t.Rows.Add(tr);
                    rowCount++;
                }
                #endregion

                this.Controls.Add(t);
            }
        }

        /// <summary>
        /// Runs as an elevated delegate from CreateMicroBlog. It first sets the current user's
        /// portrait and account on Blog, then walks every item of the context web's MicroBlog list
        /// and adds one MicroBlogUser per distinct author. It reads SPContext.Current.Web, not
        /// GetWeb. Debug text is collected in one string and added as a single literal at the end.
        /// </summary>
        protected void LoadMicroBlogUsers()
        {
            string debugMsg = "";
            SPWeb blogWeb = SPContext.Current.Web;
            SPListCollection blogWebLists = blogWeb.Lists;
            SPList siteUserInfoList = blogWeb.SiteUserInfoList;

            if (DebugMode)
            {
                debugMsg += "<web>" + HttpUtility.HtmlEncode(Convert.ToString(blogWeb)) + "</web><br>";
            }

            // Items are indexed by internal name, so the three field IDs are mapped first. If any
            // ID is missing, the exception leaves this method and CreateMicroBlog shows its error
            // text.
            string picPathFieldName = GetUserInformationField(new Guid("d9339777-b964-489a-bf09-2ac3c3fe5f0d"));
            string accountNameFieldName = GetUserInformationField(new Guid("bfc6f32c-668c-43c4-a903-847cca2f9b3c"));
            string authorFieldName = GetUserInformationField(new Guid("1df5e554-ec7e-46a6-901d-d85a3881cb18"));

            #region current User
            string curuserPortraitPath = "";
            string current = "";

            // Cast so that stored text can be parsed into a URL value below. A field of another
            // type makes this cast throw outside any try.
            SPFieldUrl flduPicPath = (SPFieldUrl)siteUserInfoList.Fields.GetFieldByInternalName(picPathFieldName);

            try
            {
                // For an anonymous visitor CurrentUser is null and this throws. The catch then
                // skips both assignments below, so Blog.CurrentPortraitPath and CurrentAccount
                // keep their previous values.
                SPListItem userItem = siteUserInfoList.GetItemById(blogWeb.CurrentUser.ID);
                if (DebugMode) debugMsg += "<LoadMicroBlogUsersDebug>";
                if (DebugMode) debugMsg += "<userItem>" + HttpUtility.HtmlEncode(Convert.ToString(userItem)) + "</userItem><br>";
                if (userItem != null)
                {
                    if (userItem[accountNameFieldName] != null)
                    {
                        current = userItem[accountNameFieldName].ToString();
                    }
                    if (userItem[picPathFieldName] != null)
                    {
                        // GetFieldValue parses the stored URL field text into an SPFieldUrlValue
                        // whose Url is the portrait address; it may be empty when no picture is
                        // set.
                        SPFieldUrlValue userPicUrl = (SPFieldUrlValue)flduPicPath.GetFieldValue(userItem[picPathFieldName].ToString());
                        curuserPortraitPath = userPicUrl.Url;
                        if (!string.IsNullOrEmpty(curuserPortraitPath))
                        {
                            if (DebugMode) debugMsg += "<b><CurrentPortraitPath>" + HttpUtility.HtmlEncode(curuserPortraitPath) + "</CurrentPortraitPath></b><br>";
                        }
                        else
                        {
                            if (DebugMode) debugMsg += "<b><CurrentPortraitPath>NO PICTURE SET!</CurrentPortraitPath></b><br>";
                        }
                    }
                    else
                    {
                        if (DebugMode) debugMsg += "<b><CurrentPortraitPath>NO PICTURE PATH!</CurrentPortraitPath></b><br>";
                    }
                }
                Blog.CurrentPortraitPath = curuserPortraitPath;
                Blog.CurrentAccount = CorrectAccountValue(current).Replace("\\", @"\\");
            }
            catch (Exception)
            {
                if (DebugMode)
                {
                    debugMsg += "<b>ERROR: LoadMicroBlogUsers</b><br>";
                }
            }
            #endregion

            if (DebugMode)
            {
                debugMsg += "<b><CurrentAccount>" + HttpUtility.HtmlEncode(Blog.CurrentAccount) + "</CurrentAccount></b><br>";
            }

            #region all Users
            // The check compares titles only (see ListExists); without the list, Blog.Users stays
            // as it was.
            if (ListExists("MicroBlog", blogWebLists))
            {
                int blogUserId = 0;
                string blogUserName = null;

                SPList lstMB = blogWebLists["MicroBlog"];
                // The author field is looked up on the MicroBlog list by the internal name found
                // in the user information list, so both lists must use the same internal name.
                SPFieldUser flduSource = (SPFieldUser)blogWebLists["MicroBlog"].Fields.GetFieldByInternalName(authorFieldName);

                if (DebugMode) debugMsg += "<Users>";

                // Every item is read, whatever its MB_Deleted flag and whether it is a
                // conversation or a reply. An exception, for example a null author value whose
                // ToString throws, only skips that item.
                foreach (SPListItem mbEntry in lstMB.Items)
                {
                    try
                    {
                        SPFieldUserValue userFldVal = (SPFieldUserValue)flduSource.GetFieldValue(mbEntry[authorFieldName].ToString());

                        // UserInList scans Blog.Users linearly, so each author is added once, the
                        // first time they appear. With n items and m distinct authors this costs
                        // up to n times m comparisons.
                        if (!UserInList(userFldVal.LookupId))
                        {
                            blogUserId = userFldVal.LookupId;
                            blogUserName = userFldVal.LookupValue;
                            // The author's lookup ID is the item ID in the user information list,
                            // which is why it can be passed to GetItemById.
                            SPListItem userItem = siteUserInfoList.GetItemById(blogUserId);

                            string blogUserPortraitPath = "";
                            string blogUserAccountName = "";

                            if (userItem != null)
                            {
                                if (userItem[accountNameFieldName] != null)
                                {
                                    blogUserAccountName = userItem[accountNameFieldName].ToString();
                                    blogUserAccountName = CorrectAccountValue(blogUserAccountName);
                                }
                                if (userItem != null)
                                {
                                    if (userItem[picPathFieldName] != null)
                                    {
                                        SPFieldUrlValue userPicUrl = (SPFieldUrlValue)flduPicPath.GetFieldValue(userItem[picPathFieldName].ToString());
                                        blogUserPortraitPath = userPicUrl.Url;
                                    }

                                }
                            }
                            if (DebugMode) debugMsg += "<User>";
                            if (DebugMode) debugMsg += "<userItem>" + HttpUtility.HtmlEncode(Convert.ToString(userItem)) + "</userItem>#";
                            if (DebugMode)
                            {
                                if (!string.IsNullOrEmpty(blogUserPortraitPath))
                                {
                                    debugMsg += "<picUrl>" + HttpUtility.HtmlEncode(blogUserPortraitPath) + "</picUrl>#";
                                }
                                else
                                {
                                    debugMsg += "<picUrl>NO PICTURE SET</picUrl>#";
                                }
                            }
                            if (DebugMode) debugMsg += "<Account>" + HttpUtility.HtmlEncode(blogUserAccountName) + "</Account>";
                            if (DebugMode) debugMsg += "</User><br>";

                            MicroBlogUser u = new MicroBlogUser(blogUserId, blogUserName, blogUserPortraitPath, blogUserAccountName.Replace(@"\", @"\\\\"));

                            Blog.Users.Add(u);
                        }
                    }
                    catch (Exception)
                    {
                        if (DebugMode)
                        {
                            debugMsg += "<b>ERROR: LoadMicroBlogUsers</b><br>";
                        }
                    }
                }
                if (DebugMode) debugMsg += "</Users>";
            }
            #endregion

            if (DebugMode) debugMsg += "</LoadMicroBlogUsersDebug>";
            if (DebugMode) this.Controls.Add(new LiteralControl(debugMsg));
        }

        /// <summary>
        /// Returns Master if any Masters entry matches, else Participant if any Participants entry
        /// matches, else NormalUser, so someone in both lists is a Master. Matching is exact and
        /// case-sensitive: with Masters "domain\a, domain\b" the second entry is " domain\b" with a
        /// leading space and never matches. It uses GetWeb's current user.
        /// </summary>
        protected MicroBlogUserType GetCurrentUserType()
        {
            #region if is master
            SPWeb web = GetWeb();
            // An anonymous visitor is a guest, in neither list.
            if (web.CurrentUser == null) return MicroBlogUserType.NormalUser;
            if (!string.IsNullOrEmpty(Masters))
            {
                string[] mstrs = Masters.Split(',');
                foreach (string mstr in mstrs)
                {
                    if (mstr == web.CurrentUser.LoginName)
                    {
                        return MicroBlogUserType.Master;
                    }
                    else
                    {
                        // Only the groups returned by CurrentUser.Groups are compared, by group
                        // login name, so an entry can name a group instead of a person.
                        foreach (SPGroup grp in web.CurrentUser.Groups)
                        {
                            if (grp.LoginName == mstr)
                            {
                                return MicroBlogUserType.Master;
                            }
                        }
                    }
                }
            }
            #endregion

            #region if is participant
            if (!string.IsNullOrEmpty(Participants))
            {
                string[] participants = Participants.Split(',');
                foreach (string parti in participants)
                {
                    if (parti == web.CurrentUser.LoginName)
                    {
                        return MicroBlogUserType.Participant;
                    }
                    else
                    {
                        foreach (SPGroup grp in web.CurrentUser.Groups)
                        {
                            if (grp.LoginName == parti)
                            {
                                return MicroBlogUserType.Participant;
                            }
                        }
                    }
                }
            }
            #endregion

            return MicroBlogUserType.NormalUser;
        }

        /// <summary>
        /// Builds the HTML of one conversation row with [Row.*] placeholders. The row has an
        /// optional picture cell, name and message, creation time and actions, and a feature bar
        /// row when ShowRating is set. The name is wrapped in &lt;b&gt; only when the picture is
        /// hidden.
        /// </summary>
        protected string GetMasterTemplate()
        {
            #region Master Template
            string template = "";

            template += "<table class=\"VEA_MicroBlogEntryTable\" cellspacing=\"0\" cellpadding=\"0\">";
            template += "<tr>";

            if (!HideProfilePicture)
            {
                template += "<td class=\"VEA_MicroBlogPictureTD\">";
                template += "[Row.Picture]";
                template += "</td>";
            }
            template += "<td valign=\"top\">";
            template += "<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" width=\"100%\">";

            if (HideProfilePicture)
            {
                template += "<tr><td colspan=\"2\" class=\"VEA_MicroBlogText\"><span class=\"VEA_MicroBlogEntryName\"><b>[Row.Name]</b></span> [Row.Message]</td></tr>";
            }
            else
            {
                template += "<tr><td colspan=\"2\" class=\"VEA_MicroBlogText\"><span class=\"VEA_MicroBlogEntryName\">[Row.Name]</span> [Row.Message]</td></tr>";
            }

            // RightToLeft changes only the alignment and padding of the action cell; the CreatedOn
            // cell is the same in both modes.
            if (!RightToLeft) //Normal Mode
            {
                template += "<tr><td>[Row.CreatedOn]</td><td align=\"right\">[Row.Action]</td></tr>";
            }
            else //RightToLeft Mode
            {
                template += "<tr><td>[Row.CreatedOn]</td><td align=\"left\" style=\"padding-left: 3px;\">[Row.Action]</td></tr>";
            }

            if (ShowRating)
            {
                template += "<tr><td>[Row.FeatureBar]</td></tr>";
            }

            template += "</table>";
            template += "</td></tr></table>";

            return template;
            #endregion
        }

        /// <summary>
        /// Reply row. It uses the master row's placeholders but puts name, message and time into
        /// one cell and appends the feature bar inline when ShowRating is set. Here the name is
        /// bold when the picture is shown, the reverse of the master template.
        /// </summary>
        protected string GetSubTemplate()
        {
            #region Sub Template
            string template = "";

            template += "<table ";
            if (!string.IsNullOrEmpty(RepliesBackgroundColor))
            {
                // IndexOf finds # at any position, so "ee#ee" is left without a leading #.
                if (RepliesBackgroundColor.IndexOf("#") == -1)
                {
                    RepliesBackgroundColor = "#" + RepliesBackgroundColor;
                }
                template += "style=\"background-color: " + RepliesBackgroundColor + ";\" ";
            }
            template += "class=\"VEA_MicroBlogSubEntryTable\" cellspacing=\"0\" cellpadding=\"0\">";
            template += "<tr>";

            if (!HideProfilePicture)
            {
                template += "<td class=\"VEA_MicroBlogSubPictureTD\" valign=\"top\">";
                template += "[Row.Picture]";
                template += "</td>";
            }
            template += "<td class=\"VEA_MicroBlogSubEntryTD VEA_MicroBlogText\">";
            if (!HideProfilePicture)
            {
                template += "<span class=\"VEA_MicroBlogSubBlogName\"><b>[Row.Name]</b></span> [Row.Message]<br>[Row.CreatedOn]";
            }
            else
            {
                template += "<span class=\"VEA_MicroBlogSubBlogName\">[Row.Name]</span> [Row.Message]<br>[Row.CreatedOn]";
            }
            if (ShowRating)
            {
                template += "[Row.FeatureBar]";
            }
            template += "</td></tr></table>";
            return template;
            #endregion
        }

        /// <summary>
        /// Row for the reply input. It has the same table, background and picture cell as a reply,
        /// but the message is on its own line after the name and there is no CreatedOn or feature
        /// bar.
        /// </summary>
        protected string GetFormTemplate()
        {
            #region Sub Template
            string template = "";

            template += "<table ";
            if (!string.IsNullOrEmpty(RepliesBackgroundColor))
            {
                if (RepliesBackgroundColor.IndexOf("#") == -1)
                {
                    RepliesBackgroundColor = "#" + RepliesBackgroundColor;
                }
                template += "style=\"background-color: " + RepliesBackgroundColor + ";\" ";
            }
            template += "class=\"VEA_MicroBlogSubEntryTable\" cellspacing=\"0\" cellpadding=\"0\">";
            template += "<tr>";

            if (!HideProfilePicture)
            {
                template += "<td class=\"VEA_MicroBlogSubPictureTD\" valign=\"top\">";
                template += "[Row.Picture]";
                template += "</td>";
            }
            template += "<td class=\"VEA_MicroBlogSubEntryTD VEA_MicroBlogText\">";
            if (!HideProfilePicture)
            {
                template += "<span class=\"VEA_MicroBlogSubBlogName\"><b>[Row.Name]</b></span> <br>[Row.Message]";
            }
            else
            {
                template += "<span class=\"VEA_MicroBlogSubBlogName\">[Row.Name]</span> <br>[Row.Message]";
            }
            template += "</td></tr></table>";
            return template;
            #endregion
        }

        /// <summary>
        /// For every item whose MB_NewSubEntry is 1, copies its Created time to the MB_LastUpdate
        /// of the conversation named by its MB_MasterBlogID. It then sets the flag to 0 so the item
        /// is not processed again. It uses GetWeb's MicroBlog list.
        /// </summary>
        protected void CalculateDates()
        {
            SPWeb web = GetWeb();

            if (ListExists("MicroBlog", web.Lists))
            {
                SPQuery query = new SPQuery();
                SPList listMB = web.Lists["MicroBlog"];

                // Permits item updates during a GET request; this method does not reset it.
                web.AllowUnsafeUpdates = true;

                query.Query = "<Where><Eq><FieldRef Name=\"MB_NewSubEntry\"/><Value Type=\"Boolean\">1</Value></Eq></Where>";
                SPListItemCollection collectionMB = listMB.GetItems(query);

                for (int i = 0; i < collectionMB.Count; i++)
                {
                    SPListItem entryNewSub = collectionMB[i];

                    // These casts throw if MB_MasterBlogID or Created is empty, which stops the
                    // loop; items processed earlier keep their changes.
                    int masterBlogID = (int)entryNewSub["MB_MasterBlogID"];
                    DateTime LastUpdate = (DateTime)entryNewSub["Created"];

                    // When several flagged replies share a conversation, each overwrites
                    // MB_LastUpdate in query order, so the last one processed wins, not
                    // necessarily the newest.
                    SPListItem entry = listMB.GetItemById(masterBlogID);
                    entry["MB_LastUpdate"] = LastUpdate;
                    entry.Update();

                    // The conversation is saved before the flag is cleared, so if that save
                    // throws, the reply stays flagged for a later run.
                    entryNewSub["MB_NewSubEntry"] = 0;
                    entryNewSub.Update();
                }
            }
        }

        /// <summary>
        /// Creates any missing lists first and then adds fields that later versions of the lists
        /// need. The field checks rely on the lists existing, so this order matters. Each creation
        /// step runs elevated so that users without manage rights can trigger it, on a web it opens
        /// inside the elevation, because the context web keeps the user's rights.
        /// </summary>
        protected void CheckLists()
        {
            // GetWeb decides where lists are created; each Add method reopens that web by URL
            // inside its elevated delegate.
            SPWeb web = GetWeb();
            SPListCollection lists = web.Lists;

            if (!ListExists("MicroBlog", lists))
            {
                SPSecurity.RunWithElevatedPrivileges(AddMicroBlogList);
            }

            if (!ListExists("MicroBlogRating", lists))
            {
                SPSecurity.RunWithElevatedPrivileges(AddMicroBlogRatingList);
            }

            if (!ListExists("MicroBlogFollowers", lists))
            {
                SPSecurity.RunWithElevatedPrivileges(AddMicroBlogFollowersList);
            }

            // Every failure in the field checks is swallowed, for example when a list still does
            // not exist because its creation failed, and the page continues without the missing
            // fields.
            try //Check if Fields exist
            {
                SPList mbList = lists["MicroBlog"];

                if (!mbList.Fields.ContainsField("MB_NewSubEntry"))
                {
                    SPSecurity.RunWithElevatedPrivileges(AddNewSubEntryField);
                }

                if (!mbList.Fields.ContainsField("MB_Rating"))
                {
                    SPSecurity.RunWithElevatedPrivileges(AddRatingField);
                }

                if (!mbList.Fields.ContainsField("MB_UserID"))
                {
                    SPSecurity.RunWithElevatedPrivileges(AddUserIdField);
                }

                SPList mbfList = lists["MicroBlogFollowers"];

                if (!mbfList.Fields.ContainsField("MB_SiteURL"))
                {
                    SPSecurity.RunWithElevatedPrivileges(AddSiteUrlField);
                }

                if (!mbfList.Fields.ContainsField("MB_Identifier"))
                {
                    SPSecurity.RunWithElevatedPrivileges(AddIdentifierField);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Opens its own SPSite and SPWeb from GetWeb's URL so they carry the elevated rights, and
        /// disposes both through using. Lists created here already contain MB_NewSubEntry,
        /// MB_Rating and MB_UserID, so CheckLists finds none of them missing afterwards.
        /// </summary>
        protected void AddMicroBlogList()
        {
            using SPSite site = new SPSite(GetWeb().Url);
            using SPWeb web = site.OpenWeb();
            SPListCollection lists = web.Lists;

            web.AllowUnsafeUpdates = true;
            web.Update();

            // The list is looked up by the title given here; the second argument is its
            // description, and the template is a custom grid.
            lists.Add("MicroBlog", "CyvaLix Micro Blog", SPListTemplateType.CustomGrid);

            SPList MicroBlog = lists["MicroBlog"];
            // The third argument of Fields.Add marks a field as required; here MB_MasterBlogID,
            // MB_Message and MB_LastUpdate are required.
            MicroBlog.Fields.Add("MB_MasterBlogID", SPFieldType.Integer, true);
            MicroBlog.Fields.Add("MB_Message", SPFieldType.Note, true);
            MicroBlog.Fields.Add("MB_Identifier_1", SPFieldType.Text, false);
            MicroBlog.Fields.Add("MB_Identifier_2", SPFieldType.Text, false);
            MicroBlog.Fields.Add("MB_Identifier_3", SPFieldType.Text, false);
            MicroBlog.Fields.Add("MB_Deleted", SPFieldType.Boolean, false);
            MicroBlog.Fields.Add("MB_LastUpdate", SPFieldType.DateTime, true);
            MicroBlog.Fields.Add("MB_NewSubEntry", SPFieldType.Integer, false);
            MicroBlog.Fields.Add("MB_Rating", SPFieldType.Integer, false);
            MicroBlog.Fields.Add("MB_UserID", SPFieldType.Integer, false);

            web.Update();
            web.AllowUnsafeUpdates = false;
        }

        /// <summary>
        /// Creates the rating list with two required integer fields, MB_BlogID and MB_User;
        /// CheckLists checks no later fields for this list.
        /// </summary>
        protected void AddMicroBlogRatingList()
        {
            using SPSite site = new SPSite(GetWeb().Url);
            using SPWeb web = site.OpenWeb();
            SPListCollection lists = web.Lists;

            web.AllowUnsafeUpdates = true;
            web.Update();

            lists.Add("MicroBlogRating", "CyvaLix Micro Blog Rating List", SPListTemplateType.CustomGrid);

            SPList rtng = lists["MicroBlogRating"];
            rtng.Fields.Add("MB_BlogID", SPFieldType.Integer, true);
            rtng.Fields.Add("MB_User", SPFieldType.Integer, true);

            web.AllowUnsafeUpdates = false;
            web.Update();
        }

        /// <summary>
        /// Creates the followers list with all six fields required, including MB_SiteURL and
        /// MB_Identifier, which CheckLists also adds to older lists that lack them.
        /// </summary>
        protected void AddMicroBlogFollowersList()
        {
            using SPSite site = new SPSite(GetWeb().Url);
            using SPWeb web = site.OpenWeb();
            SPListCollection lists = web.Lists;

            web.AllowUnsafeUpdates = true;
            web.Update();

            lists.Add("MicroBlogFollowers", "CyvaLix Micro Blog Followers List", SPListTemplateType.CustomGrid);

            SPList flwrs = lists["MicroBlogFollowers"];
            flwrs.Fields.Add("MB_MasterBlogID", SPFieldType.Integer, true);
            flwrs.Fields.Add("MB_User", SPFieldType.Integer, true);
            flwrs.Fields.Add("MB_UserEmail", SPFieldType.Text, true);
            flwrs.Fields.Add("MB_SendInfoMail", SPFieldType.Boolean, true);
            flwrs.Fields.Add("MB_SiteURL", SPFieldType.Text, true);
            flwrs.Fields.Add("MB_Identifier", SPFieldType.Text, true);

            web.Update();
            web.AllowUnsafeUpdates = false;
        }

        /// <summary>
        /// Each field adder reopens the web elevated, adds one field to a list that must already
        /// exist and saves the list. If the list is missing, the indexer throws, and the catch in
        /// CheckLists absorbs it.
        /// </summary>
        protected void AddNewSubEntryField()
        {
            using SPSite site = new SPSite(GetWeb().Url);
            using SPWeb web = site.OpenWeb();

            SPList lst = web.Lists["MicroBlog"];
            web.AllowUnsafeUpdates = true;
            lst.Fields.Add("MB_NewSubEntry", SPFieldType.Integer, false);
            lst.Update();
            web.AllowUnsafeUpdates = false;
        }

        protected void AddRatingField()
        {
            using SPSite site = new SPSite(GetWeb().Url);
            using SPWeb web = site.OpenWeb();

            SPList lst = web.Lists["MicroBlog"];
            web.AllowUnsafeUpdates = true;
            lst.Fields.Add("MB_Rating", SPFieldType.Integer, false);
            lst.Update();
            web.AllowUnsafeUpdates = false;
        }

        protected void AddUserIdField()
        {
            using SPSite site = new SPSite(GetWeb().Url);
            using SPWeb web = site.OpenWeb();

            SPList lst = web.Lists["MicroBlog"];
            web.AllowUnsafeUpdates = true;
            lst.Fields.Add("MB_UserID", SPFieldType.Integer, false);
            lst.Update();
            web.AllowUnsafeUpdates = false;
        }

        protected void AddSiteUrlField()
        {
            using SPSite site = new SPSite(GetWeb().Url);
            using SPWeb web = site.OpenWeb();

            SPList lstflwrs = web.Lists["MicroBlogFollowers"];
            web.AllowUnsafeUpdates = true;
            lstflwrs.Fields.Add("MB_SiteURL", SPFieldType.Text, true);
            lstflwrs.Update();
            web.AllowUnsafeUpdates = false;
        }

        /// <summary>
        /// Unlike AddMicroBlogFollowersList, this adds MB_Identifier as not required.
        /// </summary>
        protected void AddIdentifierField()
        {
            using SPSite site = new SPSite(GetWeb().Url);
            using SPWeb web = site.OpenWeb();

            SPList lstflwrs = web.Lists["MicroBlogFollowers"];
            web.AllowUnsafeUpdates = true;
            lstflwrs.Fields.Add("MB_Identifier", SPFieldType.Text, false);
            lstflwrs.Update();
            web.AllowUnsafeUpdates = false;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive title, so a list whose title differs even in case
        /// counts as missing.
        /// </summary>
        protected bool ListExists(string ListName, SPListCollection Lists)
        {
            foreach (SPList list in Lists)
            {
                if (list.Title.Equals(ListName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear scan of Blog.Users by user ID; LoadMicroBlogUsers uses it to keep one entry per
        /// author.
        /// </summary>
        protected bool UserInList(int userId)
        {
            foreach (MicroBlogUser u in Blog.Users)
            {
                if (u.UserID == userId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Without ListAccessLink the same context web object comes back each time. With it, the
        /// AllWebs indexer is called again on every call.
        /// </summary>
        protected SPWeb GetWeb()
        {
            if (string.IsNullOrEmpty(ListAccessLink))
            {
                return SPContext.Current.Web;
            }
            else
            {
                // The web is opened from the context site, which SharePoint closes with the
                // webs it opened when the request ends.
                return SPContext.Current.Site.AllWebs[ListAccessLink];
            }
        }
        #endregion

        #region License Handling
        /// <summary>
        /// Personalizable without a scope, which means user scope, unlike the shared settings
        /// above.
        /// </summary>
        private string _LicenseKey;
        [Personalizable]
        [WebDisplayName("License Key")]
        [WebDescription("Enter your Product License Key")]
        [WebBrowsable(true)]
        public string LicenseKey
        {
            get
            {
                return _LicenseKey;
            }
            set
            {
                _LicenseKey = value;
            }
        }

        /// <summary>
        /// Length of the evaluation period in days, compared by validateLicence with the days
        /// elapsed since InstallDate.
        /// </summary>
        private int evaldays = 30;
        /// <summary>
        /// DateTime.MinValue means no date recorded yet; initLicence sets it on first use.
        /// </summary>
        [Personalizable]
        [WebDisplayName("Install Date")]
        [WebBrowsable(false)]
        public DateTime InstallDate
        {
            get
            {
                return installDate;
            }
            set
            {
                installDate = value;
            }
        }
        private DateTime installDate = DateTime.MinValue;
        /// <summary>
        /// Records the current time as the install date when no date exists and the VEMB app
        /// setting is empty. Personalization is marked dirty only when a WebPartManager is present,
        /// which is what lets the new date be saved. Returns false only when this step throws,
        /// after appending the message to err; otherwise it returns true.
        /// </summary>
        protected bool initLicence()
        {
            string Value = System.Configuration.ConfigurationSettings.AppSettings["VEMB"];
            if (installDate == DateTime.MinValue && (String.IsNullOrEmpty(Value)))
            {
                try
                {
                    Boolean IsInDesignMode = false;
                    // Despite its name, the variable records whether the page has a
                    // WebPartManager, not whether the page is in design mode.
                    IsInDesignMode = WebPartManager.GetCurrentWebPartManager(this.Page) != null;
                    installDate = DateTime.Now;
                    if (IsInDesignMode)
                    {
                        SetPersonalizationDirty();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    err = err + "Web Part Manager:" + ex.Message;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Looks for a key in LicenseKey, then the CWMP app setting, then a License.txt file in the
        /// features folder beside _layouts. Without a key, use is allowed while the days since
        /// InstallDate do not exceed evaldays; otherwise the key's format, check value and expiry
        /// are tested. Messages go to a local err, which is appended to the err field only when the
        /// method returns false.
        /// </summary>
        protected bool validateLicence()
        {
            string lic = this.LicenseKey;
            // This local hides the err field, so the field is reached through this.err.
            string err = "";
            Boolean Valid = false;
            int IsVEEnabled = 0;
            if (lic == "ExtendEvaluationPeriod30")
            {
                evaldays = evaldays + 30;
                lic = "";
            }
            if (lic == "VEAM-AGIC-KEYN-R001")
            {
                lic = null;
            }
            if (String.IsNullOrEmpty(lic))
            {
                lic = System.Configuration.ConfigurationSettings.AppSettings["CWMP"];
            }
            // The code below reads a license key from the features path and validates it!
            if (String.IsNullOrEmpty(lic))
            {
                try
                {
                    #region Check License File
                    // MapPath of ~\_layouts ends in the _layouts folder; cutting at the last
                    // backslash gives its parent, and the file is read from Features\VEAMicroBlog
                    // below it.
                    string VSPath = HttpContext.Current.Server.MapPath(@"~\_layouts");
                    int indx = VSPath.LastIndexOf(@"\");
                    System.IO.StreamReader sr = new
                        System.IO.StreamReader(VSPath.Substring(0, indx) + @"\Features\VEAMicroBlog\License.txt");
                    lic = sr.ReadToEnd();
                    sr.Close();
                    #endregion
                }
                catch (Exception ex)
                {
                    if (Valid)
                    {
                        this.err = this.err + "<br />License File Read Error:" + ex.Message;
                    }
                }
            }

            if (String.IsNullOrEmpty(lic))
            {
                // An unrecorded InstallDate is DateTime.MinValue, which gives a span far beyond
                // evaldays and counts as expired. Because the test is "greater than", with 30 days
                // day 30 still passes and day 31 fails.
                TimeSpan tsval = (DateTime.Now - InstallDate);
                if (tsval.Days > evaldays)
                {
                    err = evaldays.ToString() + " day Evaluation period has expired!";
                }
                else
                {
                    IsVEEnabled = 4;
                }
            }

            else
            {
                // Validate the license key
                try
                {
                    err = "Invalid License Key";
                    // The key is split on dashes; fewer than six parts or a part that is not a
                    // number makes the code throw, and the catch reports "License Key Error".
                    string[] Values = lic.Split('-');
                    if (
                        (Values[0] == "CWMP" && (Values[1] == "2" || Values[1] == "3"))
                        || (Values[0] == "AEWB")
                        )
                    {
                        int l1 = Int32.Parse(Values[2]);
                        int ret = Int32.Parse(Values[3]);
                        int xyz = Int32.Parse(Values[4]);
                        int checksum = (Values[0][2] - 64) * 1000 + (Values[0][3] - 64);
                        int chk = (((l1 + ret + xyz + checksum) % 999));
                        if (Values[0] == "AEWB")
                        {
                            chk = (((l1 + ret) % 99));
                        }

                        // The fourth part also acts as the last valid day, counted from a fixed
                        // base date; the key is accepted while today's count does not exceed it.
                        if (chk == Int32.Parse(Values[5]))
                        {
                            DateTime LicenseDate = new DateTime(1951, 10, 17);
                            TimeSpan LicenseTime = DateTime.Now - LicenseDate;
                            int TodaysValue = LicenseTime.Days;
                            if (TodaysValue <= ret)
                            {
                                err = "";
                                IsVEEnabled = 4;
                                if (xyz == 11)
                                {
                                    err = "Evaluation copy:" + (ret - TodaysValue) + " days left";
                                }
                            }
                            else
                            {
                                err = "Trial License has expired!";
                            }
                        }
                    }
                }
                catch
                {
                    err = "License Key Error";
                }
            }

            // IsVEEnabled stays 0 for an expired evaluation or a malformed, mismatched or expired
            // key; only then is the local message appended to the err field.
            if (IsVEEnabled == 0)
            {
                this.err = this.err + "<br />" + err;
                return false;
            }
            return true;
        }
        #endregion

        #endregion
    }
}
