/*
 * Deserialization shapes for JSON with a "points" array of objects keyed "t", "p" and "m"; Points
 * starts empty, so an absent key gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraneLix.Responses;

public class PlayerHistoryApiResponse
{
    [JsonPropertyName("points")]
    public List<PlayerHistoryApiPoint> Points { get; set; } = new();
}

public class PlayerHistoryApiPoint
{
    [JsonPropertyName("t")]
    public DateTime T { get; set; }

    [JsonPropertyName("p")]
    public int P { get; set; }

    [JsonPropertyName("m")]
    public int M { get; set; }
}
