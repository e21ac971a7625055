// Stand-in for WPFLocalizeExtension.Engine.LocalizeDictionary (NuGet WpfLocalizeExtension): only the
// culture the {lex:Loc} strings are read in.
using System.Globalization;
using System.Threading;

namespace WPFLocalizeExtension.Engine
{
    /// <summary>
    /// Holds the culture of the localized strings.
    /// </summary>
    public class LocalizeDictionary
    {
        private static readonly LocalizeDictionary _instance = new LocalizeDictionary();
        private CultureInfo _culture;

        private LocalizeDictionary()
        {
        }

        /// <summary>The one instance.</summary>
        public static LocalizeDictionary Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The culture the strings are read in; the thread's UI culture until one is set.
        /// </summary>
        public CultureInfo Culture
        {
            get { return _culture ?? Thread.CurrentThread.CurrentUICulture; }
            set { _culture = value; }
        }
    }
}
