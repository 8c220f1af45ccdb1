/*
 * Checks what starting the shared Host left behind: the bound bridges, the login view's place in
 * the window, and the init parameters. It checks that calls held before the script was ready went
 * out in order once it was. It then sends requests through the controller to local servers, and
 * through the bridge's fetch.
 */
using System.Linq;
using System.Threading.Tasks;
using AuthmanLite;
using Dazzle.Model;
using Newtonsoft.Json.Linq;
using System.Windows;
using Xunit;
using static AuthmanLite.Tests.Host;

namespace AuthmanLite.Tests
{
    public class StartAndRequestTests
    {
        [Fact]
        public void StartBindsBridgesAddsLoginViewAndQueuesInit()
        {
            // Starting binds ctxsNative in the main view and external in the login view.
            Assert.IsType<AuthmanliteMainBridge>(MainView.BoundObjects["ctxsNative"]);
            Assert.IsType<AuthmanliteLoginBridge>(LoginView.BoundObjects["external"]);
            Assert.Equal(Visibility.Visible, Window.ElementVisibility[LoginView]);
            Assert.Equal(Grids.l2StateContext, Window.ElementGrids[LoginView]);
            // CallsBeforeReady was taken before Script.Ready, so AMLInit must have been held, not
            // sent, while the script was not ready.
            Assert.DoesNotContain("AMLInit", CallsBeforeReady);
            var init = JObject.Parse(Script.InitParams);
            Assert.Equal("3600", (string)init["primaryTokenLifeTime"]);
            Assert.Equal("86400", (string)init["secondaryTokenLifeTime"]);
            // The true Config.LongLivedTokenSupport arrives as the string "True".
            Assert.Equal("True", (string)init["longLivedTokenSupport"]);
            Assert.Equal("test", (string)init["platform"]);
        }

        [Fact]
        public void ReadySendsHeldCallsInOrder()
        {
            Assert.Empty(CallsBeforeReady);
            // Held calls go out in the order they were made: AMLInit from the start, then the
            // "queued" store configuration.
            Assert.Equal(new[] { "AMLInit", "setStoreConfiguration" }, Script.Calls.Take(2));
            Assert.True(ReadyRaised);
            Assert.True(Controller.IsAuthmanLiteReady);
        }

        [Fact]
        public void SendReceiveReturnsWhatTheServerServedOrTheFetchError()
        {
            string url = Serve("served page");
            IAMLResponse served = Bounded(() => Controller.SendReceive(RequestParams(url), "", ""));
            Assert.Equal("served page", served.Response);
            Assert.Null(served.ErrorCode);

            // Nothing listens on a port that FreePort has just released, so the connection fails
            // and the script answers with its fetch error code.
            IAMLResponse refused = Bounded(() => Controller.SendReceive(RequestParams($"http://127.0.0.1:{FreePort()}/"), "", ""));
            Assert.Equal("AML_START_URL_REQUEST_EXCEPTION", refused.ErrorCode);
            Assert.False(string.IsNullOrEmpty(refused.ErrorMsg));
        }

        [Fact]
        public async Task FetchReturnsStatusHeadersAndBody()
        {
            string url = Serve("fetched");
            var input = new JObject { ["url"] = url, ["method"] = "GET" };
            string json = await ((Task<string>)MainView.CallBound("ctxsNative", "fetch", input.ToString())).WaitAsync(System.TimeSpan.FromSeconds(30));
            var result = JObject.Parse(json);
            Assert.Equal(200, (int)result["status"]);
            // Fetch merges response and content headers, so the server's X-Served-By header is
            // found by name.
            Assert.Equal("test", (string)result["headers"]["X-Served-By"]);
            Assert.Equal("fetched", (string)result["body"]);
        }
    }
}
