namespace SysaTix.Audio.Dsp;

/// <summary>
/// 4-point Hermite cubic-spline de-clipper operating on interleaved audio.
/// Reconstructs clipped sample runs by interpolating tangents from real
/// (unclipped) samples immediately surrounding each clipped region.
/// Supports clips that span block boundaries.
/// </summary>
public sealed class DeClipper
{
    private int _clipsRepaired;
    private int _clipsAbandoned;

    /// <summary>Detection threshold. Samples at or above this (absolute) are treated as clipped.</summary>
    public float Threshold { get; set; } = 0.9998f;

    /// <summary>Maximum consecutive clipped samples per repair. Longer runs are abandoned.</summary>
    public int MaxClipSamples { get; set; } = 2048;

    public int ClipsRepaired => _clipsRepaired;
    public int ClipsAbandoned => _clipsAbandoned;

    private struct ChannelState
    {
        public bool InClip;
        public bool CrossBlock;
        public int ClipStartIdx;
        public int ClipLength;
        public float P0;
        public float PPre;
        public float Pre;
        public float PrePre;
    }

    private readonly ChannelState[] _channelStates;
    private readonly int _channels;

    /// <summary>
    /// Every buffer passed to Process must hold whole frames of this channel count.
    /// </summary>
    public DeClipper(int channels = 2)
    {
        _channels = channels;
        _channelStates = new ChannelState[channels];
        for (var ch = 0; ch < channels; ch++)
            _channelStates[ch] = default;
    }

    public void Process(Span<float> buffer)
    {
        var frames = buffer.Length / _channels;
        for (var ch = 0; ch < _channels; ch++)
            ProcessChannel(buffer, ch, frames);
    }

    private void ProcessChannel(Span<float> buf, int ch, int frames)
    {
        ref var st = ref _channelStates[ch];
        var thresh = Threshold;
        var stride = _channels;

        for (var i = 0; i < frames; i++)
        {
            var s = buf[i * stride + ch];
            var clipped = MathF.Abs(s) >= thresh;

            if (!st.InClip)
            {
                if (clipped)
                {
                    st.InClip = true;
                    st.ClipStartIdx = i;
                    st.CrossBlock = false;
                    st.ClipLength = 1;
                    // The clip endpoints come from the last two unclipped samples seen. At the
                    // start of a stream these are zero from the default state.
                    st.P0 = st.Pre;
                    st.PPre = st.PrePre;
                }
                else
                {
                    st.PrePre = st.Pre;
                    st.Pre = s;
                }
            }
            else
            {
                if (!clipped)
                {
                    var p1 = s;
                    // At the block end the following sample is not available yet, so p1 stands in
                    // for it and the outgoing tangent becomes zero.
                    var pPost = (i + 1 < frames) ? buf[(i + 1) * stride + ch] : s;

                    if (st.ClipLength <= MaxClipSamples)
                    {
                        if (!st.CrossBlock)
                        {
                            ReconstructBlock(buf, ch, stride, st.ClipStartIdx, i,
                                st.PPre, st.P0, p1, pPost);
                        }
                        else
                        {
                            // Samples of this run that belonged to earlier blocks. Those samples
                            // are already emitted and are not rewritten; only the part in this
                            // block is rebuilt, at its position along the whole run.
                            var prevBlockSamples = st.ClipLength - i;
                            if (i > 0)
                            {
                                ReconstructPartial(buf, ch, stride, 0, i,
                                    prevBlockSamples, st.ClipLength,
                                    st.PPre, st.P0, p1, pPost);
                            }
                        }
                        _clipsRepaired++;
                    }
                    else
                    {
                        _clipsAbandoned++;
                    }

                    st.InClip = false;
                    st.ClipLength = 0;
                    // The next run's pre-points become the repaired boundary: p1 and the sample
                    // before it, or the old start point p0 when that sample was in an earlier block.
                    st.PrePre = i > 0 ? buf[(i - 1) * stride + ch] : st.P0;
                    st.Pre = p1;
                }
                else
                {
                    st.ClipLength++;
                    // Abandoned runs keep their clipped values. The run stays open to its end, where
                    // it is counted once, so its rest is not rebuilt from the old pre-clip points;
                    // the length is held just past the limit.
                    if (st.ClipLength > MaxClipSamples)
                    {
                        st.ClipLength = MaxClipSamples + 1;
                    }
                }
            }
        }

        // Marks a run left open at the block end, so the next block knows its start index refers
        // to an old buffer.
        if (st.InClip && !st.CrossBlock)
            st.CrossBlock = true;
    }

    private static void ReconstructBlock(Span<float> buf, int ch, int stride,
        int clipStartIdx, int clipEndIdx,
        float pPre, float p0, float p1, float pPost)
    {
        var n = clipEndIdx - clipStartIdx;
        if (n <= 0) return;

        ComputeTangents(n, pPre, p0, p1, pPost, out var m0, out var m1);

        // t runs over the open interval (0,1), with endpoints at p0 and p1. For example, n=3 gives
        // t values 0.25, 0.5 and 0.75.
        var invN1 = 1f / (n + 1);
        for (var k = 0; k < n; k++)
        {
            var t = (k + 1) * invN1;
            buf[(clipStartIdx + k) * stride + ch] = Hermite(t, p0, p1, m0, m1);
        }
    }

    private static void ReconstructPartial(Span<float> buf, int ch, int stride,
        int startFrameInBlock, int endFrameInBlock,
        int prevBlockSamples, int totalClipSamples,
        float pPre, float p0, float p1, float pPost)
    {
        if (endFrameInBlock <= startFrameInBlock) return;

        ComputeTangents(totalClipSamples, pPre, p0, p1, pPost, out var m0, out var m1);

        var invN1 = 1f / (totalClipSamples + 1);

        for (var k = startFrameInBlock; k < endFrameInBlock; k++)
        {
            var t = (prevBlockSamples + k + 1) * invN1;
            buf[k * stride + ch] = Hermite(t, p0, p1, m0, m1);
        }
    }

    private static void ComputeTangents(int n, float pPre, float p0, float p1, float pPost,
        out float m0, out float m1)
    {
        // The tangents are per-sample slopes rescaled to the unit t interval, which spans n+1
        // sample steps.
        float scale = n + 1;
        m0 = (p0 - pPre) * scale;
        m1 = (pPost - p1) * scale;

        // limit tangents to prevent overshoot; the floor is 0.05 per sample step, rescaled like the
        // tangents, so a peak between two like levels can still rise above them
        var maxSwing = MathF.Max(MathF.Abs(p1 - p0) * 3f, 0.05f * scale);
        m0 = Math.Clamp(m0, -maxSwing, maxSwing);
        m1 = Math.Clamp(m1, -maxSwing, maxSwing);
    }

    /// <summary>
    /// Cubic Hermite basis. At t=0 it returns p0 and at t=1 it returns p1.
    /// </summary>
    private static float Hermite(float t, float p0, float p1, float m0, float m1)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        return (2f * t3 - 3f * t2 + 1f) * p0
             + (t3 - 2f * t2 + t) * m0
             + (-2f * t3 + 3f * t2) * p1
             + (t3 - t2) * m1;
    }
}
