// Stand-in for the phone OS's Windows.Storage.ApplicationData: only LocalSettings.Values, which the
// apps call, kept in memory for the life of the process.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        private static readonly ApplicationData current = new ApplicationData();
        private readonly ApplicationDataContainer localSettings = new ApplicationDataContainer();

        public static ApplicationData Current
        {
            get { return current; }
        }

        public ApplicationDataContainer LocalSettings
        {
            get { return localSettings; }
        }
    }

    public sealed class ApplicationDataContainer
    {
        private readonly IDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public IDictionary<string, object> Values
        {
            get { return values; }
        }
    }
}
