// Stand-in for the parts of ASP.NET's web part framework that Mono's System.Web lacks.
// Compiled into the web part's own assembly on Mono only (see README and PLATFORM.md).
using System;

namespace System.Web.UI.WebControls.WebParts
{
    // The stand-in host pages carry no personalization manager.
    public class WebPartManager
    {
        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }
}
