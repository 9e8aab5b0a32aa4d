/*
 * Gives the H.264 encoder and decoder their Media Foundation plumbing through P/Invoke and
 * hand-declared COM interfaces. EnsureStarted starts the platform once per process, and
 * CreateTransform calls it before building a transform by class id. VideoType and CreateSample do
 * not start the platform themselves, so it must already be running when they are called. Media
 * types are filled from the GUID keys below, a sample wraps one memory buffer, ProcessOutput
 * drains one output, and ReadSample copies its bytes out. Release drops COM references at once
 * instead of waiting for the garbage collector.
 */
using System.Runtime.InteropServices;

namespace RemoteClient.Services.Video;

/// <summary>
/// The few Media Foundation calls the H.264 encoder and decoder need: start-up, media types,
/// samples and buffers, and the synchronous transform (MFT) interface. Interfaces declare only
/// the slots that are called; the others are placeholders that keep the vtable order.
/// </summary>
internal static class MediaFoundation
{
    public static readonly Guid ClsidH264Encoder = new("6ca50344-051a-4ded-9779-a43305165e35");
    public static readonly Guid ClsidH264Decoder = new("62ce7e72-4c71-4d20-b15d-452831a87d9d");

    /// <summary>
    /// These attribute keys go to SetGUID, SetUINT32 and SetUINT64. A 64-bit value holds two 32-bit
    /// halves built by Pack.
    /// </summary>
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MF_MT_MPEG_SEQUENCE_HEADER = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
    public static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    /// <summary>
    /// IsCleanPoint reads this sample attribute. A sample marked with it can be decoded without
    /// earlier samples.
    /// </summary>
    public static readonly Guid SampleCleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
    public static readonly Guid MediaTypeVideo = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid FormatH264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid FormatNV12 = new("3231564e-0000-0010-8000-00aa00389b71");

    public const uint InterlaceProgressive = 2;
    /// <summary>eAVEncH264VProfile_Base: no B-frames, so every input gives its output at once.</summary>
    public const uint ProfileBaseline = 66;

    public const uint MFT_MESSAGE_COMMAND_FLUSH = 0;
    public const uint MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    public const uint MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;
    /// <summary>
    /// These bits of MftOutputStreamInfo.Flags tell whether the transform allocates its output
    /// samples itself (PROVIDES) or may do so (CAN_PROVIDE).
    /// </summary>
    public const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;
    public const uint MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x200;

