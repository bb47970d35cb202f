using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace VelopackInstaller;

// Stores data in a settings folder one level above the working directory, encrypted for the current user.
// In case of an error creating the file, that data is not saved.
internal static class ApplicationPersistentStorage
{
    private static readonly object StorageLock = new();

    private static readonly string ServerUriHistoryFileName = "servers.dat";

    /// <summary>
    /// Returns null instead of throwing, so a file that cannot be opened only loses that save and
    /// is logged.
    /// </summary>
    private static FileStream? GetFileStream(string fileName, FileMode fileMode)
    {
        try
        {
            return new FileStream(GetFilePath(fileName), fileMode);
        }
        catch (Exception e)
        {
            Program.Log.LogError(e, "Failed to create a FileStream");
            return null;
        }
    }

    /// <summary>
    /// The path is relative to the working directory, so the file location moves if the process
    /// starts elsewhere.
    /// </summary>
    private static string GetFilePath(string fileName) => Path.Combine(@"..\settings\", fileName);

    private static void Save(string fileName, byte[] data)
    {
        Directory.CreateDirectory(@"..\settings\");
        using var stream = GetFileStream(fileName, FileMode.Create);
        if (stream is null)
        {
            return;
        }

        stream.Write(data, 0, data.Length);
    }

    private static void SaveEncrypted(string fileName, byte[] data) => Save(fileName, Encrypt(data));

    /// <summary>
    /// Encrypted for the current Windows user, so another account cannot read the file back.
    /// </summary>
    private static byte[] Encrypt(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    // Stores the server URIs, one per line.
    public static void SaveServerUriHistory(IEnumerable<Uri> serverUriHistory)
    {
        // The lock keeps two saves from writing the same file at once.
        lock (StorageLock)
        {
            using var stream = new MemoryStream();
            // The writer must be disposed before ToArray so its buffered text is flushed into the
            // stream.
            using (var writer = new StreamWriter(stream))
            {
                foreach (var serverUri in serverUriHistory)
                {
                    writer.WriteLine(serverUri.ToString());
                }
            }

            SaveEncrypted(ServerUriHistoryFileName, stream.ToArray());
        }
    }
}
