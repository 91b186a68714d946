/*
 * Feeds JSON lines through System.Text.Json into Command and then
 * RecordingOptions.FromStartCommand, checking which values carry over, which fall back when
 * omitted, and what audioOnly clears.
 */
using System.Text.Json;
using Xunit;

namespace LunoHelper.Tests;

public class RecordingOptionsTests
{
    /// Every field that FromStartCommand reads but audioOnly, none at its fallback.
    private const string EveryField = """
        {"cmd":"start-recording","display":2,"window":77,"outfile":"a.mp4","includeMic":false,
        "includeSystemAudio":false,"includeCamera":true,"cameraPosition":"topLeft","cameraSize":"large",
        "cameraRounded":false,"streamUrl":"rtmp://example/live","streamMode":"hls","segmentDuration":6
        """;

    /// <summary>
    /// Hands the deserialized Command back through out, so tests can check raw fields, such as
    /// nulls for omitted booleans, next to the mapped options.
    /// </summary>
    private static RecordingOptions FromLine(string line, out Command command)
    {
        command = JsonSerializer.Deserialize<Command>(line)!;
        return RecordingOptions.FromStartCommand(command);
    }

    [Fact]
    public void EveryGivenValueIsCarriedOver()
    {
        // EveryField leaves its object open, so the audioOnly field and the closing brace are
        // appended here.
        var options = FromLine(EveryField + ""","audioOnly":false}""", out var command);

        Assert.Equal("start-recording", command.Cmd);
        Assert.Equal(2, options.DisplayId);
        // WindowId is compared as a long, hence 77L.
        Assert.Equal(77L, options.WindowId);
        Assert.Equal("a.mp4", options.OutputPath);
        Assert.False(options.IncludeMic);
        Assert.False(options.IncludeSystemAudio);
        Assert.True(options.IncludeCamera);
        Assert.Equal("topLeft", options.CameraPosition);
        Assert.Equal("large", options.CameraSize);
        Assert.False(options.CameraRounded);
        Assert.Equal("rtmp://example/live", options.StreamUrl);
        Assert.Equal("hls", options.StreamMode);
        Assert.Equal(6, options.SegmentDuration);
        Assert.False(options.AudioOnly);
    }

    [Fact]
    public void OmittedFieldsStayNullAndFallBack()
    {
        // From an empty object Cmd becomes an empty string and the nullable booleans stay null,
        // while the options fall back to mic and system audio on, camera off, bottomRight, small
        // and rounded.
        var options = FromLine("{}", out var command);

        Assert.Equal("", command.Cmd);
        Assert.Null(command.IncludeMic);
        Assert.Null(command.AudioOnly);
        Assert.Null(options.DisplayId);
        Assert.Null(options.OutputPath);
        Assert.True(options.IncludeMic);
        Assert.True(options.IncludeSystemAudio);
        Assert.False(options.IncludeCamera);
        Assert.Equal("bottomRight", options.CameraPosition);
        Assert.Equal("small", options.CameraSize);
        Assert.True(options.CameraRounded);
        Assert.False(options.AudioOnly);
    }

    [Fact]
    public void AudioOnlyClearsDisplayWindowCameraAndStreamButKeepsTheRest()
    {
        // Microphone and system audio are omitted: audio-only still turns them on.
        var options = FromLine("""
            {"display":2,"window":77,"outfile":"a.mp4","includeCamera":true,"cameraPosition":"topLeft",
            "cameraSize":"large","cameraRounded":false,"streamUrl":"rtmp://example/live","streamMode":"hls",
            "segmentDuration":6,"audioOnly":true}
            """, out _);

        Assert.True(options.AudioOnly);
        // Display, window, camera and every stream setting are cleared even though each was given.
        Assert.Null(options.DisplayId);
        Assert.Null(options.WindowId);
        Assert.False(options.IncludeCamera);
        Assert.Null(options.StreamUrl);
        Assert.Null(options.StreamMode);
        Assert.Null(options.SegmentDuration);
        // Output path and camera layout survive although the camera itself is turned off.
        Assert.Equal("a.mp4", options.OutputPath);
        Assert.True(options.IncludeMic);
        Assert.True(options.IncludeSystemAudio);
        Assert.Equal("topLeft", options.CameraPosition);
        Assert.Equal("large", options.CameraSize);
        Assert.False(options.CameraRounded);
    }
}
