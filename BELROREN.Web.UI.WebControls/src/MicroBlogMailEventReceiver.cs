/*
 * When a message item is added, this receiver finds the rows in the MicroBlogMail list whose three
 * identifier fields all equal the new item's. It then mails each subscribed user, or each user of
 * a subscribed site group, that IsRecepient accepts. For a message with a nonzero MB_MasterBlogID,
 * GetBlogMembers first gathers the thread's author IDs as a semicolon-delimited string, which send
 * mode 1 checks against. SendMail tries SPUtility.SendEmail and sends directly over SMTP only when
 * that call returns false. The post's own author is never mailed.
 */
namespace BELROREN.Web.UI.WebControls {
    using Microsoft.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.Administration;
    using System.Web;

    public class MicroBlogMailEventReceiver : SPItemEventReceiver {
        public MicroBlogMailEventReceiver() {
        }
        
        public override void ItemAdded(SPItemEventProperties properties) {
            
            SPWeb ThisWeb = properties.Web;
            // Each identifier field must hold a value, because ToString on a missing value throws
            // and the receiver stops before mailing anyone.
            string identifier1  = properties.ListItem["MB_Identifier_1"].ToString();
            string identifier2 = properties.ListItem["MB_Identifier_2"].ToString();
            string identifier3 = properties.ListItem["MB_Identifier_3"].ToString();

            //Check if we should mail any subscriber
            SPList EmailSubscribers = properties.Web.Lists["MicroBlogMail"];
            // CAML And takes exactly two conditions, so three equalities need two nested And
            // elements. Escaping keeps characters such as < or & in an identifier from breaking
            // the query XML.
            SPQuery SubscriberQuery = new SPQuery();
            string queryString = "";
            queryString += "<View>";
            queryString += "<Query>";
            queryString += "<Where>";
            queryString += "<And><And>";
            queryString += "<Eq><FieldRef Name=\"MB_Identifier_1\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(identifier1) + "</Value></Eq>";
            queryString += "<Eq><FieldRef Name=\"MB_Identifier_2\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(identifier2) + "</Value></Eq>";
            queryString += "</And>";
            queryString += "<Eq><FieldRef Name=\"MB_Identifier_3\"/><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(identifier3) + "</Value></Eq>";            
            queryString += "</And>";
            queryString += "</Where>";
            queryString += "</Query>";
            queryString += "</View>";

            SubscriberQuery.Query = queryString;
            SPListItemCollection Subscribers = EmailSubscribers.GetItems(SubscriberQuery);
            //If so, check if the new posting is directed to a user or MasterBlog 
            //=> get msg owner members
            string strBlogMembers = "";
            // When MB_MasterBlogID is 0, strBlogMembers stays "". IsRecepient's substring test
            // then fails for every ID, so mode 1 subscribers get nothing.
            if ((int)properties.ListItem["MB_MasterBlogID"] != 0) {
                strBlogMembers = GetBlogMembers(properties.List, (int)properties.ListItem["MB_MasterBlogID"]);
            }

            //Add message author ID
            SPFieldUser targetfieldauthor =  (SPFieldUser)properties.ListItem.ParentList.Fields.GetFieldByInternalName("Author");
            // The author is resolved to a user ID once here, so each candidate receiver can be
            // compared against it in IsRecepient.
            SPFieldUserValue valueauthor = (SPFieldUserValue)targetfieldauthor.GetFieldValue(properties.ListItem["Author"].ToString());
            int ResolvedAuthorID = valueauthor.User.ID;

            foreach (SPListItem Subscriber in Subscribers)
            {
                string toUsername = Subscriber["MB_Name"].ToString();
                // These casts expect MB_SendMode to be stored as an integer and MB_IsGroup as a
                // boolean; an empty value makes the cast throw.
                int toSendMode = (int)Subscriber["MB_SendMode"];
                bool toIsGroup = (bool)Subscriber["MB_IsGroup"];

                if (Global.Debug) Global.Debugtext += "User: " + toUsername + "<br>";
                // Mode 2 subscriptions are skipped before any lookup. Modes 0 and 1 are decided in
                // IsRecepient, and any other value sends nothing.
                if (toSendMode != 2) // not for blog owner
                {
                    if (toIsGroup)
                    {
                        //Group
                        SPGroup sendToGrp = ThisWeb.SiteGroups[toUsername];
                        // Each user of the group is checked and mailed separately, so the author
                        // is excluded even when they belong to the group.
                        foreach (SPUser sendTo in sendToGrp.Users) 
                        {
                            int ResolvedreceiverID = sendTo.ID;
                            if (IsRecepient(ResolvedreceiverID, ResolvedAuthorID, toSendMode, strBlogMembers))
                            {
                                SendMail(sendTo, Subscriber, properties.ListItem, properties);
                            }
                        }
                    } else  //Credential User
                        {
                            // For a single-user subscription, Title is overwritten with the user's
                            // display name and saved for every matching post, whether or not mail
                            // is then sent.
                            int ResolvedreceiverID =  ThisWeb.AllUsers[toUsername].ID;
                            string toRealUsername = ThisWeb.AllUsers[toUsername].Name;
                            Subscriber["Title"] = toRealUsername;
                            Subscriber.Update();
                            if (IsRecepient(ResolvedreceiverID, ResolvedAuthorID, toSendMode, strBlogMembers))
                            {
                                SendMail(ThisWeb.AllUsers[toUsername], Subscriber, properties.ListItem, properties);
                            }
                        }
                    }                
             } // - foreach
                
                
            properties.ListItem.Update();
            base.ItemAdded(properties);
        }

