/*
 * Connects the host application to a JavaScript authentication module that runs in the main
 * browser view, and shows that module's login pages in a second browser view. Each request gets a
 * GUID id and a context, which are stored in a static concurrent map. The main bridge then invokes
 * a script with that id, and the script answers through the bridge's callbacks, which remove the
 * context by id and release its waiter. Script calls are queued on AuthmanLiteReadyEvent until the
 * module signals ready. ShowLoginWindow opens the login view, and ExitLoginPage closes it when
 * reached from the login bridge or the custom-scheme handler.
 */
using System;
using System.Windows;
using Dazzle.BaseClassLibrary;
using Dazzle.Browsers;
using System.Runtime.InteropServices;
using Dazzle.Logger;
using CefSharp;
using Dazzle.BaseClassLibrary.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Dazzle;
using Dazzle.BaseClassLibrary.Utility;
using Dazzle.Model;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace AuthmanLite
{
    /// <summary>
    /// Error codes are reported by member name, since the controller stores ErrorCode as the enum's
    /// ToString(), for example "AML_REQUEST_ABORTED" rather than "-1".
    /// </summary>
    public class AMLErrors
    {
        public enum AuthmanliteErrorCodes
        {
            AML_REQUEST_ABORTED = -1,
            AM_AUTH_RESULT_INTERACTION_NOT_ALLOWED = 6,
            AM_AUTH_RESULT_CANCELLED_BY_USER = 8,
            /// <summary>
            /// Members after this one number upward implicitly:
            /// AML_REQUEST_TOKEN_RESPONSE_PARSE_ERROR is 41 and AML_POSSIBLE_AUTH_DOMAIN_CHANGE is
            /// 45, so inserting a member here shifts every later value.
            /// </summary>
            AML_START_URL_REQUEST_EXCEPTION = 40,
            AML_REQUEST_TOKEN_RESPONSE_PARSE_ERROR,
            AML_SECONDARY_TOKEN_FETCH_FAIL,
            AML_PRIMARY_TOKEN_FETCH_FAIL,
            AML_INVALID_INPUT,
            AML_INSUFFICIENT_STORAGE_SPACE,
            AML_POSSIBLE_AUTH_DOMAIN_CHANGE
        }
    }

    /// <summary>
    /// Carries one request from registration to answer. The constructor picks a single wait
    /// mechanism: a blocking context waits on an event, a non-blocking one completes a task, and
    /// the other field stays null. Response or LoggedOnState must be set before GotResponse, since
    /// waiters read them as soon as they are released.
    /// </summary>
    public class AMLRequestContext : IAMLRequestContext
    {
        private System.Threading.ManualResetEventSlim ev;
        public IAMLResponse Response { get; set; }
        public string Token { get; set; }
        public TaskCompletionSource<IAMLResponse> responseCompletion { get; private set; }
        public bool LoggedOnState { get; set; }

        public AMLRequestContext(bool blocking)
        {
            if (blocking)
            {
                ev = new System.Threading.ManualResetEventSlim(false);
            }
            else
            {
                responseCompletion = new TaskCompletionSource<IAMLResponse>();
            }
        }

        public void GotResponse()
        {

            if (ev != null)
            {
                ev.Set();
            }
            if (responseCompletion != null)
            {
                // SetResult throws if called a second time, so a non-blocking context must receive
                // GotResponse only once; the controller ensures this by removing the context from
                // its map before calling.
                responseCompletion.SetResult(Response);
            }
        }

        public void WaitForResponse()
        {

            // A non-blocking context has no event, so this returns at once without waiting.
            if (ev != null)
            {
                ev.Wait();
            }
        }

        public Task<IAMLResponse> WaitForResponseCompletion()
        {
            // Null for a blocking context, so awaiting the result throws; only non-blocking
            // contexts can be awaited this way.
            return (responseCompletion != null ? responseCompletion.Task : null);
        }
    }

    public class AMLResponse : IAMLResponse
    {
        public string Response { get; set; }
        public string Token { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMsg { get; set; }
    }

    /// <summary>
    /// Answers requests for the custom scheme by passing the full request URL to the running
    /// controller's ExitLoginPage as the state context. It then cancels the request so nothing is
    /// loaded. If no controller instance exists yet, the request is still cancelled.
    /// </summary>
    public class OIDCCustomSchemeHandler : CefSharp.ResourceHandler
    {
        public OIDCCustomSchemeHandler() : base("text/html")
        {

        }

        public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            var authmanLiteController = AuthmanLiteController.GetInstance();
            authmanLiteController?.ExitLoginPage(request.Url);
            return CefReturnValue.Cancel;
        }
    }

    public class OIDCCustomSchemeHandlerFactory : ISchemeHandlerFactory
    {
        public const string SchemeName = "ctxwinamloauth";

        /// <summary>
        /// Returns a new handler for each request; the handler keeps no state of its own.
        /// </summary>
        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            return new OIDCCustomSchemeHandler();
        }
    }

    public class StoreConfigurationModel
    {
        public string tokenServiceURL { get; set; }
        public string oidcConfiguration { get; set; }
        public string authDomain { get; set; }
    }

    /// <summary>
    /// Most state is static and shared by every instance: the bridges, browser factory, dispatcher,
    /// request map, the open flag and the shutdown flag. GetInstance returns the last instance
    /// whose constructor finished.
    /// </summary>
    [ComVisible(true)]
    public class AuthmanLiteController : IAuthmanLiteController
    {
        /// <summary>
        /// Kept across constructions because the constructor creates a bridge only when this is
        /// null, so an injected or earlier bridge stays in use.
        /// </summary>
        private static IAuthmanliteMainBridge amlMainBridge;
        private static AuthmanliteLoginBridge amlLoginBridge;
        public static ICTXBrowserFactory browserFactory;
        private IHostIndexControls hostIndexControl;
        /// <summary>
        /// When set, the constructor keeps the factory, map and dispatcher given to SetTestPremise
        /// instead of creating its own.
        /// </summary>
        public static bool isTestInstance;

        public ICtxWebBrowser AuthmanliteMainView { get; set; }

        public ICtxWebBrowser AuthmanliteLoginView { get; set; }

        public WindowVisibilityState StoredHostWindowVisibilityState { get; set; }

        public string referenceUri { get; set; }

        public static IDispatcher Dispatcher { get; set; }

        private static IAuthmanLiteController _instance;
        private static bool isAMLWindowOpen;
        private static ConcurrentDictionary<string, IAMLRequestContext> requestMap;

        /// <summary>
        /// True only when an instance exists, Config.AuthmanLiteSupported holds, and the login page
        /// has finished loading after ShowLoginWindow. HideLoginWindow and HostWindowClosed clear
        /// it.
        /// </summary>
        public static bool IsAMLWindowOpen
        {
            get
            {
                return _instance != null && Config.AuthmanLiteSupported && isAMLWindowOpen;
            }
            private set
            {
                isAMLWindowOpen = value;
            }
        }

        /// <summary>
        /// Set under a lock on this controller together with raising the ready event, so no queued
        /// call is lost between the flag check and the subscription.
        /// </summary>
        public bool IsAuthmanLiteReady { get; set; }

        public event EventHandler AuthmanLiteReadyEvent;

        private string webViewType;
        /// <summary>
        /// Set by CleanExit and not reset here. After that, each request method returns at once
        /// with an aborted result or false.
        /// </summary>
        public static bool IsShuttingDown;


        /// <summary>
        /// Must run before the constructor, which otherwise replaces the factory, map and
        /// dispatcher with its own.
        /// </summary>
        public static void SetTestPremise( ICTXBrowserFactory factory, IDispatcher dispatcher, ConcurrentDictionary<string,IAMLRequestContext> map, IAuthmanliteMainBridge authmanliteMainBridge)
        {
            isTestInstance = true;
            AuthmanLiteController.browserFactory = factory;
            requestMap = map;
            Dispatcher = dispatcher;
            amlMainBridge = authmanliteMainBridge;
        }

        /// <summary>
        /// Order matters. The login view comes from the factory, and each bridge is bound to its
        /// view under the name page script uses ("ctxsNative" on main, "external" on login). Next
        /// the login view joins the l2StateContext grid and the init settings are sent, queued
        /// until ready. Only then is the instance published and a blank page loaded.
        /// </summary>
        public AuthmanLiteController(IHostIndexControls wpfRoot, ICtxWebBrowser mainView, ICallsToJavascript mainView_comms)
        {
            if (!isTestInstance)
            {
                browserFactory = new CTXBrowserFactory();
                requestMap = new ConcurrentDictionary<string, IAMLRequestContext>();
                Dispatcher = CurrentDispatcherWrapper.Instance;
                Tracer.AML.Trace("Initializing authmanLite module...");

            }
            this.AuthmanliteLoginView = AuthmanLiteController.browserFactory.GetBrowser();
            AuthmanliteMainView = mainView;
            hostIndexControl = wpfRoot;
            amlMainBridge = amlMainBridge ?? new AuthmanliteMainBridge(this, mainView_comms);
            // bind MAIN view
            AuthmanliteMainView.SetJavaScriptObjectRepository(amlMainBridge, "ctxsNative", true);
            ICallsToJavascript authmanliteView_comms = new CallsToJavascript(AuthmanliteLoginView);
            amlLoginBridge = amlLoginBridge ?? new AuthmanliteLoginBridge(this, authmanliteView_comms);
            // bind Login view
            AuthmanliteLoginView.SetJavaScriptObjectRepository(amlLoginBridge, "external", false);
            hostIndexControl.InitialiseViewProperties(AuthmanliteLoginView.GetUIElement, Visibility.Visible, false);
            // add Login view to wpf root
            hostIndexControl.AddElementToGrid(AuthmanliteLoginView.GetUIElement, Grids.l2StateContext);
            InitializeAMLWithConfigValues();
            _instance = this;
            // No LoadingStateChanged handler is attached yet, so this blank load does not bring
            // the login grid forward.
            AuthmanliteLoginView.LoadURL("about:blank");
        }

        /// <summary>
        /// TryRemove makes the first answer for an id the only one; an unknown, empty or already
        /// answered id is ignored. The response is stored before GotResponse so the released waiter
        /// can read it.
        /// </summary>
        public void SetResponse(string id, IAMLResponse amlResponse)
        {
            Tracer.AML.Trace(TraceKind.Info,"SetResponse called for id : " + id);
            IAMLRequestContext requestContext;
            if (requestMap.TryRemove(id, out requestContext))
            {
                requestContext.Response = amlResponse;
                requestContext.GotResponse();
            }
        }

        /// <summary>
        /// Releases the waiter without setting Response, so the context keeps whatever Response it
        /// held, null for a new one.
        /// </summary>
        public void SetLoggedOffComplete(string id)
        {
            IAMLRequestContext requestContext;
           
            if(requestMap.TryRemove(id, out requestContext))
            {
                requestContext.GotResponse();
            }
        }

        public void SetLoggedOnState(string id, string response)
        {
            Tracer.AML.Trace(TraceKind.Info, "SetLoggedOnState called for id : " + id);
            IAMLRequestContext requestContext;

            if (requestMap.TryRemove(id, out requestContext))
            {
                // Convert.ToBoolean accepts "true" or "false" in any letter case and gives false
                // for null; any other text throws FormatException before GotResponse runs.
                requestContext.LoggedOnState = Convert.ToBoolean(response);
                requestContext.GotResponse();
            }
        }

        /// <summary>
        /// Null until a controller's constructor has completed.
        /// </summary>
        public static IAuthmanLiteController GetInstance()
        {
            return _instance;
        }

		/// <summary>
		/// Blocks the calling thread until a callback answers the id or CleanExit aborts it. A
		/// caller-supplied context must be blocking; a non-blocking one makes WaitForResponse
		/// return at once with Response possibly unset.
		/// </summary>
		public IAMLResponse SendReceive(string requestParamsString, string body, string headers, IAMLRequestContext reqContext = null)
        {
            if(IsShuttingDown)
            {
                return new AMLResponse() { ErrorCode = AMLErrors.AuthmanliteErrorCodes.AML_REQUEST_ABORTED.ToString() };
            }
            IAMLRequestContext requestContext = reqContext ?? new AMLRequestContext(true);

            string requestId = GenerateRequestId();
            AddRequest(requestId, requestContext);
            Tracer.AML.Trace(TraceKind.Info, "SendReceive id : " + requestId);
            amlMainBridge.SendReceive(requestParamsString, body, headers, requestId);
            requestContext.WaitForResponse();
            return requestContext.Response;
        }

        /// <summary>
        /// Follows the same flow as SendReceive but completes through the context's task. A
        /// supplied context must be non-blocking, since a blocking one returns a null task.
        /// </summary>
        public async Task<IAMLResponse> SendReceiveAsync(string requestParamsString, string body, string headers, IAMLRequestContext reqContext = null)
        {
            if (IsShuttingDown)
            {
                return new AMLResponse() { ErrorCode = AMLErrors.AuthmanliteErrorCodes.AML_REQUEST_ABORTED.ToString() };
            }
            IAMLRequestContext requestContext = reqContext ?? new AMLRequestContext(false);

            string requestId = GenerateRequestId();
            AddRequest(requestId, requestContext);
            Tracer.AML.Trace(TraceKind.Info, "SendReceiveAsync id : " + requestId);
            amlMainBridge.SendReceive(requestParamsString, body, headers, requestId);
            return await requestContext.WaitForResponseCompletion();
        }

        /// <summary>
        /// Follows the same blocking flow as SendReceive, but the call is sent to the script under
        /// the name "SendReceiveWithToken".
        /// </summary>
        public IAMLResponse SendReceiveWithToken(string requestParamsString, string body, string headers, IAMLRequestContext reqContext = null)
        {
            if (IsShuttingDown)
            {
                return new AMLResponse() { ErrorCode = AMLErrors.AuthmanliteErrorCodes.AML_REQUEST_ABORTED.ToString() };
            }
            IAMLRequestContext requestContext = reqContext ?? new AMLRequestContext(true);

            string requestId = GenerateRequestId();
            AddRequest(requestId, requestContext);
            Tracer.AML.Trace(TraceKind.Info, "SendReceiveWithToken id : " + requestId);
            amlMainBridge.SendReceiveWithToken(requestParamsString, body, headers, requestId);
            requestContext.WaitForResponse();
            return requestContext.Response;
        }

        /// <summary>
        /// A fresh GUID string keeps ids unique across concurrent requests in the shared map.
        /// </summary>
        private string GenerateRequestId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// CleanExit may run its abort loop between a request's shutdown check and this add, so the
        /// flag is read again once the context is in the map. TryRemove in SetResponse keeps the
        /// request to one answer, whichever side aborts it.
        /// </summary>
        private void AddRequest(string requestId, IAMLRequestContext requestContext)
        {
            requestMap.TryAdd(requestId, requestContext);
            if (IsShuttingDown)
            {
                SetResponse(requestId, new AMLResponse() { ErrorCode = AMLErrors.AuthmanliteErrorCodes.AML_REQUEST_ABORTED.ToString() });
            }
        }

        /// <summary>
        /// Runs on each loading change of the login view, but only a finished load acts. Through
        /// the dispatcher it makes the host window visible and brings the login grid forward. It
        /// also sets the open flag here, after the page has loaded.
        /// </summary>
        public void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs args)
        {
            if(!args.IsLoading)
            {
                
                Dispatcher.Invoke(() => {
                    hostIndexControl.WindowVisibilityState = new WindowVisibilityState { IsVisible = true, IsOnScreen = true };
                    hostIndexControl.BringGridToFront(Grids.l2StateContext);
                    Tracer.AML.Trace(DateTime.UtcNow.ToString("HH:mm:ss:fff") + ": LoginDialog_Ready");
                    IsAMLWindowOpen = true;
                });
            }
        }

        /// <summary>
        /// Ignored while the window is open. The host visibility is stored so HideLoginWindow can
        /// restore it, and refUri is kept for the exit message sent to the script.
        /// </summary>
        public void ShowLoginWindow(string url, string refUri, string webViewType)
        {
            if (!IsAMLWindowOpen)
            {
                referenceUri = refUri;
                // Removing the handler first keeps it attached once even after repeated calls;
                // removing a handler that is not attached does nothing.
                AuthmanliteLoginView.LoadingStateChanged -= OnLoadingStateChanged;
                AuthmanliteLoginView.LoadingStateChanged += OnLoadingStateChanged;
                this.webViewType = webViewType;
                this.StoredHostWindowVisibilityState = hostIndexControl.WindowVisibilityState;
                Tracer.AML.Trace(TraceKind.Info, "Call to show login window, url : " + UrlHandler.GetUrlForLogs(url) + ", hostvisibility before login : " + string.Format("{0} : {1}", StoredHostWindowVisibilityState.IsVisible, StoredHostWindowVisibilityState.IsOnScreen));
                Tracer.AML.Trace(DateTime.UtcNow.ToString("HH:mm:ss:fff") + ": LoginPage_Start");
                this.AuthmanliteLoginView.LoadURL(url);
                hostIndexControl.UpdateStoreNameAndUrl(refUri);
            }        
        }

        /// <summary>
        /// Unlike ExitLoginPage, this informs the script only while the window is open, and it
        /// neither hides the view nor restores host visibility.
        /// </summary>
        public void HostWindowClosed(string stateContext)
        {
            if (!IsAMLWindowOpen)
            {
                return;               // We had reset the state. So when there is a shutdown signal, don't inform AML. AML would have also reset the status
            }
            amlMainBridge.InformAMLAboutExit(stateContext, referenceUri, webViewType);
            ClearFlagAndEventHandler();
        }
        private void ClearFlagAndEventHandler()
        {
            AuthmanliteLoginView.LoadingStateChanged -= OnLoadingStateChanged;
            IsAMLWindowOpen = false;
            referenceUri = null;
        }

        /// <summary>
        /// The handler is removed before the blank page loads; otherwise that load would finish in
        /// OnLoadingStateChanged and show the login grid again.
        /// </summary>
        public void HideLoginWindow()
        {
            ClearFlagAndEventHandler();
            hostIndexControl.BringGridToFront(Grids.MainContainer);
            this.AuthmanliteLoginView.LoadURL("about:blank");
            hostIndexControl.WindowVisibilityState = StoredHostWindowVisibilityState;
            Tracer.AML.Trace(TraceKind.Info, "Call to hide login window, hostvisibility after login : " + string.Format("{0} : {1}", StoredHostWindowVisibilityState.IsVisible, StoredHostWindowVisibilityState.IsOnScreen));
        }

        /// <summary>
        /// Informs the script whether or not the window is open. The message must be sent before
        /// HideLoginWindow, which clears referenceUri.
        /// </summary>
        public void ExitLoginPage(string stateContext)
        {
            Tracer.AML.Trace(TraceKind.Info, "Call to exit login page");
            amlMainBridge.InformAMLAboutExit(stateContext, referenceUri, webViewType);
            HideLoginWindow();
        }

        /// <summary>
        /// Blocks until the script answers the clearStorage id through any id callback, or until
        /// shutdown aborts it, and then deletes browser cookies. Any exception is traced and
        /// swallowed, so callers get no failure signal.
        /// </summary>
        public void ClearState(IAMLRequestContext reqContext = null)
        {
            if(IsShuttingDown)
            {
                return;
            }
            try
            {
                Tracer.AML.Trace(TraceKind.Info, "Invoking clearStorage AML");
                var requestId = GenerateRequestId();
                IAMLRequestContext requestContext = reqContext ?? new AMLRequestContext(true);
                AddRequest(requestId, requestContext);
                amlMainBridge.ClearStorage(requestId);
                requestContext.WaitForResponse();
                DeleteCookies();
            }
            catch(Exception)
            {
                Tracer.AML.Trace("Error while clearing state for AML");
            }
        }


        /// <summary>
        /// The flag is set first, so a request registered during or after the abort loop is aborted
        /// by AddRequest. Every pending waiter is then released with the aborted code. Requests
        /// sent by SetStoreConfiguration never enter the map, so they are not affected.
        /// </summary>
        public void CleanExit()
        {
            // Drops calls still queued for the ready signal, so a later ready signal sends
            // nothing.
            AuthmanLiteReadyEvent = null;
            IsShuttingDown = true;
            Tracer.AML.Trace("CleanExit was called - aborting all pending requests ...");
            // A single response object is shared by every aborted request.
            var resp = new AMLResponse() { ErrorCode = AMLErrors.AuthmanliteErrorCodes.AML_REQUEST_ABORTED.ToString() }; // aborted caused by shutdown;
            
            // ConcurrentDictionary.Keys returns a snapshot, so SetResponse can remove entries
            // while this loop runs.
            foreach(var id in requestMap.Keys)
            {
                SetResponse(id, resp);
            }
        }

        /// <summary>
        /// Blocks until SetLoggedOnState answers the id. If the request is aborted or answered
        /// through another callback, LoggedOnState keeps the context's value, which is false for a
        /// new context. During shutdown this returns false without contacting the script.
        /// </summary>
        public bool IsLoggedOnToAuthService(string tokenServiceUrl, IAMLRequestContext reqContext = null)
        {
            if (IsShuttingDown)
            {
                return false;
            }
            IAMLRequestContext requestContext = reqContext ?? new AMLRequestContext(true);
            string requestId = GenerateRequestId();
            AddRequest(requestId, requestContext);
            amlMainBridge.IsLoggedOnToAuthService(tokenServiceUrl, requestId);
            requestContext.WaitForResponse();
            Tracer.AML.Trace(TraceKind.Info, string.Format("IsLoggedOnToAuthService id : {0}, logged on to store: {1} with status: {2}", requestId, tokenServiceUrl, requestContext.LoggedOnState));
            
            return requestContext.LoggedOnState;
        }

        public void AuthmanLiteReady()
        {
            Tracer.AML.Trace("Authmanlite SDK is initialized with storage");
            // SendtoAuthmanLite takes the same lock on its parent, so no call can read the flag as
            // false and subscribe after the event has fired. Queued calls run inside this lock in
            // subscription order.
            lock (this)
            {
                IsAuthmanLiteReady = true;
                AuthmanLiteReadyEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Fire-and-forget: no id or map entry is created and reqContext is not used, so there is
        /// nothing to wait for and the shutdown flag is not checked.
        /// </summary>
        public void SetStoreConfiguration(string accountInfo, IAMLRequestContext reqContext = null)
        {     
                amlMainBridge.SetStoreConfiguration(accountInfo);
        }

        private void DeleteCookies()
        {
            // With no URL or name given, CefSharp deletes every cookie in the global store.
            Cef.GetGlobalCookieManager().DeleteCookies();
        }

        public void InitializeAMLWithConfigValues()
        {
            // Serializes the settings as a string-valued JSON object with the keys
            // primaryTokenLifeTime, secondaryTokenLifeTime, longLivedTokenSupport and platform.
            // The object is sent as "AMLInit", which is queued until the script is ready.
            string initObject = JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                { "primaryTokenLifeTime", Config.AMLPrimaryTokenValidity },
                { "secondaryTokenLifeTime", Config.AMLSecondaryTokenValidity },
                { "longLivedTokenSupport", Config.LongLivedTokenSupport.ToString() },
                { "platform", Config.Platform }
            });
            amlMainBridge.InitializeAuthmanLite(initObject);
        }
    }

    /// <summary>
    /// Bound to the login view as "external"; its only method lets the login page end the login.
    /// </summary>
    [ComVisible(true)]
    public class AuthmanliteLoginBridge
    {
        private IAuthmanLiteController parent;
        private ICallsToJavascript authmanliteView_comms;

        public AuthmanliteLoginBridge(IAuthmanLiteController parent, ICallsToJavascript authmanliteView_comms)
        {
            this.parent = parent;
            this.authmanliteView_comms = authmanliteView_comms;
        }

        /// <summary>
        /// Passes the page's state context to ExitLoginPage, which informs the script and hides the
        /// view.
        /// </summary>
        public void obrotroExitWebview(string stateContext)
        {
            parent.ExitLoginPage(stateContext);
        }
    }

    /// <summary>
    /// Bound to the main view as "ctxsNative". Methods that call parent carry answers from the
    /// script back to the controller by id. Methods that call SendtoAuthmanLite send named script
    /// calls with string arguments.
    /// </summary>
    [ComVisible(true)]
    public class AuthmanliteMainBridge : IAuthmanliteMainBridge
    {
        protected ICallsToJavascript callsToJs;
        private IAuthmanLiteController parent;

        public AuthmanliteMainBridge(IAuthmanLiteController parent, ICallsToJavascript callsToJavascript)
        {
            this.callsToJs = callsToJavascript;
            this.parent = parent;
        }

        public async Task<string> fetch(string inputJSON)
        {
            // Returns the fetch result to the script serialized as a JSON string.
            var fetchResponse = await HTTPFetch.Fetch(inputJSON);
            return JsonConvert.SerializeObject(fetchResponse);
        }

        public void openChildTab(string url, string refUri, string webViewType = "", string cookies = "")
        {            
            parent.ShowLoginWindow(url, refUri, webViewType);
        }

        public void SetResponse(string amlResponseReceived)
        {
            string id = string.Empty;
            // The id stays empty if parsing fails, so no pending request matches it.
            AMLResponse amlResponse = ParseResponseFromAML(amlResponseReceived, out id, false);
            parent.SetResponse(id, amlResponse);
        }

        public void SetResponseWithToken(string amlResponseReceived)
        {
            string id = string.Empty;
            AMLResponse amlResponse = ParseResponseFromAML(amlResponseReceived, out id,true);
            parent.SetResponse(id, amlResponse);
        }


        public void SetLoggedOffComplete(string id)
        {
            parent.SetLoggedOffComplete(id);
        }

        public void WriteAMLTrace(string traceKind, string message)
        {

            try
            {
                TraceKind javaScriptTraceKind = TraceKind.Info;
                // Unknown names fall back to Info. Enum.TryParse is case-sensitive here and also
                // accepts numeric text.
                if (!Enum.TryParse<TraceKind>(traceKind, out javaScriptTraceKind)) javaScriptTraceKind = TraceKind.Info;
                Tracer.AMLJS.Trace(javaScriptTraceKind, message);
            }
            catch (Exception ex)
            {
                    Tracer.AMLJS.Trace(String.Format("Error writing AML trace for request with length : {0} ; Error : {1}", message.Length, ex.Message));
            }
        }

        public string Encrypt(String storeConfigUrl, String token)
        {
            return EncryptionDecryptionHelper.Encrypt(storeConfigUrl, token);
        }

        public string Decrypt(String storeConfigUrl, String token)
        {
            return EncryptionDecryptionHelper.Decrypt(storeConfigUrl, token);
        }

        public void SetLoggedOnState(string id, string response)
        {
            parent.SetLoggedOnState(id, response);
        }

        public void AuthmanLiteReady()
        {
            parent.AuthmanLiteReady();
        }

        public void InitializeAuthmanLite(string initParams)
        {
            SendtoAuthmanLite("AMLInit", initParams);
        }

        public void SendReceive(string requestParams, string body, string headers, string id)
        {
            SendtoAuthmanLite("authStart", requestParams, body, headers, id);
        }

        public void SendReceiveWithToken(string requestParams, string body, string headers, string id)
        {
            SendtoAuthmanLite("SendReceiveWithToken", requestParams, body, headers, id);
        }

        /// <summary>
        /// The id comes first and the URL second here, unlike the other request calls, where the id
        /// is last.
        /// </summary>
        public void IsLoggedOnToAuthService(string tokenServiceUrl, string id)
        {
            SendtoAuthmanLite("isLoggedOnToAMLService", id, tokenServiceUrl);
        }

        public void InformAMLAboutExit(string stateContext, string referenceUri, string webViewType)
        {
            SendtoAuthmanLite("ctxs_exit_webview", stateContext, referenceUri, webViewType);
        }

        public void ClearStorage(string id)
        {
            SendtoAuthmanLite("clearStorage", id);
        }

        public void SetStoreConfiguration(string accountInfo)
        {
            SendtoAuthmanLite("setStoreConfiguration", accountInfo);
        }

        /// <summary>
        /// Expects a JSON object with "id" and "URLResponse", plus "token" when includeToken is
        /// set; "errorCode" and "errorMessage" are optional. A missing required key throws inside
        /// the try, the exception is traced, and the fields filled so far are returned. For
        /// example, {"id":"a1"} alone yields id "a1" with a null Response, so that request is still
        /// answered.
        /// </summary>
        private static AMLResponse ParseResponseFromAML(string amlResponseReceived, out string id, bool includeToken)
        {
            AMLResponse amlResponse = new AMLResponse();
            id = string.Empty;

            try
            {
                // JObject.Parse throws for text that is not a JSON object, which leaves id empty.
                JObject response = JObject.Parse(amlResponseReceived);
                id = response["id"].ToString();
                // For a string value ToString yields the raw text; for an object or array it
                // yields formatted JSON.
                amlResponse.Response = response["URLResponse"].ToString();
                if (includeToken)
                {
                    amlResponse.Token = response["token"].ToString();
                }
                if (response["errorCode"] != null)
                {
                    amlResponse.ErrorCode = response["errorCode"].ToString();
                }
                if (response["errorMessage"] != null)
                {
                    amlResponse.ErrorMsg = response["errorMessage"].ToString();
                }
            }
            catch (Exception ex)
            {
                Tracer.AML.Trace("Exception occurred while parsing the JSON from AML: " + ex.ToString() + " ");
            }
            return amlResponse;
        }
        /// <summary>
        /// Calls made before the ready signal are queued as event handlers and run in subscription
        /// order. They stay subscribed after they fire, so if ready is raised again, every queued
        /// call is sent again. The check and the subscription hold the same lock as
        /// AuthmanLiteReady, so a call cannot subscribe after the event has been raised.
        /// </summary>
        private void SendtoAuthmanLite(string name, params string[] args)
        {
            lock (parent)
            {
                if (parent.IsAuthmanLiteReady)
                {
                    InvokeScriptOnAML(name, args);
                }
                else
                {
                    // The handler captures name and args, so the call runs later with the same
                    // arguments.
                    parent.AuthmanLiteReadyEvent += (object sender, EventArgs e) =>
                    {
                        InvokeScriptOnAML(name, args);
                    };
                }
            }
        }
        /// <summary>
        /// Catching here means one failing queued call does not stop the remaining ready handlers,
        /// and a direct call does not throw to its caller.
        /// </summary>
        private void InvokeScriptOnAML(string name, params string[] args)
        {
            try
            {
                callsToJs.invokeScriptAsync(name, args);
            }
            catch (Exception ex)
            {
                Tracer.Web.Error(ex, $"Error calling web script Script Name: {name}");
            }
        }
    }
}
