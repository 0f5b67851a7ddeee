/*
 * An ObservableCollection that can raise a Replace notification for an item whose contents changed
 * in place. This lets bound views refresh that entry without removing and re-adding it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using PrisaRo;

public class ItemObservableCollection<T> : ObservableCollection<T>
{
    public ItemObservableCollection()
        : base()
    { }

    public ItemObservableCollection(T item)
        : this()
    {
        Add(item);
    }

    public ItemObservableCollection(IEnumerable<T> items)
        : this()
    {
        foreach (T item in items) Add(item);
    }

    /// <summary>
    /// Outside a debugger, an item that is not in the collection is logged with its type and no
    /// event is raised. With a debugger attached, the check is skipped and the event uses whatever
    /// IndexOf returns.
    /// </summary>
    public void ReportItemChange(T item)
    {
        var index = IndexOf(item);
        if (!Debugger.IsAttached)
        {
            if(index < 0 || index >= Count)
            {
                Tools.OnlineLog("ReportItemChangeError",
                                new Dictionary<string, string>() { { "Type", item.GetType().ToString() } },
                                true);
                return;
            }
        }
        
        var args = 
            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                                                 item,
                                                 item,
                                                 IndexOf(item));

        OnCollectionChanged(args);
    }
}
