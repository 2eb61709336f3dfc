/*
 * Keeps a registry of message templates keyed by code, each holding format strings per language. A
 * shared instance is available through Instance. GetMessageFormat first finds the template by code
 * and then the format by language, and throws if either lookup fails. A format stored under an
 * empty language acts as the fallback for languages that have no entry. Code and language
 * comparisons ignore case, and adding an existing code or language replaces the earlier entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 消息模版
    /// </summary>
    public class LibMessageFormatManager
    {
        private static LibMessageFormatManager _instance;

        /// <summary>
        /// The instance is created lazily on first access, without locking. The constructor is
        /// public, so separate managers with their own format lists can also exist.
        /// </summary>
        public static LibMessageFormatManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new LibMessageFormatManager();
                return _instance;
            }
        }

        /// <summary>
        /// Exposes the live list. Adding to it directly skips the replace-by-code step that
        /// AddMessageFormat performs.
        /// </summary>
        public List<LibMessageFormat> Formats { get => _formats; }
        private readonly List<LibMessageFormat> _formats = new List<LibMessageFormat>();

        public LibMessageFormatManager()
        {
        }

        public string GetMessageFormat(string code, string lang)
        {
            // The match ignores case, so a code of "E001" finds a template registered as "e001".
            LibMessageFormat info = Formats.FirstOrDefault(t => string.Compare(t.Code, code, true) == 0);
            if (info == null)
               throw new System.Exception(" message code[" + code + "] is not exist");

            string format = info.GetFormat(lang);
            // GetFormat returns null when neither the requested language nor an empty-language
            // entry exists, and that case becomes an exception here.
            if (string.IsNullOrEmpty(format))
                throw new System.Exception("error message lang " + lang);

            return format;
        }

        public void AddMessageFormat(LibMessageFormat format)
        {
            // A format with a null or empty Code is silently ignored. A null format argument
            // throws NullReferenceException at this point.
            if (string.IsNullOrEmpty(format.Code))
                return;

            // Removes the first earlier entry with the same code, ignoring case. This leaves one
            // entry per code as long as every add goes through this method.
            LibMessageFormat info = Formats.FirstOrDefault(t => string.Compare(t.Code, format.Code, true) == 0);
            if (info != null)
                Formats.Remove(info);

            Formats.Add(format);
        }
    }

    public class LibMessageFormat
    {
        private readonly List<LibMessageFormatInfo> _formatInfos;
        public LibMessageFormat()
        {
            _formatInfos = new List<LibMessageFormatInfo>();
        }

        public string Code { get; set; }

        public void AddFormat(string lang, string format)
        {
            // An empty format is ignored, so any existing entry for that language stays in place.
            if (string.IsNullOrEmpty(format))
                return;

            LibMessageFormatInfo info = _formatInfos.FirstOrDefault(t => string.Compare(t.Lang, lang, true) == 0);
            if (info != null)
                _formatInfos.Remove(info);

            LibMessageFormatInfo newInfo = new LibMessageFormatInfo() { Lang = lang, Format = format };
            _formatInfos.Add(newInfo);
        }

        /// <summary>
        /// Tries an exact language match ignoring case, then an entry whose Lang is null or empty,
        /// and otherwise returns null. For example, with entries "en" and "", a request for "fr"
        /// returns the "" format.
        /// </summary>
        public string GetFormat(string lang)
        {
            LibMessageFormatInfo info = _formatInfos.FirstOrDefault(t => string.Compare(t.Lang, lang, true) == 0);
            if (info != null)
                return info.Format;
            else
            {
                if (_formatInfos.Any())
                {
                    LibMessageFormatInfo lib = _formatInfos.FirstOrDefault(t => string.IsNullOrEmpty(t.Lang));
                    if (lib != null)
                        return lib.Format;
                }

                return null;
            }
        }
    }

    public class LibMessageFormatInfo
    {
        public string Lang { get; set; }

        public string Format { get; set; }
    }
}
