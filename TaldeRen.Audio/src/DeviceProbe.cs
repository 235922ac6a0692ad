/*
 * Measures 16-bit little-endian PCM frames, either as an overall RMS level or as the power at one
 * frequency. MeterAsync streams microphone capture through a bounded queue and reports each
 * frame's RMS until it is cancelled. TestCableAsync records from the recording endpoint while it
 * plays a half-second tone on the paired playback endpoint, then reports whether the strongest
 * per-frame tone power passed a threshold. Both methods link a local token to the caller's, so
 * capture stops whenever reading ends.
 */
using System.Buffers.Binary;
using System.Threading.Channels;
using TaldeRen.Core;

namespace TaldeRen.Audio;

public static class DeviceProbe
{
    public static double Rms(ReadOnlySpan<byte> pcm)
    {
        // Empty or odd-length input returns 0 instead of dividing by zero or reading half a
        // sample.
        if (pcm.Length == 0 || pcm.Length % 2 != 0) return 0;
        double sum=0;
        for(var i=0;i<pcm.Length;i+=2){var v=BinaryPrimitives.ReadInt16LittleEndian(pcm[i..])/32768.0;sum+=v*v;}
        return Math.Sqrt(sum/(pcm.Length/2));
    }

    public static double TonePower(ReadOnlySpan<byte> pcm, double frequency=731)
    {
        double c=0,s=0;int samples=pcm.Length/2;
        if(samples==0) return 0;
        for(var i=0;i<samples;i++)
        {
            double x=BinaryPrimitives.ReadInt16LittleEndian(pcm[(i*2)..])/32768.0;
            // The phase assumes 16 kHz sampling, so the frame must already be at that rate.
            double a=2*Math.PI*frequency*i/16000.0;
            c+=x*Math.Cos(a);s+=x*Math.Sin(a);
        }
        // Dividing by samples² gives about A²/4 for a sine of amplitude A at exactly this
        // frequency. For example, A = 2200/32768 ≈ 0.067 gives about 1.1e-3.
        return (c*c+s*s)/(samples*samples);
    }

    public static async Task MeterAsync(string microphoneId,Action<double> level,ILog log,CancellationToken token)
    {
        var channel=AudioQueue.Create<AudioFrame>(10);
        using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(token);
        var capture=Task.Run(()=>new AudioCaptureService(log).RunAsync(CaptureKind.Microphone,microphoneId,channel.Writer,lifetime.Token),lifetime.Token);
        try
        {
            await foreach(var frame in channel.Reader.ReadAllAsync(lifetime.Token))level(Rms(frame.Pcm));
        }
        finally
        {
            // Cancelling here also stops capture when the level callback throws.
            lifetime.Cancel();
            // Only the cancellation this method caused is swallowed, so other capture failures
            // still reach the caller.
            try{await capture;}catch(OperationCanceledException) when(lifetime.IsCancellationRequested){}
        }
    }

    public static async Task<bool> TestCableAsync(AudioDevice output,AudioDevice recording,ILog log,CancellationToken token)
    {
        // Endpoints that fail the VbCable checks are rejected before any sound is played.
        if(!VbCable.IsPlayback(output)||!VbCable.IsRecording(recording))throw new ArgumentException("只允许在 VB-CABLE 配对端点测试译音通道");
        var channel=AudioQueue.Create<AudioFrame>(20);
        using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(token);
        lifetime.CancelAfter(TimeSpan.FromSeconds(5));
        var capture=Task.Run(()=>new AudioCaptureService(log).RunAsync(CaptureKind.Microphone,recording.Id,channel.Writer,lifetime.Token),lifetime.Token);
        double peak=0;
        // The reader runs with CancellationToken.None so the task always exists for WhenAll. Its
        // peak is only read after that await.
        var read=Task.Run(async()=>{try{await foreach(var f in channel.Reader.ReadAllAsync(lifetime.Token))peak=Math.Max(peak,TonePower(f.Pcm,731));}catch(OperationCanceledException) when(lifetime.IsCancellationRequested){}},CancellationToken.None);
        try
        {
            // This lead time lets capture start before the tone is sent.
            await Task.Delay(600,lifetime.Token);
            // 8000 samples at 16 kHz make 0.5 s of tone, with amplitude 2200 out of 32768.
            var pcm=new byte[16000];for(var i=0;i<8000;i++)BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i*2),(short)(2200*Math.Sin(2*Math.PI*731*i/16000.0)));
            await new WasapiAudioOutput(output.Id).PlayAsync(new SynthesizedAudio(pcm,16000),lifetime.Token);
            await Task.Delay(700,lifetime.Token);
        }
        catch(OperationCanceledException) when(!token.IsCancellationRequested){}
        finally
        {
            lifetime.Cancel();
            await Task.WhenAll(capture,read);
        }
        // The five-second timeout is swallowed, but caller cancellation is rethrown here.
        token.ThrowIfCancellationRequested();
        return peak>2e-4;
    }
}
