using System.Web.UI;

[assembly: WebResource("BELROREN.Web.UI.WebControls.MicroBlog.js", "text/javascript")]
[assembly: WebResource("BELROREN.Web.UI.WebControls.Urlize.js", "text/javascript")]
