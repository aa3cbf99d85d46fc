// Stand-in for the PortAudio device library (PortAudioSharp). Not a binding: it simulates a machine
// with one input device (a steady low test tone) and one output device (which discards what it pulls).
namespace PortAudioSharp;

public static class PortAudio
{
    private static readonly DeviceInfo[] Devices =
    [
        new() { name = "Simulated input (PortAudio stand-in)", maxInputChannels = 2, defaultLowInputLatency = 0.01 },
        new() { name = "Simulated output (PortAudio stand-in)", maxOutputChannels = 2, defaultLowOutputLatency = 0.01 },
    ];

    public static void Initialize() { }
    public static void Terminate() { }

    public static int DeviceCount => Devices.Length;
    public static int DefaultInputDevice => 0;
    public static int DefaultOutputDevice => 1;

    public static DeviceInfo GetDeviceInfo(int device) =>
        (uint)device < (uint)Devices.Length ? Devices[device] : throw new ArgumentOutOfRangeException(nameof(device));
}

public struct DeviceInfo
{
    public string name;
    public int maxInputChannels;
    public int maxOutputChannels;
    public double defaultLowInputLatency;
    public double defaultLowOutputLatency;
}

public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;
    public double suggestedLatency;
    public IntPtr hostApiSpecificStreamInfo;
}

public enum SampleFormat { Int16 }
public enum StreamFlags { NoFlag }
public enum StreamCallbackResult { Continue, Abort }
public enum StreamCallbackFlags { }
public struct StreamCallbackTimeInfo { }
