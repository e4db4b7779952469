using CommunityToolkit.Mvvm.Messaging.Messages;
using DraneLix.DTO;

namespace DraneLix.Messages;

/// <summary>
/// The server filter changed; Value is the filter.
/// </summary>
public class FilterChangedMessage : ValueChangedMessage<Filter>
{
    public FilterChangedMessage(Filter filter) : base(filter)
    {
    }
}
