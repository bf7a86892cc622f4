// Stand-in for SharePoint (Microsoft.SharePoint.dll): the request context, elevation and service context.
using System;
using System.Web;

namespace Microsoft.SharePoint
{
    /// <summary>The site, web and signed-in user of the current request; no user means anonymous.</summary>
    public class SPContext
    {
        private static SPContext outsideRequest;
        private readonly SPWeb web;
        private readonly SPUser user;

        /// <summary>Made by the host when a request starts.</summary>
        public SPContext(SPWeb web, SPUser user)
        {
            this.web = web;
            this.user = user;
        }

        public static SPContext Current
        {
            get { return HttpContext.Current != null ? (SPContext)HttpContext.Current.Items[typeof(SPContext)] : outsideRequest; }
            set
            {
                if (HttpContext.Current != null) HttpContext.Current.Items[typeof(SPContext)] = value;
                else outsideRequest = value;
            }
        }

        public SPWeb Web { get { return web; } }
        public SPSite Site { get { return web.Site; } }
        internal SPUser User { get { return user; } }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>The stand-in has no permissions to raise, so the code simply runs.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    public class SPServiceContext
    {
        public static SPServiceContext Current
        {
            get { return SPContext.Current == null ? null : new SPServiceContext { Site = SPContext.Current.Site }; }
        }

        internal SPSite Site { get; private set; }
    }
}
