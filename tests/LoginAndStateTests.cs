using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CefSharp;
using Dazzle.BaseClassLibrary;
using Dazzle.Model;
using Newtonsoft.Json.Linq;
using Xunit;
using static AuthmanLite.Tests.Host;

namespace AuthmanLite.Tests
{
    public class LoginAndStateTests
    {
        private static void OpenLoginWindow(string loginUrl, string storeUrl)
        {
            // The third argument is passed as "popup"; the test of a second open expects the view
            // to load the first argument and the window's store URL to become the second.
            MainView.CallBound("ctxsNative", "openChildTab", loginUrl, storeUrl, "popup");
        }

        /// <summary>The script opens the login window; the login page exits with a code.</summary>
        private static void LogIn(string storeUrl, string code)
        {
            OpenLoginWindow("https://login.test/", storeUrl);
            LoginView.CallBound("external", "obrotroExitWebview", "https://done.test/?code=" + code);
        }

        private static bool IsLoggedOn(string storeUrl)
        {
            // The answer comes back through the script's SetLoggedOnState callback; Bounded makes
            // an answer that never arrives fail after 30 seconds instead of hanging the run.
            return Bounded(() => Controller.IsLoggedOnToAuthService(storeUrl));
        }

        private static int ExitsTold()
        {
            // Counts every exit the script has seen since the host started, so callers compare a
            // count from before and after, not an absolute number.
            return Script.Calls.Count(call => call == "ctxs_exit_webview");
        }

        [Fact]
        public async Task SendReceiveAsyncReturnsWhatTheServerServed()
        {
            string url = Serve("async page");
            // WaitAsync bounds the await the way Bounded bounds blocking calls.
            IAMLResponse response = await Controller.SendReceiveAsync(RequestParams(url), "", "").WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal("async page", response.Response);
        }

        [Fact]
        public void SendReceiveWithTokenCarriesTheLoginsToken()
        {
            string url = Serve("with token");
            // The store URL is the server's own URL, so the script's prefix match of the request
            // URL against its logins picks this login and returns "token5".
            LogIn(url, "token5");
            IAMLResponse response = Bounded(() => Controller.SendReceiveWithToken(RequestParams(url), "", ""));
            Assert.Equal("with token", response.Response);
            Assert.Equal("token5", response.Token);
        }

        [Fact]
        public void IsLoggedOnAnswersFromTheScriptsLogins()
        {
            LogIn("https://store6.test/", "code6");
            Assert.True(IsLoggedOn("https://store6.test/"));
            // The script looks the reference URI up exactly, so a store with no login answers
            // false.
            Assert.False(IsLoggedOn("https://other6.test/"));
        }

        [Fact]
        public void ClearStateForgetsLoginsThenDeletesCookies()
        {
            LogIn("https://store7.test/", "code7");
            // A cookie set beforehand shows that ClearState really emptied the global cookie
            // store.
            Cef.GetGlobalCookieManager().Cookies["session"] = "7";
            Bounded(() => { Controller.ClearState(); return 0; });
            Assert.Empty(Cef.GetGlobalCookieManager().Cookies);
            Assert.False(IsLoggedOn("https://store7.test/"));
        }

        [Fact]
        public void SetStoreConfigurationReachesTheScript()
        {
            string accountInfo = "{\"tokenServiceURL\":\"https://store8.test/\"}";
            // The script is already ready here, so the configuration is expected to reach it at
            // once.
            Controller.SetStoreConfiguration(accountInfo);
            Assert.Equal(accountInfo, Script.StoreConfiguration);
        }

        [Fact]
        public void OpenChildTabShowsTheLoginWindowOnceLoadedAndIgnoresASecondOpen()
        {
            // Reset first, so the assert below shows that openChildTab set the window visible and
            // on screen.
            Window.WindowVisibilityState = default;
            OpenLoginWindow("https://login9.test/", "https://store9.test/");
            try
            {
                Assert.Equal("https://login9.test/", LoginView.Address);
                Assert.Equal(new WindowVisibilityState { IsVisible = true, IsOnScreen = true }, Window.WindowVisibilityState);
                Assert.Equal(Grids.l2StateContext, Window.GridInFront);
                Assert.True(AuthmanLiteController.IsAMLWindowOpen);
                Assert.Equal("https://store9.test/", Window.StoreUrl);

                // A second open while the window is open is expected to change neither the loaded
                // address nor the store URL.
                OpenLoginWindow("https://second9.test/", "https://other9.test/");
                Assert.Equal("https://login9.test/", LoginView.Address);
                Assert.Equal("https://store9.test/", Window.StoreUrl);
            }
            finally
            {
                // Hides the window so the static IsAMLWindowOpen, read by other tests, is false
                // again.
                Controller.HideLoginWindow();
            }
        }

