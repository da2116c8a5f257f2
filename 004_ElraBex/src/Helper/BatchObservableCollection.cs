/*
 * Lets a batch of items be added, or the whole contents swapped, with one Reset notification
 * instead of one per item. Both batch methods set a flag that makes the overridden change handler
 * drop events, then clear it and raise Reset once.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ElraBex.Helper;

public class BatchObservableCollection<T> : ObservableCollection<T>
{
    private readonly object _suppressLock = new();
    private bool _suppressOnCollectionChanged;

    public BatchObservableCollection()
    {
    }

    public BatchObservableCollection(IEnumerable<T> collection) : base(collection)
    {
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        // While a batch runs, the per-item Add and Clear notifications are discarded here.
        if (_suppressOnCollectionChanged)
        {
            return;
        }

        base.OnCollectionChanged(e);
    }

    public void AddRange(IEnumerable<T> list)
    {
        ArgumentNullException.ThrowIfNull(list);

        // The lock only keeps the two batch methods from overlapping each other; plain Add or
        // Remove calls do not take it.
        lock (_suppressLock)
        {
            _suppressOnCollectionChanged = true;
            foreach (var item in list)
            {
                Add(item);
            }

            _suppressOnCollectionChanged = false;
        }

        // Raised even when the supplied list was empty.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    public void ReplaceAll(IEnumerable<T> list)
    {
        ArgumentNullException.ThrowIfNull(list);

        lock (_suppressLock)
        {
            _suppressOnCollectionChanged = true;
            Clear();
            foreach (var item in list)
            {
                Add(item);
            }

            _suppressOnCollectionChanged = false;
        }

        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
