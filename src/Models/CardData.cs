/*
 * Defines the JSON shapes Newtonsoft writes for card reads, reader entries and service status. The
 * JsonProperty names fix the wire format, so renaming a C# property does not change the output.
 * CardData carries a card's identifiers, its decoded content, an optional extracted record number
 * and an error, and stamps itself when it is created.
 */
using Newtonsoft.Json;

namespace NFCService.Models
{
    /// <summary>
    /// Serialised as the data field of a card_detected message.
    /// </summary>
    public class CardData
    {
        [JsonProperty("uid")]
        public string UID { get; set; }
        
        [JsonProperty("type")]
        public string Type { get; set; }
        
        [JsonProperty("atr")]
        public string ATR { get; set; }
        
        [JsonProperty("standard")]
        public string Standard { get; set; }
        
        [JsonProperty("mode")]
        public string Mode { get; set; }
        
        [JsonProperty("data")]
        public string Data { get; set; }
        
        [JsonProperty("firstRecordNumber")]
        public string FirstRecordNumber { get; set; }
        
        [JsonProperty("error")]
        public string Error { get; set; }
        
        [JsonProperty("readerName")]
        public string ReaderName { get; set; }
        
        [JsonProperty("timestamp")]
        public long Timestamp { get; set; }

        /// <summary>
        /// Timestamp is milliseconds since the Unix epoch in UTC at construction, and Mode starts
        /// as "nfc-tag". An object initializer runs after this constructor, so it can still
        /// overwrite either value.
        /// </summary>
        public CardData()
        {
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Mode = "nfc-tag";
        }
    }

    public class ReaderInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("status")]
        public string Status { get; set; }
        
        [JsonProperty("connected")]
        public bool Connected { get; set; }
        
        [JsonProperty("hasCard")]
        public bool HasCard { get; set; }
    }

    /// <summary>
    /// ReadersCount is an independent field, so whoever fills this object keeps it equal to the
    /// length of Readers.
    /// </summary>
    public class ServiceStatus
    {
        [JsonProperty("readersCount")]
        public int ReadersCount { get; set; }
        
        [JsonProperty("readers")]
        public ReaderInfo[] Readers { get; set; }
        
        [JsonProperty("serviceVersion")]
        public string ServiceVersion { get; set; }
        
        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
