/*
 * Holds the JSON shape of the server's update check answer; the snake_case property names match
 * the keys directly, and AppUpdateCore reads it to build its result.
 */
using System.Text.Json.Serialization;

namespace VelviNex.Shared.Update;

public sealed class UpdateCheckResponse
{
    public bool success { get; set; }
    public string? app { get; set; }

    public string? current_version { get; set; }
    public string? latest_version { get; set; }
    public bool update_available { get; set; }

    public string? download_url { get; set; }
    public string? sha256 { get; set; }

    public string? message { get; set; }
    public string? error { get; set; }
}
