using System.Text.Json.Serialization;

namespace SysaTix.Audio.Chain;

/// <summary>
/// Where a monitor tap captures the signal: the raw input, the signal after
/// auto gain, the pre-limiter signal, or the final output.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MonitorTapPoint
{
    RawInput,
    PostAgc,
    PreLimiter,
    Final,
}

public interface IAudioProcessor : IDisposable
{
    int SampleRate { get; }
    int Channels { get; }

    void Process(Span<float> interleavedSamples);

    float IntegratedLufs { get; }
    float ShortTermLufs { get; }
    float MomentaryLufs { get; }
    float TruePeakDbFs { get; }
    float GainReductionDb { get; }
    float AgcGainDb { get; }
    bool AgcGated { get; }
    float[] BandGainReductionDb { get; }
    bool[] BandGated { get; }
    int ClipsRepaired { get; }

    ProcessorSettings Settings { get; set; }

    /// <summary>
    /// Optional callback invoked during every processing block at the
    /// requested <see cref="TapPoint"/> with the buffer at that point. The
    /// callback receives its own copy — safe to hold. Fires on the
    /// audio thread. Null disables tap callbacks.
    /// </summary>
    event Action<ReadOnlyMemory<float>>? MonitorTap;

    /// <summary>
    /// Where in the chain the tap callback captures — default PreLimiter.
    /// </summary>
    MonitorTapPoint TapPoint { get; set; }
}
