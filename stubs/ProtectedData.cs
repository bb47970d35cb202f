// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData), compiled into builds
// that don't target Windows, where the real one throws PlatformNotSupportedException. It encrypts
// for the current user by handing on to ASP.NET Core Data Protection, whose keys stay in that
// user's profile.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var purpose = optionalEntropy is null ? scope.ToString() : $"{scope}:{Convert.ToBase64String(optionalEntropy)}";
        return DataProtectionProvider.Create("LanviDor").CreateProtector(purpose).Protect(userData);
    }
}
