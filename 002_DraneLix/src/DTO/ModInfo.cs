/*
 * Holds an observable entry with an optional hash, a name and an optional workshop id, and offers
 * Clone for an independent copy.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneLix.DTO;

public partial class ModInfo : ObservableObject, ICloneable
{
    [ObservableProperty]
    private uint? _hash;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private ulong? _workshopId;

    /// <summary>
    /// The explicit implementation gives ICloneable callers an object, while direct callers get the
    /// typed ModInfo overload.
    /// </summary>
    object ICloneable.Clone()
    {
        return Clone();
    }

    public ModInfo Clone()
    {
        return new ModInfo()
        {
            Hash = Hash,
            Name = Name,
            WorkshopId = WorkshopId
        };
    }
}
