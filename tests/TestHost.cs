using System;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MicroBlog.Tests
{
    /// <summary>Sets the SharePoint stand-in up as a host would: a site, its users, the signed-in user
    /// of a request, and the outbound mail server of App.config writing into a pickup folder.</summary>
    public static class TestHost
    {
        public static readonly string MailFolder = Path.Combine(Path.GetTempPath(), "microblog-tests-mail-" + Guid.NewGuid().ToString("N"));
        private static readonly MailPickupServer mailServer = new MailPickupServer(2525, MailFolder);

        static TestHost()
        {
            // The application root that ASP.NET's hosting would give. Mono's System.Web then takes over
            // ConfigurationManager with a web configuration that is not here; the test host keeps its own.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            FieldInfo configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object own = ConfigurationManager.AppSettings == null ? null : configSystem.GetValue(null);
            System.Web.Configuration.WebConfigurationManager.GetSection("appSettings");
            configSystem.SetValue(null, own);
        }

        /// <summary>A new site whose users are given as "login" (name and mail made from it).</summary>
        public static SPWeb NewSite(params string[] logins)
        {
            SPWeb web = new SPSite("http://sp" + Guid.NewGuid().ToString("N").Substring(0, 8)).RootWeb;
            foreach (string login in logins)
            {
                web.SiteUsers.Add("i:0#.w|corp\\" + login, login + "@corp.example", char.ToUpper(login[0]) + login.Substring(1), "");
            }
            return web;
        }

        public static SPUser User(SPWeb web, string login) { return web.SiteUsers["i:0#.w|corp\\" + login]; }

        /// <summary>Starts a request for the page with the query, signed in as login (null: anonymous).</summary>
        public static Page Request(SPWeb web, string login, string query = "")
        {
            HttpContext.Current = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest("Default.aspx", query, new StringWriter()));
            SPContext.Current = new SPContext(web, login == null ? null : User(web, login));
            // Mono's Page constructor reads the web configuration, which exists only in a hosted application.
            return (Page)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Page));
        }

        public static void ClearMail()
        {
            foreach (string file in Directory.GetFiles(MailFolder)) File.Delete(file);
        }

        /// <summary>The mails in the pickup folder, headers and decoded body, as text.</summary>
        public static string[] Mails()
        {
            return Directory.GetFiles(MailFolder, "*.eml").OrderBy(f => f).Select(f => Decode(File.ReadAllText(f))).ToArray();
        }

        public static string[] MailsTo(string address)
        {
            return Mails().Where(m => Regex.IsMatch(m, "^To: .*" + Regex.Escape(address), RegexOptions.Multiline)).ToArray();
        }

        private static string Decode(string mail)
        {
            int split = mail.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string headers = mail.Substring(0, split), body = mail.Substring(split + 4);
            if (headers.Contains("Content-Transfer-Encoding: base64"))
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", "")));
            else if (headers.Contains("Content-Transfer-Encoding: quoted-printable"))
                body = Regex.Replace(body.Replace("=\r\n", ""), "(=[0-9A-F]{2})+", m => Encoding.UTF8.GetString(m.Value.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray()));
            return headers + "\r\n\r\n" + body;
        }
    }
}
