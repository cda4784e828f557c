using System.Security.Cryptography;
using System.Text;

namespace RssCafe.Core;

/// <summary>Keeps a password unreadable at rest: protected for the current user (DPAPI), stored as base64 text.</summary>
public static class Secret
{
    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    /// <summary>The plain text of a stored value; null for null, and for a value that can't be decrypted (another user's or
    /// machine's, or damaged), so the password counts as not set.</summary>
    public static string? Unprotect(string? stored)
    {
        if (stored == null) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
