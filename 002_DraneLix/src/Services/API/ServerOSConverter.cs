/*
 * Converts a server OS between JSON and ServerOs: it reads a case-insensitive letter code or a raw
 * number, and writes the member's name.
 */
using DraneLix.DTO;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraneLix.Services.API;

/// <summary>
/// Для преобразования string "w"/"l" -> enum ServerOs.
/// </summary>
internal class ServerOSConverter : JsonConverter<ServerOs>
{
    public override ServerOs Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                // Null or any code besides w and l gives Unknown, as do tokens that are neither
                // strings nor numbers.
                return reader.GetString()?.ToLowerInvariant() switch
                {
                    "w" => ServerOs.Windows,
                    "l" => ServerOs.Linux,
                    _ => ServerOs.Unknown
                };

            case JsonTokenType.Number:
                // Numbers are cast without a range check, so a value with no matching member
                // passes through as is.
                return (ServerOs)reader.GetInt32();

            default:
                return ServerOs.Unknown;
        }
    }

    public override void Write(Utf8JsonWriter writer, ServerOs value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
