using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SmartKeyboardWedge
{
    /// <summary>
    /// The page's settings, each kept as the JSON text that the page sent for it.
    /// </summary>
    public class KeyboardWedgeSettings : ISettingsChanged
    {
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();

        [JsonIgnore]
        public Action SettingsChanged { get; set; }

        public void AddSetting(string key, string value)
        {
            Settings[key] = value;
            SettingsChanged?.Invoke();
        }

        // One JSON object with every value inserted as the JSON text it was saved as.
        public string AsJson()
        {
            return new JObject(Settings.Select(s => new JProperty(s.Key, new JRaw(s.Value)))).ToString(Formatting.None);
        }
    }
}
