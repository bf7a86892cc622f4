// Stand-in for SharePoint's client object model (sp.js): the part of SP.ClientContext the board's script calls.
// Each executeQueryAsync sends its batch to the stand-in's /_vti_bin/client.svc/ProcessQuery handler.
var SP = window.SP || {};
SP.SOD = { executeFunc: function (key, typeName, fn) { if (fn) fn(); } };

SP.CamlQuery = function () { this._viewXml = ""; };
SP.CamlQuery.prototype.set_viewXml = function (xml) { this._viewXml = xml; };
SP.ListItemCreationInformation = function () { };

SP.FieldUserValue = function (v) { this._v = v; };
SP.FieldUserValue.prototype.get_lookupId = function () { return this._v.lookupId; };
SP.FieldUserValue.prototype.get_lookupValue = function () { return this._v.lookupValue; };

SP.ListItem = function (context, list, itemId) { this._context = context; this._list = list; this._itemId = itemId; this._values = {}; this._changes = {}; };
SP.ListItem.prototype = {
    _fill: function (values) {
        this._values = {};
        for (var name in values) {
            var v = values[name];
            this._values[name] = v && v.date !== undefined ? new Date(v.date) : v && v.lookupId !== undefined ? new SP.FieldUserValue(v) : v;
        }
        this._itemId = this._values.ID;
    },
    get_item: function (name) { return this._values[name]; },
    set_item: function (name, value) { this._changes[name] = value; this._values[name] = value; },
    get_id: function () { return this._itemId; },
    update: function () { this._context._add({ action: this._itemId ? "update" : "add", list: this._list, itemId: this._itemId, values: this._changes }, this); },
    deleteObject: function () { this._context._add({ action: "delete", list: this._list, itemId: this._itemId }, null); }
};

SP.ListItemCollection = function (items) { this._items = items || []; };
SP.ListItemCollection.prototype = {
    getEnumerator: function () {
        var items = this._items, i = -1;
        return { moveNext: function () { return ++i < items.length; }, get_current: function () { return items[i]; } };
    }
};

SP.List = function (context, title) { this._context = context; this._title = title; };
SP.List.prototype = {
    getItems: function (query) {
        var collection = new SP.ListItemCollection();
        collection._pending = { action: "query", list: this._title, viewXml: query._viewXml };
        return collection;
    },
    getItemById: function (id) {
        var item = new SP.ListItem(this._context, this._title, id);
        item._pending = { action: "get", list: this._title, itemId: id };
        return item;
    },
    addItem: function (info) { return new SP.ListItem(this._context, this._title, 0); }
};

SP.ClientContext = function (webUrl) { this._webUrl = webUrl || ""; this._actions = []; this._targets = []; };
SP.ClientContext.get_current = function () { return new SP.ClientContext(""); };
SP.ClientContext.prototype = {
    get_web: function () {
        var context = this;
        return { get_lists: function () { return { getByTitle: function (title) { return new SP.List(context, title); } }; } };
    },
    _add: function (action, target) { action.id = this._actions.length; this._actions.push(action); this._targets.push(target); },
    load: function (obj) { if (obj._pending) { this._add(obj._pending, obj); delete obj._pending; } },
    executeQueryAsync: function (succeeded, failed) {
        var actions = this._actions, targets = this._targets, context = this;
        this._actions = []; this._targets = [];
        var request = new XMLHttpRequest();
        request.open("POST", "/_vti_bin/client.svc/ProcessQuery", true);
        request.setRequestHeader("Content-Type", "application/json");
        request.onreadystatechange = function () {
            if (request.readyState !== 4) return;
            var answer;
            try { answer = JSON.parse(request.responseText); } catch (e) { answer = { error: "HTTP " + request.status }; }
            if (answer.error) {
                if (failed) failed(context, { get_message: function () { return answer.error; } });
                return;
            }
            for (var i = 0; i < actions.length; i++) {
                var target = targets[i], result = answer[String(i)];
                if (target instanceof SP.ListItemCollection) {
                    target._items = result.map(function (values) { var item = new SP.ListItem(context, actions[i].list, 0); item._fill(values); return item; });
                } else if (target instanceof SP.ListItem && result) {
                    target._fill(result); target._changes = {};
                }
            }
            if (succeeded) succeeded(context, {});
        };
        request.send(JSON.stringify({ web: this._webUrl, actions: actions }));
    }
};
