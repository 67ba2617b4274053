/*
 * Loads localized strings from the application's resource set for a chosen culture. UpdateLanguage
 * sets the current thread's UI culture and creates the shared ResourceManager, which resolves each
 * later lookup against that culture. A lookup before a successful UpdateLanguage finds resMgr null
 * and throws.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows;

namespace Scanner
{
    sealed class Localization
    {
        static ResourceManager resMgr;

        //Localize program
        public static void UpdateLanguage(string langID)
        {
            try
            {
                // Only the calling thread's culture changes. An unknown langID throws here, its
                // message is shown, and resMgr keeps its earlier value.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(langID);
                resMgr = new ResourceManager("Scanner.Properties.Resources",
                   Assembly.GetExecutingAssembly());
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
        //Look up one string
        public static string getString(string pattern)
        {
            // Returns null when the key is absent from the current culture and its fallbacks.
            return resMgr.GetString(pattern);
        }
        public static string getString(string pattern,string language)
        {
            
            // Maps a language display name to a culture and reloads it, which also changes the
            // culture for every later lookup on this thread. A name not listed leaves the current
            // culture in place.
            if (language.Equals("Čeština")) UpdateLanguage("cs-CZ");
            else if (language.Equals("Deutsch")) UpdateLanguage("de-DE");
            else if (language.Equals("English")) UpdateLanguage("en-US");
            else if (language.Equals("Français")) UpdateLanguage("fr-FR");
            else if (language.Equals("Norsk")) UpdateLanguage("nb-NO");
            else if (language.Equals("Espaniol")) UpdateLanguage("es-ES");
            else if (language.Equals("汉语")) UpdateLanguage("zh-HANS");
            else if (language.Equals("Polski")) UpdateLanguage("pl-PL");
            else if (language.Equals("Ελληνική")) UpdateLanguage("el-GR");
            else if (language.Equals("Português")) UpdateLanguage("pt-PT");
            else if (language.Equals("ру́сский")) UpdateLanguage("ru-RU");
            else if (language.Equals("Türk")) UpdateLanguage("tr-TR");
            else if (language.Equals("한국어")) UpdateLanguage("ko-KR");
            else if (language.Equals("日本語")) UpdateLanguage("ja");
            else if (language.Equals("украї́нська")) UpdateLanguage("uk-UA");
            else if (language.Equals("O'zbek")) UpdateLanguage("uz-Latn");
            else if (language.Equals("عربي")) UpdateLanguage("ar");

            return resMgr.GetString(pattern);
        }
    }
}
