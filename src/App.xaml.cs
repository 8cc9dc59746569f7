/*
 * Merges a localized string dictionary into the application resources at startup when the thread
 * culture has a translation. The culture check and dictionary load run only on the first
 * LocalizedResources call. Later calls reuse the cached dictionary and merge it into whatever
 * dictionary they are given.
 */
using System;
using System.Threading;
using System.Windows;

namespace Ud700Dali
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static ResourceDictionary LocResources;
        private static bool LocResources_IsSet = false;

        App() {
            InitializeComponent();
            LocalizedResources(App.Current.Resources);
        }

        public static void LocalizedResources(ResourceDictionary res)
        {
            if (!LocResources_IsSet)
            {
                Uri LocResourceUri = null; // path where resources are stored
                // The flag is set before loading, so even a culture with no match is checked only
                // once per process.
                LocResources_IsSet = true; // only execute once

                // Get Machine Locale 
                String MachineLocale = Thread.CurrentThread.CurrentCulture.ToString();

                // Only "cs-CZ" has a translation. Any other culture leaves the URI null, nothing
                // is merged, and the default resources stay in use.
                switch (MachineLocale) // select resource language 
                {
                    case "cs-CZ":
                        LocResourceUri = new Uri(@"..\StringResources.xaml", UriKind.Relative);
                        break;
                }

                // Add resources
                if (LocResourceUri != null)
                {
                    LocResources = new ResourceDictionary();
                    LocResources.Source = LocResourceUri;
                }
            }                       // end-if;
            if(LocResources != null)
            {
                res.MergedDictionaries.Add(LocResources);
            }
        }                       // end-local_resources 

    }
}
