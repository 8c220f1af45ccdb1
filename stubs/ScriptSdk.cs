// Stand-in for the AuthmanLite script SDK that the host loads into its main view: it defines its
// functions in that view and answers through the bound native object "ctxsNative", calling it by
// name as the script does.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dazzle.Browsers;
using Newtonsoft.Json.Linq;

namespace AuthmanLite.ScriptSdk
{
    public class AuthmanLiteScript
    {
        private readonly CtxWebBrowser view;
        /// <summary>The token of each login, by the reference URI it was made for.</summary>
        private readonly ConcurrentDictionary<string, string> logins = new ConcurrentDictionary<string, string>();

        public AuthmanLiteScript(CtxWebBrowser mainView)
        {
            view = mainView;
            Define("AMLInit", args => InitParams = args[0]);
            Define("setStoreConfiguration", args => StoreConfiguration = args[0]);
            Define("authStart", args => _ = Request(args, "SetResponse"));
            Define("SendReceiveWithToken", args => _ = Request(args, "SetResponseWithToken"));
            Define("isLoggedOnToAMLService", args => Native("SetLoggedOnState", args[0], logins.ContainsKey(args[1]) ? "true" : "false"));
            Define("clearStorage", args =>
            {
                logins.Clear();
                Native("SetLoggedOffComplete", args[0]);
            });
            Define("ctxs_exit_webview", args => LogOn(args[0], args[1]));
        }

        /// <summary>The names of the functions called, in the order they were called.</summary>
        public ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();
        public string InitParams { get; private set; }
        public string StoreConfiguration { get; private set; }

        /// <summary>The SDK has loaded its storage and tells the native side.</summary>
        public void Ready()
        {
            Native("AuthmanLiteReady");
        }

        private void Define(string name, Action<string[]> function)
        {
            view.ScriptFunctions[name] = args =>
            {
                Calls.Enqueue(name);
                function(args);
            };
        }

        private object Native(string method, params object[] args)
        {
            return view.CallBound("ctxsNative", method, args);
        }

        /// <summary>A state context that carries a code logs referenceUri on, with the code as its token.</summary>
        private void LogOn(string stateContext, string referenceUri)
        {
            Match code = Regex.Match(stateContext ?? "", "[?&]code=([^&#]*)");
            if (code.Success && referenceUri != null)
            {
                logins[referenceUri] = Uri.UnescapeDataString(code.Groups[1].Value);
            }
        }

        /// <summary>
        /// args: requestParams ({url, method}), body, headers (a JSON object or empty), id. Fetches
        /// through ctxsNative.fetch and answers with the body, or with the error of a failed fetch.
        /// The answer with a token carries that of the login whose reference URI the URL starts with.
        /// </summary>
        private async Task Request(string[] args, string answer)
        {
            var reply = new JObject { ["id"] = args[3] };
            try
            {
                JObject requestParams = JObject.Parse(args[0]);
                if (answer == "SetResponseWithToken")
                {
                    string url = (string)requestParams["url"] ?? "";
                    reply["token"] = logins.FirstOrDefault(login => url.StartsWith(login.Key)).Value;
                }
                var input = new JObject
                {
                    ["url"] = requestParams["url"],
                    ["method"] = requestParams["method"],
                    ["body"] = args[1],
                    ["headers"] = string.IsNullOrEmpty(args[2]) ? null : JObject.Parse(args[2])
                };
                string fetched = await ((Task<string>)Native("fetch", input.ToString())).ConfigureAwait(false);
                reply["URLResponse"] = JObject.Parse(fetched)["body"];
            }
            catch (Exception ex)
            {
                reply["URLResponse"] = "";
                reply["errorCode"] = "AML_START_URL_REQUEST_EXCEPTION";
                reply["errorMessage"] = ex.Message;
            }
            Native(answer, reply.ToString());
        }
    }
}
