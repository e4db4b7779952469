/*
 * Observable id, name and optional hash, bound to the JSON keys "id", "name" and "hash". An absent
 * or null hash stays null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace DraneLix.Servers;

public partial class DlcInfo : ObservableObject
{
    [ObservableProperty]
    [property: JsonPropertyName("hash")]
    private uint? _hash;
    
    [ObservableProperty]
    [property: JsonPropertyName("id")]
    private ulong _id;
    
    [ObservableProperty]
    [property: JsonPropertyName("name")]
    private string _name = string.Empty;
}
