// Stand-in for the maker's configuration library (Vitrium.Commons.Config), which is served
// nowhere: it reads a .properties file, with only the members that asyncuploader calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace Vitrium.Commons.Config
{
    /// <summary>
    /// The properties of a .properties stream: key=value lines, with '#' and '!' comment lines and
    /// blank lines skipped, keys and values trimmed.
    /// </summary>
    public class PropertiesConfigurationPropertiesProvider
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>
        /// Reads the whole stream at once; the stream is closed afterwards unless leaveOpen is set.
        /// </summary>
        public static PropertiesConfigurationPropertiesProvider FromPropertiesStream(Stream stream, bool leaveOpen)
        {
            var provider = new PropertiesConfigurationPropertiesProvider();
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 1024, leaveOpen))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    var separator = line.IndexOf('=');
                    if (line.StartsWith("#") || line.StartsWith("!") || separator <= 0)
                    {
                        continue;
                    }
                    provider._properties[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            return provider;
        }

        public string GetProperty(string key) => _properties.TryGetValue(key, out var value) ? value : null;
    }

    public class PropertiesParser
    {
        private readonly PropertiesConfigurationPropertiesProvider _provider;

        public PropertiesParser(PropertiesConfigurationPropertiesProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// A missing or blank key throws ConfigurationErrorsException when it is required, and
        /// gives defaultValue otherwise.
        /// </summary>
        public string GetValue(string key, string defaultValue = null, char[] trimChars = null, bool throwWhenNotPresent = true)
        {
            var value = _provider.GetProperty(key);
            if (string.IsNullOrEmpty(value))
            {
                if (throwWhenNotPresent)
                {
                    throw new ConfigurationErrorsException(key + " is not set in the configuration file.");
                }
                return defaultValue;
            }
            return trimChars == null ? value : value.Trim(trimChars);
        }

        /// <summary>
        /// Required; a malformed URL throws UriFormatException.
        /// </summary>
        public Uri GetUriValue(string key) => new Uri(GetValue(key));

        /// <summary>
        /// An absent key gives defaultValue; a value that is not a number throws FormatException.
        /// </summary>
        public int GetIntValue(string key, int defaultValue)
        {
            var value = GetValue(key, null, null, false);
            return value == null ? defaultValue : int.Parse(value);
        }

        /// <summary>
        /// An absent key gives defaultValue; a value other than true or false throws FormatException.
        /// </summary>
        public bool GetBooleanValue(string key, bool defaultValue = false)
        {
            var value = GetValue(key, null, null, false);
            return value == null ? defaultValue : bool.Parse(value);
        }
    }
}
