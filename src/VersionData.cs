/*
 * Shape of the update manifest: App writes it in --generate-update mode and reads it in Update.
 * Files is required, while note, version and md5 are left out of the JSON when null.
 */
using Newtonsoft.Json;
using System;

namespace StreamOverlay
{
    class VersionData
    {
        [JsonProperty("files", Required = Required.Always)]
        public FileVersionData[] Files { get; set; }
        [JsonProperty("note", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Note { get; set; }

        internal class FileVersionData
        {
            [JsonProperty("name", Required = Required.Always)]
            public string Name { get; set; }
            [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string Version { get; set; }
            [JsonProperty("md5", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string MD5 { get; set; }
        }
    }
}
