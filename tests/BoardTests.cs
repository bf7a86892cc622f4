/*
 * Drives the MicroBlogPlus web part, its MicroBlog control, its forum mode and its editor part
 * against the in-memory SharePoint site, through the Board, BoardControl, Forum and Editor
 * wrappers. Each test builds its own site with named users and sets up a request for one of them.
 * It then runs one step of the part and checks the effect on lists, rendered markup or returned
 * values. BoardControl is created without a page after Request has run, so the request Request
 * sets up is what its steps and the MB_SiteURL check read.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using BELROREN.Web.UI.WebControls;
using Microsoft.SharePoint;
using Xunit;
using static MicroBlog.Tests.TestHost;

namespace MicroBlog.Tests
{
    public class BoardTests
    {
        [Fact]
        public void IdentifierTemplatesTakeUserRequestParameterAndPage()
        {
            SPWeb web = NewSite("alice", "bob");
            Board board = new Board(Request(web, "bob", "x=abc&room=7"));
            // [Params.CurrentUserID] gives the signed-in user's ID as text; the expected value is
            // read from the site user, so it holds whatever ID bob was given.
            Assert.Equal(User(web, "bob").ID.ToString(), board.Identifier("[Params.CurrentUserID]"));
            // A parameter that the request lacks becomes empty text: with x=abc the template
            // id-[Params.x]-[Params.missing] yields id-abc-.
            Assert.Equal("id-abc-", board.Identifier("id-[Params.x]-[Params.missing]"));
            // [Blog.room] yields the page path, a hyphen and the parameter's value: room=7 on
            // /Default.aspx gives /Default.aspx-7.
            Assert.Equal("/Default.aspx-7", board.Identifier("[Blog.room]"));

            // A substituted value is not expanded again.
            board = new Board(Request(web, "bob", "x=[Params.y]&y=1&room=[Blog.y]"));
            // x holds [Params.y] and room holds [Blog.y]; a second pass would turn the first part
            // into 1 and expand the last token too.
            Assert.Equal("[Params.y]-/Default.aspx-[Blog.y]", board.Identifier("[Params.x]-[Blog.room]"));

            board = new Board(Request(web, null, "x=abc"));
            // With no signed-in user the user ID renders as 0, not as empty text.
            Assert.Equal("0-abc", board.Identifier("[Params.CurrentUserID]-[Params.x]"));
        }

        [Fact]
        public void UserSampleShowsEncodedValuesToASiteAdministratorOnly()
        {
            SPWeb web = NewSite("alice", "bob");
            // The user information row shares the user's ID, so GetItemById finds bob's profile
            // row.
            SPListItem profile = web.SiteUserInfoList.GetItemById(User(web, "bob").ID);
            profile["FirstName"] = "<b>Eve</b>";
            profile.Update();
            // Only alice is a site administrator; the sample must show for her and not for bob.
            User(web, "alice").IsSiteAdmin = true;

            string sample = new Board(Request(web, "alice", "ShowUserInformationListSample=1")).Diagnostics();
            // The markup in the first name must appear HTML-encoded and never raw, so it renders
            // as text rather than as a bold tag.
            Assert.Contains("&lt;b&gt;Eve&lt;/b&gt;", sample);
            Assert.DoesNotContain("<b>Eve</b>", sample);

            // For bob, who is not a site administrator, the same parameter shows no profile data
            // at all.
            Assert.DoesNotContain("Eve", new Board(Request(web, "bob", "ShowUserInformationListSample=1")).Diagnostics());
        }

        [Fact]
        public void CountdownHandlerKeepsAnApostropheOfThePlaceholderInItsString()
        {
            Request(NewSite("alice"), "alice");
            // The handler is read from the onkeydown attribute of the post box once CreatePostForm
            // has built the form.
            string handler = new BoardControl { PostMaxChars = 140, EmptyBoxText = "What's new?" }.CountdownHandler();
            Assert.EndsWith(".CheckMax(140, 'What\\u0027s new?')", handler);
        }

        [Fact]
        public void CheckListsCreatesMissingListsAndAddsLateFields()
        {
            SPWeb web = NewSite("alice");
            // These lists stand for an older install: MicroBlog has only MB_MasterBlogID and
            // MicroBlogFollowers has no extra fields, so EnsureLists must add the later fields to
            // lists that already exist.
            web.Lists.Add("MicroBlog", "", SPListTemplateType.CustomGrid);
            web.Lists["MicroBlog"].Fields.Add("MB_MasterBlogID", SPFieldType.Integer, true);
            web.Lists.Add("MicroBlogFollowers", "", SPListTemplateType.CustomGrid);
            new Board(Request(web, "alice")).EnsureLists();

            foreach (string field in new[] { "MB_NewSubEntry", "MB_Rating", "MB_UserID" }) Assert.True(web.Lists["MicroBlog"].Fields.ContainsField(field), field);
            foreach (string field in new[] { "MB_SiteURL", "MB_Identifier" }) Assert.True(web.Lists["MicroBlogFollowers"].Fields.ContainsField(field), field);
            // MicroBlogRating did not exist before, so EnsureLists must have created it.
            Assert.True(web.Lists["MicroBlogRating"].Fields.ContainsField("MB_BlogID"));

            // A fresh site checks creation from nothing, including the mail event receiver on
            // MicroBlog; Single fails unless exactly one is registered.
            SPWeb fresh = NewSite("alice");
            new Board(Request(fresh, "alice")).EnsureLists();
            Assert.True(fresh.Lists["MicroBlog"].Fields.ContainsField("MB_Identifier_3"));
            Assert.True(fresh.Lists["MicroBlogFollowers"].Fields.ContainsField("MB_UserEmail"));
            Assert.Equal("MicroBlogPlus.MicroBlogEventReceiver", fresh.Lists["MicroBlog"].EventReceivers.Cast<SPEventReceiverDefinition>().Single().Class);
        }

        [Fact]
        public void CalculateDatesMovesTheDiscussionToItsNewestReply()
        {
            SPWeb web = NewSite("alice");
            Board board = new Board(Request(web, "alice"));
            // The lists must exist before Post writes rows to them.
            board.EnsureLists();
            int discussion = ReceiverTests.Post(web, 0, "Hello", "board1");
            int reply = ReceiverTests.Post(web, discussion, "Hi", "board1");
            SPList list = web.Lists["MicroBlog"];

            board.RollUpDates();

            // After the roll-up the discussion's MB_LastUpdate equals the reply's Created time
            // instead of the fixed value Post wrote, and the reply's new-entry flag, set to 1 by
            // Post, is cleared to 0.
            Assert.Equal(list.GetItemById(reply)["Created"], list.GetItemById(discussion)["MB_LastUpdate"]);
            Assert.Equal(0, list.GetItemById(reply)["MB_NewSubEntry"]);
        }

        [Fact]
        public void MasterMailCreatesUpdatesAndDeletesTheModeratorRow()
        {
            SPWeb web = NewSite("alice");
            // page=1 gives the request URL a query, and the owner row must store that full URL.
            new Board(Request(web, "alice", "page=1")).EnsureLists();
            SPList followers = web.Lists["MicroBlogFollowers"];

            new BoardControl { Identifier1 = "board1", MasterMail = "first@corp.example" }.CheckMasterMail();
            SPListItem row = followers.Items.Cast<SPListItem>().Single();
            // The moderator row is marked by MB_MasterBlogID 0 and tied to one identifier.
            Assert.Equal(0, row["MB_MasterBlogID"]);
            Assert.Equal("board1", row["MB_Identifier"]);
            Assert.Equal(System.Web.HttpContext.Current.Request.Url.ToString(), row["MB_SiteURL"]);

            new BoardControl { Identifier1 = "board1", MasterMail = "second@corp.example" }.CheckMasterMail();
            // A new address updates the same row; Single fails if a second row was added.
            Assert.Equal("second@corp.example", followers.Items.Cast<SPListItem>().Single()["MB_UserEmail"]);

            // Another board keeps its own owner row.
            new BoardControl { Identifier1 = "board2", MasterMail = "other@corp.example" }.CheckMasterMail();
            Assert.Equal("second@corp.example", followers.Items.Cast<SPListItem>().Single(r => (string)r["MB_Identifier"] == "board1")["MB_UserEmail"]);

            // A duplicated owner row, e.g. from two concurrent first visits, is used, not added to.
            SPListItem duplicate = followers.AddItem();
            duplicate["MB_MasterBlogID"] = 0;
            duplicate["MB_Identifier"] = "board1";
            duplicate.Update();
            new BoardControl { Identifier1 = "board1", MasterMail = "second@corp.example" }.CheckMasterMail();
            // Three rows: two for board1, one for board2.
            Assert.Equal(3, followers.Items.Count);

            new BoardControl { Identifier1 = "board1", MasterMail = "" }.CheckMasterMail();
            // After two calls with an empty address no board1 row is left and board2's row is
            // untouched; the second call may find nothing left to delete.
            new BoardControl { Identifier1 = "board1", MasterMail = "" }.CheckMasterMail();
            Assert.Equal("board2", followers.Items.Cast<SPListItem>().Single()["MB_Identifier"]);
        }

        [Fact]
        public void ForumModeRanksMastersBeforeParticipantsByLoginOrGroup()
        {
            SPWeb web = NewSite("alice", "bob", "carol");
            // Alice is the default user of Moderators, so she is a member by group alone.
            web.SiteGroups.Add("Moderators", null, User(web, "alice"), "");
            // Each call builds a forum for a new request as the given login, with masters named by
            // group and participants by full claims login.
            Func<string, MicroBlogUserType> typeOf = login => new Forum(Request(web, login))
            {
                Identifier1Template = "forum1",
                Masters = "Moderators",
                Participants = "i:0#.w|corp\\bob,i:0#.w|corp\\alice",
            }.Show();

            // Alice is both a moderator and a listed participant, and Master wins.
            Assert.Equal(MicroBlogUserType.Master, typeOf("alice"));
            Assert.Equal(MicroBlogUserType.Participant, typeOf("bob"));
            // carol is in neither list; an anonymous request is a normal user too.
            Assert.Equal(MicroBlogUserType.NormalUser, typeOf("carol"));
            Assert.Equal(MicroBlogUserType.NormalUser, typeOf(null));
        }

        [Fact]
        public void EditorOffersANewIdentifierAndStoresIt()
        {
            Board part = new Board(Request(NewSite("alice"), "alice"));
            Editor editor = new Editor();
            // A tool pane hands the editor its web part; Mono's EditorPart keeps it in a private field.
            typeof(EditorPart).GetField("webPartToEdit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor, part);

            // The new part has no identifier, so the editor proposes one: the box gets a red
            // border and a GUID, and Guid.Parse throws unless the text is one.
            editor.SyncChanges();
            TextBox box = editor.Box;
            Assert.Equal(Color.Red, box.BorderColor);
            Guid.Parse(box.Text);

            // ApplyChanges reports success and copies the box text into the part's
            // Identifier1Template.
            Assert.True(editor.ApplyChanges());
            Assert.Equal(box.Text, part.Identifier1Template);
        }
    }
}
