// Client class of the MicroBlog script control: loads the board's entries from the MicroBlog list and shows,
// posts and counts them. $create hands it every setting of the server control through its set_ accessors.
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
            if (this._RightToLeft) this._container.className += " GALVEVIK_MicroBlogRtl";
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

        // Loads the board's entries and the user's follower rows, then shows them.
        Load: function () {
            var self = this, context = this.Context();
            var entries = this.List(context, "MicroBlog").getItems(query(this.BoardConditions()));
            context.load(entries);
            var follows = null;
            if (this._CurrentUserID) {
                follows = this.List(context, "MicroBlogFollowers").getItems(query([eq("MB_User", "Integer", this._CurrentUserID),
                    eq("MB_Identifier", "Text", this._Identifier1)]));
                context.load(follows);
            }
            this.Debug("Load " + this._Identifier1);
            context.executeQueryAsync(function () {
                self._entries = each(entries);
                self._follows = follows ? each(follows) : [];
                self.Debug("Loaded " + self._entries.length + " entries");
                self.Show();
            }, function (sender, args) { self.Debug("Load failed: " + args.get_message()); });
        },

        Visible: function () {
            return this._entries.filter(function (entry) { return !entry.get_item("MB_Deleted"); });
        },

        Show: function () {
            var masters = this.Visible().filter(function (entry) { return entry.get_item("MB_MasterBlogID") === 0; });
            masters.sort(function (a, b) { return b.get_item("MB_LastUpdate") - a.get_item("MB_LastUpdate"); });
            var out = "";
            for (var i = 0; i < masters.length && i < this._shown; i++) out += this.ShowEntry(masters[i]);
            this._container.innerHTML = out;
            var notifier = document.getElementById("GALVEVIK_Notifier");
            if (notifier) notifier.checked = this.NotifierRows().length > 0;
            this.UpdateDates();
        },

        Author: function (entry) {
            var author = entry.get_item("Author");
            var user = author && GALVEVIK_MicroBlog_Users[author.get_lookupId()];
            return { id: author ? author.get_lookupId() : 0, name: user ? user.name : (author ? author.get_lookupValue() : ""),
                picture: user && user.picture ? user.picture : this._NoPortraitPath };
        },

        Picture: function (path) {
            return "<img class=\"VEA_MicroBlogPicture\" src=\"" + html(path || this._NoPortraitPath) + "\" alt=\"\"/>";
        },

        ShowEntry: function (entry) {
            var author = this.Author(entry);
            return "<div class=\"GALVEVIK_MicroBlogEntry GALVEVIK_MicroBlogText\" data-id=\"" + entry.get_id() + "\">" + this._MasterBlogTemplate
                .replace("[Row.Picture]", this.Picture(author.picture))
                .replace("[Row.Name]", html(author.name))
                .replace("[Row.Message]", Urlize(entry.get_item("MB_Message") || ""))
                .replace("[Row.CreatedOn]", this.DateSpan(entry))
                .replace("[Row.Action]", "")
                .replace("[Row.FeatureBar]", "") + "</div>";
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

        // Saves a new item in a list with the given values, then reloads the board.
        Save: function (listTitle, values, done) {
            var self = this, context = this.Context();
            var item = this.List(context, listTitle).addItem(new SP.ListItemCreationInformation());
            for (var name in values) item.set_item(name, values[name]);
            item.update();
            this.Debug("Save " + listTitle);
            context.executeQueryAsync(function () { if (done) done(); self.Load(); },
                function (sender, args) { self.Debug("Save failed: " + args.get_message()); alert(args.get_message()); });
        },

        Delete: function (listTitle, ids) {
            var self = this, context = this.Context(), list = this.List(context, listTitle);
            for (var i = 0; i < ids.length; i++) list.getItemById(ids[i]).deleteObject();
            context.executeQueryAsync(function () { self.Load(); }, function (sender, args) { self.Debug("Delete failed: " + args.get_message()); });
        },

        EntryValues: function (masterBlogId, message) {
            return { Title: "MicroBlog", MB_MasterBlogID: masterBlogId, MB_Message: message, MB_Identifier_1: this._Identifier1,
                MB_Identifier_2: this._Identifier2, MB_Identifier_3: this._Identifier3, MB_LastUpdate: new Date(),
                MB_UserID: this._CurrentUserID, MB_NewSubEntry: masterBlogId === 0 ? 0 : 1 };
        },

        // Posts the post box's text as a new discussion; an empty box, or one still holding EmptyBoxText, is refused.
        AddMasterBlog: function () {
            var box = this.Box(), text = box.value.replace(/^\s+|\s+$/g, "");
            if (text === "" || text === this._EmptyBoxText) return false;
            var self = this;
            this.Save("MicroBlog", this.EntryValues(0, html(text).replace(/\r?\n/g, "<br>")), function () {
                box.value = "";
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
