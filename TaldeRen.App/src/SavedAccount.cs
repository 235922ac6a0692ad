/*
 * Keeps one saved login per broker origin, encrypted with DPAPI for the current user, in a file
 * named by the hex SHA-256 of that origin. The same hash is the DPAPI entropy, so a file decrypts
 * only for the origin that wrote it. Load returns null on missing, oversized, undecryptable,
 * malformed or out-of-range data.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
namespace TaldeRen.App;

public sealed record SavedAccount(string Account, string Password, bool AutoLogin)
{
    /// <summary>
    /// Replacing the record's generated ToString keeps the password out of logged or debugger text.
    /// </summary>
    public override string ToString() => "SavedAccount { credentials protected }";
}

// CurrentUser DPAPI reads back on the same Windows account but cannot migrate
// credentials to another account or PC.
public sealed class SavedAccountStore
{
    readonly string file;
    readonly byte[] entropy;

    public SavedAccountStore(string broker, string? directory = null)
    {
        // When the UI test variable is set and no directory is given, a separate test folder is
        // used.
        if (directory is null && Environment.GetEnvironmentVariable("TALDEREN_UI_TEST") == "1")
            directory = Path.Combine(Environment.GetEnvironmentVariable("TALDEREN_HOME") ?? Path.GetTempPath(), "privovio-ui-test-credentials");
        var uri = new Uri(broker);
        // Only HTTPS, or plain HTTP to a loopback host, is accepted.
        if (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)) throw new ArgumentException("HTTPS required");
        // Query and fragment are dropped and a final slash is trimmed, so a path with or without
        // it maps to the same file.
        string origin = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        entropy = SHA256.HashData(Encoding.UTF8.GetBytes("Privovio account v1|" + origin));
        file = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Privovio", "Accounts"), Convert.ToHexString(entropy) + ".dat");
    }
    public SavedAccount? Load()
    {
        try
        {
            if (!File.Exists(file) || new FileInfo(file).Length > 65536) return null;
            byte[] protectedBytes = File.ReadAllBytes(file), clear = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
            // Accounts must be 1–254 characters and passwords 6–256; anything else, JSON null
            // included, counts as no saved account.
            try { var value = JsonSerializer.Deserialize<SavedAccount>(clear); return value is { Account.Length: > 0 and <= 254, Password.Length: >= 6 and <= 256 } ? value : null; }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return null; }
    }
    public void Save(SavedAccount value)
    {
        byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(value);
        // The plaintext JSON bytes are zeroed even when encryption or writing fails.
        try
        {
            byte[] protectedBytes = ProtectedData.Protect(serialized, entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file + ".tmp", protectedBytes);
            File.Move(file + ".tmp", file, true);
        }
        finally { CryptographicOperations.ZeroMemory(serialized); }
    }
    /// <summary>
    /// Deletes the file and any leftover .tmp, unless the folder is absent.
    /// </summary>
    public void Clear() { if (!Directory.Exists(Path.GetDirectoryName(file))) return; File.Delete(file); File.Delete(file + ".tmp"); }
}
