/*
 * Checks the mail sent when a reply is added to the MicroBlog list, first through the followers
 * and moderator rows and then through a MicroBlogMail subscription list with its own receiver.
 * Post and Follow write rows straight into the lists, and adding a reply is what triggers the
 * mails. Each test builds its rows, clears the mail record, switches the request to the replying
 * user, posts once and counts the mails per address.
 */
using System;
using System.Linq;
using BELROREN.Web.UI.WebControls;
using Microsoft.SharePoint;
using Xunit;
using static MicroBlog.Tests.TestHost;

namespace MicroBlog.Tests
{
    public class ReceiverTests
    {
        /// <summary>
        /// masterBlogId 0 makes a discussion; any other value makes a reply to that discussion,
        /// flagged as new by MB_NewSubEntry 1. The returned ID lets replies and follow rows point
        /// at it.
        /// </summary>
        internal static int Post(SPWeb web, int masterBlogId, string message, string identifier)
        {
            SPListItem item = web.Lists["MicroBlog"].AddItem();
            item["Title"] = "post";
            item["MB_MasterBlogID"] = masterBlogId;
            item["MB_Message"] = message;
            item["MB_Identifier_1"] = identifier;
            item["MB_Identifier_2"] = "2";
            item["MB_Identifier_3"] = "3";
            item["MB_LastUpdate"] = new DateTime(2013, 1, 1);
            item["MB_NewSubEntry"] = masterBlogId == 0 ? 0 : 1;
            item.Update();
            return item.ID;
        }

        private static void Follow(SPWeb web, int masterBlogId, string email, string identifier)
        {
            SPListItem row = web.Lists["MicroBlogFollowers"].AddItem();
            row["MB_MasterBlogID"] = masterBlogId;
            row["MB_User"] = 1;
            row["MB_UserEmail"] = email;
            row["MB_SendInfoMail"] = true;
            row["MB_SiteURL"] = web.Url + "/Pages/Default.aspx";
            row["MB_Identifier"] = identifier;
            row.Update();
        }

        [Fact]
        public void ReplyMailsModeratorNotifyMeUserAndDiscussionFollowersOnceEach()
        {
            SPWeb web = NewSite("alice", "bob");
            new Board(Request(web, "alice")).EnsureLists();
            // The moderator row for board1 is made through the control, as a page visit would make
            // it.
            new BoardControl { Identifier1 = "board1", MasterMail = "moderator@corp.example" }.CheckMasterMail();
            // A row with no address must be skipped rather than mailed.
            Follow(web, -1, null, "board1");
            Follow(web, -1, "notify@corp.example", "board1");
            // This row and the one for discussion + 100 point elsewhere; the total of three mails
            // checks that neither is mailed.
            Follow(web, -1, "elsewhere@corp.example", "board2");
            int discussion = Post(web, 0, "Hello", "board1");
            Follow(web, discussion, "follower@corp.example", "board1");
            Follow(web, discussion + 100, "otherthread@corp.example", "board1");
            // Mails from the setup posts are cleared, so only the reply's mails are counted.
            ClearMail();

            // The reply is written as bob, whose name appears in the follower's mail.
            Request(web, "bob");
            // The reply carries a picture div with an inline image; each mail must show its text
            // plus a note about the picture instead of the markup.
            Post(web, discussion, "Look at this<br><div class=\"MB_Picture\"><img src=\"data:image/png;base64,AAAA\"></div>", "board1");

            Assert.Single(MailsTo("moderator@corp.example"));
            Assert.Single(MailsTo("notify@corp.example"));
            Assert.Single(MailsTo("follower@corp.example"));
            Assert.Equal(3, Mails().Length);
            Assert.All(Mails(), m => Assert.Contains("Look at this (Message includes a picture)", m));
            Assert.Contains("There is a new post from Bob", MailsTo("follower@corp.example")[0]);
            Assert.Contains("moderating", MailsTo("moderator@corp.example")[0]);
        }

        [Fact]
        public void MailReceiverMailsSubscribersBySendModeAndLeavesTheAuthorOut()
        {
            SPWeb web = NewSite("alice", "bob", "carol", "dave", "eve", "frank");
            // dave is Team's default user and alice is added, so the group row reaches both.
            web.SiteGroups.Add("Team", null, User(web, "dave"), "");
            web.SiteGroups["Team"].AddUser(User(web, "alice"));
            new Board(Request(web, "carol")).EnsureLists();
            // The subscription list, its fields and an item-added receiver on MicroBlog are set up
            // by hand.
            web.Lists.Add("MicroBlogMail", "", SPListTemplateType.CustomGrid);
            SPList mail = web.Lists["MicroBlogMail"];
            foreach (string field in new[] { "MB_Name", "MB_Url", "MB_Identifier_1", "MB_Identifier_2", "MB_Identifier_3" }) mail.Fields.Add(field, SPFieldType.Text, false);
            mail.Fields.Add("MB_SendMode", SPFieldType.Integer, false);
            mail.Fields.Add("MB_IsGroup", SPFieldType.Boolean, false);
            SPEventReceiverDefinition receiver = web.Lists["MicroBlog"].EventReceivers.Add();
            receiver.Assembly = typeof(MicroBlogMailEventReceiver).Assembly.FullName;
            receiver.Class = typeof(MicroBlogMailEventReceiver).FullName;
            receiver.Type = SPEventReceiverType.ItemAdded;
            receiver.Update();
            // User names get the claims prefix the site users carry; group names go in as they
            // are.
            Action<string, int, bool, string> subscribe = (name, mode, isGroup, identifier) =>
            {
                SPListItem row = mail.AddItem();
                row["MB_Name"] = isGroup ? name : "i:0#.w|corp\\" + name;
                row["MB_SendMode"] = mode;
                row["MB_IsGroup"] = isGroup;
                row["MB_Url"] = "http://sp/board";
                row["MB_Identifier_1"] = identifier;
                row["MB_Identifier_2"] = "2";
                row["MB_Identifier_3"] = "3";
                row.Update();
            };
            // With alice replying, the asserted result is: bob (mode 0) and carol (mode 1, whose
            // request posted the discussion) get mail; eve (mode 1) and frank (mode 2) do not;
            // Team reaches dave but not alice, the author; eve's board2 row never matches.
            subscribe("bob", 0, false, "board1");
            subscribe("carol", 1, false, "board1");
            subscribe("eve", 1, false, "board1");
            subscribe("frank", 2, false, "board1");
            subscribe("Team", 0, true, "board1");
            subscribe("eve", 0, false, "board2");
            int discussion = Post(web, 0, "Question", "board1");
            ClearMail();

            Request(web, "alice");
            Post(web, discussion, "Answer", "board1");

            Assert.Single(MailsTo("bob@corp.example"));
            Assert.Single(MailsTo("carol@corp.example"));
            Assert.Single(MailsTo("dave@corp.example"));
            Assert.Equal(3, Mails().Length);
            // The receiver writes the user's display name into the first subscription row's Title.
            Assert.Equal("Bob", mail.Items.Cast<SPListItem>().First()["Title"]);
            // The group member's mail names the forum and the reply's author and carries the reply
            // text.
            Assert.Contains("New posting in MicroForum by Alice", MailsTo("dave@corp.example")[0]);
            Assert.Contains("Answer", MailsTo("dave@corp.example")[0]);
        }
    }
}
