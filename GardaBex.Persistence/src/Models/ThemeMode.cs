/*
 * Offers Dark, Light or System, and is written to JSON as the member name rather than a number.
 */
using System.Text.Json.Serialization;

namespace GardaBex.Persistence.Models;

[JsonConverter(typeof(JsonStringEnumConverter<ThemeMode>))]
public enum ThemeMode
{
    Dark,
    Light,
    System,
}