    /// <summary>
    /// The HRESULTs are kept as negative ints to compare with PreserveSig returns. ProcessOutput
    /// gives need-more-input when it has nothing to hand out yet, and stream-change when the output
    /// type must be set again. ProcessInput gives not-accepting while output still waits to be
    /// drained.
    /// </summary>
    public const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    public const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    public const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);

    private const uint Version = 0x00020070; // MF_VERSION
    /// <summary>
    /// Lazy runs MFStartup once, even across threads, and caches its HRESULT. A failed start is
    /// therefore not retried, and EnsureStarted throws the same error each time.
    /// </summary>
    private static readonly Lazy<int> Started = new(() => MFStartup(Version, 0));

    /// <summary>Starts Media Foundation once for the process; throws where it is missing.</summary>
    public static void EnsureStarted() => Marshal.ThrowExceptionForHR(Started.Value);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMediaType(out IMFMediaType mediaType);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateSample(out IMFSample sample);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMemoryBuffer(uint maxLength, out IMFMediaBuffer buffer);

    /// <summary>Creates an in-box transform by its class id.</summary>
    public static IMFTransform CreateTransform(Guid clsid)
    {
        EnsureStarted();
        // Activation goes through COM by class id. The cast then asks the new object for
        // IMFTransform and throws InvalidCastException where it lacks that interface.
        var type = Type.GetTypeFromCLSID(clsid, throwOnError: true)!;
        return (IMFTransform)Activator.CreateInstance(type)!;
    }

    /// <summary>A video media type of the given subtype and frame size.</summary>
    public static IMFMediaType VideoType(Guid subtype, int width, int height, int fps)
    {
        Marshal.ThrowExceptionForHR(MFCreateMediaType(out var type));
        // Every setter's HRESULT becomes an exception, so a type is returned only when all its
        // attributes were set.
        Marshal.ThrowExceptionForHR(type.SetGUID(MF_MT_MAJOR_TYPE, MediaTypeVideo));
        Marshal.ThrowExceptionForHR(type.SetGUID(MF_MT_SUBTYPE, subtype));
        // The decoder learns the size from the stream, so it passes 0 here.
        if (width > 0 && height > 0)
            Marshal.ThrowExceptionForHR(type.SetUINT64(MF_MT_FRAME_SIZE, Pack((uint)width, (uint)height)));
        if (fps > 0) Marshal.ThrowExceptionForHR(type.SetUINT64(MF_MT_FRAME_RATE, Pack((uint)fps, 1)));
        Marshal.ThrowExceptionForHR(type.SetUINT64(MF_MT_PIXEL_ASPECT_RATIO, Pack(1, 1)));
        Marshal.ThrowExceptionForHR(type.SetUINT32(MF_MT_INTERLACE_MODE, InterlaceProgressive));
        return type;
    }

    /// <summary>A sample holding one memory buffer of <paramref name="length"/> bytes.</summary>
    public static IMFSample CreateSample(int length, out IMFMediaBuffer buffer)
    {
        Marshal.ThrowExceptionForHR(MFCreateSample(out var sample));
        // A length of 0 or less still asks for a 1-byte buffer, so 0 becomes 1. The sample keeps
        // its own reference to the buffer, so the caller may release its copy of buffer once it no
        // longer writes to it.
        Marshal.ThrowExceptionForHR(MFCreateMemoryBuffer((uint)Math.Max(1, length), out buffer));
        Marshal.ThrowExceptionForHR(sample.AddBuffer(buffer));
        return sample;
    }

    /// <summary>Turns on low-latency mode, which makes the codec give each frame back at once.</summary>
    public static void SetLowLatency(IMFTransform transform)
    {
        // A transform without an attribute store, or one that fails to give it, simply runs
        // without low latency.
        if (transform.GetAttributes(out var attributes) < 0 || attributes is null) return;
        try { attributes.SetUINT32(MF_LOW_LATENCY, 1); }
        finally { Release(attributes); }
    }

    /// <summary>
    /// Asks the transform for one output sample. Where the transform does not allocate its own,
    /// one of <paramref name="size"/> bytes is handed in. Returns the HRESULT (need-more-input and
    /// stream-change included) and, on success, the filled sample, which the caller releases.
    /// </summary>
    public static int ProcessOutput(IMFTransform transform, bool providesSamples, int size, out IMFSample? result)
    {
        result = null;
        IMFSample? own = null;
        IMFMediaBuffer? ownBuffer = null;
        var buffers = new MftOutputDataBuffer[1];
        try
        {
            // When the transform does not allocate, a sample of size bytes is made here and its
            // interface pointer is placed in the single output slot. GetComInterfaceForObject adds
            // a reference that the finally removes.
            if (!providesSamples)
            {
                own = CreateSample(size, out ownBuffer);
                buffers[0].Sample = Marshal.GetComInterfaceForObject(own, typeof(IMFSample));
            }
            var hr = transform.ProcessOutput(0, 1, buffers, out _);
            // An event collection the transform may attach is released unread, since nothing here
            // uses it.
            if (buffers[0].Events != IntPtr.Zero) Marshal.Release(buffers[0].Events);
            // On a failure such as need-more-input or stream-change, result stays null and the
            // finally frees the sample made here.
            if (hr < 0) return hr;
            if (providesSamples)
            {
                // A success with no sample still returns the code and leaves result null, so the
                // code alone does not promise a sample.
                if (buffers[0].Sample == IntPtr.Zero) return hr;
                result = (IMFSample)Marshal.GetObjectForIUnknown(buffers[0].Sample);
            }
            else
            {
                result = own;
                // Clearing own keeps the finally from releasing the sample now handed to the
                // caller. ownBuffer is still released, because the sample holds the buffer.
                own = null;
            }
            return hr;
        }
        finally
        {
            // Our own reference to the pointer in the array (handed in or handed back) goes here;
            // the sample itself lives on in its RCW.
            if (buffers[0].Sample != IntPtr.Zero) Marshal.Release(buffers[0].Sample);
            Release(ownBuffer);
            Release(own);
        }
    }

    public static ulong Pack(uint high, uint low) => ((ulong)high << 32) | low;

    /// <summary>
    /// Unpack splits the halves in the same order, high first: the frame-size value for 1920 by
    /// 1080 gives High 1920 and Low 1080.
    /// </summary>
    public static (int High, int Low) Unpack(ulong value) => ((int)(value >> 32), (int)(value & 0xFFFFFFFF));

    /// <summary>Reads a sample's attribute store, which every sample has.</summary>
    public static bool IsCleanPoint(IMFSample sample)
    {
        // The cast asks the sample for IMFAttributes. A missing attribute makes GetUINT32 fail,
        // and that counts as not a clean point.
        var attributes = (IMFAttributes)sample;
        return attributes.GetUINT32(SampleCleanPoint, out var clean) >= 0 && clean != 0;
    }

    /// <summary>Copies the contiguous bytes of a sample out.</summary>
    public static byte[] ReadSample(IMFSample sample)
    {
        // A sample with several buffers is merged into one new buffer. With a single buffer, that
        // buffer itself comes back.
        Marshal.ThrowExceptionForHR(sample.ConvertToContiguousBuffer(out var buffer));
        try
        {
            // The third output is the current length, meaning the bytes actually written rather
            // than the capacity. Unlock runs before the buffer is released.
            Marshal.ThrowExceptionForHR(buffer.Lock(out var data, out _, out var length));
            try
            {
                var bytes = new byte[length];
                Marshal.Copy(data, bytes, 0, (int)length);
                return bytes;
            }
            finally { buffer.Unlock(); }
        }
        finally { Release(buffer); }
    }

    public static void Release(object? com)
    {
        // Null and managed objects are ignored, so finally blocks can pass variables that never
        // received a COM object.
        if (com is not null && Marshal.IsComObject(com)) Marshal.ReleaseComObject(com);
    }
}

