using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    /// <summary>
    /// Messages from the translation file embedded in the DLL: lines "id = text", where
    /// "{ $name }" stands for an argument. A missing id or argument stays in the text as it is and
    /// adds a line to errors when errors is given.
    /// </summary>
    internal sealed class TranslationService
    {
        private const string ResourceName = "SmartKitchenScreenPlugin.en.ftl";
        private static readonly Regex Placeholder = new Regex(@"\{\s*\$([\w-]+)\s*\}");
        private readonly Dictionary<string, string> messages = new Dictionary<string, string>();

        public TranslationService()
        {
            using (var stream = typeof(TranslationService).Assembly.GetManifestResourceStream(ResourceName))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var separatorIndex = line.IndexOf('=');
                    if (separatorIndex > 0 && !line.TrimStart().StartsWith("#"))
                    {
                        messages[line.Substring(0, separatorIndex).Trim()] = line.Substring(separatorIndex + 1).Trim();
                    }
                }
            }
        }

        public string GetString(string id, IDictionary<string, object> args = null, ICollection<string> errors = null)
        {
            if (!messages.TryGetValue(id, out var text))
            {
                errors?.Add($"Unknown message id: {id}");
                return id;
            }

            return Placeholder.Replace(text, match =>
            {
                var name = match.Groups[1].Value;
                if (args != null && args.TryGetValue(name, out var value))
                {
                    return Convert.ToString(value);
                }

                errors?.Add($"Missing argument ${name} for message {id}");
                return match.Value;
            });
        }

        /// <summary>
        /// Pairs up names and values: Args("item", id, "status", status).
        /// </summary>
        public static IDictionary<string, object> Args(params object[] namesAndValues)
        {
            var args = new Dictionary<string, object>();
            for (var index = 0; index + 1 < namesAndValues.Length; index += 2)
            {
                args[(string)namesAndValues[index]] = namesAndValues[index + 1];
            }

            return args;
        }
    }
}
