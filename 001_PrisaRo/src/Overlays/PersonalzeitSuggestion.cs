/*
 * Plain data holder pairing a name with a date and time; no logic.
 */
using System;

namespace PrisaRo.Overlays
{
    public class PersonalzeitSuggestion
    {
        public string Name { get; set; }
        public DateTime DateTime { get; set; }
    }
}
