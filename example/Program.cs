// Does the host application's part, through the stand-ins of stubs/: makes the window, the main
// view with the script SDK in it, and the controller, then sends one request and exits cleanly.
using System;
using AuthmanLite;
using AuthmanLite.ScriptSdk;
using CefSharp;
using Dazzle.BaseClassLibrary;
using Dazzle.Browsers;
using Newtonsoft.Json.Linq;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- <url>");
    Console.WriteLine("Sends one GET request to <url> through AuthmanLite and prints the response.");
    return 2;
}

Cef.RegisterScheme(OIDCCustomSchemeHandlerFactory.SchemeName, new OIDCCustomSchemeHandlerFactory());
var window = new HostWindow();
var mainView = new CtxWebBrowser();
var script = new AuthmanLiteScript(mainView);
var controller = new AuthmanLiteController(window, mainView, new CallsToJavascript(mainView));
script.Ready();

var requestParams = new JObject { ["url"] = args[0], ["method"] = "GET" };
IAMLResponse response = controller.SendReceive(requestParams.ToString(), "", "");
controller.CleanExit();
if (response.ErrorCode != null)
{
    Console.WriteLine($"{response.ErrorCode}: {response.ErrorMsg}");
    return 1;
}
Console.WriteLine(response.Response);
return 0;
