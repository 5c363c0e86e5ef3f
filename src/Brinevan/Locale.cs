// en.txt format: one entry a line, "Russian<TAB>English"; "\n", "\r", "\t" and "\\" are escapes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;

namespace Brinevan
{
    /// <summary>
    /// The interface language. The Russian text is the key; English comes from the embedded table.
    /// T and Language name no WPF type: the command-line modes call them under Mono.
    /// </summary>
    internal static class Locale
    {
        static string language = "ru";
        static Dictionary<string, string> english;

        /// <summary>"ru" or "en".</summary>
        internal static string Language
        {
            get { return language; }
            set { language = value == "en" ? "en" : "ru"; }
        }

        /// <summary>The text in the current language; a key missing from the table shows as the Russian text.</summary>
        internal static string T(string russian)
        {
            if (language != "en" || russian == null) return russian;
            string text;
            return English().TryGetValue(russian, out text) ? text : russian;
        }

        /// <summary>A yes/no question to the user, in the current language.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Confirm(string question)
        {
            Window owner = Application.Current == null ? null : Application.Current.MainWindow;
            return (owner == null
                ? MessageBox.Show(question, "TalroNo", MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(owner, question, "TalroNo", MessageBoxButton.YesNo, MessageBoxImage.Question)) == MessageBoxResult.Yes;
        }

        static Dictionary<string, string> English()
        {
            if (english != null) return english;
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var reader = new StreamReader(Program.Resource("en.txt"), Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int tab = line.IndexOf('\t');
                    if (tab <= 0) continue;
                    table[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                }
            }
            english = table;
            return english;
        }

        static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
                }
                else result.Append(text[i]);
            }
            return result.ToString();
        }
    }
}
