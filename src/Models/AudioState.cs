namespace AudioOutputPlugin.Models
{
    /// <summary>
    /// Whether a camera takes audio, as its compatibility test found.
    /// </summary>
    enum AudioState
    {
        Unknown,
        Supported,
        Unauthorized,
        Unsupported
    }
}
