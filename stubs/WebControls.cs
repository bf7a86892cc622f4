// Stand-in for SharePoint (Microsoft.SharePoint.dll): style sheet registration on the current page.
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public static class CssRegistration
    {
        /// <summary>Adds a link to /_layouts/1033/styles/NAME to the head of the page that handles the request.</summary>
        public static void Register(string cssRef, bool enableTheming)
        {
            Page page = HttpContext.Current == null ? null : HttpContext.Current.Handler as Page;
            if (page != null && page.Header != null)
            {
                page.Header.Controls.Add(new LiteralControl("<link rel=\"stylesheet\" type=\"text/css\" href=\"/_layouts/1033/styles/" + HttpUtility.HtmlAttributeEncode(cssRef) + "\"/>"));
            }
        }
    }
}
