/*
 * Supplies the captions and minimum lengths for a caller field, three external-number fields and
 * an extra selection field. Each value is read lazily from the stored settings and cached in a
 * static field. SaveFromXml replaces these values from an XML node and then writes all nine back
 * to the settings in one call, so later reads, including in later sessions, see the same values.
 * The cached fields change only through these getters and setters.
 */
using PrisaRo.Data;
using System;
using System.Collections.Generic;
using System.Xml;

namespace PrisaRo.Models
{
    public static class KDZusatzfelder
    {
        /// <summary>
        /// Null means not yet loaded; if the settings read itself returns null, the getter reads
        /// the settings again on every access. The other captions follow the same pattern.
        /// </summary>
        private static string _AnruferBezeichner = null;
        public static string AnruferBezeichner
        {
            get
            {
                if (_AnruferBezeichner == null)
                {
                    _AnruferBezeichner = Data.Einstellung.Lesen(Data.Einstellung.Keys.KdAnruferBezeichner);
                }

                return _AnruferBezeichner;
            }
            // Private setter: within this class only SaveFromXml replaces this caption.
            private set
            {
                _AnruferBezeichner = value;
            }
        }

        /// <summary>
        /// Null means not yet loaded; only a successfully parsed number is ever cached here.
        /// </summary>
        private static int? _AnruferMindestlaenge = null;
        public static int AnruferMindestlaenge
        {
            get
            {
                if (_AnruferMindestlaenge != null)
                {
                    return (int)_AnruferMindestlaenge;
                }

                // When the stored text is missing or not an integer, 0 is returned without
                // caching, so each later read tries the settings again. Example: a stored "8" is
                // cached and returned as 8, while a stored "x" yields 0 on every read.
                if (int.TryParse(Data.Einstellung.Lesen(Data.Einstellung.Keys.KdAnruferMinLaenge), out int minLength))
                {
                    _AnruferMindestlaenge = minLength;
                    return minLength;
                }
                else
                {
                    return 0;
                }
            }
            private set
            {
                _AnruferMindestlaenge = value;
            }
        }

        private static string _Fremdnummer1Bezeichner = null;
        public static string Fremdnummer1Bezeichner
        {
            get
            {
                if (_Fremdnummer1Bezeichner == null)
                {
                    _Fremdnummer1Bezeichner = Data.Einstellung.Lesen(Data.Einstellung.Keys.KdFremdnummer1Bezeichner);
                }

                return _Fremdnummer1Bezeichner;
            }
            // Unlike the caller caption, this caption has a public setter, so other code can
            // replace the cached value; that setter does not write to the settings.
            set
            {
                _Fremdnummer1Bezeichner = value;
            }
        }

        private static int? _Fremdnummer1Mindestlaenge = null;
        public static int Fremdnummer1Mindestlaenge
        {
            get
            {
                if (_Fremdnummer1Mindestlaenge != null)
                {
                    return (int)_Fremdnummer1Mindestlaenge;
                }

                if (int.TryParse(Data.Einstellung.Lesen(Data.Einstellung.Keys.KdFremdnummer1MinLaenge), out int minLength))
                {
                    _Fremdnummer1Mindestlaenge = minLength;
                    return minLength;
                }
                else
                {
                    return 0;
                }
            }
            private set
            {
                _Fremdnummer1Mindestlaenge = value;
            }
        }

        private static string _Fremdnummer2Bezeichner = null;
        public static string Fremdnummer2Bezeichner
        {
            get
            {
                if (_Fremdnummer2Bezeichner == null)
                {
                    _Fremdnummer2Bezeichner = Data.Einstellung.Lesen(Data.Einstellung.Keys.KdFremdnummer2Bezeichner);
                }

                return _Fremdnummer2Bezeichner;
            }
            set
            {
                _Fremdnummer2Bezeichner = value;
            }
        }

        private static int? _Fremdnummer2Mindestlaenge = null;
        public static int Fremdnummer2Mindestlaenge
        {
            get
            {
                if (_Fremdnummer2Mindestlaenge != null)
                {
                    return (int)_Fremdnummer2Mindestlaenge;
                }

                if (int.TryParse(Data.Einstellung.Lesen(Data.Einstellung.Keys.KdFremdnummer2MinLaenge), out int minLength))
                {
                    _Fremdnummer2Mindestlaenge = minLength;
                    return minLength;
                }
                else
                {
                    return 0;
                }
            }
            private set
            {
                _Fremdnummer2Mindestlaenge = value;
            }
        }

        private static string _Fremdnummer3Bezeichner = null;
        public static string Fremdnummer3Bezeichner
        {
            get
            {
                if (_Fremdnummer3Bezeichner == null)
                {
                    _Fremdnummer3Bezeichner = Data.Einstellung.Lesen(Data.Einstellung.Keys.KdFremdnummer3Bezeichner);
                }

                return _Fremdnummer3Bezeichner;
            }
            set
            {
                _Fremdnummer3Bezeichner = value;
            }
        }

