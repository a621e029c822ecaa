/*
 * Request file shape: streams, each with a title and URL, defaulting to empty.
 */
namespace RenvaVo.NativePlayer;

internal sealed class PlaybackRequest
{
    public PlaybackStream[] Streams { get; set; } = [];
}

internal sealed class PlaybackStream
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}
