// Stand-in for SharePoint (Microsoft.SharePoint.dll): farm and web application settings, read from the host's appSettings.
using System;
using System.Configuration;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The host's configuration: SharePoint.BuildVersion, SharePoint.OutboundMailServer,
    /// SharePoint.OutboundMailSender and SharePoint.ResourcesFolder (relative to the application's folder).</summary>
    internal static class HostSettings
    {
        public static string Get(string name) { return ConfigurationManager.AppSettings["SharePoint." + name]; }
    }

    public class SPFarm
    {
        public static SPFarm Local { get { return new SPFarm(); } }
        public Version BuildVersion { get { return new Version(HostSettings.Get("BuildVersion")); } }
    }

    public class SPWebApplication
    {
        /// <summary>Null when no outbound mail server is set.</summary>
        public SPOutboundMailServiceInstance OutboundMailServiceInstance
        {
            get
            {
                string address = HostSettings.Get("OutboundMailServer");
                return string.IsNullOrEmpty(address) ? null : new SPOutboundMailServiceInstance { Server = new SPServer { Address = address } };
            }
        }

        public string OutboundMailSenderAddress { get { return HostSettings.Get("OutboundMailSender"); } }
    }

    public class SPOutboundMailServiceInstance
    {
        public SPServer Server { get; internal set; }
    }

    public class SPServer
    {
        public string Address { get; internal set; }
    }
}

namespace Microsoft.SharePoint.Administration.Health
{
    /// <summary>The project imports this namespace; none of its types are called.</summary>
    internal class SPHealthAnalysisRule { }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>The project imports this namespace; none of its types are called.</summary>
    internal class SPWebPartManager { }
}
