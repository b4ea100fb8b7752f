/*
 * Maps a JSON reply whose "result" array holds records with a "u_legal_hold" text value.
 */
using Newtonsoft.Json;

namespace Models.Dto
{
    public class ServiceNowResponse
    {
        [JsonProperty("result")]
        public List<ServiceNowResult>? Result { get; set; }
    }

    public class ServiceNowResult
    {
        [JsonProperty("u_legal_hold")]
        public string? ULegalHold { get; set; }
    }
}
