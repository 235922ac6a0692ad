/*
 * Stand-in for the state behind the program's account and key service: accounts, emailed codes,
 * access tokens, the free 30 minutes (1,800 s) of speech a month per user, short-lived speech
 * keys with their leases, client error events and cloud transcripts. Held in memory under one
 * lock; the quota is always enforced and nothing waives it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TaldeRen.Stubs;

public sealed class AccountStore
{
    public const int MonthlySeconds = 1800;
    static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10), CodeInterval = TimeSpan.FromMinutes(1),
        TokenLifetime = TimeSpan.FromDays(30), KeyLifetime = TimeSpan.FromSeconds(60);
    readonly object gate = new();
    readonly Dictionary<string, User> users = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Code> codes = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);
    readonly Dictionary<string, Lease> leases = new(StringComparer.Ordinal);

    public sealed class User(string id, string name, string email, byte[] salt, byte[] hash)
    {
        public string Id { get; } = id; public string Name { get; } = name; public string Email { get; } = email;
        public byte[] Salt { get; } = salt; public byte[] Hash { get; } = hash;
        public Dictionary<string, long> UsedMs { get; } = new();
        public List<(DateTimeOffset At, string Type, string? Stage)> Events { get; } = new();
        public Dictionary<string, JsonObject> Transcripts { get; } = new(StringComparer.Ordinal);
    }
    sealed record Code(string Value, DateTimeOffset IssuedAt);
    sealed record Session(User User, DateTimeOffset ExpiresAt);
    public sealed class Lease(string id, string key, User user, string usageType, string month, int seconds, DateTimeOffset keyExpiresAt)
    {
        public string Id { get; } = id; public string Key { get; } = key; public User User { get; } = user;
        public string UsageType { get; } = usageType; public string Month { get; } = month;
        public int Seconds { get; } = seconds; public DateTimeOffset KeyExpiresAt { get; } = keyExpiresAt;
        public long ChargedMs; public bool Closed, Connected, SessionEnded;
        /// <summary>Open while unclosed and either its key still waits for a connection or its session is live.</summary>
        public bool IsOpen(DateTimeOffset now) => !Closed && (Connected ? !SessionEnded : now < KeyExpiresAt);
    }

    static string Month(DateTimeOffset now) => now.UtcDateTime.ToString("yyyy-MM");
    static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    /// <summary>Makes a 6-digit code for the address, or returns null when one was made under a minute ago.</summary>
    public string? IssueCode(string email, DateTimeOffset now)
    {
        lock (gate)
        {
            if (codes.TryGetValue(email, out var previous) && now - previous.IssuedAt < CodeInterval) return null;
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            codes[email] = new(code, now);
            return code;
        }
    }

    /// <summary>The code last sent to an address (there is no mail server; the console shows it too).</summary>
    public string? LastCode(string email) { lock (gate) return codes.TryGetValue(email, out var code) ? code.Value : null; }

    public enum RegisterResult { Created, Exists, BadCode }
    public RegisterResult Register(string account, string password, string email, string code, DateTimeOffset now)
    {
        lock (gate)
        {
            if (users.ContainsKey(account)) return RegisterResult.Exists;
            if (!codes.TryGetValue(email, out var sent) || now - sent.IssuedAt > CodeLifetime ||
                !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(sent.Value), Encoding.UTF8.GetBytes(code)))
                return RegisterResult.BadCode;
            codes.Remove(email);
            var salt = RandomNumberGenerator.GetBytes(16);
            users[account] = new User("u_" + Random(8), account, email, salt, Hash(password, salt));
            return RegisterResult.Created;
        }
    }

    /// <summary>A new access token for a matching account and password, else null.</summary>
    public (string Token, User User, DateTimeOffset ExpiresAt)? Login(string account, string password, DateTimeOffset now)
    {
        lock (gate)
        {
            if (!users.TryGetValue(account, out var user) || !CryptographicOperations.FixedTimeEquals(Hash(password, user.Salt), user.Hash))
                return null;
            var token = "tra_" + Random(24);
            sessions[token] = new(user, now + TokenLifetime);
            return (token, user, now + TokenLifetime);
        }
    }

    public User? Authenticate(string? token, DateTimeOffset now)
    {
        if (token is null) return null;
        lock (gate)
        {
            if (!sessions.TryGetValue(token, out var session)) return null;
            if (session.ExpiresAt > now) return session.User;
            sessions.Remove(token);
            return null;
        }
    }

    public void Logout(string? token) { if (token is not null) lock (gate) sessions.Remove(token); }

    /// <summary>Usage for the current month in the shape the program's usage record reads.</summary>
    public object Usage(User user, DateTimeOffset now)
    {
        lock (gate)
        {
            var month = Month(now);
            var open = leases.Values.Where(l => l.User == user && l.Month == month && l.IsOpen(now)).ToList();
            var used = (int)Math.Ceiling(user.UsedMs.GetValueOrDefault(month) / 1000.0);
            var reserved = open.Sum(l => Math.Max(0, l.Seconds - (int)(l.ChargedMs / 1000)));
            var pending = (int)(open.Sum(l => l.ChargedMs) / 1000);
            var start = new DateTimeOffset(now.UtcDateTime.Year, now.UtcDateTime.Month, 1, 0, 0, 0, TimeSpan.Zero);
            return new
            {
                limitSeconds = MonthlySeconds,
                reservedSeconds = reserved,
                remainingSeconds = Math.Max(0, MonthlySeconds - used - reserved),
                resetsAt = start.AddMonths(1),
                estimatedRemainingSeconds = open.Count > 0 ? Math.Max(0, MonthlySeconds - used) : (int?)null,
                isEstimate = open.Count > 0,
                liveLeases = open.Select(l => new { id = l.Id, reportedAudioMs = l.ChargedMs }),
                usedSeconds = used,
                pendingSeconds = pending
            };
        }
    }

    public enum LeaseResult { Issued, Spent, Busy }
    /// <summary>
    /// Issues a temporary key for up to the seconds left this month, refusing while the user's
    /// previous lease of the same kind is open (Busy, with the seconds until it may end) or when the
    /// month is spent.
    /// </summary>
    public (LeaseResult Result, Lease? Lease, int RetryAfter) IssueLease(User user, string usageType, DateTimeOffset now)
    {
        lock (gate)
        {
            var month = Month(now);
            var open = leases.Values.Where(l => l.User == user && l.Month == month && l.IsOpen(now)).ToList();
            if (open.FirstOrDefault(l => l.UsageType == usageType) is { } busy)
                return (LeaseResult.Busy, null, busy.Connected ? 5 : Math.Max(1, (int)Math.Ceiling((busy.KeyExpiresAt - now).TotalSeconds)));
            var unused = (MonthlySeconds * 1000L - user.UsedMs.GetValueOrDefault(month)) / 1000;
            if (unused < 1) return (LeaseResult.Spent, null, 0);
            var lease = new Lease("lease_" + Random(8), "snx_temp_" + Random(20), user, usageType, month, (int)unused, now + KeyLifetime);
            leases[lease.Id] = lease;
            return (LeaseResult.Issued, lease, 0);
        }
    }

    /// <summary>
    /// Opens the speech session of an unexpired, unused key this service issued; null otherwise.
    /// </summary>
    public Lease? Connect(string? key, DateTimeOffset now)
    {
        if (key is null) return null;
        lock (gate)
        {
            var lease = leases.Values.FirstOrDefault(l => l.Key == key);
            if (lease is null || lease.Connected || lease.Closed || now >= lease.KeyExpiresAt) return null;
            lease.Connected = true;
            return lease;
        }
    }

    /// <summary>
    /// Charges a lease's audio so far (counted by the client or by the speech stand-in, whichever
    /// is more, never past the lease nor past what the month has left while other leases run), and
    /// closes it when asked. False for an unknown or foreign lease.
    /// </summary>
    public bool Charge(User? owner, string leaseId, long audioMs, bool close, bool sessionEnded = false)
    {
        lock (gate)
        {
            if (!leases.TryGetValue(leaseId, out var lease) || owner is not null && lease.User != owner) return false;
            if (lease.Closed) return true;
            var used = lease.User.UsedMs.GetValueOrDefault(lease.Month);
            var charged = Math.Clamp(audioMs, lease.ChargedMs, Math.Max(lease.ChargedMs, Math.Min(lease.Seconds * 1000L, MonthlySeconds * 1000L - used + lease.ChargedMs)));
            lease.User.UsedMs[lease.Month] = used + charged - lease.ChargedMs;
            lease.ChargedMs = charged;
            lease.Closed |= close;
            lease.SessionEnded |= sessionEnded;
            return true;
        }
    }

    public void Record(User user, string type, string? stage, DateTimeOffset now) { lock (gate) user.Events.Add((now, type, stage)); }

    public IReadOnlyList<JsonObject> Transcripts(User user) { lock (gate) return user.Transcripts.Values.ToList(); }
    public JsonObject? Transcript(User user, string id) { lock (gate) return user.Transcripts.GetValueOrDefault(id); }
    public void Store(User user, string id, JsonObject document) { lock (gate) user.Transcripts[id] = document; }
    public bool Delete(User user, string id) { lock (gate) return user.Transcripts.Remove(id); }
}
