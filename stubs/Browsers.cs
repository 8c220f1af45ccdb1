// Stand-ins for the host's browser views (CefSharp underneath): a view keeps the native objects
// bound to its script by name and the script's functions by name, and loads URLs; the factory
// makes views; CallsToJavascript runs a view's script functions by name.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using CefSharp;

namespace Dazzle.Browsers
{
    public interface ICtxWebBrowser
    {
        object GetUIElement { get; }
        event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        void SetJavaScriptObjectRepository(object boundObject, string name, bool isAsync);
        void LoadURL(string url);
    }

    public interface ICTXBrowserFactory
    {
        ICtxWebBrowser GetBrowser();
    }

    public class CTXBrowserFactory : ICTXBrowserFactory
    {
        public ICtxWebBrowser GetBrowser()
        {
            return new CtxWebBrowser();
        }
    }

    public interface ICallsToJavascript
    {
        void invokeScriptAsync(string name, params string[] args);
    }

    public class CallsToJavascript : ICallsToJavascript
    {
        private readonly CtxWebBrowser view;

        public CallsToJavascript(ICtxWebBrowser view)
        {
            this.view = (CtxWebBrowser)view;
        }

        /// <summary>Throws when the view's script has no function of that name.</summary>
        public void invokeScriptAsync(string name, params string[] args)
        {
            view.ScriptFunctions[name](args);
        }
    }

    public class CtxWebBrowser : ICtxWebBrowser
    {
        private class Request : IRequest
        {
            public string Url { get; set; }
        }

        public ConcurrentDictionary<string, object> BoundObjects { get; } = new ConcurrentDictionary<string, object>();

        /// <summary>The functions that the view's script defines, by name.</summary>
        public ConcurrentDictionary<string, Action<string[]>> ScriptFunctions { get; } = new ConcurrentDictionary<string, Action<string[]>>();

        public string Address { get; private set; }

        public object GetUIElement => this;

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public void SetJavaScriptObjectRepository(object boundObject, string name, bool isAsync)
        {
            BoundObjects[name] = boundObject;
        }

        /// <summary>
        /// A URL of a registered scheme goes to that scheme's handler and is not loaded; any other
        /// URL is loaded, raising LoadingStateChanged while loading and once loaded.
        /// </summary>
        public void LoadURL(string url)
        {
            string scheme = url.Split(':')[0];
            if (Cef.SchemeHandlerFactories.TryGetValue(scheme, out ISchemeHandlerFactory factory))
            {
                var request = new Request { Url = url };
                factory.Create(null, null, scheme, request).ProcessRequestAsync(request, null);
                return;
            }
            Address = url;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
        }

        /// <summary>
        /// What the view's script does to call a bound native object: the method is found by its
        /// name, and parameters left out take their defaults.
        /// </summary>
        public object CallBound(string objectName, string method, params object[] args)
        {
            object bound = BoundObjects[objectName];
            MethodInfo methodInfo = bound.GetType().GetMethod(method);
            object[] all = methodInfo.GetParameters().Select((p, i) => i < args.Length ? args[i] : p.DefaultValue).ToArray();
            return methodInfo.Invoke(bound, BindingFlags.DoNotWrapExceptions, null, all, null);
        }
    }
}
