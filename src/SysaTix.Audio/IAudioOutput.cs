namespace SysaTix.Audio;

/// <summary>
/// A playback sink for 16-bit PCM.
/// </summary>
public interface IAudioOutput : IDisposable
{
    float LevelDb { set; }
    void Start(string? deviceId);
    void Stop();
    void Enqueue(byte[] pcm);
}
