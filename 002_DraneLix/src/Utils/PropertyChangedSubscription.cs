/*
 * Attaches the handler to PropertyChanged at construction and detaches it on Dispose. Both
 * references are nulled after detaching, so later Dispose calls do nothing and the subscription no
 * longer holds the source or handler.
 */
using System.ComponentModel;

namespace DraneLix.utils;

/// <summary>
/// Подписка на INotifyPropertyChanged с гарантированной отпиской через IDisposable.
/// </summary>
public sealed class PropertyChangedSubscription : IDisposable
{
    private INotifyPropertyChanged? _source;
    private PropertyChangedEventHandler? _handler;

    public PropertyChangedSubscription(INotifyPropertyChanged source, PropertyChangedEventHandler handler)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));

        _source.PropertyChanged += _handler;
    }

    public void Dispose()
    {
        if (_source is null || _handler is null)
            return;

        _source.PropertyChanged -= _handler;

        _source = null;
        _handler = null;
    }
}
