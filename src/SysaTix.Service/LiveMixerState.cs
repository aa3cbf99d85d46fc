namespace SysaTix.Service;

/// <summary>
/// Per-channel gain and on/off overrides set live by POST /api/mixer/live. A null slot is not
/// overridden: AudioSourceFactory then falls back to the channel's settings.
/// </summary>
public sealed class LiveMixerState
{
    private readonly float?[] _gainDb = new float?[AudioSourceFactory.MixerChannelCount];
    private readonly bool?[] _on = new bool?[AudioSourceFactory.MixerChannelCount];
    private readonly Lock _lock = new();

    /// <summary>Sets the channel's overrides; a null argument leaves that override as it was.</summary>
    public void Set(int channel, float? gainDb, bool? on)
    {
        if ((uint)channel >= (uint)_gainDb.Length)
            throw new ArgumentOutOfRangeException(nameof(channel));
        using (_lock.EnterScope())
        {
            if (gainDb is not null) _gainDb[channel] = gainDb;
            if (on is not null) _on[channel] = on;
        }
    }

    public float? GetGainDb(int channel)
    {
        using (_lock.EnterScope())
            return (uint)channel < (uint)_gainDb.Length ? _gainDb[channel] : null;
    }

    public bool? GetOn(int channel)
    {
        using (_lock.EnterScope())
            return (uint)channel < (uint)_on.Length ? _on[channel] : null;
    }
}
