namespace SybeTix.Services
{
    /// <summary>The OTA server's answer for the app: the latest version and where to download it.</summary>
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
    }
}