        /// <summary>
        /// Returns true only when the receiver is not the author and either the mode is 0, or the
        /// mode is 1 and the ID appears in BlogMembers. For example, with BlogMembers ";3;7;", user
        /// 7 in mode 1 gives true. User 17 gives false, because ";17;" is not a substring; wrapping
        /// every ID in semicolons prevents such partial matches.
        /// </summary>
        protected bool IsRecepient(int toUserID, int fromUserID, int SendMode, string BlogMembers) {
            if (toUserID != fromUserID)
            {
                if (SendMode == 0)   //all
                {
                    return true;
                }
                if (SendMode == 1) //Member only
                {
                    if (BlogMembers.IndexOf(";" + toUserID + ";") != -1 ) 
                    {   // mail sender is in blogmemb
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Queries the message list for the item whose ID is MasterBlogID together with every item
        /// pointing to it through MB_MasterBlogID. It then collects each distinct author ID. For
        /// example, authors 3, 7 and 3 build "3;7;", which becomes ";3;7;" on return.
        /// </summary>
        protected string GetBlogMembers(SPList blogList, int MasterBlogID) {
            string Members = "";
            SPQuery blogMembersQuery = new SPQuery();
            string queryString = "";
            queryString += "<Where>";
            queryString += "<Or>";
            queryString += "<Eq><FieldRef Name=\"MB_MasterBlogID\"/><Value Type=\"Integer\">" + MasterBlogID + "</Value></Eq>";
            queryString += "<Eq><FieldRef Name=\"ID\"/><Value Type=\"Integer\">" + MasterBlogID + "</Value></Eq>";
            queryString += "</Or>";
            queryString += "</Where>";

            blogMembersQuery.Query = queryString;
            SPListItemCollection blogMembers = blogList.GetItems(blogMembersQuery);
                        
            
            SPFieldUser targetfieldauthor = (SPFieldUser)blogList.Fields.GetFieldByInternalName("Author");
            foreach (SPListItem blogMember in blogMembers) {
                SPFieldUserValue valueauthor = (SPFieldUserValue)targetfieldauthor.GetFieldValue(blogMember["Author"].ToString());
                int memberID = valueauthor.User.ID;
                // Members has no leading semicolon while it is being built, so one is prefixed
                // just for this test. Without it, the first ID could never be found and would be
                // added twice.
                if ((";" + Members).IndexOf(";" + memberID + ";") == -1) {
                    Members = Members + memberID + ";";
                }                
            }
            // An empty result stays "" rather than becoming ";", so no ID can match it.
            if (!string.IsNullOrEmpty(Members)) {
                Members = ";" + Members;
            }
            
            return Members;
        }

        /// <summary>
        /// Builds an HTML body with the sender's greeting and link in one row and the encoded
        /// message in a shaded row, then tries to deliver it.
        /// </summary>
        protected void SendMail(SPUser user, SPListItem mailItem, SPListItem messageItem, SPItemEventProperties properties ) {
            SPFieldUser targetfieldauthor = (SPFieldUser)messageItem.ParentList.Fields.GetFieldByInternalName("Author");
            SPFieldUserValue valueauthor = (SPFieldUserValue)targetfieldauthor.GetFieldValue(messageItem["Author"].ToString());
            string author = valueauthor.User.Name;            

            string mailUrl = mailItem["MB_Url"].ToString();
            string recMail = user.Email;
            string recName = user.Name;
            string mailContent = messageItem["MB_Message"].ToString();
            string MMailBody = "";
            string subject = "Please take note: New posting in MicroForum by " + author;

            MMailBody += "<table cellspacing=\"4\" cellpadding=\"4\" border=\"0\" width=\"700px\">";
            MMailBody += "<tr><td>";
            
            string intro = "";
            intro += "Dear [Row.ToName],<br>";
            intro += "&nbsp;<br>";
            intro += "[Row.FromName] informs you directly about this new post. You can follow the [Row.Link] to get to the page and post a reply:";
            // The placeholders are filled after the template is built. Names are HTML-encoded and
            // the URL attribute-encoded, so their text cannot alter the markup.
            intro = intro.Replace("[Row.ToName]", HttpUtility.HtmlEncode(recName));
            intro = intro.Replace("[Row.FromName]", HttpUtility.HtmlEncode(author));
            intro = intro.Replace("[Row.Link]", "<a href=\"" + HttpUtility.HtmlAttributeEncode(mailUrl) + "\">Link</a>");
            MMailBody += intro;

            MMailBody += "</td></tr>";
            MMailBody += "<tr><td bgcolor=\"#C8E0FF\" >";
            MMailBody += "<font color=\"#808080\">" + HttpUtility.HtmlEncode(author) + "</font><br>";
            // Encoding comes first and the newline replacement second. That way line breaks in the
            // message survive while any markup it contains is shown as text.
            MMailBody += HttpUtility.HtmlEncode(mailContent).Replace("\n", "<br>") + "<br>";
            MMailBody += "</td></tr></table>";

                // SPUtility.SendEmail reads the recipient, subject and content type from these
                // headers. The body is passed again as its own argument.
                StringDictionary headers = new StringDictionary();
                headers.Add("to", recMail);
                headers.Add("subject", subject);
                headers.Add("body", MMailBody);
                headers.Add("content-type", "text/html");

            // The mail is sent once: directly only where SharePoint could not send it.
            if (SPUtility.SendEmail(properties.Web, headers, MMailBody)) return;

                        
            /* Start Custom-Email Code */            
            
                // A user with no e-mail address gets no mail.
                if (string.IsNullOrEmpty(recMail) ) { return; }

                using System.Net.Mail.SmtpClient customMailClient = new System.Net.Mail.SmtpClient();
                // The event's web gives the mail server also where the receiver runs outside a web request.
                customMailClient.Host = properties.Web.Site.WebApplication.OutboundMailServiceInstance.Server.Address;
                
                using System.Net.Mail.MailMessage mailMessage = new System.Net.Mail.MailMessage("sender@mailhost.example", recMail, subject, MMailBody);
                // Without this flag, the table markup would reach the receiver as literal text.
                mailMessage.IsBodyHtml = true;
                // Send failures are not caught here, so they propagate out of ItemAdded and end
                // mailing for any remaining subscribers.
                customMailClient.Send(mailMessage);

            /* End Custom-Email Code */            
        }


        /// <summary>
        /// Only angle brackets are replaced; ampersands and quotes pass through unchanged.
        /// </summary>
        protected string UnHtml(string input)
        {
            input = input.Replace("<", "&lt;");
            input = input.Replace(">", "&gt;");
            return input;
        }

        /// <summary>
        /// Static state shared by every receiver instance in the process. When Debug is true,
        /// ItemAdded appends each subscriber's MB_Name plus "&lt;br&gt;" to Debugtext.
        /// </summary>
        public class Global
        {
            private static bool debug;
            private static string debugtext;

            public static bool Debug
            {
                get { return debug; }
                set { debug = value; }
            }
            public static string Debugtext
            {
                get { return debugtext; }
                set { debugtext = value; }
            }
        }
    }
}
