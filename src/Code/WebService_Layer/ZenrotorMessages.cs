/*
 * Holds the error-list response. ErrorData must be present in each message but may be null, so a
 * missing err_data makes Newtonsoft throw.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElveRel.Code.WebService_Layer
{
    public class ErrorMessagesModel : IZalranexResponse
    {
        public List<ErrorMessage> Messages { get; set; }
    }

    public class ErrorMessage
    {
        [JsonProperty("err_data", Required = Required.AllowNull)]
        public object ErrorData { get; set; }
        [JsonProperty("err_description")]
        public string ErrorDescription { get; set; }
        [JsonProperty("err_number")]
        public int ErrorNumber { get; set; }
    }
}