        [Fact]
        public void LoginPageExitTellsTheScriptAndHidesTheWindow()
        {
            // IsOnScreen false differs from what openChildTab sets, so the later assert shows that
            // the exit restores the state from before the login.
            var beforeLogin = new WindowVisibilityState { IsVisible = true, IsOnScreen = false };
            Window.WindowVisibilityState = beforeLogin;
            LogIn("https://store10.test/", "code10");
            Assert.Equal(Grids.MainContainer, Window.GridInFront);
            Assert.Equal(beforeLogin, Window.WindowVisibilityState);
            Assert.Equal("about:blank", LoginView.Address);
            Assert.False(AuthmanLiteController.IsAMLWindowOpen);
            Assert.True(IsLoggedOn("https://store10.test/"));
        }

        [Fact]
        public void SignInRedirectIsHandledByTheSchemeAndExitsTheLoginPage()
        {
            OpenLoginWindow("https://login11.test/", "https://store11.test/");
            // Host registered this scheme, so LoadURL hands the URL to
            // OIDCCustomSchemeHandlerFactory instead of loading it; that is expected to end the
            // login like a page exit, with code11 as the token.
            LoginView.LoadURL(OIDCCustomSchemeHandlerFactory.SchemeName + "://signin?code=code11");
            Assert.Equal("about:blank", LoginView.Address);
            Assert.Equal(Grids.MainContainer, Window.GridInFront);
            Assert.False(AuthmanLiteController.IsAMLWindowOpen);
            Assert.True(IsLoggedOn("https://store11.test/"));
        }

        [Fact]
        public void HostWindowClosedTellsTheScriptOnlyWhileTheWindowIsOpen()
        {
            OpenLoginWindow("https://login12.test/", "https://store12.test/");
            int told = ExitsTold();
            // The URL with a code is expected to reach the script once as ctxs_exit_webview.
            Controller.HostWindowClosed("https://done.test/?code=code12");
            Assert.Equal(told + 1, ExitsTold());
            Assert.False(AuthmanLiteController.IsAMLWindowOpen);
            Assert.True(IsLoggedOn("https://store12.test/"));

            // The window is already closed, so this second call must add no exit.
            Controller.HostWindowClosed("https://done.test/?code=again");
            Assert.Equal(told + 1, ExitsTold());
        }

        [Fact]
        public async Task CleanExitAbortsPendingRequestsAndRefusesNewOnes()
        {
            // Listen, not Serve: the server takes the request but never answers, so it stays
            // pending until CleanExit.
            string url = Listen(out Task<HttpListenerContext> firstRequest);
            Task<IAMLResponse> pending = Task.Run(() => Controller.SendReceive(RequestParams(url), "", ""));
            try
            {
                // Waits until the request reaches the server, so CleanExit finds it pending
                // instead of racing its start.
                await firstRequest.WaitAsync(TimeSpan.FromSeconds(30));
                Controller.CleanExit();
                Assert.Equal("AML_REQUEST_ABORTED", (await pending.WaitAsync(TimeSpan.FromSeconds(30))).ErrorCode);
                Assert.Equal("AML_REQUEST_ABORTED", Bounded(() => Controller.SendReceive(RequestParams(url), "", "")).ErrorCode);
            }
            finally
            {
                // Clears the static flag so the other tests, which share this controller, can send
                // again.
                AuthmanLiteController.IsShuttingDown = false;
                if (firstRequest.IsCompletedSuccessfully)
                {
                    // Answers the held request so it completes.
                    Answer(await firstRequest, "late");
                }
            }
        }

        [Fact]
        public void AnswersForUnknownIdsAndSecondAnswersAreIgnored()
        {
            // Swaps authStart for one that answers three times: first with an id the controller
            // never issued, then with the real id twice.
            Action<string[]> authStart = MainView.ScriptFunctions["authStart"];
            MainView.ScriptFunctions["authStart"] = args =>
            {
                foreach (var (id, body) in new[] { ("unknown", "stray"), (args[3], "first"), (args[3], "second") })
                {
                    MainView.CallBound("ctxsNative", "SetResponse", new JObject { ["id"] = id, ["URLResponse"] = body }.ToString());
                }
            };
            try
            {
                Assert.Equal("first", Bounded(() => Controller.SendReceive("{}", "", "")).Response);
            }
            finally
            {
                // Restores the script's own authStart so later requests fetch again.
                MainView.ScriptFunctions["authStart"] = authStart;
            }
        }
    }
}
