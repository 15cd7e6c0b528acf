using System;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace ElveRel.Code.WebService_Layer
{
    public class Utente
    {
        public string Id { get; set; }
        public string Nome { get; set; }
        public string UserGroupName { get; set; }
        public string Email { get; set; }
        public string Lang { get; set; }
        public bool Enabled { get; set; }
        [JsonProperty("image")]
        public string ImageDataUrl { get; set; }
        public DateTime PasswordExpires { get; set; }
        public string Mandante { get; set; }

        /// <summary>
        /// Computed on every read and never cached.
        /// </summary>
        public byte[] Image
        {
            get
            {
                // Keeps only the part after the first comma of the data URL, e.g.
                // "data:image/png;base64,AAAA" gives "AAAA"; a null or non-matching ImageDataUrl
                // gives an empty array.
                return Convert.FromBase64String(Regex.Match(this.ImageDataUrl ?? string.Empty, "data:image/(?<type>.+?),(?<data>.+)").Groups["data"].Value);
            }
        }
    }
}
