/*
 * Runs an audio file of up to five minutes offline through SilenceFilter. The audio becomes mono
 * 16 kHz, 16-bit frames of 20 ms, padded with 2 s of silence before and 3 s after. Each frame's
 * energy is held in a queue keyed by sequence, and frames the filter emits are matched against it.
 * This counts the energy kept and the nonzero frames dropped. The result holds durations,
 * retention percentage, elapsed time and the emitted PCM.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json.Serialization;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TaldeRen.Core;

namespace TaldeRen.Audio;
public sealed record VadTestResult(double InputSeconds,double SentSeconds,double RetainedEnergyPercent,int NonzeroFramesRemoved,double ProcessingMilliseconds,string Interpretation)
{[JsonIgnore] public byte[] FilteredPcm{get;init;}=[];}
public static class LocalVadTest
{
    public static VadTestResult Run(string path,CancellationToken token=default)
    {
        using var reader=new AudioFileReader(path);
        if(reader.TotalTime>TimeSpan.FromMinutes(5))throw new ArgumentException("测试文件最长5分钟");
        ISampleProvider provider=reader;
        if(provider.WaveFormat.Channels==2)provider=new StereoToMonoSampleProvider(provider);
        if(provider.WaveFormat.Channels!=1)throw new ArgumentException("请选择单声道或双声道音频");
        if(provider.WaveFormat.SampleRate!=AudioFrame.SampleRate)provider=new WdlResamplingSampleProvider(provider,AudioFrame.SampleRate);
        var filter=new SilenceFilter(true);
        var pending=new Queue<(long Sequence,double Energy)>();
        long index=0,totalFrames=0;double totalEnergy=0,keptEnergy=0;int nonzeroRemoved=0;
        using var sent=new MemoryStream();
        void Push(byte[] pcm)
        {
            token.ThrowIfCancellationRequested();
            double energy=0;
            for(var i=0;i<pcm.Length;i+=2){var v=BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i))/32768.0;energy+=v*v;}
            totalEnergy+=energy;pending.Enqueue((index++,energy));totalFrames++;
            foreach(var frame in filter.Push(new AudioFrame(pcm,index-1,DateTimeOffset.UnixEpoch),suppress:false))
            {
                // Queued frames older than the emitted sequence were skipped by the filter.
                while(pending.Count>0&&pending.Peek().Sequence<frame.Sequence){if(pending.Dequeue().Energy>0)nonzeroRemoved++;}
                if(pending.Count>0&&pending.Peek().Sequence==frame.Sequence)keptEnergy+=pending.Dequeue().Energy;
                sent.Write(frame.Pcm);
            }
            // Only the newest 25 frames wait for a match; older ones count as removed.
            while(pending.Count>25){if(pending.Dequeue().Energy>0)nonzeroRemoved++;}
        }
        var sw=Stopwatch.StartNew();
        // 640 bytes is 320 samples, or 20 ms, so 100 frames give 2 s.
        var silence=new byte[AudioFrame.ByteCount];for(var i=0;i<100;i++)Push(silence);
        var buffer=new float[AudioFrame.Samples];int n;
        while((n=provider.Read(buffer,0,AudioFrame.Samples))>0)
        {
            var pcm=new byte[n*2];
            // Samples are scaled and clamped, so 1.0 becomes 32767 and -1.5 becomes -32768.
            for(var i=0;i<n;i++)BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i*2),(short)Math.Clamp((int)Math.Round(buffer[i]*32767),-32768,32767));
            Push(pcm);
        }
        for(var i=0;i<150;i++)Push(silence);
        // Frames still pending at the end were never emitted.
        foreach(var item in pending)if(item.Energy>0)nonzeroRemoved++;
        // Every frame counts as 0.02 s, including a short final one. Output bytes are divided by
        // 32000 bytes per second, and input with no energy reports 100%.
        return new(totalFrames*.02,sent.Length/32000.0,totalEnergy==0?100:keptEnergy/totalEnergy*100,nonzeroRemoved,sw.Elapsed.TotalMilliseconds,
            "输入含测试添加的2秒前静音和3秒后静音。非零帧被过滤不一定是丢字，可能是底噪；能量保留率也不能证明识别准确率。请对照原音频试听输出，并在实际环境验证轻声。"){FilteredPcm=sent.ToArray()};
    }
}
