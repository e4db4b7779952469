/*
 * Contract to request, apply and reset a restore of the last server; TryApply may take a
 * collection change.
 */
using System.Collections.Specialized;

namespace DraneLix.Managers;

public interface ILastServerRestoreManager
{
    Task RequestRestoreAsync();
    void TryApply(NotifyCollectionChangedEventArgs? change = null);
    void Reset();
}
