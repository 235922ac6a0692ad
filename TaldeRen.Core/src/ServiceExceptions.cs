/*
 * Defines the exceptions that service clients raise: ServiceAccessException carries an optional
 * error code beside its message, and AsrRetryException, an IOException, carries the delay before a
 * retry.
 */
namespace TaldeRen.Core;

public sealed class ServiceAccessException(string message, string? errorCode = null) : Exception(message)
{
    public string? ErrorCode { get; } = errorCode;
}

/// <summary>火山 ASR 要求 retry index 内退避，客户端需保留可观察的恢复诊断。</summary>
public sealed class AsrRetryException : IOException
{
    public AsrRetryException(string message, TimeSpan retryAfter) : base(message) => RetryAfter = retryAfter;
    public TimeSpan RetryAfter { get; }
}
