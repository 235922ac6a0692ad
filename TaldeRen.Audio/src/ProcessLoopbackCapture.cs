/*
 * Captures what one process tree plays, through Windows process loopback (Windows 10 build 20348
 * or later): ActivateAudioInterfaceAsync on the virtual process-loopback device with
 * AUDIOCLIENT_ACTIVATION_PARAMS naming the process, then a shared-mode loopback IAudioClient
 * drained every 10 ms. Packets are framed by AudioProcessor into 16 kHz mono frames, and after 100 ms
 * without a packet (the process is silent) 20 ms silence ticks keep the frames flowing, as in
 * AudioCaptureService. Process id 0 means the whole system: AudioCaptureService's SystemOutput
 * capture of the default endpoint. The output channel is completed on every exit path.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using TaldeRen.Core;

namespace TaldeRen.Audio;

public sealed class ProcessLoopbackCapture(int processId)
{
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348);

    readonly ILog log = new TraceLog();

    public async Task CaptureAsync(ChannelWriter<AudioFrame> output, CancellationToken token)
    {
        if (processId == 0) { await new AudioCaptureService(log).RunAsync(CaptureKind.SystemOutput, null, output, token); return; }
        try
        {
            // The loopback stream is asked for in this format; the audio engine converts to it.
            var format = new WaveFormat(48000, 16, 2);
            using var client = new AudioClient(await ActivateAsync((uint)processId));
            // The stream is event-driven as the API asks; the loop below still polls on its own pace.
            using var ready = new AutoResetEvent(false);
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback
                | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                200 * 10000, 0, format, Guid.Empty);
            client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
            var capture = client.AudioCaptureClient;
            var processor = new AudioProcessor(format);
            byte[] tick = new byte[format.AverageBytesPerSecond / 50];
            var idle = Stopwatch.StartNew();
            client.Start();
            log.Write($"Capturing process {processId}, {format}");
            try
            {
                while (!token.IsCancellationRequested)
                {
                    bool got = false;
                    for (int size = capture.GetNextPacketSize(); size > 0; size = capture.GetNextPacketSize())
                    {
                        var data = capture.GetBuffer(out int frames, out var flags);
                        var pcm = new byte[frames * format.BlockAlign];
                        // A silent packet's buffer is to be read as zeros, whatever it holds.
                        if ((flags & AudioClientBufferFlags.Silent) == 0) Marshal.Copy(data, pcm, 0, pcm.Length);
                        capture.ReleaseBuffer(frames);
                        got = true;
                        foreach (var frame in processor.Push(pcm)) output.TryWrite(frame);
                    }
                    if (got) idle.Restart();
                    var silent = idle.ElapsedMilliseconds >= 100;
                    if (silent) foreach (var frame in processor.Push(tick)) output.TryWrite(frame);
                    await Task.Delay(silent ? 20 : 10, token);
                }
            }
            finally { client.Stop(); }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally { output.TryComplete(); }
    }

    /// <summary>
    /// Activates an IAudioClient on the process-loopback device for the process and its children.
    /// The PROPVARIANT holds a VT_BLOB pointing at AUDIOCLIENT_ACTIVATION_PARAMS.
    /// </summary>
    static async Task<IAudioClient> ActivateAsync(uint pid)
    {
        var parameters = Marshal.AllocHGlobal(12);
        var variant = Marshal.AllocHGlobal(Marshal.SizeOf<PropVariantBlob>());
        try
        {
            Marshal.WriteInt32(parameters, 0, 1);      // AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK
            Marshal.WriteInt32(parameters, 4, (int)pid);
            Marshal.WriteInt32(parameters, 8, 0);      // PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE
            Marshal.StructureToPtr(new PropVariantBlob { Type = 65, Size = 12, Data = parameters }, variant, false);
            var handler = new Completion();
            ActivateAudioInterfaceAsync("VAD\\Process_Loopback", typeof(IAudioClient).GUID, variant, handler, out _);
            return await handler.Result.Task;
        }
        finally { Marshal.FreeHGlobal(variant); Marshal.FreeHGlobal(parameters); }
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    static extern void ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, IntPtr activationParams,
        IActivateCompletionHandler completionHandler, out IActivateOperation activationOperation);

    [StructLayout(LayoutKind.Sequential)]
    struct PropVariantBlob { public ushort Type; public ushort Reserved1, Reserved2, Reserved3; public int Size; public IntPtr Data; }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateOperation
    {
        void GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IActivateCompletionHandler { void ActivateCompleted(IActivateOperation activateOperation); }

    /// <summary>The handler must be agile; IAgileObject has no methods and only answers QueryInterface.</summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAgileObject { }

    sealed class Completion : IActivateCompletionHandler, IAgileObject
    {
        public TaskCompletionSource<IAudioClient> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void ActivateCompleted(IActivateOperation activateOperation)
        {
            try
            {
                activateOperation.GetActivateResult(out var hr, out var activated);
                if (hr < 0) Result.TrySetException(Marshal.GetExceptionForHR(hr) ?? new IOException($"Process loopback activation failed: 0x{hr:X8}"));
                else Result.TrySetResult((IAudioClient)activated);
            }
            catch (Exception ex) { Result.TrySetException(ex); }
        }
    }

    sealed class TraceLog : ILog
    {
        public void Write(string message, Exception? exception = null) => Trace.WriteLine(exception is null ? message : $"{message}: {exception}");
    }
}
