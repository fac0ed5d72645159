using System.Security.Cryptography;
using System.Text;

namespace Elvilia.Infrastructure.Auth;

/// <summary>
/// SHA-256 of the UTF-8 token as 64 uppercase hex characters; the same input always yields the same
/// text, so stored hashes can be compared directly.
/// </summary>
public static class TokenHasher
{
    public static string ComputeHash(string token)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        return Convert.ToHexString(bytes);
    }
}
