/*
 * Fixed-size circular buffer whose element count is a power of two. Read and write positions count
 * upward and are masked to an index on each access, so their difference is the fill level. Read
 * advances only the read position and Write only the write position. Each publishes its new
 * position with Volatile.Write after copying, so the other side never sees a position ahead of the
 * data.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace SysaTix.Audio.Chain;

public sealed class RingBuffer<T> where T : struct
{
    private readonly T[] _buffer;
    private readonly int _mask;
    private int _writePos;
    private int _readPos;

    /// <summary>
    /// Capacity rounds up to a power of two: 3000 becomes 4096 with mask 4095, and 0 or 1 gives one
    /// slot.
    /// </summary>
    public RingBuffer(int capacity)
    {
        int size = 1;
        while (size < capacity) size <<= 1;
        _buffer = new T[size];
        _mask = size - 1;
    }

    public int Capacity => _buffer.Length;

    public int AvailableRead
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Volatile.Read(in _writePos) -
               Volatile.Read(in _readPos);
    }

    public int AvailableWrite
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _buffer.Length - AvailableRead;
    }

    public int Read(Span<T> destination)
    {
        int readPos = Volatile.Read(in _readPos);
        int writePos = Volatile.Read(in _writePos);
        // Reads at most the fill level or the destination length, returning 0 when either is
        // empty.
        int available = Math.Min(writePos - readPos, destination.Length);

        if (available == 0) return 0;

        int localRead = readPos & _mask;
        if (localRead + available <= _buffer.Length)
        {
            _buffer.AsSpan(localRead, available).CopyTo(destination);
        }
        else
        {
            // With 8 slots, read position 6 and 4 samples copies slots 6–7, then slots 0–1.
            int firstPart = _buffer.Length - localRead;
            _buffer.AsSpan(localRead, firstPart).CopyTo(destination);
            _buffer.AsSpan(0, available - firstPart).CopyTo(destination[firstPart..]);
        }

        Volatile.Write(ref _readPos, readPos + available);
        return available;
    }

    public int Write(ReadOnlySpan<T> source)
    {
        int writePos = Volatile.Read(in _writePos);
        int readPos = Volatile.Read(in _readPos);
        int free = _buffer.Length - (writePos - readPos);
        // When the source exceeds the free space, the excess is not stored; the return value gives
        // the count written.
        int toWrite = Math.Min(free, source.Length);

        if (toWrite == 0) return 0;

        int localWrite = writePos & _mask;
        if (localWrite + toWrite <= _buffer.Length)
        {
            source[..toWrite].CopyTo(_buffer.AsSpan(localWrite, toWrite));
        }
        else
        {
            int firstPart = _buffer.Length - localWrite;
            source[..firstPart].CopyTo(_buffer.AsSpan(localWrite, firstPart));
            source[firstPart..toWrite].CopyTo(_buffer.AsSpan(0, toWrite - firstPart));
        }

        Volatile.Write(ref _writePos, writePos + toWrite);
        return toWrite;
    }

    public void Clear()
    {
        Volatile.Write(ref _readPos, 0);
        Volatile.Write(ref _writePos, 0);
    }
}
