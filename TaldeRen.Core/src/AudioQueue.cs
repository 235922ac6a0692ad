/*
 * Builds a bounded one-writer, one-reader channel; when it is full, a write evicts the oldest item
 * instead of waiting.
 */
using System.Threading.Channels;

namespace TaldeRen.Core;

public static class AudioQueue
{
    /// <summary>创建有界队列；队列满时只丢弃最旧实况数据，绝不阻塞采集线程。</summary>
    public static Channel<T> Create<T>(int capacity = 100) =>
        Channel.CreateBounded<T>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true,
        });
}
