using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AuthmanLite;
using AuthmanLite.ScriptSdk;
using CefSharp;
using Dazzle;
using Dazzle.BaseClassLibrary;
using Dazzle.Browsers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AuthmanLite.Tests
{
    /// <summary>
    /// The bridges and the request map are static, made once per process, so every test shares
    /// this one host, set up as the example sets it up. One call is made before the script is
    /// ready, to see it held.
    /// </summary>
    public static class Host
    {
        public static readonly HostWindow Window = new HostWindow();
        public static readonly CtxWebBrowser MainView = new CtxWebBrowser();
        public static readonly AuthmanLiteScript Script = new AuthmanLiteScript(MainView);
        public static readonly AuthmanLiteController Controller;
        public static readonly string[] CallsBeforeReady;
        public static bool ReadyRaised;

        static Host()
        {
            Config.AMLPrimaryTokenValidity = "3600";
            Config.AMLSecondaryTokenValidity = "86400";
            Config.LongLivedTokenSupport = true;
            Config.Platform = "test";
            Cef.RegisterScheme(OIDCCustomSchemeHandlerFactory.SchemeName, new OIDCCustomSchemeHandlerFactory());
            Controller = new AuthmanLiteController(Window, MainView, new CallsToJavascript(MainView));
            Controller.AuthmanLiteReadyEvent += (sender, e) => ReadyRaised = true;
            Controller.SetStoreConfiguration("queued");
            CallsBeforeReady = Script.Calls.ToArray();
            Script.Ready();
        }

        public static CtxWebBrowser LoginView => (CtxWebBrowser)Controller.AuthmanliteLoginView;

        /// <summary>Runs a blocking call on another thread, so a broken job fails instead of hanging.</summary>
        public static T Bounded<T>(Func<T> call)
        {
            Task<T> task = Task.Run(call);
            Assert.True(task.Wait(TimeSpan.FromSeconds(30)), "no answer in time");
            return task.Result;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts a local HTTP server at the returned URL; firstRequest gives its first request.</summary>
        public static string Listen(out Task<HttpListenerContext> firstRequest)
        {
            string url = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            firstRequest = listener.GetContextAsync();
            return url;
        }

        public static void Answer(HttpListenerContext context, string body)
        {
            context.Response.Headers["X-Served-By"] = "test";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>A local server that answers its first request with body.</summary>
        public static string Serve(string body)
        {
            string url = Listen(out Task<HttpListenerContext> firstRequest);
            firstRequest.ContinueWith(t => Answer(t.Result, body), TaskContinuationOptions.OnlyOnRanToCompletion);
            return url;
        }

        public static string RequestParams(string url)
        {
            return $"{{\"url\":\"{url}\",\"method\":\"GET\"}}";
        }
    }
}
