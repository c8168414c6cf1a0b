/*
 * Runs the built LicenseHost.exe with a command as its argument and the text on standard input. It
 * checks that protect and unprotect round-trip the text, and that any bad call ends with exit code
 * 1, no output and the license message on standard error.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BoardSide.Tests
{
    public class LicenseHostTests
    {
        const string Failure = "Windows could not access this computer's protected license information.";
        // The protected data keys live under HOME, so each test keeps its own.
        readonly Dictionary<string, string> environment = new Dictionary<string, string> { { "HOME", Parts.TemporaryFolder() } };
        readonly string exe = Path.Combine(Parts.Folder("003_part"), "LicenseHost.exe");

        [Fact]
        public void ProtectedTextUnprotectsToTheSameText()
        {
            // Non-ASCII text checks that the UTF-8 pipes Parts sets up carry the text unchanged
            // both ways.
            var protect = Parts.Run(exe, "protect", "Zoë – 15 tablets", environment);
            Assert.Equal(0, protect.Code);
            Assert.NotEqual("Zoë – 15 tablets", protect.Output);
            var unprotect = Parts.Run(exe, "unprotect", protect.Output, environment);
            Assert.Equal((0, "Zoë – 15 tablets"), (unprotect.Code, unprotect.Output));
        }

        [Fact]
        public void BadArgumentsAndForeignInputFailWithTheLicenseMessage()
        {
            foreach (var call in new[] { ("nonsense", ""), ("", ""), ("unprotect", "not its own base64"), ("unprotect", "c2VjcmV0") })
            {
                var result = Parts.Run(exe, call.Item1, call.Item2, environment);
                Assert.Equal((1, "", Failure), (result.Code, result.Output, result.Error));
            }
        }
    }
}
