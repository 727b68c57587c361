/*
 * Calls MainForm's private static rules by reflection: hash matching, architecture checks and size
 * formatting. Matches builds a RuntimeItem with only Sha1 and Md5 set and tests both against the
 * bytes of "abc".
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace GameRuntimeDownloader.Tests
{
    // The rules that MainForm's jobs rest on, reached as MainForm's own private static methods.
    public class RuleTests
    {
        private static object Rule(string name, params object[] args)
        {
            // A wrong name gives a null MethodInfo, so the call fails. An exception inside the
            // rule arrives wrapped in TargetInvocationException.
            return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static bool Matches(string sha1, string md5)
        {
            // Returns null if no type has this name, and the next line then throws.
            var runtime = typeof(MainForm).Assembly.CreateInstance("GameRuntimeDownloader.RuntimeItem");
            runtime.GetType().GetProperty("Sha1").SetValue(runtime, sha1);
            runtime.GetType().GetProperty("Md5").SetValue(runtime, md5);
            return (bool)Rule("MatchesExpectedHash", Encoding.ASCII.GetBytes("abc"), runtime);
        }

        [Fact]
        public void HashCheckNeedsEveryGivenHashToMatch()
        {
            // These are the standard SHA-1 and MD5 digests of "abc".
            const string sha1 = "A9993E364706816ABA3E25717850C26C9CD0D89D", md5 = "900150983CD24FB0D6963F7D28E17F72";
            // The MD5 is lowercased here, so it must match regardless of case.
            Assert.True(Matches(sha1, md5.ToLowerInvariant()));
            // Empty and whitespace-only hashes count as not given, so nothing is checked and the
            // result is true.
            Assert.True(Matches("", " "));
            // Changing one digest fails the check even though the other still matches.
            Assert.False(Matches(sha1.Replace('A', 'B'), md5));
            Assert.False(Matches(sha1, md5.Replace('9', '8')));
        }

        [Fact]
        public void ArchitectureRulesFitThisMachine()
        {
            // The ARM64 results depend on the machine, so they are compared with the OS
            // architecture rather than fixed.
            bool isArm = RuntimeInformation.OSArchitecture == Architecture.Arm64;
            Assert.True((bool)Rule("IsArchitectureCompatible", "x86/x64"));
            Assert.True((bool)Rule("IsArchitectureCompatible", "x86"));
            Assert.True((bool)Rule("IsArchitectureCompatible", "x64"));
            Assert.Equal(isArm, (bool)Rule("IsArchitectureCompatible", "ARM64"));

            Assert.False((bool)Rule("NeedsArchitecturePrompt", "x86/x64"));
            Assert.False((bool)Rule("NeedsArchitecturePrompt", ""));
            // x86 always prompts, x64 prompts only on ARM64, and x86/x64, empty or ARM64 never
            // prompt.
            Assert.True((bool)Rule("NeedsArchitecturePrompt", "x86"));
            Assert.Equal(isArm, (bool)Rule("NeedsArchitecturePrompt", "x64"));
            Assert.False((bool)Rule("NeedsArchitecturePrompt", "ARM64"));
        }

        [Fact]
        public void FormatSizeChangesUnitAtEachBoundary()
        {
            // The invariant culture fixes "." as the decimal separator in the expected strings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // The unit steps at each power of 1024. 1023 stays in bytes with no decimals, while
            // 1024, 1024² and 1024³ each become 1.0 of the next unit.
            Assert.Equal("1023 B", Rule("FormatSize", 1023L));
            Assert.Equal("1.0 KB", Rule("FormatSize", 1024L));
            Assert.Equal("1.0 MB", Rule("FormatSize", 1048576L));
            Assert.Equal("1.0 GB", Rule("FormatSize", 1073741824L));
        }
    }
}
