/*
 * Models the JSON commands the helper reads and turns a start-recording command into recording
 * settings. Command holds the "cmd" name plus optional fields, each mapped to a camelCase JSON
 * key, where null means the key was absent. RecordingOptions.FromStartCommand reads a Command,
 * fills in defaults for missing values, and clears display, window, camera and stream settings
 * when audioOnly is true.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LunoHelper;

public class Command
{
    /// <summary>
    /// Defaults to an empty string so Cmd is non-null even when the JSON has no "cmd" key.
    /// </summary>
    [JsonPropertyName("cmd")] public string Cmd { get; set; } = "";

    // start-recording
    [JsonPropertyName("display")] public int? Display { get; set; }
    /// <summary>
    /// Nullable so a missing key can be told apart from zero; FromStartCommand copies it to
    /// WindowId unless audioOnly is set.
    /// </summary>
    [JsonPropertyName("window")] public long? Window { get; set; }
    [JsonPropertyName("outfile")] public string? Outfile { get; set; }
    [JsonPropertyName("includeMic")] public bool? IncludeMic { get; set; }
    [JsonPropertyName("includeSystemAudio")] public bool? IncludeSystemAudio { get; set; }

    /// Composite the camera into the recording (microphone is configured with includeMic).
    [JsonPropertyName("includeCamera")] public bool? IncludeCamera { get; set; }

    /// "topLeft" | "topRight" | "bottomLeft" | "bottomRight".
    [JsonPropertyName("cameraPosition")] public string? CameraPosition { get; set; }

    /// "small" | "medium" | "large".
    [JsonPropertyName("cameraSize")] public string? CameraSize { get; set; }

    [JsonPropertyName("cameraRounded")] public bool? CameraRounded { get; set; }

    /// <summary>
    /// Of the fields from here through cameraDeviceId, FromStartCommand reads only streamUrl,
    /// streamMode and segmentDuration.
    /// </summary>
    [JsonPropertyName("enabled")] public bool? Enabled { get; set; }

    [JsonPropertyName("width")] public int? Width { get; set; }
    [JsonPropertyName("streamUrl")] public string? StreamUrl { get; set; }
    [JsonPropertyName("streamMode")] public string? StreamMode { get; set; }
    [JsonPropertyName("segmentDuration")] public int? SegmentDuration { get; set; }
    [JsonPropertyName("highlightWindow")] public long? HighlightWindow { get; set; }
    [JsonPropertyName("highlightDisplay")] public int? HighlightDisplay { get; set; }
    [JsonPropertyName("highlightColor")] public string? HighlightColor { get; set; }
    [JsonPropertyName("micDeviceId")] public string? MicDeviceId { get; set; }
    [JsonPropertyName("cameraDeviceId")] public string? CameraDeviceId { get; set; }

    /// Record audio only: no display, window, camera or stream settings are used.
    [JsonPropertyName("audioOnly")] public bool? AudioOnly { get; set; }
}

/// Recording parameters taken from a start-recording command, with defaults for what it omits.
public class RecordingOptions
{
    public int? DisplayId { get; set; }
    public long? WindowId { get; set; }

    /// Where to write the recording.
    public string? OutputPath { get; set; }

    /// <summary>
    /// These initializers match the fallbacks in FromStartCommand, so a default-constructed
    /// instance and one built from a command with every field absent agree.
    /// </summary>
    public bool IncludeMic { get; set; } = true;
    public bool IncludeSystemAudio { get; set; } = true;
    public bool IncludeCamera { get; set; }
    public string CameraPosition { get; set; } = "bottomRight";
    public string CameraSize { get; set; } = "small";
    public bool CameraRounded { get; set; } = true;
    public string? StreamUrl { get; set; }
    public string? StreamMode { get; set; }
    public int? SegmentDuration { get; set; }
    public bool AudioOnly { get; set; }

    public static RecordingOptions FromStartCommand(Command command)
    {
        // Example: {"audioOnly":true,"includeCamera":true,"display":1} gives IncludeCamera false
        // and DisplayId null, while IncludeMic still defaults to true; camera position, size and
        // rounding are copied regardless of audioOnly.
        var audioOnly = command.AudioOnly ?? false;
        return new RecordingOptions
        {
            AudioOnly = audioOnly,
            DisplayId = audioOnly ? null : command.Display,
            WindowId = audioOnly ? null : command.Window,
            OutputPath = command.Outfile,
            IncludeMic = command.IncludeMic ?? true,
            IncludeSystemAudio = command.IncludeSystemAudio ?? true,
            IncludeCamera = !audioOnly && (command.IncludeCamera ?? false),
            CameraPosition = command.CameraPosition ?? "bottomRight",
            CameraSize = command.CameraSize ?? "small",
            CameraRounded = command.CameraRounded ?? true,
            StreamUrl = audioOnly ? null : command.StreamUrl,
            StreamMode = audioOnly ? null : command.StreamMode,
            SegmentDuration = audioOnly ? null : command.SegmentDuration,
        };
    }
}
