// Stand-in for SharePoint (Microsoft.SharePoint.dll): an in-memory site collection with webs, users and groups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>Opening a URL gives the site collection that holds it; the first open of a new URL creates it.</summary>
    public class SPSite : IDisposable
    {
        private static readonly List<SiteData> sites = new List<SiteData>();
        internal readonly SiteData data;
        private readonly string url;

        public SPSite(string requestUrl)
        {
            url = requestUrl.TrimEnd('/');
            lock (sites)
            {
                data = sites.Where(s => url.Equals(s.Url, StringComparison.OrdinalIgnoreCase) || url.StartsWith(s.Url + "/", StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(s => s.Url.Length).FirstOrDefault();
                // A URL outside every known site collection creates a new one in this stub;
                // SharePoint instead throws FileNotFoundException when no site collection exists
                // at the URL.
                if (data == null)
                {
                    data = new SiteData(url);
                    sites.Add(data);
                }
            }
        }

        public string Url { get { return data.Url; } }
        public SPWeb RootWeb { get { return data.RootWeb; } }
        public SPWebCollection AllWebs { get { return data.Webs; } }
        public SPWebApplication WebApplication { get { return new SPWebApplication(); } }
        /// <summary>The web at the URL this site was opened with.</summary>
        public SPWeb OpenWeb() { return AllWebs[url.Substring(data.Url.Length)]; }
        /// <summary>
        /// Disposing does nothing in this stub; SharePoint's SPSite frees its unmanaged resources
        /// here.
        /// </summary>
        public void Dispose() { }

        internal class SiteData
        {
            public readonly string Url;
            public readonly SPWeb RootWeb;
            public readonly SPWebCollection Webs;
            public readonly SPList UserInfoList;
            public readonly SPUserCollection Users = new SPUserCollection();
            public readonly SPGroupCollection Groups;

            public SiteData(string url)
            {
                Url = url;
                RootWeb = new SPWeb(this, "");
                Webs = new SPWebCollection(this);
                Groups = new SPGroupCollection(this);
                UserInfoList = new SPList(RootWeb, "User Information List", "");
                UserInfoList.Fields.AddBuiltIn("Name", SPFieldType.Text, new Guid("bfc6f32c-668c-43c4-a903-847cca2f9b3c"));
                UserInfoList.Fields.AddBuiltIn("Picture", SPFieldType.URL, new Guid("d9339777-b964-489a-bf09-2ac3c3fe5f0d"));
                UserInfoList.Fields.Add("FirstName", SPFieldType.Text, false);
                UserInfoList.Fields.Add("LastName", SPFieldType.Text, false);
                UserInfoList.Fields.Add("UserName", SPFieldType.Text, false);
                UserInfoList.Fields.Add("EMail", SPFieldType.Text, false);
                Users.site = this;
            }
        }
    }

    public class SPWebCollection
    {
        private readonly SPSite.SiteData site;
        private readonly Dictionary<string, SPWeb> webs = new Dictionary<string, SPWeb>(StringComparer.OrdinalIgnoreCase);

        internal SPWebCollection(SPSite.SiteData site) { this.site = site; }

        public SPWeb Add(string strWebUrl)
        {
            SPWeb web = new SPWeb(site, strWebUrl.Trim('/'));
            webs.Add(web.ServerRelativeUrl, web);
            return web;
        }

        /// <summary>A relative URL that names no web throws, as in SharePoint.</summary>
        public SPWeb this[string strUrl]
        {
            get
            {
                string key = strUrl.Trim('/');
                if (key.Length == 0) return site.RootWeb;
                SPWeb web;
                if (!webs.TryGetValue(key, out web)) throw new System.IO.FileNotFoundException("There is no Web named \"/" + key + "\".");
                return web;
            }
        }
    }

    public class SPWeb : IDisposable
    {
        internal readonly SPSite.SiteData site;
        private readonly SPListCollection lists;

        internal SPWeb(SPSite.SiteData site, string serverRelativeUrl)
        {
            this.site = site;
            ServerRelativeUrl = serverRelativeUrl;
            lists = new SPListCollection(this);
        }

        internal string ServerRelativeUrl { get; private set; }
        public string Url { get { return ServerRelativeUrl.Length == 0 ? site.Url : site.Url + "/" + ServerRelativeUrl; } }
        public SPSite Site { get { return new SPSite(site.Url); } }
        public SPListCollection Lists { get { return lists; } }
        public SPList SiteUserInfoList { get { return site.UserInfoList; } }
        public SPUserCollection SiteUsers { get { return site.Users; } }
        public SPUserCollection AllUsers { get { return site.Users; } }
        public SPGroupCollection SiteGroups { get { return site.Groups; } }
        public bool AllowUnsafeUpdates { get; set; }

        /// <summary>The signed-in user of the current request, null for anonymous.</summary>
        public SPUser CurrentUser { get { return SPContext.Current == null ? null : SPContext.Current.User; } }
        public bool UserIsSiteAdmin { get { return CurrentUser != null && CurrentUser.IsSiteAdmin; } }

        /// <summary>
        /// Update stores nothing in this stub, as properties change at once; SharePoint saves
        /// changed web properties only on Update.
        /// </summary>
        public void Update() { }
        public void Dispose() { }
        public override string ToString() { return Url; }
    }

    public class SPUser : SPMember
    {
        internal SPSite.SiteData site;
        public int ID { get; internal set; }
        public string Name { get; internal set; }
        public string LoginName { get; internal set; }
        public string Email { get; internal set; }
        public bool IsSiteAdmin { get; set; }

        /// <summary>The site groups this user belongs to.</summary>
        public SPGroupCollection Groups
        {
            get { return new SPGroupCollection(site, site.Groups.Cast<SPGroup>().Where(g => g.Users.Cast<SPUser>().Contains(this))); }
        }
    }

    public class SPUserCollection : IEnumerable
    {
        internal SPSite.SiteData site;
        private readonly List<SPUser> users = new List<SPUser>();

        /// <summary>Adds a site user and its row in the user information list (the row's ID is the user's ID).</summary>
        public void Add(string loginName, string email, string name, string notes)
        {
            // The notes argument is ignored in this stub; SharePoint keeps it as the user's notes.
            SPListItem row = site.UserInfoList.AddItem();
            row["Title"] = name;
            row["Name"] = loginName;
            row["EMail"] = email;
            row["UserName"] = loginName.Substring(loginName.LastIndexOfAny(new[] { '\\', '|' }) + 1);
            row.Update();
            users.Add(new SPUser { site = site, ID = row.ID, Name = name, LoginName = loginName, Email = email });
        }

        public int Count { get { return users.Count; } }

        public SPUser this[string loginName]
        {
            get
            {
                SPUser user = users.FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
                if (user == null) throw new SPException("User cannot be found.");
                return user;
            }
        }

        public SPUser GetByID(int id)
        {
            SPUser user = users.FirstOrDefault(u => u.ID == id);
            if (user == null) throw new SPException("User cannot be found.");
            return user;
        }

        internal void AddExisting(SPUser user) { if (!users.Contains(user)) users.Add(user); }
        public IEnumerator GetEnumerator() { return users.GetEnumerator(); }
    }

    public class SPGroup
    {
        private readonly SPUserCollection users = new SPUserCollection();
        internal SPGroup(SPSite.SiteData site, string name) { users.site = site; LoginName = name; }

        public string LoginName { get; private set; }
        public SPUserCollection Users { get { return users; } }
        public void AddUser(SPUser user) { users.AddExisting(user); }
    }

    public class SPGroupCollection : IEnumerable
    {
        private readonly SPSite.SiteData site;
        private readonly List<SPGroup> groups;

        internal SPGroupCollection(SPSite.SiteData site, IEnumerable<SPGroup> groups = null)
        {
            this.site = site;
            this.groups = groups == null ? new List<SPGroup>() : groups.ToList();
        }

        /// <summary>
        /// The owner and description arguments are ignored in this stub, so the group has neither;
        /// SharePoint stores both with the group.
        /// </summary>
        public void Add(string name, SPMember owner, SPUser defaultUser, string description)
        {
            SPGroup group = new SPGroup(site, name);
            if (defaultUser != null) group.AddUser(defaultUser);
            groups.Add(group);
        }

        public SPGroup this[string name]
        {
            get
            {
                SPGroup group = groups.FirstOrDefault(g => string.Equals(g.LoginName, name, StringComparison.OrdinalIgnoreCase));
                if (group == null) throw new SPException("Group cannot be found.");
                return group;
            }
        }

        public IEnumerator GetEnumerator() { return groups.GetEnumerator(); }
    }

    public class SPMember { }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }
}
