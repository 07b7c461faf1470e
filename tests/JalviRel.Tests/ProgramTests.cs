/*
 * Tests Program's start-page storage, address normalization, launch and self-test, using Harness
 * helpers: Site records requested paths, Temp supplies a fresh folder, Start launches the program
 * and Smoke returns the self-test's one-line result. Each test writes the favorite before
 * launching, so the run can read it.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static JalviRel.Tests.Harness;

namespace JalviRel.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartOpensTheSavedStartPage()
        {
            using (var site = new Site())
            {
                string dataHome = Temp();
                // The favorite goes in the JalviRel subfolder of the data home given to Start.
                Program.WriteFavorite(Path.Combine(dataHome, "JalviRel"), site.Root + "two");
                using (var process = Start("", dataHome))
                {
                    // Waits up to 30 seconds for the site to record "/two". The process is killed
                    // before the assert so a failure doesn't leave it running.
                    bool asked = SpinWait.SpinUntil(() => site.Paths.Contains("/two"), 30000);
                    process.Kill();
                    Assert.True(asked);
                }
            }
        }

        [Fact]
        public void SelfTestSavesThenRestoresItsProfileAndFavorite()
        {
            using (var site = new Site())
            {
                string folder = Temp();
                Program.WriteFavorite(folder, site.Root);
                // Runs twice on one folder: the first run initializes and saves, and the second
                // reports a restore, so state persists in the folder.
                Assert.Equal("PASS: HTTP 200; " + site.Root + "; profile initialized; favorite saved", Smoke(folder));
                Assert.True(File.Exists(Path.Combine(folder, "toolbar.png")));
                Assert.Equal("PASS: HTTP 200; " + site.Root + "; cookies, localStorage and favorite restored", Smoke(folder));
            }
        }

        [Fact]
        public void SelfTestFailsWhenTheBrowserCannotStartOrThePageFails()
        {
            using (var site = new Site())
            {
                string folder = Temp();
                // A file named Profile occupies the profile's path, so the self-test fails with an
                // IOException.
                File.WriteAllText(Path.Combine(folder, "Profile"), "");
                Assert.StartsWith("FAIL: IOException: ", Smoke(folder));
                folder = Temp();
                Program.WriteFavorite(folder, site.Root + "missing");
                Assert.Equal("FAIL: Unknown HTTP 404", Smoke(folder));
            }
        }

        [Fact]
        public void NormalizeGivesOneHttpOrHttpsAddressOrNull()
        {
            Assert.Equal("https://example.org/", Program.Normalize("  example.org "));
            Assert.Equal("https://localhost:8443/a", Program.Normalize("localhost:8443/a"));
            Assert.Equal("http://127.0.0.1:8080/a%20b?c", Program.Normalize("HTTP://127.0.0.1:8080/a b?c"));
            // Blank input, non-http schemes and a host containing a space all give null.
            foreach (string text in new[] { null, " ", "about:blank", "file:///etc/hosts", "mailto:a@b.c", "javascript:alert(1)", "https://exa mple" })
                Assert.Null(Program.Normalize(text));
        }

        [Fact]
        public void StartPageIsSavedReadBackAndCleared()
        {
            // The "new" folder doesn't exist yet, so the first read gives null.
            string folder = Path.Combine(Temp(), "new");
            Assert.Null(Program.ReadFavorite(folder));
            Program.WriteFavorite(folder, "http://127.0.0.1/a");
            Assert.Equal("http://127.0.0.1/a", Program.ReadFavorite(folder));
            Program.WriteFavorite(folder, null);
            Assert.Null(Program.ReadFavorite(folder));
            // A saved value is checked on read, so "about:blank" reads back as null.
            File.WriteAllText(Path.Combine(folder, "favorite.txt"), "about:blank");
            Assert.Null(Program.ReadFavorite(folder));
        }
    }
}
