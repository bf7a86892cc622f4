using System.Web.UI;
using BELROREN.Web.UI.WebControls;

namespace MicroBlog.Tests
{
    /// <summary>The MicroBlogPlus web part, with the steps SharePoint runs inside it opened to the tests.</summary>
    public class Board : global::MicroBlogPlus.MicroBlogPlus.MicroBlogPlus
    {
        public Board(Page page) { Page = page; }
        public bool InitLicence() { return initLicence(); }
        public bool ValidateLicence() { return validateLicence(); }
        public string Error { get { return err; } }
        public string Identifier(string template) { return GetIdentifier(template); }
        public void EnsureLists() { CheckLists(); InitializeMailEventReceiver(); }
        public void RollUpDates() { CalculateDates(); }

        /// <summary>The diagnostic tables of the request's parameters, rendered. The library adds them to the
        /// Controls collection that Mono's Part declares beside the control tree's.</summary>
        public string Diagnostics()
        {
            ShowUserInformationListInfo();
            var controls = (ControlCollection)typeof(System.Web.UI.WebControls.WebParts.Part).GetProperty("Controls").GetValue(this);
            var html = new System.IO.StringWriter();
            foreach (Control table in controls) table.RenderControl(new HtmlTextWriter(html));
            return html.ToString();
        }
    }

    /// <summary>The MicroBlog control, with the moderator-row step opened to the tests.</summary>
    public class BoardControl : BELROREN.Web.UI.WebControls.MicroBlog
    {
        public void CheckMasterMail() { CheckMasterMailEntry(); }
        public string CountdownHandler() { CreatePostForm(); return TxtHeader.Attributes["onkeydown"]; }
    }

    /// <summary>A library caller of the forum mode, as CreateMicroBlog(MicroBlogType.MicroForum) is meant to be used.</summary>
    public class Forum : MicroBlogWebPart
    {
        public Forum(Page page) { Page = page; }
        protected override string GetLocalizedString(string resourceName) { return resourceName; }
        public MicroBlogUserType Show() { CreateMicroBlog(MicroBlogType.MicroForum); return Blog.UserType; }
    }
}

namespace MicroBlog.Tests
{
    /// <summary>The MicroBlogPlus editor part, with its identifier box opened to the tests.</summary>
    public class Editor : global::MicroBlogPlus.MicroBlogEditor
    {
        public System.Web.UI.WebControls.TextBox Box { get { return TxtIdentifer1; } }
    }
}
