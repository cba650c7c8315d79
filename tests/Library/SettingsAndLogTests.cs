/*
 * Covers two static, process-wide services, so each test restores what it touches in a finally
 * block. AppSettings forwards value changes from added pages through its shared SettingsChanged
 * event. Log's level decides which messages reach Console.Out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RALVEREL.DataStructs;
using RALVEREL.Misc;
using Xunit;

namespace RALVEREL.Tests
{
    /// <summary>
    /// Console.Out and Log.level are global, so tests in this collection must not run in parallel
    /// with others.
    /// </summary>
    [CollectionDefinition("LibraryConsole", DisableParallelization = true)]
    public class LibraryConsoleCollection { }

    /// <summary>AppSettings pages and their change events; the Log level filter (runs alone: it swaps Console.Out).</summary>
    [Collection("LibraryConsole")]
    public class SettingsAndLogTests
    {
        [Fact]
        public void PagesForwardTheirChangesUntilRemovedAndADuplicateNameIsIgnored()
        {
            var page = new FakePage("library_tests_page");
            var twin = new FakePage("library_tests_page");
            var senders = new List<object>();
            // The handler filters by page name because the static event also fires for pages added
            // by other code.
            EventHandler<AppSettingsChangedArgs> seen = (s, e) => { if (e.PageName == page.PageName) senders.Add(s); };
            AppSettings.SettingsChanged += seen;
            try
            {
                AppSettings.AddPage(page);
                // The twin has the same name and is ignored, so its changes are never forwarded
                // and Pages keeps the first page.
                AppSettings.AddPage(twin);
                page["always_flash"] = true;
                twin["always_flash"] = true;
                Assert.Same(page, AppSettings.Pages[page.PageName]);
                AppSettings.RemovePage(page.PageName);
                page["always_flash"] = false;
                // Only the first change arrives: the twin's was never forwarded and the last came
                // after removal.
                Assert.Equal(new object[] { page }, senders);
                // Removing a name that is no longer registered throws.
                Assert.Throws<KeyNotFoundException>(() => AppSettings.RemovePage(page.PageName));
            }
            finally
            {
                AppSettings.SettingsChanged -= seen;
            }
        }

        [Fact]
        public void LogLevelFiltersConsoleOutput()
        {
            var console = Console.Out;
            var level = Log.level;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                Log.level = Log.Level.WARN;
                Log.info("library-tests-info");
                Log.warn("library-tests-warn");
            }
            finally
            {
                // Restored before the asserts run, so a failing assert cannot leave the console or
                // the level changed for later tests.
                Console.SetOut(console);
                Log.level = level;
            }
            Assert.DoesNotContain("library-tests-info", captured.ToString());
            Assert.Contains("library-tests-warn", captured.ToString());
        }
    }
}
