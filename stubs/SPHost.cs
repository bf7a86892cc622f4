// Stand-in for SharePoint's web front end: the request module that opens the site and signs the user in,
// and the client object model's service (/_vti_bin/client.svc/ProcessQuery) that sp.js sends its batches to.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;

namespace Microsoft.SharePoint
{
    /// <summary>Opens the site of the request's host, with the users ("login|Name|mail;...") and groups
    /// ("Group:login,login;...") of the SharePoint.Users and SharePoint.Groups settings, the site collection
    /// administrators ("login,login") of SharePoint.SiteAdmins, and signs in the user that
    /// the `user` query parameter names, kept in a cookie (an empty or unknown name: anonymous).</summary>
    public class SPRequestModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) => OpenRequest(((HttpApplication)sender).Context);
        }

        private static void OpenRequest(HttpContext context)
        {
            SPWeb web = new SPSite(context.Request.Url.GetLeftPart(UriPartial.Authority)).RootWeb;
            lock (web.site)
            {
                if (web.SiteUsers.Count == 0) AddUsers(web);
            }
            string login = context.Request.QueryString["user"];
            if (login != null) context.Response.Cookies.Add(new HttpCookie("user", login) { Expires = login == "" ? DateTime.Now.AddDays(-1) : DateTime.Now.AddDays(30) });
            else if (context.Request.Cookies["user"] != null) login = context.Request.Cookies["user"].Value;
            SPUser user = web.SiteUsers.Cast<SPUser>().FirstOrDefault(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
            SPContext.Current = new SPContext(web, user);
        }

        private static void AddUsers(SPWeb web)
        {
            foreach (string entry in (ConfigurationManager.AppSettings["SharePoint.Users"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split('|');
                web.SiteUsers.Add(parts[0].Trim(), parts.Length > 2 ? parts[2].Trim() : "", parts.Length > 1 ? parts[1].Trim() : parts[0].Trim(), "");
            }
            foreach (string entry in (ConfigurationManager.AppSettings["SharePoint.Groups"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(':');
                web.SiteGroups.Add(parts[0].Trim(), null, null, "");
                foreach (string login in parts[1].Split(',')) web.SiteGroups[parts[0].Trim()].AddUser(web.SiteUsers[login.Trim()]);
            }
            foreach (string login in (ConfigurationManager.AppSettings["SharePoint.SiteAdmins"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                web.SiteUsers[login.Trim()].IsSiteAdmin = true;
            }
        }

        public void Dispose() { }
    }

    /// <summary>Applies a batch from sp.js to the lists of the signed-in user's web and answers with the loaded items.
    /// A batch is JSON: { web, actions: [{ id, action: query|get|add|update|delete, list, viewXml, itemId, values }] }.
    /// Writes need a signed-in user, as the lists give anonymous users no rights.</summary>
    public class ClientServiceHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            context.Response.ContentType = "application/json";
            Dictionary<string, object> answer = new Dictionary<string, object>();
            try
            {
                Dictionary<string, object> batch = json.Deserialize<Dictionary<string, object>>(new StreamReader(context.Request.InputStream).ReadToEnd());
                SPWeb web = SPContext.Current.Web;
                string webUrl = batch.ContainsKey("web") ? (string)batch["web"] : null;
                if (!string.IsNullOrEmpty(webUrl)) web = web.Site.AllWebs[webUrl];
                foreach (Dictionary<string, object> action in ((System.Collections.ArrayList)batch["actions"]).Cast<Dictionary<string, object>>())
                {
                    answer[Convert.ToString(action["id"])] = Apply(web, action);
                }
            }
            catch (Exception ex)
            {
                answer = new Dictionary<string, object> { { "error", ex.Message } };
            }
            context.Response.Write(json.Serialize(answer));
        }

        private static object Apply(SPWeb web, Dictionary<string, object> action)
        {
            string kind = (string)action["action"];
            SPList list = web.Lists[(string)action["list"]];
            if (kind == "query") return list.GetItems(new SPQuery { Query = (string)action["viewXml"] }).Cast<SPListItem>().Select(Values).ToList();
            if (kind != "get" && web.CurrentUser == null) throw new UnauthorizedAccessException("Access denied. You do not have permission to perform this action or access this resource.");
            SPListItem item = kind == "add" ? list.AddItem() : list.GetItemById(Convert.ToInt32(action["itemId"]));
            if (kind == "delete")
            {
                item.Delete();
                return null;
            }
            if (action.ContainsKey("values") && action["values"] != null)
            {
                foreach (KeyValuePair<string, object> value in (Dictionary<string, object>)action["values"]) item[value.Key] = value.Value;
            }
            if (kind != "get") item.Update();
            return Values(item);
        }

        private static Dictionary<string, object> Values(SPListItem item)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (SPField field in item.ParentList.Fields)
            {
                object value = item[field.InternalName];
                if (value is DateTime) value = new Dictionary<string, object> { { "date", (long)(((DateTime)value).ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds } };
                else if (value != null && field.Type == SPFieldType.User)
                {
                    SPFieldUserValue user = (SPFieldUserValue)field.GetFieldValue((string)value);
                    value = new Dictionary<string, object> { { "lookupId", user.LookupId }, { "lookupValue", user.LookupValue } };
                }
                values[field.InternalName] = value;
            }
            return values;
        }
    }
}
