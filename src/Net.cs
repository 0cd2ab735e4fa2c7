/*
 * Defines the JSON shapes the server returns for statistics: an overall total, a daily total, and
 * a count and daily count for each player.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

record Stats(
    [property: JsonPropertyName("total")] int total,
    [property: JsonPropertyName("todayTotal")] int todayTotal,
    [property: JsonPropertyName("players")] Player[] players);
record Player(
    [property: JsonPropertyName("name")] string name,
    [property: JsonPropertyName("count")] int count,
    [property: JsonPropertyName("today")] int today);
