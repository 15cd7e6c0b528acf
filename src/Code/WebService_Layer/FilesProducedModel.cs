/*
 * Describes two responses: a list of produced-file records, and a single file with its name and
 * content. Newtonsoft fills the byte[] FileContent from a base64 JSON string.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElveRel.Code.WebService_Layer
{
    public class FilesProducedModel : IZalranexResponse
    {
        public List<FilesProduced> Items { get; set; }
    }

    public class FilesProduced
    {
        public string Id { get; set; }
        [JsonProperty("name_file")]
        public string FileName { get; set; }
        [JsonProperty("absolute_path")]
        public string AbsolutePath { get; set; }
        public string User { get; set; }
        [JsonProperty("creation_date")]
        public DateTime CreationDate { get; set; }
        /// <summary>
        /// Downloaded and Deleted default to false when they are absent from the JSON.
        /// </summary>
        public bool Downloaded { get; set; }
        public bool Deleted { get; set; }
        [JsonProperty("type_operation")]
        public string OperationType { get; set; }
        public string Mandante { get; set; }
    }

    public class FilesProducedFileModel : IZalranexResponse
    {
        public string FileName { get; set; }
        public byte[] FileContent { get; set; }
    }
}
