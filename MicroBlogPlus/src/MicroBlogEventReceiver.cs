/*
 * Emails people when a microblog entry is added, finding recipients in the MicroBlogFollowers list
 * by the entry's site identifier. ItemAdded mails the first moderator row (MB_MasterBlogID 0) and
 * every row following the whole blog (-1). For a reply, it also mails the rows following the
 * original post's ID. Each body comes from GetTemplate, which shortens the author with CutName and
 * the text with CutMessage, and SendMail sends it only when the web has an outgoing email server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace MicroBlogPlus
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class MicroBlogEventReceiver : SPItemEventReceiver
    {
        /// <summary>
        /// Selects the mail wording: Master gives "moderating" and Follower gives "following".
        /// </summary>
        protected enum MessageType
        {
            Follower,
            Master
        }
        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);
            // Escaping XML special characters keeps the identifier from breaking the CAML markup
            // it is spliced into below; a missing MB_Identifier_1 value makes ToString throw.
            string siteID = System.Security.SecurityElement.Escape(properties.ListItem["MB_Identifier_1"].ToString());
          

            // get follower list
            SPWeb web = properties.Web;
            {
                SPList list = web.Lists["MicroBlogFollowers"];
                SPQuery query = new SPQuery();
                query.Query = "<Where><And><Eq><FieldRef Name=\"MB_MasterBlogID\"/><Value Type=\"Integer\">0</Value></Eq><Eq><FieldRef Name=\"MB_Identifier\"/><Value Type=\"Text\">"+siteID+"</Value></Eq></And></Where>";
                SPListItemCollection items = list.GetItems(query);

                // notify the moderator of this discussion (once, also where the owner row is duplicated)
                if (items.Count > 0)
                {
                    SPListItem item = items[0];
                    // Convert.ToString turns a missing address into an empty string, and the next
                    // check skips that row.
                    string email = Convert.ToString(item["MB_UserEmail"]);
                    if (!string.IsNullOrEmpty(email))
                    {
                        string body = this.GetTemplate(properties, item, MessageType.Master);
                        this.SendMail(web, email, body);
                    }
                }
                // get all users malling lists for a masterblog post

                query = new SPQuery();
                // Rows with MB_MasterBlogID -1 subscribe to every post in this blog, so they are
                // mailed for new entries and replies alike.
                query.Query = "<Where><And><Eq><FieldRef Name=\"MB_MasterBlogID\"/><Value Type=\"Integer\">-1</Value></Eq><Eq><FieldRef Name=\"MB_Identifier\"/><Value Type=\"Text\">" + siteID + "</Value></Eq></And></Where>";
                items = list.GetItems(query);
                if (items.Count > 0)
                {
                    foreach (SPListItem item in items)
                    {
                        string email = Convert.ToString(item["MB_UserEmail"]);
                        if (!string.IsNullOrEmpty(email))
                        {
                            string body = this.GetTemplate(properties, item, MessageType.Follower);
                            this.SendMail(web, email, body );

                        }
                    }
                }

                // send mails to all users following the original post
                if((int)properties.ListItem["MB_MasterBlogID"] != 0)
                {
                    // A nonzero MB_MasterBlogID marks the new item as a reply: a reply to post 12
                    // also reaches rows whose MB_MasterBlogID is 12.
                    SPQuery query2 = new SPQuery();
                    query2.Query = "<Where><And><Eq><FieldRef Name='MB_MasterBlogID'/><Value Type='Integer'>" + properties.ListItem["MB_MasterBlogID"] + "</Value></Eq><Eq><FieldRef Name=\"MB_Identifier\"/><Value Type=\"Text\">" + siteID + "</Value></Eq></And></Where>";
                    items = list.GetItems(query2);



                    if (items.Count > 0)
                    {
                        foreach (SPListItem item in items)
                        {
                            string email = Convert.ToString(item["MB_UserEmail"]);
                            if (!string.IsNullOrEmpty(email))
                            {
                                string body = this.GetTemplate(properties, item, MessageType.Follower);
                                this.SendMail(web, email, body);
                            }
                        }
                    }
                }
            }
        }

        protected void SendMail(SPWeb web, string toAddress, string body)
        {
            // Without an outgoing email server the mail is dropped silently, with no error or
            // retry.
            if (SPUtility.IsEmailServerSet(web))
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Runs elevated; the body is wrapped in an HTML tag and not HTML-encoded, so
                    // GetTemplate's markup reaches the reader as formatting.
                    SPUtility.SendEmail(web, true, false, toAddress, "New Blog Post", body);
                });
            }
        }

        protected string CutName(string s)
        {
            // Keeps what follows the first '#', so a user field value such as "7;#Name" becomes
            // "Name"; a value without '#' comes back unchanged.
            if (s.IndexOf('#') != -1)
            {
                return s.Substring(s.IndexOf('#')+1);
            }
            else
            {
                return s;
            }
        }

        protected string CutMessage(string s)
        {
            // Everything from this marker onward counts as picture markup; it is cut off and
            // replaced by a note at the end.
            int pictureStarts = s.IndexOf("<br><div class=");

            if (pictureStarts != -1)
            {
                s = s.Remove(pictureStarts);
            }

            // Only messages over 450 characters are trimmed, down to 400 plus an ellipsis: 500
            // characters become 403, while 430 stay whole.
            if (s.Length > 450)
            {
                s = s.Remove(400) + "...";
            }

            if (pictureStarts != -1)
            {
                s += " (Message includes a picture)";
            }
            return s;
        }

        protected string GetTemplate(SPItemEventProperties properties, SPListItem item, MessageType type)
        {
            // prepare the email

            string link = item["MB_SiteURL"] != null ? item["MB_SiteURL"].ToString() : "#";
            // The author comes from the new entry, while the link comes from the recipient's row
            // and falls back to "#" when MB_SiteURL is empty.
            string author = this.CutName(properties.ListItem["Author"].ToString());
            string followingType = type == MessageType.Follower ? "following" : "moderating";

            string body = "";
            body += @"<br>You are "+followingType+ " <a href='" +link+"'>this</a> discussion. There is a new post from "+author+":<br><br><b>";
            
            // The message sits in literal double quotes inside a fixed-width table; the bold tag
            // opened in the line above closes after the table.
            body += @"<table width=500><tr><td><b>""";
            body += CutMessage(properties.ListItem["MB_Message"].ToString());
            body += @"""</b></td></tr></table>";

            body += "</b><br><font size=\"-1\">This is an automated message, please do not reply.</font>";
            return body;
        }
    }
}
