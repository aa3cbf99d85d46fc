namespace SysaTix.Audio;

/// <summary>
/// A capture source. DataAvailable carries wall-clock Unix seconds and 16-bit PCM.
/// </summary>
public interface IAudioSource : IDisposable
{
    event Action<double, byte[]>? DataAvailable;
    void Start();
    void Stop();
}
