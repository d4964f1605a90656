/*
 * Stores a user's node list in one DPAPI-protected JSON file and returns it only for the token
 * that saved it. Write serializes the session key, the save time, the account and the nodes, and
 * replaces the file through a temporary copy. Read decrypts and deserializes the file, then checks
 * the record and its nodes before returning a filtered copy. Clear removes both the file and its
 * temporary copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorvotra;

/// <summary>Per-user, DPAPI-encrypted node list.
/// It stores subscription nodes only, binds them to a non-reversible session key, never stores tokens,
/// and expires after seven days. LocalAppData ACLs and DPAPI provide the Windows security boundary.</summary>
internal static class CachedSubscription
{
    internal record Data(string SessionKey, DateTimeOffset SavedAt, string Account, Node[] Nodes);
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYVOVAN", "nodes.bin");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CYVOVAN.Windows.Nodes.v1");
    /// <summary>
    /// The key is the uppercase hex SHA-256 of the token's UTF-8 bytes. A different token gives a
    /// different key, so Read returns null for it.
    /// </summary>
    private static string SessionKey(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    public static Data? Read(string token)
    {
        try
        {
            if (!File.Exists(FilePath)) { return null; }
            var protectedPayload = File.ReadAllBytes(FilePath);
            // Payloads over 4,000,000 bytes are rejected before decryption is attempted.
            if (protectedPayload.Length > 4_000_000) { return null; }
            var raw = ProtectedData.Unprotect(protectedPayload, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                var data = JsonSerializer.Deserialize<Data>(raw);
                // Examples: a record saved 8 days ago is too old, a SavedAt later than now is
                // rejected, and a record with 0 or 513 nodes is rejected. Each of these returns
                // null.
                if (data == null ||
                    data.SessionKey != SessionKey(token) ||
                    data.SavedAt > DateTimeOffset.UtcNow ||
                    DateTimeOffset.UtcNow - data.SavedAt > TimeSpan.FromDays(7) ||
                    data.Nodes.Length is < 1 or > 512)
                {
                    return null;
                }
                // An exception from any node's Validate reaches the outer catch. That catch turns
                // every failure, decryption and JSON errors included, into null.
                foreach (var node in data.Nodes) { node.Validate(); }
                // Re-filter on read: only displayable nodes are returned.
                var nodes = data.Nodes.Where(n => n.IsDisplayable).ToArray();
                // If filtering leaves no displayable nodes, the result is null, the same as a
                // cache miss.
                return nodes.Length == 0 ? null : data with { Nodes = nodes };
            }
            finally { CryptographicOperations.ZeroMemory(raw); }
        }
        catch { return null; }
    }
    public static void Write(string token, string account, Node[] nodes)
    {
        // Counts outside 1 to 512 are skipped without an error, which matches the range Read
        // accepts.
        if (nodes.Length is < 1 or > 512) { return; }
        var raw = JsonSerializer.SerializeToUtf8Bytes(new Data(SessionKey(token), DateTimeOffset.UtcNow, account, nodes));
        try
        {
            var protectedPayload = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The target is replaced only after the full payload is written to the .tmp file.
            // Unlike Read, Write lets I/O and protection exceptions propagate.
            File.WriteAllBytes(FilePath + ".tmp", protectedPayload);
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }
    public static void Clear()
    {
        // All errors are swallowed. If the first Delete throws, the .tmp file is not deleted.
        try { File.Delete(FilePath); File.Delete(FilePath + ".tmp"); }
        catch { }
    }
}
