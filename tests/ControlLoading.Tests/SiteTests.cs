/*
 * Integration tests against the example site served by ExampleSite, run one test at a time.
 * ExampleSiteTests share one server through the class fixture. They check the rendered page, the
 * callback handler, and, through headless Chromium, the page after its scripts run.
 * MisconfiguredSiteTests copy the site, cut out the ScriptManager or the settings section, start a
 * separate server on the copy and look for the error text in the page.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ControlLoading.Tests
{
    public class ExampleSiteTests : IClassFixture<ExampleSite>
    {
        private readonly ExampleSite _site;

        public ExampleSiteTests(ExampleSite site)
        {
            _site = site;
        }

        private string CallbackUrl(string page, string loader)
        {
            // Pulls the first argument of the LoadContent call whose other three arguments are the
            // given loader's panel ids. With no such call, the result is an empty string.
            return Regex.Match(page, "LoadContent\\('([^']*)', '" + loader + "_contentPanel', '" + loader + "_loadingPanel', '" + loader + "_faultPanel'\\);").Groups[1].Value;
        }

        [Fact]
        public void PageRendersLoadingTemplateAndLoadScript()
        {
            string page = _site.Get("/Default.aspx");

            Assert.Matches("<div id=\"TimeLoader_loadingPanel\">\\s*Loading the server time...\\s*</div>", page);
            Assert.Matches("<div id=\"TimeLoader_contentPanel\">\\s*</div>", page);
            Assert.Contains("<div id=\"TimeLoader_faultPanel\" style=\"display: none; \">", page);
            Assert.Matches("^/Default\\.load\\?c=[^&]+$", CallbackUrl(page, "TimeLoader"));
            Assert.StartsWith("/Default.load/a\\u0027b?c=", CallbackUrl(_site.Get("/Default.aspx/a'b"), "TimeLoader"));
            // The src attributes are HTML-encoded, so &amp; is turned back into & before each
            // WebResource.axd script is fetched. At least one of these scripts must define
            // LoadContent.
            Assert.Contains(Regex.Matches(page, "<script src=\"(/WebResource\\.axd[^\"]*)\"").Cast<Match>(),
                m => _site.Get(m.Groups[1].Value.Replace("&amp;", "&")).Contains("function LoadContent(url, contentId, loadingId, faultId)"));
        }

        [Fact]
        public void HandlerAnswersUserControlAndNothingForABadQuery()
        {
            string url = CallbackUrl(_site.Get("/Default.aspx"), "TimeLoader");
            // Points eight characters into the c value, and the character there is swapped between
            // A and B. The altered URL, like the short value on the last line, must get an empty
            // answer.
            int i = url.IndexOf("c=") + 10;

            Assert.Matches("^<p class=\"server-time\">Server time: \\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d</p>\\s*$", _site.Get(url));
            Assert.Equal("", _site.Get(url.Substring(0, i) + (url[i] == 'A' ? 'B' : 'A') + url.Substring(i + 1)));
            Assert.Equal("", _site.Get("/Default.load?c=AAAA"));
        }

        [Fact]
        public void BrowserShowsLoadedContentAndFault()
        {
            string profile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A throwaway profile folder, disabled background traffic and a ten-second virtual
            // time budget let the page's scripts finish before --dump-dom prints the DOM.
            string dom = ExampleSite.Run("chromium", "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --no-proxy-server"
                + " --user-data-dir=" + profile + " --dump-dom --virtual-time-budget=10000 " + _site.Url("/Default.aspx"));
            Directory.Delete(profile, true);

            Assert.Matches("<div id=\"TimeLoader_loadingPanel\" style=\"display: none;\">", dom);
            Assert.Matches("<div id=\"TimeLoader_contentPanel\"><p class=\"server-time\">Server time: ", dom);
            Assert.Matches("<div id=\"TimeLoader_faultPanel\" style=\"display: none; \">", dom);
            // The fault panel is expected to be visible with the fault text, while the content
            // panel stays empty.
            Assert.Matches("<div id=\"MissingLoader_contentPanel\">\\s*</div><div id=\"MissingLoader_faultPanel\" style=\"\">\\s*The missing control could not be loaded.", dom);
        }
    }

    public class MisconfiguredSiteTests
    {
        // A copy of the example site in which the text that the pattern matches is cut out of one file.
        private static string CopyOfExampleWithout(string file, string pattern)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            ExampleSite.Run("cp", "-r \"" + Path.Combine(ExampleSite.Root, "example") + "\" \"" + folder + "\"");
            string path = Path.Combine(folder, file);
            // Singleline lets . cross line breaks, so a pattern can cut a section spanning many
            // lines, as in web.config.
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), pattern, "", RegexOptions.Singleline));
            return folder;
        }

        [Fact]
        public void PageWithoutScriptManagerIsRefused()
        {
            string folder = CopyOfExampleWithout("Default.aspx", "<asp:ScriptManager[^>]*>");

            // The server still comes up even though the page fails, because the readiness check
            // accepts a 500 error page.
            using (ExampleSite site = new ExampleSite(folder))
                Assert.Contains("The incremental loader control requires a ScriptManager on the current page.", site.Get("/Default.aspx"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SiteWithoutSettingsIsRefused()
        {
            string folder = CopyOfExampleWithout("web.config", "<configSections>.*</IncrementalLoaderSettings>");

            using (ExampleSite site = new ExampleSite(folder))
                Assert.Contains("IncrementalHandlerConfig settings are not configured", site.Get("/Default.aspx"));
            Directory.Delete(folder, true);
        }
    }
}
