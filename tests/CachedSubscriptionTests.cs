/*
 * Tests CachedSubscription against its real cache file, so the constructor and Dispose both clear
 * it, which keeps cases from seeing each other's data. Most cases use only Write and Read. The
 * expiry case unprotects the file, changes SavedAt and protects it again, which sets a timestamp
 * the API gives no way to choose.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Lorvotra.Tests;

// One class, as every case shares the one cache file.
public sealed class CachedSubscriptionTests : IDisposable
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYVOVAN", "nodes.bin");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CYVOVAN.Windows.Nodes.v1");
    private static readonly Node First = new("Tokyo", "tokyo.example", 443);
    private static readonly Node Second = new("Paris", "paris.example", 8443);

    public CachedSubscriptionTests() => CachedSubscription.Clear();

    public void Dispose() => CachedSubscription.Clear();

    [Fact]
    public void WriteReadClear_KeepsNodesForTheSameTokenOnly()
    {
        CachedSubscription.Write("token", "user@example", [First, Second]);

        var data = CachedSubscription.Read("token");
        Assert.NotNull(data);
        Assert.Equal("user@example", data.Account);
        Assert.Equal([First, Second], data.Nodes);
        // A different token reads as null, so cached nodes are tied to the token they were written
        // with.
        Assert.Null(CachedSubscription.Read("other token"));

        CachedSubscription.Clear();
        Assert.Null(CachedSubscription.Read("token"));
    }

    [Fact]
    public void Read_LeavesOutNodesWithoutName_AndNullWhenNoneIsLeft()
    {
        // A name of one space counts as missing because IsDisplayable uses IsNullOrWhiteSpace.
        var unnamed = new Node(" ", "hidden.example", 443);
        CachedSubscription.Write("token", "user", [First, unnamed]);
        Assert.Equal([First], CachedSubscription.Read("token")!.Nodes);

        CachedSubscription.Write("token", "user", [unnamed]);
        Assert.Null(CachedSubscription.Read("token"));
    }

    [Fact]
    public void Read_GivesNullWhenANodeIsInvalid()
    {
        // Port 0 falls outside Validate's range of 1 to 65535, and this one bad node makes the
        // whole read null.
        CachedSubscription.Write("token", "user", [First, new Node("Broken", "broken.example", 0)]);
        Assert.Null(CachedSubscription.Read("token"));
    }

    [Fact]
    public void Write_OfMoreThan512Nodes_WritesNothing()
    {
        CachedSubscription.Write("token", "user", [First]);
        // 513 is one over the limit, and the earlier single node still reads back, so the
        // oversized write leaves the file as it was.
        CachedSubscription.Write("token", "user", Enumerable.Repeat(Second, 513).ToArray());
        Assert.Equal([First], CachedSubscription.Read("token")!.Nodes);
    }

    [Theory]
    [InlineData(-7 * 24 * 60 - 1)]
    [InlineData(60)]
    public void Read_GivesNullWhenSavedOverSevenDaysAgoOrInTheFuture(int minutesFromNow)
    {
        CachedSubscription.Write("token", "user", [First]);
        var raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
        // The with expression replaces only SavedAt, so the timestamp alone decides the result.
        var data = JsonSerializer.Deserialize<CachedSubscription.Data>(raw)! with
        {
            SavedAt = DateTimeOffset.UtcNow.AddMinutes(minutesFromNow)
        };
        File.WriteAllBytes(FilePath, ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(data), Entropy, DataProtectionScope.CurrentUser));

        Assert.Null(CachedSubscription.Read("token"));
    }

    [Fact]
    public void Read_GivesNullForAFileOver4000000Bytes()
    {
        // 512 nodes, the largest count Write accepts, with 8000-character names give about
        // 4,096,000 bytes of names, which is past 4,000,000 without breaking the node limit.
        var longName = new string('n', 8000);
        CachedSubscription.Write("token", "user", Enumerable.Repeat(First with { Name = longName }, 512).ToArray());
        Assert.True(new FileInfo(FilePath).Length > 4_000_000);
        Assert.Null(CachedSubscription.Read("token"));
    }
}
