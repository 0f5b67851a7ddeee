using PrisaRo.Data;
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using Xamarin.Forms;

namespace PrisaRo.Models
{
    /// <summary>
    /// Stellt Informationen zur Solrira-Version bereit, mit der das Backend verbunden ist.
    /// </summary>
    public static class LabelVersion
    {
        /// <summary>
        /// Cached result. Null means it has not been computed yet.
        /// ReadLabelVersionInformationFromXmlResponse resets it so that new version data is taken
        /// into account.
        /// </summary>
        private static bool? _IsCustomerOrderEditable;
        /// <summary>
        /// True, wenn die Funktion zum Bearbeiten von Kundenaufträgen aktiv ist.
        /// </summary>
        public static bool IsCustomerOrderEditable
        {
            get
            {
                if (_IsCustomerOrderEditable == null)
                {
                    // Needs at least version 5.99 and a known compile date no earlier than the
                    // given one. A higher major number, such as 6.0, also meets the version part.
                    _IsCustomerOrderEditable = IsSolriraVersionRequirementFulfilled(5, 99, new DateTime(2023, 12, 12));
                }

                return (bool)_IsCustomerOrderEditable;
            }
        }

        private static int? _MajorVersionNumber;
        /// <summary>
        /// Solrira-Major-Versionsnummer
        /// </summary>
        public static int MajorVersionNumber
        {
            get
            {
                if (_MajorVersionNumber == null)
                {
                    // The setting is read only once per process. After that, changes arrive only
                    // through the private setter. A missing or non-numeric setting falls back to
                    // major 5, and the fallback is not written back.
                    if (int.TryParse(Einstellung.Lesen(Einstellung.Keys.LabelMajorVersionNumber), out int majorVersionNumber))
                    {
                        _MajorVersionNumber = majorVersionNumber;
                    }
                    else
                    {
                        _MajorVersionNumber = 5;
                    }
                }

                return (int)_MajorVersionNumber;
            }
            private set
            {
                _MajorVersionNumber = value;
            }
        }

        private static int? _MinorVersionNumber;
        /// <summary>
        /// Solrira-Minor-Versionsnummer
        /// </summary>
        public static int MinorVersionNumber
        {
            get
            {
                if (_MinorVersionNumber == null)
                {
                    // Falls back to 0. With the default of 5.0, any requirement of 5.x with x > 0
                    // fails.
                    if (int.TryParse(Einstellung.Lesen(Einstellung.Keys.LabelMinorVersionNumber), out int minorVersionNumber))
                    {
                        _MinorVersionNumber = minorVersionNumber;
                    }
                    else
                    {
                        _MinorVersionNumber = 0;
                    }
                }

                return (int)_MinorVersionNumber;
            }
            private set
            {
                _MinorVersionNumber = value;
            }
        }

        private static DateTime? _CompileDate;
        /// <summary>
        /// Datum und Uhrzeit Kompilierung
        /// </summary>
        public static DateTime CompileDate
        {
            get
            {
                if (_CompileDate == null)
                {
                    // Parsed with German culture, which matches the "dd.MM.yyyy HH:mm" format
                    // written when a response is read. A missing or unreadable value becomes
                    // MinValue, which marks the date as unknown.
                    if (DateTime.TryParse(Einstellung.Lesen(Einstellung.Keys.LabelCompileDatetime), new CultureInfo("de-DE"), DateTimeStyles.None, out DateTime compileDate))
                    {
                        _CompileDate = compileDate;
                    }
                    else
                    {
                        _CompileDate = DateTime.MinValue;
                    }
                }

                return (DateTime)_CompileDate;
            }
            private set
            {
                _CompileDate = value;
            }
        }

        /// <summary>
        /// Prüft, ob die Version von Solrira die angegebenen Anforderungen in Major-Nr, Minor-Nr, UND eventuell Datum erfüllt.
        /// </summary>
        /// <param name="majorVersionNumber">Major-Nr</param>
        /// <param name="minorVersionNumber">Minor-Nr</param>
        /// <param name="labelCompileDate">Datum (optional), deren aktuelle DLL-Datum mind. als Referenz haben muss</param>
        /// <returns>True, wenn alle Anforderungen erfüllt werden. Ansonsten: False.</returns>
        public static bool IsSolriraVersionRequirementFulfilled(int majorVersionNumber, int minorVersionNumber, DateTime? labelCompileDate = null)
        {
            // Major first, then minor. For example, 6.0 meets a requirement of 5.99, but 5.2 does
            // not meet 5.3.
            if (MajorVersionNumber < majorVersionNumber)
            {
                return false;
            }

            if (MajorVersionNumber == majorVersionNumber && MinorVersionNumber < minorVersionNumber)
            {
                return false;
            }

            if (labelCompileDate != null)
            {
                if (CompileDate <= DateTime.MinValue) // Wir zeigen sehr vereinfacht kein Backend-Datum ==> nicht erfüllt/kompatibel
                {
                    return false;
                }

                // An equal date still counts as fulfilled.
                if ((DateTime)labelCompileDate > CompileDate)
                {
                    return false;
                }
            }

            return true;

        }

        /// <summary>
        /// Die XML-Node wird z.B. in der DTFunkAntwKdAdresseKdAuftr-Klasse ausgelesen. Hier wird durch enthaltene Information mitgeteilt, welche Solrira-Version.
        /// </summary>
        /// <param name="solriraversionNode">Node, die z.B. "52" (=> 5.2) bzw. "52.1" (=> 5.2.1) enthält</param>
        /// <param name="solriradatumNode">Node, die datetime der dll enthält, z.B. "14.09.2020 09:46</param>
        public static void ReadLabelVersionInformationFromXmlResponse(XmlNode solriraversionNode, XmlNode solriradatumNode)
        {
            if (solriraversionNode!=null)
            {
                string solriraversion = solriraversionNode.InnerText;

                // inkl. Minor-Version:
                if (solriraversion.Contains("."))
                {
                    string[] version = solriraversion.Split('.');

                    if (int.TryParse(version[0], out int majorVersion))
                    {
                        // The value is written both to the setting and to the cache, because the
                        // getter never rereads the setting. If a part is not numeric, only that
                        // number keeps its old value.
                        Einstellung.Schreiben(Einstellung.Keys.LabelMajorVersionNumber, majorVersion.ToString());
                        MajorVersionNumber = majorVersion;
                    }

                    if (int.TryParse(version[1], out int minorVersion))
                    {
                        Einstellung.Schreiben(Einstellung.Keys.LabelMinorVersionNumber, minorVersion.ToString());
                        MinorVersionNumber = minorVersion;
                    }
                } 
            }

            if (solriradatumNode != null)
            {
                if (DateTime.TryParse(solriradatumNode.InnerText, new CultureInfo("de-DE"), DateTimeStyles.None, out DateTime compileDate))
                {
                    // Seconds are dropped, so a later read returns the time rounded down to the
                    // minute.
                    Einstellung.Schreiben(Einstellung.Keys.LabelCompileDatetime, compileDate.ToString("dd.MM.yyyy HH:mm"));
                    CompileDate = compileDate;
                }
            }

            // Must come after the new values are set so that the next read re-evaluates against
            // them.
            _IsCustomerOrderEditable = null; //  Sicher ist sicher, berechnen wir lieber einmal neu.
        }

    }
}
