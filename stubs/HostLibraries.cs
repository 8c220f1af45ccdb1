// Stand-ins for the host application's own libraries, in the namespaces that AuthmanLite imports:
// settings, tracing, the dispatcher, the host window (a stand-in that records what it is told),
// URL and encryption helpers, and the native HTTP fetch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Dazzle.Model;
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json.Linq;

namespace Dazzle
{
    /// <summary>The host's settings; AuthmanLite is on unless the host turns it off.</summary>
    public static class Config
    {
        public static bool AuthmanLiteSupported { get; set; } = true;
        public static string AMLPrimaryTokenValidity { get; set; }
        public static string AMLSecondaryTokenValidity { get; set; }
        public static bool LongLivedTokenSupport { get; set; }
        public static string Platform { get; set; }
    }
}

namespace Dazzle.Model
{
    public enum Grids
    {
        MainContainer,
        l2StateContext
    }
}

namespace Dazzle.Logger
{
    public enum TraceKind
    {
        Verbose,
        Info,
        Warning,
        Error
    }

    /// <summary>Writes one line per trace to standard error: the tracer's name, the kind, the message.</summary>
    public class Tracer
    {
        public static readonly Tracer AML = new Tracer("AML");
        public static readonly Tracer AMLJS = new Tracer("AMLJS");
        public static readonly Tracer Web = new Tracer("Web");

        private readonly string name;

        private Tracer(string name)
        {
            this.name = name;
        }

        public void Trace(string message)
        {
            Trace(TraceKind.Info, message);
        }

        public void Trace(TraceKind kind, string message)
        {
            Console.Error.WriteLine($"{name} {kind}: {message}");
        }

        public void Error(Exception ex, string message)
        {
            Trace(TraceKind.Error, message + " : " + ex.Message);
        }
    }
}

namespace Dazzle.BaseClassLibrary
{
    public interface IDispatcher
    {
        void Invoke(Action action);
    }

    /// <summary>There is no UI thread here: the action runs at once on the caller's thread.</summary>
    public class CurrentDispatcherWrapper : IDispatcher
    {
        public static IDispatcher Instance { get; } = new CurrentDispatcherWrapper();

        public void Invoke(Action action)
        {
            action();
        }
    }

    public struct WindowVisibilityState
    {
        public bool IsVisible { get; set; }
        public bool IsOnScreen { get; set; }
    }

    public interface IHostIndexControls
    {
        WindowVisibilityState WindowVisibilityState { get; set; }
        void InitialiseViewProperties(object element, Visibility visibility, bool focusable);
        void AddElementToGrid(object element, Grids grid);
        void BringGridToFront(Grids grid);
        void UpdateStoreNameAndUrl(string url);
    }

    /// <summary>The host window: records what it is told.</summary>
    public class HostWindow : IHostIndexControls
    {
        public WindowVisibilityState WindowVisibilityState { get; set; }
        public Grids? GridInFront { get; private set; }
        public Dictionary<object, Grids> ElementGrids { get; } = new Dictionary<object, Grids>();
        public Dictionary<object, Visibility> ElementVisibility { get; } = new Dictionary<object, Visibility>();
        public string StoreUrl { get; private set; }

        public void InitialiseViewProperties(object element, Visibility visibility, bool focusable)
        {
            ElementVisibility[element] = visibility;
        }

        public void AddElementToGrid(object element, Grids grid)
        {
            ElementGrids[element] = grid;
        }

        public void BringGridToFront(Grids grid)
        {
            GridInFront = grid;
        }

        public void UpdateStoreNameAndUrl(string url)
        {
            StoreUrl = url;
        }
    }
}

namespace Dazzle.BaseClassLibrary.Net
{
    public static class HTTPFetch
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// inputJSON is {url, method, headers, body}; headers is an object of names to values. The
        /// result is {status, headers, body}. A request that gets no answer throws.
        /// </summary>
        public static async Task<object> Fetch(string inputJSON)
        {
            JObject input = JObject.Parse(inputJSON);
            var request = new HttpRequestMessage(new HttpMethod((string)input["method"] ?? "GET"), (string)input["url"]);
            string body = (string)input["body"];
            if (!string.IsNullOrEmpty(body))
            {
                request.Content = new StringContent(body);
            }
            foreach (var header in input["headers"] as JObject ?? new JObject())
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, (string)header.Value) && request.Content != null)
                {
                    request.Content.Headers.Remove(header.Key);
                    request.Content.Headers.TryAddWithoutValidation(header.Key, (string)header.Value);
                }
            }
            using HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
            return new
            {
                status = (int)response.StatusCode,
                headers = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => string.Join(", ", h.Value)),
                body = await response.Content.ReadAsStringAsync().ConfigureAwait(false)
            };
        }
    }
}

namespace Dazzle.BaseClassLibrary.Utility
{
    public static class UrlHandler
    {
        /// <summary>The URL without its query and fragment, which may carry tokens.</summary>
        public static string GetUrlForLogs(string url)
        {
            return url?.Split('?', '#')[0];
        }
    }

    /// <summary>
    /// ASP.NET Core Data Protection with the store URL as the purpose: only the store URL that
    /// encrypted a token decrypts it. Decrypting with another throws a CryptographicException.
    /// </summary>
    public static class EncryptionDecryptionHelper
    {
        private static readonly IDataProtectionProvider provider = DataProtectionProvider.Create("AuthmanLite");

        public static string Encrypt(string storeConfigUrl, string token)
        {
            return provider.CreateProtector(storeConfigUrl).Protect(token);
        }

        public static string Decrypt(string storeConfigUrl, string token)
        {
            return provider.CreateProtector(storeConfigUrl).Unprotect(token);
        }
    }
}
