/*
 * Keeps one address-and-key pair in a single file as JSON encrypted with Windows DPAPI for the
 * current user. Save encrypts the data and replaces the file through a temporary copy. Load
 * reverses this and returns null when no file exists, and Clear deletes the file.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BradeNia.AgentSetup;

internal sealed class CredentialStore
{
    private readonly string _path;

    public CredentialStore(string path) => _path = path;

    public static CredentialStore ForCurrentUser() => new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BradeNia",
            "AgentSetup",
            "credentials.dat"));

    public Access? Load()
    {
        byte[] protectedData;

        try
        {
            using var stream = File.OpenRead(_path);

            // Files over 16 KiB are rejected before the buffer is allocated, and this IOException
            // reaches the caller.
            if (stream.Length > 16 * 1024)
            {
                throw new IOException();
            }

            protectedData = new byte[checked((int)stream.Length)];
            stream.ReadExactly(protectedData);
        }
        catch (FileNotFoundException)
        {
            // A missing file or folder means nothing was saved yet.
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }

        var json = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);

        try
        {
            var saved = JsonSerializer.Deserialize<SavedAccess>(json)
                ?? throw new JsonException();

            // Fields absent from the JSON come back as null, so they are treated as malformed
            // data.
            if (saved.Address is null || saved.Key is null)
            {
                throw new JsonException();
            }

            return Access.From(saved.Address, saved.Key);
        }
        finally
        {
            // The plaintext holding the key is wiped whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(json);
        }
    }

    public void Save(Access access)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new SavedAccess(access.Origin, access.Key));
        byte[] protectedData;

        try
        {
            protectedData = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + $".{Guid.NewGuid():N}.tmp";

        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(protectedData);
                // Flush(true) forces the bytes to disk before the move, so the target is replaced
                // only with complete contents.
                stream.Flush(true);
            }

            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path is gone, and File.Delete ignores a
            // missing file, so this only cleans up a failed write or move.
            File.Delete(temp);
        }
    }

    public void Clear()
    {
        File.Delete(_path);
    }

    private sealed record SavedAccess(string? Address, string? Key);
}
