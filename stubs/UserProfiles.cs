// Stand-in for SharePoint Server (Microsoft.Office.Server.UserProfiles): a user's profile, its WorkEmail from the user's mail address.
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.UserProfiles
{
    public class UserProfileManager
    {
        private readonly SPServiceContext context;
        public UserProfileManager(SPServiceContext serviceContext) { context = serviceContext; }

        /// <summary>The profile of a site user; an unknown account throws.</summary>
        public UserProfile GetUserProfile(string accountName)
        {
            SPUser user = context.Site.RootWeb.SiteUsers[accountName];
            // Any property other than WorkEmail gives a null Value in this stub; SharePoint's
            // profiles carry the full set of profile properties.
            return new UserProfile(new Dictionary<string, object> { { "WorkEmail", user.Email } });
        }
    }

    public class UserProfile
    {
        private readonly Dictionary<string, object> properties;
        internal UserProfile(Dictionary<string, object> properties) { this.properties = properties; }

        public UserProfileValueCollection this[string propertyName]
        {
            get
            {
                object value;
                properties.TryGetValue(propertyName, out value);
                return new UserProfileValueCollection { Value = value };
            }
        }
    }

    public class UserProfileValueCollection
    {
        public object Value { get; set; }
    }
}
