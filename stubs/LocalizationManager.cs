// LocalizationManager replacement: adds the translations embedded in a plug-in to the game's Localization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    public static class Localizer
    {
        // English first, then the game's selected language over it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            Dictionary<string, string> words = Read(assembly, "English")
                ?? throw new InvalidOperationException($"{assembly.GetName().Name} holds no English translations");
            foreach ((string key, string word) in Read(assembly, Localization.instance.GetSelectedLanguage()) ?? new())
                words[key] = word;
            // Words go in once, for the language selected when Load runs; the library adds them
            // again when the game loads a language.
            foreach ((string key, string word) in words) Localization.instance.AddWord(key, word);
        }

        static Dictionary<string, string>? Read(Assembly assembly, string language)
        {
            using Stream? stream = assembly.GetManifestResourceStream($"{assembly.GetName().Name}.translations.{language}.yml");
            return stream == null
                ? null
                : new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(new StreamReader(stream));
        }
    }
}
