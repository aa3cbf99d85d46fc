namespace SysaTix.Audio;

/// <summary>Default sink that drops all audio. Replaced by PortAudioOutput.</summary>
public sealed class NullAudioOutput : IAudioOutput, IDisposable
{
  /// <summary>
  /// Level writes are accepted and ignored, so callers need no null check.
  /// </summary>
  public float LevelDb { set { } }

  public void Start(string? deviceId) { }
  public void Stop() { }
  public void Enqueue(byte[] pcm) { }
  public void Dispose() { }
}
