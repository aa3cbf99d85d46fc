namespace SysaTix.Audio;

/// <summary>Placeholder source that never emits PCM. Used when real audio is disabled.</summary>
public sealed class NullAudioSource : IAudioSource, IDisposable
{
  /// <summary>
  /// Declared only to satisfy the interface; it is never raised.
  /// </summary>
  public event Action<double, byte[]>? DataAvailable;

  public void Start() { }
  public void Stop() { }
  public void Dispose() { }
}
