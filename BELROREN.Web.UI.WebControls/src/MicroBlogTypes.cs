/*
 * Defines two enumerations: one picks a blog or forum mode, and the other ranks a user's role.
 */
using System.Web;
using System.Drawing.Imaging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Health;
using System.Xml.Serialization;
using System.Web.Script.Serialization;

namespace BELROREN.Web.UI.WebControls
{
    /// <summary>
    /// Values are numbered by position, so MicroBlog is 0 and MicroForum is 1.
    /// </summary>
    public enum MicroBlogType { MicroBlog, MicroForum }
    /// <summary>
    /// Values are numbered by position (NormalUser 0, Participant 1, Master 2), so reordering them
    /// changes their numbers.
    /// </summary>
    public enum MicroBlogUserType { NormalUser, Participant, Master }
}
