/*
 * Watches until every Vantage client process has exited, then raises AllClientsQuit. The first
 * subscriber starts a background poll that checks once a second, and the _watching flag stops a
 * second poll from starting while one is running.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Vantage.SetupUtility.Helpers
{
    public static class VantageClientHelper
    {
        internal static readonly string[] ClientProcessNames = { "EvritraVantage" };
        private static EventHandler _allClientsQuit;
        private static int _watching;

        // Raised once, when every Vantage client process has quit.
        public static event EventHandler AllClientsQuit
        {
            add
            {
                _allClientsQuit += value;
                // Only the subscriber that changes the flag from 0 to 1 starts the watcher.
                if (Interlocked.Exchange(ref _watching, 1) == 0)
                    Task.Run(WatchClients);
            }
            remove => _allClientsQuit -= value;
        }

        public static bool AllClientsExited()
        {
            return ClientProcessNames.All(name =>
            {
                var processes = Process.GetProcessesByName(name);
                foreach (var process in processes)
                    process.Dispose();
                return processes.Length == 0;
            });
        }

        private static async Task WatchClients()
        {
            while (!AllClientsExited())
                await Task.Delay(1000);
            Interlocked.Exchange(ref _watching, 0);
            // The handler list is swapped to null before it is invoked, so each subscriber is
            // called once. Because the flag was reset just before, a later subscriber starts a new
            // watch.
            Interlocked.Exchange(ref _allClientsQuit, null)?.Invoke(null, EventArgs.Empty);
        }
    }
}
