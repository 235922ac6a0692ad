/*
 * Shared helpers for the speech WebSocket. CheckError turns an error reply into the exception type
 * callers use to choose between stopping and reconnecting, and ReceiveAsync reassembles one text
 * message into a JSON document.
 */
using System.Net.WebSockets;
using System.Text.Json;
using TaldeRen.Core;

namespace TaldeRen.ASR;

public static class SonioxProtocol
{
    public static void CheckError(JsonElement message)
    {
        // A missing, non-numeric or zero error_code means the message is a normal reply.
        if (!message.TryGetProperty("error_code", out var code) || code.ValueKind != JsonValueKind.Number || code.GetInt32() == 0) return;
        var type = message.TryGetProperty("error_type", out var kind) ? kind.GetString() : null;
        // An expired temporary key is raised as IOException, the same type used below for
        // reconnectable failures.
        if (type == "temp_api_key_session_expired")
            throw new IOException("本段授权已结束，正在申请新的临时授权。");
        // 402 is checked before the 400–403 range so that it can carry an error code. That code is
        // one of the three known budget types, or provider_quota_exhausted for any other type.
        if (code.GetInt32() == 402)
            throw new ServiceAccessException($"在线语音服务暂不可用，请稍后重试或联系管理员。",
                type is "organization_balance_exhausted" or "organization_monthly_budget_exhausted" or "project_monthly_budget_exhausted"
                    ? type : "provider_quota_exhausted");
        if (code.GetInt32() is >= 400 and <= 403)
            throw new ServiceAccessException($"Soniox 拒绝请求（{code.GetInt32()}），请检查账户权限、模型配置或额度。");
        throw new IOException($"Soniox 暂不可用（{code.GetInt32()}），将重新连接。");
    }

    /// <summary>
    /// Fragments are written back to back into one buffer of limit bytes. With limit 65 536, a
    /// message that fills the buffer before its last fragment throws on the next pass, and a binary
    /// or close frame throws at once.
    /// </summary>
    public static async Task<JsonDocument> ReceiveAsync(WebSocket socket, int limit, CancellationToken token)
    {
        var buffer = new byte[limit]; var length = 0; ValueWebSocketReceiveResult result;
        do
        {
            if (length == limit) throw new IOException("Soniox 响应超过缓冲上限。");
            result = await socket.ReceiveAsync(buffer.AsMemory(length), token);
            if (result.MessageType != WebSocketMessageType.Text) throw new IOException("Soniox 连接已关闭或响应格式异常。");
            length += result.Count;
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(buffer.AsMemory(0, length));
    }
}
