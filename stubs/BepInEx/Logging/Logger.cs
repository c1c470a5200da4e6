// Stand-in for BepInEx.Logging.Logger: the registered log sources and the listeners every line of
// a registered source goes to.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Sources whose lines reach the listeners; adding one subscribes to its LogEvent.</summary>
        public static ICollection<ManualLogSource> Sources { get; } = new SourceCollection();

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        private static void Dispatch(object sender, LogEventArgs e)
        {
            foreach (var listener in new List<ILogListener>(Listeners))
                listener.LogEvent(sender, e);
        }

        private class SourceCollection : Collection<ManualLogSource>
        {
            protected override void InsertItem(int index, ManualLogSource item)
            {
                item.LogEvent += Dispatch;
                base.InsertItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                this[index].LogEvent -= Dispatch;
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                foreach (var source in this) source.LogEvent -= Dispatch;
                base.ClearItems();
            }
        }
    }
}
