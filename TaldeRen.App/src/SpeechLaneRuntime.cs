/*
 * What StartSpeechLane sets for one running lane: the frame queue, the recognizer, the lane's
 * cancellation source and its three tasks (capture, recognition, captions and speech). RunLaneAsync
 * awaits the tasks. ObservedFrameWriter passes every captured frame to an observer (the lane's
 * AudioActivity) on its way into the queue. No WPF types: the tests compile this file too.
 */
using System.Threading.Channels;
using TaldeRen.Core;

namespace TaldeRen.App;

public sealed class SpeechLaneRuntime
{
    public required Channel<AudioFrame> Queue { get; init; }
    public required RecognitionWorker Recognizer { get; init; }
    public required CancellationTokenSource Cancellation { get; init; }
    public required bool IsListeningLane { get; init; }
    public required Task Capture { get; init; }
    public required Task Recognition { get; init; }
    public required Task Render { get; init; }
}

public sealed class ObservedFrameWriter(ChannelWriter<AudioFrame> inner, Action<AudioFrame> observe) : ChannelWriter<AudioFrame>
{
    public override bool TryWrite(AudioFrame item)
    {
        observe(item);
        return inner.TryWrite(item);
    }

    public override ValueTask WriteAsync(AudioFrame item, CancellationToken cancellationToken = default)
    {
        observe(item);
        return inner.WriteAsync(item, cancellationToken);
    }

    public override ValueTask<bool> WaitToWriteAsync(CancellationToken cancellationToken = default) => inner.WaitToWriteAsync(cancellationToken);
    public override bool TryComplete(Exception? error = null) => inner.TryComplete(error);
}
