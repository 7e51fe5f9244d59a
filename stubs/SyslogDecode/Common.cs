// Stand-in for the SyslogDecode package (not served by any registry here).
using System;

namespace SyslogDecode.Common
{
    public class ItemEventArgs<T> : EventArgs
    {
        public T Item { get; }

        public ItemEventArgs(T item)
        {
            Item = item;
        }
    }
}
