/*
 * Holds a machine's counters and version data. The Newtonsoft.Json attributes bind each property
 * to a fixed snake_case JSON key, so C# names can change without changing the JSON.
 */
using System;
using Newtonsoft.Json;

namespace BelbeTra.VendingMachines.Tagging.Objects
{
    public class MachineInfo
    {
        [JsonProperty("serial_number")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// The counters are int, so a JSON number outside the int range fails to deserialize.
        /// </summary>
        [JsonProperty("engravings_started")]
        public int EngravingsStarted { get; set; }

        [JsonProperty("engravings_ended")]
        public int EngravingsEnded { get; set; }

        [JsonProperty("jobs_executed")]
        public int JobsExecuted { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonProperty("fw_version")]
        public string FirmwareVersion { get; set; }
        
        [JsonProperty("sw_version")]
        public string SoftwareVersion { get; set; }

        /// <summary>
        /// This DateTime is not nullable, so a JSON null here makes deserialization throw. A
        /// missing key leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("sw_version_date")]
        public DateTime SoftwareVersionDate { get; set; }
    }
}
