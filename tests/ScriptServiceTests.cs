/*
 * Calls the main bridge's trace and encryption methods through the bound ctxsNative object, as the
 * script would.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;
using static AuthmanLite.Tests.Host;

namespace AuthmanLite.Tests
{
    public class ScriptServiceTests
    {
        [Fact]
        public void WriteAMLTraceTracesTheKindAndAnUnknownKindAsInfo()
        {
            // Tracer writes to Console.Error, so error output goes to a StringWriter and is
            // restored in finally, even if a call throws.
            TextWriter standardError = Console.Error;
            var traced = new StringWriter();
            Console.SetError(traced);
            try
            {
                MainView.CallBound("ctxsNative", "WriteAMLTrace", "Warning", "known kind");
                // A kind name that matches no TraceKind is expected to be traced as Info.
                MainView.CallBound("ctxsNative", "WriteAMLTrace", "Bogus", "unknown kind");
            }
            finally
            {
                Console.SetError(standardError);
            }
            Assert.Contains("AMLJS Warning: known kind", traced.ToString());
            Assert.Contains("AMLJS Info: unknown kind", traced.ToString());
        }

        [Fact]
        public void OnlyTheSameStoreUrlDecryptsWhatItEncrypted()
        {
            var encrypted = (string)MainView.CallBound("ctxsNative", "Encrypt", "https://store16.test/", "secret token");
            Assert.DoesNotContain("secret token", encrypted);
            Assert.Equal("secret token", MainView.CallBound("ctxsNative", "Decrypt", "https://store16.test/", encrypted));
            // The store URL is the Data Protection purpose, so decrypting under another store URL
            // throws.
            Assert.ThrowsAny<CryptographicException>(() => MainView.CallBound("ctxsNative", "Decrypt", "https://other16.test/", encrypted));
        }
    }
}
