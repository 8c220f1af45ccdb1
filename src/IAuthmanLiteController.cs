/*
 * Declares the contracts for the authentication controller, its request contexts and responses,
 * and the main bridge. The controller's static test hook accepts any IAuthmanliteMainBridge and
 * any map of IAMLRequestContext values, so these types can be replaced together.
 */
using Dazzle.BaseClassLibrary;
using Dazzle.Browsers;
using System;
using System.Threading.Tasks;

namespace AuthmanLite
{

    /// <summary>
    /// A context is registered under one id and released once by GotResponse; Response or
    /// LoggedOnState must be set before that call.
    /// </summary>
    public interface IAMLRequestContext
    {
        IAMLResponse Response { get; set; }
        /// <summary>
        /// In AMLRequestContext this is set only for non-blocking contexts and is null for blocking
        /// ones.
        /// </summary>
        TaskCompletionSource<IAMLResponse> responseCompletion { get; }
        bool LoggedOnState { get; set; }
        void GotResponse();
        void WaitForResponse();
        Task<IAMLResponse> WaitForResponseCompletion();
    }

    /// <summary>
    /// ErrorCode holds text: either the enum member name set by the controller or the value copied
    /// from the script's errorCode field.
    /// </summary>
    public interface IAMLResponse
    {
        string Response { get; set; }
        string Token { get; set; }
        string ErrorCode { get; set; }
        string ErrorMsg { get; set; }
    }


    /// <summary>
    /// Callbacks such as SetResponse, SetLoggedOffComplete and SetLoggedOnState complete requests
    /// by id, and the request methods block or await until that happens.
    /// </summary>
    public interface IAuthmanLiteController
    {
        ICtxWebBrowser AuthmanliteLoginView { get; set; }
        WindowVisibilityState StoredHostWindowVisibilityState { get; set; }

        bool IsAuthmanLiteReady { get; set; }

        /// <summary>
        /// Calls made before the module is ready are queued as handlers of this event.
        /// </summary>
        event EventHandler AuthmanLiteReadyEvent;

        string referenceUri { get; set; }

        void ClearState(IAMLRequestContext reqContext = null);
        void HideLoginWindow();
        IAMLResponse SendReceive(string requestParamsString, string body, string headers, IAMLRequestContext context = null);
        Task<IAMLResponse> SendReceiveAsync(string requestParamsString, string body, string headers, IAMLRequestContext context = null);
        IAMLResponse SendReceiveWithToken(string requestParamsString, string body, string headers, IAMLRequestContext context = null);
        void ShowLoginWindow(string url, string refUri, string webViewType);
        void SetResponse(string id, IAMLResponse amlResponse);
        void ExitLoginPage(string stateContext);
        void SetLoggedOffComplete(string id);
        void SetLoggedOnState(string id, string response);
        bool IsLoggedOnToAuthService(string tokenServiceUrl, IAMLRequestContext reqContext = null);
        void CleanExit();
        void HostWindowClosed(string stateContext);

        void AuthmanLiteReady();
        void SetStoreConfiguration(string accountInfo, IAMLRequestContext reqContext = null);
        void InitializeAMLWithConfigValues();


    }

    /// <summary>
    /// The members from fetch through AuthmanLiteReady receive data and pass it to the controller
    /// or helpers. The members after AuthmanLiteReady send named calls to the script.
    /// </summary>
    public interface IAuthmanliteMainBridge
    {
        Task<string> fetch(string inputJSON);
        void openChildTab(string url, string refUri, string webViewType = "", string cookies = "");
        void SetResponse(string amlResponseReceived);
        void SetResponseWithToken(string amlResponseReceived);
        void SetLoggedOffComplete(string id);
        void WriteAMLTrace(string traceKind, string message);
        string Encrypt(String storeConfigUrl, String token);
        string Decrypt(String storeConfigUrl, String token);
        void SetLoggedOnState(string id, string response);

        void AuthmanLiteReady();
        void IsLoggedOnToAuthService(string tokenServiceUrl, string id);
        void InformAMLAboutExit(string stateContext, string referenceUri, string webViewType);
        void ClearStorage(string id);

        /// <summary>
        /// Both take the request id last; it is the key under which the controller waits for the
        /// answer.
        /// </summary>
        void SendReceiveWithToken(string requestParams, string body, string headers, string id);
        void SendReceive(string requestParams, string body, string headers, string id);

        void InitializeAuthmanLite(string initParams);
        void SetStoreConfiguration(string accountInfo);
    }

}
