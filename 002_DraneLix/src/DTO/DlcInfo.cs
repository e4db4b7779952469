/*
 * Holds an observable entry with an optional hash, a name and a numeric id; the toolkit generates
 * a change-notifying property for each underscored field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneLix.DTO;

public partial class DlcInfo : ObservableObject, ICloneable
{
    [ObservableProperty]
    private uint? _hash;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private ulong _id;

    object ICloneable.Clone()
    {
        return Clone();
    }

    public DlcInfo Clone()
    {
        // The copy is built through the generated setters, so later edits to either instance do
        // not affect the other.
        return new DlcInfo()
        {
            Hash = Hash,
            Id = Id,
            Name = Name
        };
    }
}
