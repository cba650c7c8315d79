using System;
using System.Collections.Generic;
using System.Linq;

namespace RALVEREL.DataStructs
{
    // Mixture of Facede plattern and Chain of Responsibility.
    // It use a centralized event manager to accept event messages from sub-pages, 
    // and then notify even to other pages
    // We don't want to have singleton instance handling distributed in different page control classes
    static public class AppSettings
    {
        /// <summary>
        /// Keyed by PageName. A later page with an existing name is ignored and is not subscribed.
        /// </summary>
        static readonly Dictionary<string, IAppSettingsPage> pages = new Dictionary<string, IAppSettingsPage>();
        public static Dictionary<string, IAppSettingsPage> Pages { get { return pages; } }

        public static event EventHandler<AppSettingsChangedArgs> SettingsChanged;

        public static void AddPage(IAppSettingsPage page)
        {
            if (pages.Any(p => p.Key == page.PageName))
                return;
            pages.Add(page.PageName, page);
            page.EventValueChanges += accept_page_settings_chaged;
        }

        /// <summary>
        /// The page name must be registered; the indexer throws KeyNotFoundException otherwise.
        /// </summary>
        public static void RemovePage(string page_name)
        {
            pages[page_name].EventValueChanges -= accept_page_settings_chaged;
            pages.Remove(page_name);
        }

        /// <summary>
        /// Forwards the original page as sender, so subscribers can tell which page changed.
        /// </summary>
        static void accept_page_settings_chaged(object s, AppSettingsChangedArgs e)
        {
            SettingsChanged?.Invoke(s, e);
        }
    }
}