        private static int? _Fremdnummer3Mindestlaenge = null;
        public static int Fremdnummer3Mindestlaenge
        {
            get
            {
                if (_Fremdnummer3Mindestlaenge != null)
                {
                    return (int)_Fremdnummer3Mindestlaenge;
                }

                if (int.TryParse(Data.Einstellung.Lesen(Data.Einstellung.Keys.KdFremdnummer3MinLaenge), out int minLength))
                {
                    _Fremdnummer3Mindestlaenge = minLength;
                    return minLength;
                }
                else
                {
                    return 0;
                }
            }
            private set
            {
                _Fremdnummer3Mindestlaenge = value;
            }
        }

        private static string _ZusatzauswahlBezeichner = null;
        public static string ZusatzauswahlBezeichner
        {
            get
            {
                if (_ZusatzauswahlBezeichner == null)
                {
                    _ZusatzauswahlBezeichner = Data.Einstellung.Lesen(Data.Einstellung.Keys.KdZusatzauswahlBezeichner);
                }

                return _ZusatzauswahlBezeichner;
            }
            set
            {
                _ZusatzauswahlBezeichner = value;
            }
        }

        /// <summary>
        /// Lies Bezeichner für Zusatzfelder aus XML-Knoten kdzusatzfelder und schreibe sie in Einstellungen.
        /// </summary>
        /// <param name="kdzusatzfelderNode"></param>
        public static void SaveFromXml(XmlNode kdzusatzfelderNode)
        {
            // Expects child elements textanrufer, fremdnummer1, fremdnummer2, fremdnummer3 and
            // textzusatzcombo, the first four carrying a mindestlaenge attribute. If one is
            // missing, the method ends with an exception; captions already assigned stay in
            // memory, but nothing is written to the settings.
            XmlNode anruferNode = kdzusatzfelderNode.SelectSingleNode("textanrufer");
            // The caption is always replaced, whereas a minimum length is replaced only when its
            // attribute parses as an integer.
            AnruferBezeichner = anruferNode.InnerText;

            // If the attribute does not parse, the previous value stays, because the getter used
            // in the dictionary below returns the cached number or rereads the settings, falling
            // back to 0. Example: mindestlaenge="x" with a stored setting of 5 writes "5" back;
            // with no valid setting it writes "0".
            if (Int32.TryParse(anruferNode.Attributes.GetNamedItem("mindestlaenge").InnerText, out int anruferMindestlaenge))
            {
                AnruferMindestlaenge = anruferMindestlaenge;
            }

            XmlNode fremdnummer1Node = kdzusatzfelderNode.SelectSingleNode("fremdnummer1");
            Fremdnummer1Bezeichner = fremdnummer1Node.InnerText;

            if (Int32.TryParse(fremdnummer1Node.Attributes.GetNamedItem("mindestlaenge").InnerText, out int fremdnummer1Mindestlaenge))
            {
                Fremdnummer1Mindestlaenge = fremdnummer1Mindestlaenge;
            }

            XmlNode fremdnummer2Node = kdzusatzfelderNode.SelectSingleNode("fremdnummer2");
            Fremdnummer2Bezeichner = fremdnummer2Node.InnerText;

            if (Int32.TryParse(fremdnummer2Node.Attributes.GetNamedItem("mindestlaenge").InnerText, out int fremdnummer2Mindestlaenge))
            {
                Fremdnummer2Mindestlaenge = fremdnummer2Mindestlaenge;
            }

            XmlNode fremdnummer3Node = kdzusatzfelderNode.SelectSingleNode("fremdnummer3");
            Fremdnummer3Bezeichner = fremdnummer3Node.InnerText;

            if (Int32.TryParse(fremdnummer3Node.Attributes.GetNamedItem("mindestlaenge").InnerText, out int fremdnummer3Mindestlaenge))
            {
                Fremdnummer3Mindestlaenge = fremdnummer3Mindestlaenge;
            }

            // The selection field has only a caption; no minimum length is read for it.
            XmlNode zusatzauswahlNode = kdzusatzfelderNode.SelectSingleNode("textzusatzcombo");
            ZusatzauswahlBezeichner = zusatzauswahlNode.InnerText;

            // All nine values go to the settings in a single call after every property is
            // assigned, so each entry reads the value just set from XML or the one retained.
            Einstellung.Schreiben(new Dictionary<Einstellung.Keys.Key, string>
            {
                { Einstellung.Keys.KdAnruferBezeichner, AnruferBezeichner },
                { Einstellung.Keys.KdAnruferMinLaenge, AnruferMindestlaenge.ToString() },

                { Einstellung.Keys.KdFremdnummer1Bezeichner, Fremdnummer1Bezeichner },
                { Einstellung.Keys.KdFremdnummer1MinLaenge, Fremdnummer1Mindestlaenge.ToString() },

                { Einstellung.Keys.KdFremdnummer2Bezeichner, Fremdnummer2Bezeichner },
                { Einstellung.Keys.KdFremdnummer2MinLaenge, Fremdnummer2Mindestlaenge.ToString() },

                { Einstellung.Keys.KdFremdnummer3Bezeichner, Fremdnummer3Bezeichner },
                { Einstellung.Keys.KdFremdnummer3MinLaenge, Fremdnummer3Mindestlaenge.ToString() },

                { Einstellung.Keys.KdZusatzauswahlBezeichner, ZusatzauswahlBezeichner }
            });
        }
    }
}
