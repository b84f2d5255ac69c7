/*
 * Declares the COM interop for per-process loopback capture and wraps its asynchronous activation
 * in a Task. AtivarParaProcesso packs the target pid and include/exclude mode into a parameters
 * blob. It passes the blob to ActivateAudioInterfaceAsync on the process-loopback device and waits
 * for the Concluido callback to deliver the IAudioClient. The caller then initializes that client
 * and gets the capture interface through the declarations below. Their method order must match the
 * native vtable order.
 */
using System.Runtime.InteropServices;

namespace Vox4u;

// Captura de som por processo (WASAPI, VAD\Process_Loopback: Windows 10 2004 ou superior).
// Modo sÛ-saÌda: captura tudo que o processo escolhido toca, e nada do microfone.
internal static class Wasapi
{
    public const string VAD_PROCESS_LOOPBACK = @"VAD\Process_Loopback";
    public static readonly Guid IID_IAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    public static readonly Guid IID_IAudioCaptureClient = new("C8ADBD64-E71E-48a0-A4DE-185C395CD317");

    /// <summary>
    /// PreserveSig false turns a failing HRESULT from the call itself into an exception; the
    /// activation result arrives later through the completion handler.
    /// </summary>
    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation op);

    /// <summary>
    /// Returns a client for the pid's process tree, or for everything except it when excluir is
    /// true; throws TimeoutException if no callback arrives within 5 seconds.
    /// </summary>
    public static async Task<IAudioClient> AtivarParaProcesso(int pid, bool excluir = false)
    {
        var ap = new ActivationParams
        {
            ActivationType = 1, // PROCESS_LOOPBACK
            TargetProcessId = (uint)pid,
            ProcessLoopbackMode = excluir ? 1 : 0 // 0 INCLUDE_TARGET_PROCESS_TREE, 1 EXCLUDE
        };
        // Both blocks are unmanaged because the native call reads them by pointer; the
        // PROPVARIANT's blob points at the parameters block.
        IntPtr pAp = Marshal.AllocHGlobal(Marshal.SizeOf<ActivationParams>());
        IntPtr pPv = Marshal.AllocHGlobal(Marshal.SizeOf<PropVariantBlob>());
        try
        {
            Marshal.StructureToPtr(ap, pAp, false);
            // cbSize is the size of the parameters struct: 12 bytes, from three 4-byte fields.
            Marshal.StructureToPtr(new PropVariantBlob { vt = 0x41 /* VT_BLOB */, cbSize = (uint)Marshal.SizeOf<ActivationParams>(), pBlobData = pAp }, pPv, false);
            var h = new Concluido();
            // The operation object is discarded; completion is observed only through h.
            ActivateAudioInterfaceAsync(VAD_PROCESS_LOOPBACK, IID_IAudioClient, pPv, h, out _);
            // The blocks are freed after this await, whether a result, an error or the timeout
            // ended it.
            return await h.Tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally { Marshal.FreeHGlobal(pPv); Marshal.FreeHGlobal(pAp); }
    }

    /// <summary>
    /// The callback may run on another thread; RunContinuationsAsynchronously keeps the awaiting
    /// code from running inside it.
    /// </summary>
    sealed class Concluido : IActivateAudioInterfaceCompletionHandler
    {
        public readonly TaskCompletionSource<IAudioClient> Tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op)
        {
            try
            {
                // A negative HRESULT becomes an exception; otherwise the activated object is cast
                // to IAudioClient, and a failed cast also faults the task.
                op.GetActivateResult(out int hr, out object activated);
                if (hr < 0) Tcs.TrySetException(Marshal.GetExceptionForHR(hr) ?? new Exception("hr " + hr));
                else Tcs.TrySetResult((IAudioClient)activated);
            }
            catch (Exception e) { Tcs.TrySetException(e); }
        }
    }

    /// <summary>
    /// Must stay three 4-byte fields in this order, because it is copied byte for byte into the
    /// blob.
    /// </summary>
    public struct ActivationParams
    {
        public int ActivationType;       // 0 default ∑ 1 process loopback
        public uint TargetProcessId;
        public int ProcessLoopbackMode;  // 0 include process tree ∑ 1 exclude
    }

    /// <summary>
    /// Pack 2 removes padding, giving 18 bytes: two ushorts, two uints, then three ushorts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct WaveFormatEx
    {
        public ushort wFormatTag, nChannels;
        public uint nSamplesPerSec, nAvgBytesPerSec;
        public ushort nBlockAlign, wBitsPerSample, cbSize;
    }

    // layout de VT_BLOB (8 bytes de vt + padding, cbSize, pBlobData) no Win64
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct PropVariantBlob
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public uint cbSize;
        [FieldOffset(16)] public IntPtr pBlobData;
    }

    /// <summary>
    /// Stream flags are OR-ed together for Initialize; BUFFERFLAGS_SILENT marks a packet whose data
    /// is to be treated as silence.
    /// </summary>
    public const uint STREAMFLAGS_LOOPBACK = 0x00020000;
    public const uint STREAMFLAGS_EVENTCALLBACK = 0x00040000;
    public const uint STREAMFLAGS_AUTOCONVERTPCM = 0x80000000;
    public const uint STREAMFLAGS_SRC_DEFAULT_QUALITY = 0x08000000;
    public const uint BUFFERFLAGS_SILENT = 0x2;

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int hr, [MarshalAs(UnmanagedType.IUnknown)] out object activated);
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation op);
    }

    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAudioClient
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the int return, so callers test it or pass it to
        /// Marshal.ThrowExceptionForHR.
        /// </summary>
        [PreserveSig] int Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity,
            IntPtr format, IntPtr sessionGuid);
        [PreserveSig] int GetBufferSize(out uint frames);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint padding);
        [PreserveSig] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
        [PreserveSig] int GetMixFormat(out IntPtr format);
        [PreserveSig] int GetDevicePeriod(out long def, out long min);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(IntPtr handle);
        [PreserveSig] int GetService([MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAudioCaptureClient
    {
        /// <summary>
        /// Each successful GetBuffer must be matched by ReleaseBuffer with the same frame count
        /// before the next packet is fetched.
        /// </summary>
        [PreserveSig] int GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpcPosition);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }
}