/// <summary>
/// This is the layout of MFT_OUTPUT_STREAM_INFO. Flags carry the sample-allocation bits above, and
/// Size is the smallest output buffer the transform accepts.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MftOutputStreamInfo
{
    public uint Flags;
    public uint Size;
    public uint Alignment;
}

/// <summary>
/// This is the layout of MFT_OUTPUT_DATA_BUFFER. Sample and Events are raw pointers, so
/// ProcessOutput decides when each reference is released.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MftOutputDataBuffer
{
    public uint StreamId;
    public IntPtr Sample;
    public uint Status;
    public IntPtr Events;
}

/// <summary>
/// PreserveSig methods return the HRESULT instead of throwing, and LPStruct passes each Guid key by
/// reference, as the native methods expect. A placeholder must never be called; to use a slot,
/// replace its placeholder with the real signature in the same position.
/// </summary>
[ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    void _GetItem(); void _GetItemType(); void _CompareItem(); void _Compare();
    [PreserveSig] int GetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out uint value);
    [PreserveSig] int GetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out ulong value);
    void _GetDouble();
    [PreserveSig] int GetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out Guid value);
    void _GetStringLength(); void _GetString(); void _GetAllocatedString();
    [PreserveSig] int GetBlobSize([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out uint size);
    [PreserveSig] int GetBlob([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [Out] byte[] buffer, uint size, out uint written);
    void _GetAllocatedBlob(); void _GetUnknown(); void _SetItem(); void _DeleteItem(); void _DeleteAllItems();
    [PreserveSig] int SetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, uint value);
    [PreserveSig] int SetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, ulong value);
    void _SetDouble();
    [PreserveSig] int SetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPStruct)] Guid value);
}

