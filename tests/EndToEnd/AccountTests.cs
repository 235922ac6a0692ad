using TaldeRen.ASR;
using TaldeRen.Core;

namespace TaldeRen.Tests.EndToEnd;

[Collection("stand-ins")]
public class AccountTests(StandIns standIns)
{
    [Fact]
    public async Task RegisterLoginUsageAndLogoutThroughTheAccountService()
    {
        // A 12-character slice of a new GUID keeps users apart across tests that share the
        // fixture.
        var user = "u" + Guid.NewGuid().ToString("N")[..12]; var email = user + "@mail.test";
        var options = standIns.Soniox(user);
        using var accounts = new UserAccountClient(options);
        await accounts.SendEmailCodeAsync(email, default);
        // Asking again at once is refused as too frequent.
        var again = await Assert.ThrowsAsync<ServiceAccessException>(() => accounts.SendEmailCodeAsync(email, default));
        Assert.Equal("验证码发送过于频繁，请稍后再试。", again.Message);
        var code = standIns.Store.LastCode(email)!;
        // Swapping only the first character between 0 and 1 gives a code that is sure to differ;
        // for example, 482913 becomes 082913.
        var wrong = (code[0] == '0' ? "1" : "0") + code[1..];
        await Assert.ThrowsAsync<ServiceAccessException>(() => accounts.LoginAsync(user, "secret-pass", true, default, email, wrong));

        // The true flag together with an email and code registers the account, which starts with
        // 1,800 s.
        var registered = await accounts.LoginAsync(user, "secret-pass", true, default, email, code);
        Assert.Equal(user, registered.User.Name);
        Assert.Equal(1800, registered.Usage.RemainingSeconds);
        var exists = await Assert.ThrowsAsync<ServiceAccessException>(() => accounts.LoginAsync(user, "secret-pass", true, default, email, code));
        Assert.Equal("账号已存在，请直接登录。", exists.Message);
        var denied = await Assert.ThrowsAsync<ServiceAccessException>(() => accounts.LoginAsync(user, "other-pass", false, default));
        Assert.Equal("账号或密码错误，或账户不可用。", denied.Message);

        // Spaces around the name still log in.
        var login = await accounts.LoginAsync(" " + user + " ", "secret-pass", false, default);
        Environment.SetEnvironmentVariable(options.AccessTokenEnvironmentVariable, login.AccessToken);
        using var broker = new SonioxKeyBroker(options);
        var usage = await broker.GetUsageAsync(default);
        Assert.Equal((1800, 0, 1800, false), (usage.LimitSeconds, usage.UsedSeconds, usage.RemainingSeconds, usage.IsEstimate));
        Assert.True(usage.ResetsAt > DateTimeOffset.UtcNow);

        await accounts.LogoutAsync(default);
        // Logout ends the token the broker reads, so usage is refused.
        await Assert.ThrowsAsync<ServiceAccessException>(() => broker.GetUsageAsync(default));
    }

    [Fact]
    public async Task LeaseProgressIsChargedAndTheQuotaHolds()
    {
        var options = await standIns.SignInAsync();
        using var broker = new SonioxKeyBroker(options);
        // The lease stays open until progress on it is disposed.
        var lease = await broker.IssueAsync("transcribe_websocket", default);
        Assert.StartsWith("snx_temp_", lease.ApiKey);
        Assert.Equal(1800, lease.DurationSeconds);
        // The first lease is still open, so a second one must wait.
        var busy = await Assert.ThrowsAsync<AsrRetryException>(() => broker.IssueAsync("transcribe_websocket", default));
        Assert.InRange(busy.RetryAfter.TotalSeconds, 1, 60);
        var live = await broker.GetUsageAsync(default);
        Assert.True(live.IsEstimate);
        Assert.Equal(lease.Id, Assert.Single(live.LiveLeases).Id);

        // 1,200 s counted on the lease are charged when it closes, leaving 600 s.
        var progress = new SonioxLeaseProgress(options, lease);
        progress.Add(1_200_000);
        await progress.DisposeAsync();
        var usage = await Eventually(() => broker.GetUsageAsync(default), u => !u.IsEstimate);
        Assert.Equal((1200, 600), (usage.UsedSeconds, usage.RemainingSeconds));

        var rest = await broker.IssueAsync("transcribe_websocket", default);
        // The next lease is cut down to the 600 s left.
        Assert.Equal(600, rest.DurationSeconds);
        var last = new SonioxLeaseProgress(options, rest);
        last.Add(900_000); // capped at the lease's 600 s
        await last.DisposeAsync();
        Assert.Equal(0, (await Eventually(() => broker.GetUsageAsync(default), u => !u.IsEstimate)).RemainingSeconds);
        var spent = await Assert.ThrowsAsync<ServiceAccessException>(() => broker.IssueAsync("transcribe_websocket", default));
        Assert.Equal("本月免费 30 分钟额度已用完，请等待下月重置或联系管理员。", spent.Message);
    }

    internal static async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        // Reads at most 51 times, 100 ms apart (about 5 s), and returns the last value even if
        // done never held, so the caller's assertion fails instead of the test hanging.
        for (var attempt = 0; ; attempt++)
        {
            var value = await read();
            if (done(value) || attempt == 50) return value;
            await Task.Delay(100);
        }
    }
}
