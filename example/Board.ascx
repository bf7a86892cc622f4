<%@ Control Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Register TagPrefix="mb" Namespace="MicroBlogPlus.MicroBlogPlus" Assembly="MicroBlogPlus" %>
<script runat="server">
    // The web part's properties, as a .webpart file gives them; the page sets the rest.
    public string Identifier1Template { get; set; }
    public string ViewName { get; set; }

    // SharePoint keeps a web part's personalized properties between requests; here the application does,
    // so the trial counts from the part's first render until the site restarts.
    protected void Page_Init(object sender, EventArgs e)
    {
        Part.Identifier1Template = Identifier1Template;
        Part.ViewName = ViewName;
        object installDate = Application[Request.Path + "#InstallDate"];
        if (installDate != null) Part.InstallDate = (DateTime)installDate;
    }

    // A web part zone has its parts create their controls before they render. Mono's Part keeps a second
    // Controls collection beside the control tree's, where the library (built against Mono's System.Web) adds
    // the board; the host moves those controls into the tree, so they take part in the page's life cycle.
    protected void Page_PreRender(object sender, EventArgs e)
    {
        Part.FindControl("");
        Control tree = Part;
        foreach (Control added in Part.Controls.Cast<Control>().ToList())
        {
            Part.Controls.Remove(added);
            tree.Controls.Add(added);
        }
    }

    // A web part zone's chrome renders the part's contents inside its own frame; Mono's WebPart can't render its
    // own frame (its Direction is not implemented).
    protected override void Render(HtmlTextWriter writer)
    {
        writer.Write("<div class=\"ms-WPBody\">");
        foreach (Control child in ((Control)Part).Controls) child.RenderControl(writer);
        writer.Write("</div>");
    }

    protected void Page_Unload(object sender, EventArgs e)
    {
        if (Part.InstallDate != DateTime.MinValue) Application[Request.Path + "#InstallDate"] = Part.InstallDate;
    }
</script>
<mb:MicroBlogPlus ID="Part" runat="server" ShowNotifier="true" PostMaxChars="140" MasterMail="moderator@example.com"
    ShowFollows="true" ShowOtherFollowers="true" ShowRating="true" AllowPictures="true" StartEntriesCount="3" MoreEntriesCount="3"
    VisibleSubBlogEntriesCount="2" BlogUpdateInterval="60" DateUpdateInterval="5" UserProfileLink="/Person.aspx?accountname=" />
