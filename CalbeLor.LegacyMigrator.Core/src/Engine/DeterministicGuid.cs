using System.Security.Cryptography;
using System.Text;

namespace CalbeLor.LegacyMigrator.Core.Engine;

/// <summary>
/// Name-based (version 5, SHA-1) UUIDs for migrated rows, so a re-run gives every row the id it got before.
/// The namespace and the name layout must never change once rows exist.
/// </summary>
public static class DeterministicGuid
{
    private static readonly Guid Namespace = new("7c8c801d-5436-4660-89ce-77eda4721feb");

    public static Guid Create(string tenantId, string entity, string sourceKey)
    {
        var name = Encoding.UTF8.GetBytes($"{tenantId}\u001F{entity}\u001F{sourceKey}");
        var input = new byte[16 + name.Length];
        Namespace.TryWriteBytes(input, bigEndian: true, out _);
        name.CopyTo(input, 16);
        var hash = SHA1.HashData(input);
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16), bigEndian: true);
    }
}
