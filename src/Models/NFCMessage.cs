/*
 * Wraps each outgoing event in a type/data/timestamp envelope serialised with Newtonsoft, and maps
 * incoming command objects.
 */
using Newtonsoft.Json;

namespace NFCService.Models
{
    public class NFCMessage
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        
        /// <summary>
        /// Declared as object, so serialisation writes whatever the runtime value is, such as a
        /// string, a CardData or an anonymous object.
        /// </summary>
        [JsonProperty("data")]
        public object Data { get; set; }
        
        [JsonProperty("timestamp")]
        public long Timestamp { get; set; }

        public NFCMessage()
        {
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public NFCMessage(string type, object data) : this()
        {
            Type = type;
            Data = data;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Newtonsoft calls the parameterless constructor first, so JSON without a timestamp keeps
        /// the current time, and data comes back as JSON tokens rather than its original type.
        /// </summary>
        public static NFCMessage FromJson(string json)
        {
            return JsonConvert.DeserializeObject<NFCMessage>(json);
        }
    }

    public class Command
    {
        [JsonProperty("command")]
        public string CommandType { get; set; }
        
        [JsonProperty("parameters")]
        public object Parameters { get; set; }
    }
}
