using System.Web.UI;

[assembly: WebResource("MicroBlogPlus.SPMicroBlog.js", "text/javascript")]
[assembly: WebResource("MicroBlogPlus.MicroBlog.css", "text/css")]
