// Client class of the MicroBlog script control: loads the board's entries, follower rows and votes and shows,
// posts, answers, follows and rates the entries. $create hands it every setting of the server control through its set_ accessors.
Type.registerNamespace("BELROREN.Web.UI.WebControls");

BELROREN.Web.UI.WebControls.MicroBlog = function (element) {
    BELROREN.Web.UI.WebControls.MicroBlog.initializeBase(this, [element]);
};

(function () {
    var MicroBlog = BELROREN.Web.UI.WebControls.MicroBlog;
    var settings = ["ClientID", "MasterBlogTemplate", "SlaveBlogTemplate", "TextBefore", "TextSecond", "TextSeconds",
        "TextMinute", "TextMinutes", "TextHour", "TextHours", "TextDay", "TextDays", "TextMonth", "TextMonths", "TextYear",
        "TextYears", "DateUpdateInterval", "BlogUpdateInterval", "NoPortraitPath", "CurrentUserID", "CurrentUserEmail",
        "CurrentPortraitPath", "EmptyBoxText", "CommentButtonText", "CurrentName", "ShowMoreText", "StartEntriesCount",
        "MoreEntriesCount", "VisibleSubBlogEntriesCount", "Identifier1", "Identifier2", "Identifier3", "UserProfileLink",
        "ListAccessLink", "PostMaxChars", "MasterUp", "MasterDown", "SlaveDown", "SlaveRight", "SlaveUp", "ReplyHeaderOf",
        "ReplyHeaderReply", "ReplyHeaderReplies", "AllReplies", "RecentRepliesOnly", "RecentDiscussion", "SlaveFormTemplate",
        "SubBlogFormButtonText", "UseSubblogBackground", "CurrentAccount", "DebugMode", "ContextUrl", "ContextInNewWindow",
        "ContextWindowHeight", "ContextWindowWidth", "UserType", "ParticipantSeesOnlyOwnPosts", "NormalUserCanPost",
        "PictureFieldName", "ServerTime", "LikeIt_LikeIt", "LikeIt_DontLikeIt", "LikeIt_PersonsWhichLikeIt", "LikeIt_Close",
        "LikeIt_You", "LikeIt_And", "LikeIt_Others", "LikeIt_LikeThis", "ShowFollows", "ShowOtherFollowers", "ShowRating",
        "VoteUp", "VoteDown", "VoteUpActive", "VoteDownActive", "ImageUpload", "AllowPictures", "ViewQuery", "SubBlogAll",
        "SubBlogRecent", "SubBlogCollapsed", "RightToLeft"];

    function html(text) {
        return String(text).replace(/&/g, "&amp;").replace(/</g, "&lt;").replace(/>/g, "&gt;").replace(/"/g, "&quot;");
    }

    function eq(field, type, value) {
        return "<Eq><FieldRef Name=\"" + field + "\"/><Value Type=\"" + type + "\">" + html(value) + "</Value></Eq>";
    }

    // CAML And takes two operands, so more conditions nest.
    function and(conditions) {
        var caml = conditions[0];
        for (var i = 1; i < conditions.length; i++) caml = "<And>" + caml + conditions[i] + "</And>";
        return caml;
    }

    function query(conditions) {
        var q = new SP.CamlQuery();
        q.set_viewXml("<View><Query><Where>" + and(conditions) + "</Where></Query></View>");
        return q;
    }

    function each(collection) {
        var all = [], e = collection.getEnumerator();
        while (e.moveNext()) all.push(e.get_current());
        return all;
    }

    MicroBlog.prototype = {
        initialize: function () {
            MicroBlog.callBaseMethod(this, "initialize");
            var serverTime = /\/Date\((-?\d+)\)\//.exec(String(this._ServerTime));
            this._clockOffset = (serverTime ? Number(serverTime[1]) : new Date().getTime()) - new Date().getTime();
            this._container = $get(this._ClientID + "_Container");
            this._shown = this._StartEntriesCount;
            this._forms = {};
            this._allReplies = {};
            this._followersOpen = {};
            if (this._RightToLeft) {
                this._container.className += " GALVEVIK_MicroBlogRtl";
                this.get_element().className += " GALVEVIK_MicroBlogRtl";
            }
            this.Load();
            var self = this;
            this._timers = [
                window.setInterval(function () { self.Load(); }, this._BlogUpdateInterval),
                window.setInterval(function () { self.UpdateDates(); }, this._DateUpdateInterval)];
        },

        dispose: function () {
            if (this._timers) for (var i = 0; i < this._timers.length; i++) window.clearInterval(this._timers[i]);
            MicroBlog.callBaseMethod(this, "dispose");
        },

        Debug: function (text) {
            var log = $get(this._ClientID + "_Debug");
            if (this._DebugMode && log) log.innerHTML += html(new Date().toLocaleTimeString() + " " + text) + "<br>";
        },

        Context: function () {
            return this._ListAccessLink ? new SP.ClientContext(this._ListAccessLink) : SP.ClientContext.get_current();
        },

        List: function (context, title) {
            return context.get_web().get_lists().getByTitle(title);
        },

        BoardConditions: function () {
            var conditions = [eq("MB_Identifier_1", "Text", this._Identifier1), eq("MB_Identifier_2", "Text", this._Identifier2),
                eq("MB_Identifier_3", "Text", this._Identifier3)];
            var view = /<Where>([\s\S]*)<\/Where>/.exec(this._ViewQuery || "");
            if (view) conditions.push(view[1]);
            return conditions;
        },

        // Loads the board's entries, its follower rows and the user's votes, then shows them.
        Load: function () {
            var self = this, context = this.Context();
            var entries = this.List(context, "MicroBlog").getItems(query(this.BoardConditions()));
            var follows = this.List(context, "MicroBlogFollowers").getItems(query([eq("MB_Identifier", "Text", this._Identifier1)]));
            context.load(entries);
            context.load(follows);
            var votes = null;
            if (this._CurrentUserID && this._ShowRating) {
                votes = this.List(context, "MicroBlogRating").getItems(query([eq("MB_User", "Integer", this._CurrentUserID)]));
                context.load(votes);
            }
            this.Debug("Load " + this._Identifier1);
            context.executeQueryAsync(function () {
                self._entries = each(entries);
                self._followers = each(follows);
                self._follows = self._CurrentUserID ? self._followers.filter(function (row) { return row.get_item("MB_User") === self._CurrentUserID; }) : [];
                self._votes = votes ? each(votes) : [];
                self.Debug("Loaded " + self._entries.length + " entries, " + self._followers.length + " follower rows");
                self.Show();
            }, function (sender, args) { self.Debug("Load failed: " + args.get_message()); });
        },

        Visible: function () {
            return this._entries.filter(function (entry) { return !entry.get_item("MB_Deleted"); });
        },

        // Shows the newest discussions (a participant, where ParticipantSeesOnlyOwnPosts, only his own), each with its
        // replies, and the links for more or fewer discussions. Open reply boxes keep their text.
        Show: function () {
            var self = this, visible = this.Visible(), replies = {};
            var masters = visible.filter(function (entry) { return entry.get_item("MB_MasterBlogID") === 0; });
            if (this._ParticipantSeesOnlyOwnPosts && this._UserType === 1) {
                masters = masters.filter(function (entry) { return entry.get_item("MB_UserID") === self._CurrentUserID; });
            }
            masters.sort(function (a, b) { return b.get_item("MB_LastUpdate") - a.get_item("MB_LastUpdate"); });
            visible.sort(function (a, b) { return a.get_id() - b.get_id(); });
            for (var r = 0; r < visible.length; r++) {
                var master = visible[r].get_item("MB_MasterBlogID");
                if (master) (replies[master] = replies[master] || []).push(visible[r]);
            }
            for (var id in this._forms) {
                var draft = $get(this._ClientID + "_Reply_" + id);
                if (draft) this._forms[id] = draft.value;
            }
            var out = "";
            for (var i = 0; i < masters.length && i < this._shown; i++) out += this.ShowEntry(masters[i], replies[masters[i].get_id()] || []);
            out += "<div class=\"GALVEVIK_More\">";
            if (masters.length > this._shown) out += this.Link("ShowMore()", this.Arrow(this._MasterDown) + html(this._ShowMoreText)) + " ";
            if (this._shown > this._StartEntriesCount) out += this.Link("ShowRecent()", this.Arrow(this._MasterUp) + html(this._RecentDiscussion));
            this._container.innerHTML = out + "</div>";
            var notifier = document.getElementById("GALVEVIK_Notifier");
            if (notifier) notifier.checked = this.NotifierRows().length > 0;
            this.UpdateDates();
        },

        ShowMore: function () {
            this._shown += this._MoreEntriesCount;
            this.Show();
        },

        ShowRecent: function () {
            this._shown = this._StartEntriesCount;
            this.Show();
        },

        // A link that calls a method of this board.
        Link: function (call, content) {
            return "<a href=\"#\" onclick=\"$find('" + this._ClientID + "')." + call + ";return false;\">" + content + "</a>";
        },

        Arrow: function (path, title) {
            return "<img class=\"GALVEVIK_Arrow\" src=\"" + html(path) + "\" alt=\"" + html(title || "") + "\" title=\"" + html(title || "") + "\"/>";
        },

        Author: function (entry) {
            var author = entry.get_item("Author");
            var user = author && GALVEVIK_MicroBlog_Users[author.get_lookupId()];
            return { id: author ? author.get_lookupId() : 0, name: user ? user.name : (author ? author.get_lookupValue() : ""),
                picture: user && user.picture ? user.picture : this._NoPortraitPath, account: user ? user.account : "" };
        },

        // The picture opens ContextUrl for the author, in a new window or in a pop-up of the context window's size.
        Picture: function (path, userId) {
            var img = "<img class=\"VEA_MicroBlogPicture\" src=\"" + html(path || this._NoPortraitPath) + "\" alt=\"\"/>";
            if (!this._ContextUrl || userId === undefined) return img;
            var url = html(this._ContextUrl.replace("[UserID]", userId));
            if (this._ContextInNewWindow) return "<a href=\"" + url + "\" target=\"_blank\">" + img + "</a>";
            return "<a href=\"" + url + "\" onclick=\"window.open(this.href, '_blank', 'width=" + this._ContextWindowWidth + ",height=" +
                this._ContextWindowHeight + "');return false;\">" + img + "</a>";
        },

        // The author's name, linked to his profile under UserProfileLink when that is set.
        Name: function (author) {
            if (!this._UserProfileLink || !author.account) return html(author.name);
            return "<a href=\"" + html(this._UserProfileLink + encodeURIComponent(author.account)) + "\">" + html(author.name) + "</a>";
        },

        Fill: function (template, entry, action, featureBar) {
            var author = this.Author(entry);
            return template.replace("[Row.Picture]", this.Picture(author.picture, author.id))
                .replace("[Row.Name]", this.Name(author))
                .replace("[Row.Message]", Urlize(entry.get_item("MB_Message") || ""))
                .replace("[Row.CreatedOn]", this.DateSpan(entry))
                .replace("[Row.Action]", action)
                .replace("[Row.FeatureBar]", featureBar);
        },

        ShowEntry: function (entry, replies) {
            var id = entry.get_id(), bar = (this._ShowFollows ? this.FollowBar(id) : "") + (this._ShowRating ? this.RatingBar(entry) : "");
            var action = this._CurrentUserID ? this.Link("OpenReply(" + id + ")", html(this._CommentButtonText)) : "";
            return "<div class=\"GALVEVIK_MicroBlogEntry GALVEVIK_MicroBlogText\" data-id=\"" + id + "\">" +
                this.Fill(this._MasterBlogTemplate, entry, action, bar) + this.ShowReplies(id, replies) + "</div>";
        },

        // The last VisibleSubBlogEntriesCount replies, or all of them; a header tells how many show and switches.
        ShowReplies: function (id, replies) {
            var all = this._allReplies[id], count = replies.length;
            var shown = all ? count : Math.min(count, this._VisibleSubBlogEntriesCount);
            var out = "<div class=\"GALVEVIK_Replies" + (this._UseSubblogBackground ? " GALVEVIK_SubblogBackground" : "") + "\">";
            if (count > this._VisibleSubBlogEntriesCount) {
                var arrow = all ? this.Arrow(this._SlaveUp, this._SubBlogAll) :
                    this.Arrow(shown ? this._SlaveDown : this._SlaveRight, shown ? this._SubBlogRecent : this._SubBlogCollapsed);
                out += "<div class=\"GALVEVIK_ReplyHeader\">" + arrow + " " + html(shown + " " + this._ReplyHeaderOf + " " + count + " " +
                    (count === 1 ? this._ReplyHeaderReply : this._ReplyHeaderReplies)) + " " +
                    this.Link("ToggleReplies(" + id + ")", html(all ? this._RecentRepliesOnly : this._AllReplies.replace("{0}", count))) + "</div>";
            }
            for (var i = count - shown; i < count; i++) {
                out += "<div class=\"GALVEVIK_MicroBlogSubEntry\" data-id=\"" + replies[i].get_id() + "\">" +
                    this.Fill(this._SlaveBlogTemplate, replies[i], "", this._ShowRating ? this.RatingBar(replies[i]) : "") + "</div>";
            }
            if (this._forms[id] !== undefined) {
                var box = "<textarea id=\"" + this._ClientID + "_Reply_" + id + "\" class=\"GALVEVIK_MicroBlogReplyTXT\" rows=\"2\">" +
                    html(this._forms[id]) + "</textarea><br><input type=\"button\" class=\"GALVEVIK_MicroBlogButton\" value=\"" +
                    html(this._SubBlogFormButtonText) + "\" onclick=\"$find('" + this._ClientID + "').AddSubBlog(" + id + ");\"/>";
                out += "<div class=\"GALVEVIK_MicroBlogReplyForm\">" + this._SlaveFormTemplate.replace("[Row.Picture]", this.Picture(this._CurrentPortraitPath))
                    .replace("[Row.Name]", html(this._CurrentName)).replace("[Row.Message]", box) + "</div>";
            }
            return out + "</div>";
        },

        ToggleReplies: function (id) {
            this._allReplies[id] = !this._allReplies[id];
            this.Show();
        },

        OpenReply: function (id) {
            if (this._forms[id] === undefined) this._forms[id] = "";
            this.Show();
            $get(this._ClientID + "_Reply_" + id).focus();
        },

        // Saves the reply box's text as a reply to the discussion; an empty box is refused.
        AddSubBlog: function (id) {
            var text = $get(this._ClientID + "_Reply_" + id).value.replace(/^\s+|\s+$/g, "");
            if (text === "") return;
            var self = this;
            this.Save("MicroBlog", this.EntryValues(id, html(text).replace(/\r?\n/g, "<br>")), function () { delete self._forms[id]; });
        },

        // "Like it" or "Don't like it", the line "You and N others like this" and, with ShowOtherFollowers, who they are.
        FollowBar: function (id) {
            var self = this, rows = this._followers.filter(function (row) { return row.get_item("MB_MasterBlogID") === id; });
            var mine = rows.filter(function (row) { return row.get_item("MB_User") === self._CurrentUserID; }).length > 0;
            var others = rows.length - (mine ? 1 : 0), line = "";
            if (mine) line = this._LikeIt_You + (others ? " " + this._LikeIt_And + " " + others + this._LikeIt_Others : "") + this._LikeIt_LikeThis;
            else if (others) line = others + this._LikeIt_Others + this._LikeIt_LikeThis;
            var out = "<span class=\"GALVEVIK_Follow\">" + this.Link("Follow(" + id + ")", html(mine ? this._LikeIt_DontLikeIt : this._LikeIt_LikeIt)) +
                " <span class=\"GALVEVIK_FollowLine\">" + html(line) + "</span>";
            if (this._ShowOtherFollowers && rows.length) {
                out += " " + this.Link("ToggleFollowers(" + id + ")", html(this._LikeIt_PersonsWhichLikeIt));
                if (this._followersOpen[id]) {
                    out += "<div class=\"GALVEVIK_Followers\">" + rows.map(function (row) {
                        var user = GALVEVIK_MicroBlog_Users[row.get_item("MB_User")];
                        return html(user ? user.name : row.get_item("MB_UserEmail"));
                    }).join("<br>") + "<br>" + this.Link("ToggleFollowers(" + id + ")", html(this._LikeIt_Close)) + "</div>";
                }
            }
            return out + "</span> ";
        },

        ToggleFollowers: function (id) {
            this._followersOpen[id] = !this._followersOpen[id];
            this.Show();
        },

        // Adds the user's follower row for the discussion, or deletes it when he follows it already.
        Follow: function (id) {
            var rows = this._follows.filter(function (row) { return row.get_item("MB_MasterBlogID") === id; });
            if (rows.length) this.Delete("MicroBlogFollowers", rows.map(function (row) { return row.get_id(); }));
            else this.Save("MicroBlogFollowers", this.FollowerValues(id));
        },

        // Both vote arrows and the entry's rating; the user's own vote shows active, and a second vote isn't taken.
        RatingBar: function (entry) {
            var self = this, id = entry.get_id(), vote = this.VoteOf(id), value = vote ? Number(vote.get_item("Title")) : 0;
            var arrow = function (path, active, delta) {
                var img = "<img class=\"GALVEVIK_Vote\" src=\"" + html(self["_" + path + (active ? "Active" : "")]) + "\" alt=\"" + path + "\"/>";
                return vote ? img : self.Link("Vote(" + id + "," + delta + ")", img);
            };
            return "<span class=\"GALVEVIK_Rating\">" + arrow("VoteUp", value > 0, 1) + " <span class=\"GALVEVIK_RatingSum\">" +
                (entry.get_item("MB_Rating") || 0) + "</span> " + arrow("VoteDown", value < 0, -1) + "</span>";
        },

        VoteOf: function (id) {
            return this._votes.filter(function (row) { return row.get_item("MB_BlogID") === id; })[0];
        },

        // Records the user's vote (its direction in Title) and moves the entry's MB_Rating by one.
        Vote: function (id, delta) {
            if (this.VoteOf(id)) return;
            var entry = this._entries.filter(function (e) { return e.get_id() === id; })[0];
            var context = this.Context();
            this.Add(context, "MicroBlogRating", { Title: String(delta), MB_BlogID: id, MB_User: this._CurrentUserID });
            var item = this.List(context, "MicroBlog").getItemById(id);
            item.set_item("MB_Rating", (entry.get_item("MB_Rating") || 0) + delta);
            item.update();
            this.Commit(context, "Vote " + delta + " on " + id);
        },

        DateSpan: function (entry) {
            return "<span class=\"GALVEVIK_Date\" data-time=\"" + entry.get_item("Created").getTime() + "\"></span>";
        },

        // Writes "N unit ago" into every date, counted from the server's clock.
        UpdateDates: function () {
            var now = new Date().getTime() + this._clockOffset;
            var spans = this._container.getElementsByTagName("span");
            for (var i = 0; i < spans.length; i++) {
                if (spans[i].className === "GALVEVIK_Date") spans[i].innerHTML = html(this.Ago(now - Number(spans[i].getAttribute("data-time"))));
            }
        },

        Ago: function (ms) {
            var seconds = Math.max(0, Math.floor(ms / 1000));
            var units = [[31536000, "Year"], [2592000, "Month"], [86400, "Day"], [3600, "Hour"], [60, "Minute"], [1, "Second"]];
            for (var i = 0; i < units.length; i++) {
                var n = Math.floor(seconds / units[i][0]);
                if (n >= 1 || i === units.length - 1) {
                    var text = this["_Text" + units[i][1] + (n === 1 ? "" : "s")];
                    return text.indexOf("{0}") !== -1 ? text.replace("{0}", n) : n + " " + text + " " + this._TextBefore;
                }
            }
        },

        Box: function () {
            return $get(this._ClientID + "_HeaderTXT");
        },

        Add: function (context, listTitle, values) {
            var item = this.List(context, listTitle).addItem(new SP.ListItemCreationInformation());
            for (var name in values) item.set_item(name, values[name]);
            item.update();
        },

        // Sends the context's changes, then reloads the board.
        Commit: function (context, what, done) {
            var self = this;
            this.Debug(what);
            context.executeQueryAsync(function () { if (done) done(); self.Load(); },
                function (sender, args) { self.Debug(what + " failed: " + args.get_message()); alert(args.get_message()); });
        },

        // Saves a new item in a list with the given values, then reloads the board.
        Save: function (listTitle, values, done) {
            var context = this.Context();
            this.Add(context, listTitle, values);
            this.Commit(context, "Save " + listTitle, done);
        },

        Delete: function (listTitle, ids) {
            var context = this.Context(), list = this.List(context, listTitle);
            for (var i = 0; i < ids.length; i++) list.getItemById(ids[i]).deleteObject();
            this.Commit(context, "Delete " + listTitle);
        },

        EntryValues: function (masterBlogId, message) {
            return { Title: "MicroBlog", MB_MasterBlogID: masterBlogId, MB_Message: message, MB_Identifier_1: this._Identifier1,
                MB_Identifier_2: this._Identifier2, MB_Identifier_3: this._Identifier3, MB_LastUpdate: new Date(),
                MB_UserID: this._CurrentUserID, MB_NewSubEntry: masterBlogId === 0 ? 0 : 1 };
        },

        // Posts the post box's text, and the picture chosen in the file input, as a new discussion; an empty box, or
        // one still holding EmptyBoxText, is refused.
        AddMasterBlog: function () {
            var box = this.Box(), text = box.value.replace(/^\s+|\s+$/g, "");
            if (text === "" || text === this._EmptyBoxText) return false;
            var self = this, message = html(text).replace(/\r?\n/g, "<br>");
            var input = $get(this._ClientID + "imageButton"), preview = $get(this._ClientID + "imagePreview");
            if (this._AllowPictures && input && input.files && input.files.length && preview.src.indexOf("data:image/") === 0) {
                message += "<br><div class=\"GALVEVIK_MicroBlogImage\"><img src=\"" + html(preview.src) + "\" alt=\"\"/></div>";
            }
            this.Save("MicroBlog", this.EntryValues(0, message), function () {
                box.value = "";
                if (input) input.value = "";
                if (preview) preview.src = self._ImageUpload;
                if (self._PostMaxChars > 0) self.CheckMax(self._PostMaxChars, self._EmptyBoxText);
            });
            return false;
        },

        // Writes "N left" into the countdown and cuts the text at the limit.
        CheckMax: function (max, emptyText) {
            var box = this.Box();
            if (box.value.length > max) box.value = box.value.substr(0, max);
            var used = box.value === emptyText ? 0 : box.value.length;
            var countdown = $get("CountdownMaster");
            if (countdown) countdown.innerHTML = (max - used) + " left";
        },

        NotifierRows: function () {
            return (this._follows || []).filter(function (row) { return row.get_item("MB_MasterBlogID") === -1; });
        },

        FollowerValues: function (masterBlogId) {
            return { Title: "MicroBlog", MB_MasterBlogID: masterBlogId, MB_User: this._CurrentUserID, MB_UserEmail: this._CurrentUserEmail,
                MB_SendInfoMail: true, MB_SiteURL: window.location.href, MB_Identifier: this._Identifier1 };
        },

        // Adds the user's notify-me row (MB_MasterBlogID -1), or deletes it when the box is cleared.
        SwitchNotifier: function () {
            var rows = this.NotifierRows();
            if (document.getElementById("GALVEVIK_Notifier").checked) {
                if (rows.length === 0) this.Save("MicroBlogFollowers", this.FollowerValues(-1));
            } else if (rows.length > 0) {
                this.Delete("MicroBlogFollowers", rows.map(function (row) { return row.get_id(); }));
            }
        }
    };

    for (var i = 0; i < settings.length; i++) {
        (function (name) {
            MicroBlog.prototype["get_" + name] = function () { return this["_" + name]; };
            MicroBlog.prototype["set_" + name] = function (value) { this["_" + name] = value; };
        })(settings[i]);
    }

    MicroBlog.registerClass("BELROREN.Web.UI.WebControls.MicroBlog", Sys.UI.Control);
})();

if (typeof (Sys) !== "undefined") Sys.Application.notifyScriptLoaded();
