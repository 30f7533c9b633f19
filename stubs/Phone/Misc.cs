// Stand-in for the rest of the phone's surface that the code names: System.Net.HttpUtility, which
// hands on to WebUtility, and namespaces that files import but use nothing from.
namespace System.Net
{
    public static class HttpUtility
    {
        public static string UrlEncode(string url)
        {
            return WebUtility.UrlEncode(url);
        }
    }
}

namespace System.Windows.Ink { internal static class Placeholder { } }

namespace System.Windows.Resources { internal static class Placeholder { } }

namespace Microsoft.Phone.Net.NetworkInformation { internal static class Placeholder { } }

namespace Microsoft.Xna.Framework.Content { internal static class Placeholder { } }
