// Stand-in for the WebPartManager of ASP.NET's System.Web, which Mono's System.Web lacks; SharePoint pages host one.
namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartManager
    {
        /// <summary>The manager a page has registered under its type in Page.Items; null when it has none.</summary>
        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            if (page == null) throw new ArgumentNullException("page");
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }
    }
}
