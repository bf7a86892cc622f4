// Stand-in for SharePoint (Microsoft.SharePoint.dll): mail through the web application's outbound server, localized strings.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        private static readonly Dictionary<string, Dictionary<string, string>> resourceFiles = new Dictionary<string, Dictionary<string, string>>();

        public static bool IsEmailServerSet(SPWeb web)
        {
            return web.Site.WebApplication.OutboundMailServiceInstance != null;
        }

        /// <summary>Sends to the "to" header with the "subject" header; false when the mail could not be sent.</summary>
        public static bool SendEmail(SPWeb web, StringDictionary messageHeaders, string messageBody)
        {
            // Only the to, subject and content-type headers are read in this stub; SharePoint also
            // honours headers such as from, cc and bcc.
            return Send(web, messageHeaders["to"], messageHeaders["subject"], messageBody, messageHeaders["content-type"] == null || messageHeaders["content-type"].Contains("html"));
        }

        public static bool SendEmail(SPWeb web, bool fAppendHtmlTag, bool fHtmlEncode, string to, string subject, string htmlBody)
        {
            string body = fHtmlEncode ? HttpUtility.HtmlEncode(htmlBody) : htmlBody;
            return Send(web, to, subject, fAppendHtmlTag ? "<html><body>" + body + "</body></html>" : body, true);
        }

        private static bool Send(SPWeb web, string to, string subject, string body, bool isHtml)
        {
            SPWebApplication application = web.Site.WebApplication;
            if (application.OutboundMailServiceInstance == null || string.IsNullOrEmpty(to)) return false;
            try
            {
                using (MailMessage message = new MailMessage(application.OutboundMailSenderAddress, to, subject, body) { IsBodyHtml = isHtml })
                {
                    SmtpClient client = new SmtpClient();
                    client.Host = application.OutboundMailServiceInstance.Server.Address;
                    client.Send(message);
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SendEmail failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Looks "$Resources:Key" up in the .resx file named by defaultResourceFile in the folder
        /// that the SharePoint.ResourcesFolder setting names; any other text, or a missing key, comes back as it is.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            // The language argument is ignored in this stub, so one file serves every language;
            // SharePoint picks the resources of the language asked for.
            const string prefix = "$Resources:";
            if (source == null || !source.StartsWith(prefix, StringComparison.Ordinal)) return source;
            string key = source.Substring(prefix.Length);
            string file = defaultResourceFile;
            if (key.Contains(","))
            {
                file = key.Substring(0, key.IndexOf(','));
                key = key.Substring(key.IndexOf(',') + 1);
            }
            string value;
            return Strings(file).TryGetValue(key, out value) ? value : source;
        }

        private static Dictionary<string, string> Strings(string file)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, HostSettings.Get("ResourcesFolder") ?? "", file + ".resx");
            lock (resourceFiles)
            {
                Dictionary<string, string> strings;
                if (!resourceFiles.TryGetValue(path, out strings))
                {
                    strings = File.Exists(path)
                        ? XDocument.Load(path).Root.Elements("data").ToDictionary(d => (string)d.Attribute("name"), d => (string)d.Element("value"))
                        : new Dictionary<string, string>();
                    resourceFiles[path] = strings;
                }
                return strings;
            }
        }
    }
}
