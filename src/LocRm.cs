/*
 * Loads translated UI strings from JSON files embedded as assembly resources and serves them by
 * key. Init takes a language from its argument or from the current culture and cuts it to a base
 * code, keeping zh-cn and zh-tw whole. From that code it sets FlowDirection and WebFolder, falls
 * back to en when no resource exists, and parses the chosen resource into Translations.
 * GetString(identifier) runs Init on first use and returns the stored translation or the
 * identifier itself. Languages and GetLangName list the embedded codes and their display names,
 * and all state is static and shared by every window that reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace AgentNotifications
{
    /// <summary>
    /// Localization Resource Manager.
    /// </summary>
    public static class LocRm
    {
        public static string SystemCultureName = "";
        /// <summary>
        /// Code of the language LoadLanguage was last asked for; starts as en.
        /// </summary>
        public static string Language = "en";
        /// <summary>
        /// Prefix such as "de/" when Init's chosen code is one of WebLanguages, otherwise empty.
        /// </summary>
        public static string WebFolder = "";

        /// <summary>
        /// Prefix of the embedded translation resources; a language is looked up as this plus
        /// ".&lt;code&gt;.json", e.g. AgentNotifications.JSON.de.json.
        /// </summary>
        private static string ResourcePath = "AgentNotifications.JSON";
        /// <summary>
        /// Init compares against these after lowercasing and trimming the region, so entries must
        /// be lowercase.
        /// </summary>
        private static string[] WebLanguages = new string[] { "ar", "de", "es", "fr", "hi", "it", "id", "ja", "ko", "pl", "pt", "uk", "vi", "zh-cn", "zh-tw" };


        /// <summary>
        /// Memorized Translations
        /// </summary>
        private static Dictionary<string, string> Translations;


        /// <summary>
        /// Parse the json file to dictionary
        /// </summary>
        /// <param name="jsonContent"></param>
        /// <returns></returns>
        public static Dictionary<string, string> Parse(string jsonContent)
        {
            // Example: {"ok": "OK", "save": "Save"} loses its braces, splits at the comma into
            // "ok": "OK" and "save": "Save", and each piece splits at its first colon into keys ok
            // and save with values OK and Save.
            var dic = new Dictionary<string, string>();

            // Remove { and } of string
            var content = jsonContent.Trim().Trim(new char[] { '{', '}' });
            // Split by commas
            var pairs = content.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string textpair in pairs)
            {
                // Split by the first :
                var pair = textpair.Split(new char[] { ':' }, 2);
                // Pieces without any colon are dropped.
                if (pair.Length == 2)
                {
                    // Remove the blanks and the quotes around the key
                    var key = pair[0].Trim().Trim(new char[] { '"' });
                    // Only the enclosing quotes, so an escaped quote at the end of the value stays.
                    var value = System.Text.RegularExpressions.Regex.Replace(pair[1].Trim(), "^\"|\"$", "");
                    // Remove the \ of escaped quotes in the value
                    value = value.Replace("\\\"", "\"");
                    // Indexer assignment rather than Add, so a repeated key keeps its last value
                    // instead of throwing.
                    dic[key] = value;
                }
            }
            return dic;
        }


        /// <summary>
        /// Read the specify file from assembly
        /// </summary>
        /// <param name="filename">specify the resource you want by a string of the file path.</param>
        /// <returns>specify file as a string or else the string will be null</returns>
        public static string GetResourceText(string filename)
        {
            var assembly = typeof(AgentNotifications.LocRm).Assembly;
            filename = filename.Replace("/", ".").Replace("\\",".");
            // The first resource whose name ends with the request, ignoring case, is used; null is
            // returned when none matches.
            var file = assembly.GetManifestResourceNames().FirstOrDefault(s => { return s.EndsWith(filename, StringComparison.CurrentCultureIgnoreCase); });
            if (file == null)
                return null;
            // The reader detects a byte order mark and otherwise decodes as UTF-8; disposing it
            // also disposes the resource stream.
            using (System.IO.StreamReader reader = new System.IO.StreamReader(assembly.GetManifestResourceStream(file), true))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Get a mapping string by its identifier
        /// </summary>
        /// <param name="identifier">identifier</param>
        /// <param name="languageCode">language code</param>
        /// <returns></returns>
        private static string GetString(string identifier, string languageCode)
        {
            // A missing key returns the identifier itself, so an untranslated label shows its key.
            return Translations.ContainsKey(identifier) ? Translations[identifier] : identifier;
        }

        /// <summary>
        /// Load language from resource
        /// </summary>
        /// <param name="languageCode">language code</param>
        /// <returns></returns>
        private static Dictionary<string, string> LoadLanguage(string languageCode)
        {
            try
            {
                // A missing resource yields null here, Parse then throws, and the catch turns that
                // into a null result.
                var jsonContent = GetResourceText(ResourcePath + "." + languageCode+".json");

                // Language is set before parsing, so it holds the requested code even when null is
                // returned.
                Language = languageCode;
                return Parse(jsonContent);
            }
            catch (Exception)
            { }
            return null;
        }

        public static string GetString(string identifier)
        {
            // The first lookup without an earlier Init call takes the language from the current
            // culture.
            if(!_inited)
            {
                Init();
            }
            return GetString(identifier, Language);
        }

        public static List<string> Languages
        {
            get
            {
                var languages = new List<string>();
                // Every embedded resource whose name contains ResourcePath counts, e.g.
                // AgentNotifications.JSON.de.json.
                var matches = FindResources(ResourcePath);
                // Skips the prefix and its following dot, 23 characters plus 1, so the example
                // above yields de.json and then de.
                var flagResourceStart = ResourcePath.Length + 1;
                foreach (string s in matches)
                {
                    try
                    {
                        // A name shorter than the skip length makes Substring throw, and that name
                        // is then left out.
                        languages.Add(s.Substring(flagResourceStart).Replace(".json", ""));
                    }
                    catch (Exception)
                    {

                    }
                }
                return languages;
            }
        }

        public static List<string> FindResources(string filter)
        {
            // Plain substring match under invariant culture rules, with no check that the name
            // starts with the filter.
            return typeof(AgentNotifications.LocRm).Assembly.GetManifestResourceNames().Where(resourceName => resourceName.IndexOf(filter, System.StringComparison.InvariantCulture) >= 0).ToList();
        }

        public static string GetLangName(string code)
        {
            // Codes match exactly and in lowercase, as Init produces them; anything else returns
            // Unknown.
            switch (code)
            {
                case "en":
                    return "English";
                case "ar":
                    return "العربية";
                case "bn":
                    return "বাংলা";
                case "cs":
                    return "Čeština";
                case "da":
                    return "Dansk";
                case "fi":
                    return "Suomi";
                case "nl":
                    return "Nederlands";
                case "ru":
                    return "Русский";
                case "sv":
                    return "Svenska";
                case "tr":
                    return "Türkçe";
                case "uk":
                    return "Українська";
                case "es":
                    return "Español";
                case "fr":
                    return "Français";
                case "de":
                    return "Deutsch";
                case "pt":
                    return "Português";
                case "ja":
                    return "日本語";
                case "ko":
                    return "한국어";
                case "pl":
                    return "Polski";
                case "it":
                    return "Italiano";
                case "zh-cn":
                    return "简体中文";
                case "zh-tw":
                    return "繁體中文";
                case "hi":
                    return "हिन्दी";
                case "vi":
                    return "Tiếng Việt";
                case "id":
                    return "Bahasa Indonesia";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Set at the start of Init, whether Init is called directly or through GetString.
        /// </summary>
        private static bool _inited = false;

        /// <summary>
        /// Each window copies this in its constructor, so windows opened before a later Init keep
        /// the direction they had.
        /// </summary>
        public static FlowDirection FlowDirection = FlowDirection.LeftToRight;

        public static void Init(string lang = "")
        {
            // Marked first so that GetString calls after an explicit Init do not rerun it with the
            // culture default.
            _inited = true;
            if(string.IsNullOrEmpty(lang))
            {
                lang = System.Globalization.CultureInfo.CurrentCulture.Name;
            }

            if (string.IsNullOrEmpty(lang))
            {
                lang = "en";
            }

            // Example: en-US becomes en-us and then en below, while zh-TW becomes zh-tw and keeps
            // its region.
            lang = lang.ToLower();
            FlowDirection = FlowDirection.LeftToRight;

            if (lang  != "zh-tw" && lang != "zh-cn")
            {
                lang = lang.Split(new char[] { '-' })[0];
            }

            // Only Arabic switches the layout to right-to-left.
            if (lang == "ar")
            {
                FlowDirection = FlowDirection.RightToLeft;
            }

            if(WebLanguages.Contains(lang))
            {
                WebFolder = lang + "/";
            }
            else
            {
                WebFolder = "";
            }

            // FlowDirection and WebFolder are already set from the requested code, so a language
            // without a resource keeps them while its strings come from en.
            if (GetResourceText(ResourcePath + "." + lang+".json") == null)
            {
                lang = "en";
            }

            Translations = LoadLanguage(lang);
        }
    }
}
