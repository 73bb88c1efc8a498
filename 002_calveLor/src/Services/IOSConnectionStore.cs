using System.Security.Cryptography;
using System.Text;

namespace calveLor.Services;

/// <summary>
/// Keeps one protected iPhone connection record per account and device, in a file named after
/// hashes of the account scope and the device id. An open lease keeps its file locked, so no other
/// lease, in this client or a second one, uses the same record at the same time.
/// </summary>
public sealed class IOSConnectionStore
{
    private readonly string directory;
    private readonly IIOSConnectionProtector protector;

    public IOSConnectionStore()
        : this(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteVel Windows", "session"),
            new CurrentUserIOSConnectionProtector())
    {
    }

    internal IOSConnectionStore(string directory, IIOSConnectionProtector protector)
    {
        this.directory = directory;
        this.protector = protector;
    }

    /// <summary>
    /// Throws IOException while another lease holds the same record.
    /// </summary>
    public Lease Open(string accountScope, string deviceId)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"{AccountPrefix(accountScope)}{Hash(deviceId)}.bin");
        // The entropy ties the protected bytes to this account and device, so a record copied under
        // another name does not unprotect.
        return new Lease(
            new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None),
            protector,
            Encoding.UTF8.GetBytes(accountScope + "\n" + deviceId));
    }

    /// <summary>
    /// Deletes every record of the account. A record still held elsewhere, or storage that refuses
    /// the deletion, throws IOException.
    /// </summary>
    public void ClearAccount(string accountScope)
    {
        if (!Directory.Exists(directory))
            return;
        try
        {
            foreach (var path in Directory.GetFiles(directory, AccountPrefix(accountScope) + "*.bin"))
                File.Delete(path);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new IOException(exception.Message, exception);
        }
    }

    private static string AccountPrefix(string accountScope) => $"ios-connection-{Hash(accountScope)}-";

    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Holds one record until disposed.
    /// </summary>
    public sealed class Lease : IDisposable
    {
        private readonly FileStream stream;
        private readonly IIOSConnectionProtector protector;
        private readonly byte[] entropy;

        internal Lease(FileStream stream, IIOSConnectionProtector protector, byte[] entropy)
        {
            this.stream = stream;
            this.protector = protector;
            this.entropy = entropy;
        }

        /// <summary>
        /// Null while nothing has been written.
        /// </summary>
        public byte[]? Read()
        {
            if (stream.Length == 0)
                return null;
            var data = new byte[stream.Length];
            stream.Position = 0;
            stream.ReadExactly(data);
            return protector.Unprotect(data, entropy);
        }

        public void Write(byte[] value)
        {
            var data = protector.Protect(value, entropy);
            stream.Position = 0;
            stream.Write(data);
            stream.SetLength(data.Length);
            stream.Flush(flushToDisk: true);
        }

        public void Dispose() => stream.Dispose();
    }
}
