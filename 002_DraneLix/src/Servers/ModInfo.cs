/*
 * Observable name with an optional hash and workshop id, read from the JSON keys "name", "hash"
 * and "workshop_id". Either number stays null when absent or null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace DraneLix.Servers;

public partial class ModInfo : ObservableObject
{
    [ObservableProperty]
    [property: JsonPropertyName("hash")]
    private uint? _hash;
    
    [ObservableProperty]
    [property: JsonPropertyName("name")]
    private string _name = string.Empty;
    
    [ObservableProperty]
    [property: JsonPropertyName("workshop_id")]
    private ulong? _workshopId;
}
