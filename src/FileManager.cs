using System.Security.Cryptography;

namespace CyviTia.Phone.Net
{
    /// <summary>
    /// Starts the downloads that other members announce.
    /// </summary>
    public sealed class FileManager
    {
        public static readonly FileManager Instance = new FileManager();

        /// <summary>
        /// SHA-1, the 20-byte hash a DataTransferInitPacket carries. Each call makes a new one, so
        /// an upload and a download can hash at the same time.
        /// </summary>
        public static HashAlgorithm HashAlgorithm
        {
            get { return SHA1.Create(); }
        }

        private FileManager()
        {
        }

        public void BeginDownload(IMulticastPacket packet, GroupMember member, MulticastClient client)
        {
            Download download = new Download(new DataTransferInitPacket(packet.Data), client);
            client.FireDownloadCreated(download, member);
            download.InitializeTransfer();
        }
    }
}
