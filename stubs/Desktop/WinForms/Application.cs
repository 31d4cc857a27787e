// Stand-in for the desktop forms library on a machine whose runtime has none: a console process has no
// window messages, so there is nothing to pump and no message reaches a filter.
using System.Collections.Generic;

namespace System.Windows.Forms
{
    public interface IMessageFilter
    {
        bool PreFilterMessage(ref Message m);
    }

    public static class Application
    {
        private static readonly List<IMessageFilter> Filters = new List<IMessageFilter>();

        public static void DoEvents() { }

        public static void AddMessageFilter(IMessageFilter value) => Filters.Add(value);

        public static void RemoveMessageFilter(IMessageFilter value) => Filters.Remove(value);
    }
}
