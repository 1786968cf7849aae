using System.Text.Json.Serialization;

namespace RalteZo
{
    /// <summary>
    /// Manifest of Hype video templates hosted on the template server.
    /// </summary>
    public class HypeTemplateManifest
    {
        /// <summary>Base URL for all Hype video templates on the server.</summary>
        public const string BaseUrl = "https://templates.example/HypeVideoTemplates/";

        /// <summary>URL of the templates manifest JSON file.</summary>
        public const string ManifestUrl = BaseUrl + "manifest.json";

        /// <summary>Server-side path of the Hype templates directory (FTP root is the site root, not wwwroot).</summary>
        public const string FtpDirectory = "/SiteRoot/wwwroot/HypeVideoTemplates";

        /// <summary>FTP server for uploading Hype template packages.</summary>
        public const string FtpHost = "templates.example";

        /// <summary>FTP port.</summary>
        public const int FtpPort = 21;

        /// <summary>FTP username.</summary>
        public const string FtpUsername = "<FTP_USERNAME>";

        /// <summary>FTP password.</summary>
        public const string FtpPassword = "<FTP_PASSWORD>";

        /// <summary>List of published templates.</summary>
        [JsonPropertyName("templates")]
        public List<HypeTemplateEntry> Templates { get; set; } = new List<HypeTemplateEntry>();
    }

    /// <summary>One published Hype video template.</summary>
    public class HypeTemplateEntry
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>Package file name, relative to <see cref="HypeTemplateManifest.BaseUrl"/>.</summary>
        [JsonPropertyName("file")]
        public string File { get; set; } = "";
    }
}