/// <summary>IMFMediaType: its first slots are those of IMFAttributes, the only ones used.</summary>
[ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaType
{
    /// <summary>
    /// The slots repeat those of IMFAttributes in full, because a COM interop interface does not
    /// take over another interface's slots. Both lists must keep the same order.
    /// </summary>
    void _GetItem(); void _GetItemType(); void _CompareItem(); void _Compare();
    [PreserveSig] int GetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out uint value);
    [PreserveSig] int GetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out ulong value);
    void _GetDouble();
    [PreserveSig] int GetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out Guid value);
    void _GetStringLength(); void _GetString(); void _GetAllocatedString();
    [PreserveSig] int GetBlobSize([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out uint size);
    [PreserveSig] int GetBlob([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [Out] byte[] buffer, uint size, out uint written);
    void _GetAllocatedBlob(); void _GetUnknown(); void _SetItem(); void _DeleteItem(); void _DeleteAllItems();
    [PreserveSig] int SetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, uint value);
    [PreserveSig] int SetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, ulong value);
    void _SetDouble();
    [PreserveSig] int SetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPStruct)] Guid value);
}

[ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample
{
    // The 30 IMFAttributes slots come first; attributes are read through a cast to IMFAttributes.
    void _GetItem(); void _GetItemType(); void _CompareItem(); void _Compare(); void _GetUINT32(); void _GetUINT64();
    void _GetDouble(); void _GetGUID(); void _GetStringLength(); void _GetString(); void _GetAllocatedString();
    void _GetBlobSize(); void _GetBlob(); void _GetAllocatedBlob(); void _GetUnknown(); void _SetItem(); void _DeleteItem();
    void _DeleteAllItems(); void _SetUINT32(); void _SetUINT64(); void _SetDouble(); void _SetGUID(); void _SetString();
    void _SetBlob(); void _SetUnknown(); void _LockStore(); void _UnlockStore(); void _GetCount(); void _GetItemByIndex();
    void _CopyAllItems();
    void _GetSampleFlags(); void _SetSampleFlags(); void _GetSampleTime();
    /// <summary>
    /// Sample times and durations are in 100-nanosecond units.
    /// </summary>
    [PreserveSig] int SetSampleTime(long time);
    void _GetSampleDuration();
    [PreserveSig] int SetSampleDuration(long duration);
    void _GetBufferCount(); void _GetBufferByIndex();
    [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
}

[ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    /// <summary>
    /// Every successful Lock must be matched by Unlock before the buffer is released, as ReadSample
    /// does.
    /// </summary>
    [PreserveSig] int Lock(out IntPtr buffer, out uint maxLength, out uint currentLength);
    [PreserveSig] int Unlock();
    [PreserveSig] int GetCurrentLength(out uint length);
    [PreserveSig] int SetCurrentLength(uint length);
    [PreserveSig] int GetMaxLength(out uint length);
}

[ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFTransform
{
    void _GetStreamLimits(); void _GetStreamCount(); void _GetStreamIDs(); void _GetInputStreamInfo();
    [PreserveSig] int GetOutputStreamInfo(uint streamId, out MftOutputStreamInfo info);
    [PreserveSig] int GetAttributes(out IMFAttributes attributes);
    void _GetInputStreamAttributes(); void _GetOutputStreamAttributes(); void _DeleteInputStream(); void _AddInputStreams();
    void _GetInputAvailableType();
    [PreserveSig] int GetOutputAvailableType(uint streamId, uint index, out IMFMediaType type);
    [PreserveSig] int SetInputType(uint streamId, IMFMediaType? type, uint flags);
    [PreserveSig] int SetOutputType(uint streamId, IMFMediaType? type, uint flags);
    void _GetInputCurrentType();
    [PreserveSig] int GetOutputCurrentType(uint streamId, out IMFMediaType type);
    void _GetInputStatus(); void _GetOutputStatus(); void _SetOutputBounds(); void _ProcessEvent();
    [PreserveSig] int ProcessMessage(uint message, IntPtr param);
    [PreserveSig] int ProcessInput(uint streamId, IMFSample sample, uint flags);
    /// <summary>
    /// The array is marshalled both ways, so the sample and event pointers the transform writes
    /// come back into the caller's array.
    /// </summary>
    [PreserveSig] int ProcessOutput(uint flags, uint count, [In, Out] MftOutputDataBuffer[] buffers, out uint status);
}
