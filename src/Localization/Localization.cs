using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Wonderboom_FW_update.Localization
{
    /// <summary>
    /// Texts of the user interface, keyed by name, in the UI language or else in English.
    /// </summary>
    public static class Localization
    {
        private static Dictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>
        /// Reads path/&lt;language&gt;.json beside the executable, else path/en.json; loads nothing
        /// when neither exists.
        /// </summary>
        public static void Load(string path)
        {
            // Without a config the path is null; then nothing is found and nothing is loaded.
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path ?? string.Empty);
            string file = Path.Combine(folder, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + ".json");
            if (!File.Exists(file))
            {
                file = Path.Combine(folder, "en.json");
            }
            if (File.Exists(file))
            {
                texts = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
            }
        }

        /// <summary>
        /// The text of the key, or the key itself when there is none.
        /// </summary>
        public static string Get(string key)
        {
            return texts.TryGetValue(key, out string text) ? text : key;
        }
    }
}
