// Stand-in for CefSharp, the host's browser engine (Windows-only, not served): the types the
// controller names, a global cookie store, and a registry of scheme handler factories by scheme.
using System.Collections.Concurrent;

namespace CefSharp
{
    public enum CefReturnValue
    {
        Cancel,
        Continue
    }

    public interface IBrowser { }

    public interface IFrame { }

    public interface ICallback { }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IResourceHandler
    {
        CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback);
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public class ResourceHandler : IResourceHandler
    {
        public ResourceHandler(string mimeType)
        {
        }

        public virtual CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            return CefReturnValue.Continue;
        }
    }

    public class LoadingStateChangedEventArgs : System.EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; }
    }

    public class CookieManager
    {
        /// <summary>Cookie values by name, shared by every view.</summary>
        public ConcurrentDictionary<string, string> Cookies { get; } = new ConcurrentDictionary<string, string>();

        public void DeleteCookies()
        {
            Cookies.Clear();
        }
    }

    public static class Cef
    {
        private static readonly CookieManager cookieManager = new CookieManager();
        internal static readonly ConcurrentDictionary<string, ISchemeHandlerFactory> SchemeHandlerFactories = new ConcurrentDictionary<string, ISchemeHandlerFactory>();

        public static CookieManager GetGlobalCookieManager()
        {
            return cookieManager;
        }

        /// <summary>The host registers each custom scheme before any view loads it.</summary>
        public static void RegisterScheme(string schemeName, ISchemeHandlerFactory factory)
        {
            SchemeHandlerFactories[schemeName] = factory;
        }
    }
}
