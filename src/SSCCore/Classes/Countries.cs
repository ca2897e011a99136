/*
 * Country names and codes, and the culture (LCID and language) of each country, taken from .NET's
 * own region and culture data. Unknown names and codes fall back to one "Unknown" country.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrireNex.SSCCore.Classes
{
    public static class Countries
    {
        const string FallbackCode = "ZZ";
        const string FallbackName = "Unknown";

        static readonly Dictionary<string, string> namesByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> codesByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, CultureInfo> culturesByCode = new Dictionary<string, CultureInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the tables from every specific culture. A country's culture is one whose region
        /// name is written in that culture's language (so Germany gets de-DE, not en-DE); among
        /// those, the most widely used language (the one with the most cultures) wins.
        /// </summary>
        static Countries()
        {
            CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);
            var languageUse = cultures.GroupBy(c => c.TwoLetterISOLanguageName).ToDictionary(g => g.Key, g => g.Count());
            var regions = new List<Tuple<CultureInfo, RegionInfo>>();

            foreach (CultureInfo culture in cultures)
            {
                try
                {
                    regions.Add(Tuple.Create(culture, new RegionInfo(culture.Name)));
                }
                catch (ArgumentException) { }
            }

            foreach (var byRegion in regions.GroupBy(r => r.Item2.TwoLetterISORegionName))
            {
                string code = byRegion.Key;
                if (code.Length != 2 || !char.IsLetter(code[0])) continue;

                string nativeName = null;
                try
                {
                    nativeName = new RegionInfo(code).NativeName;
                }
                catch (ArgumentException) { }

                var own = byRegion.Where(r => r.Item2.NativeName == nativeName);
                var best = (own.Any() ? own : byRegion)
                    .OrderByDescending(r => languageUse[r.Item1.TwoLetterISOLanguageName])
                    .First();

                namesByCode[code] = best.Item2.EnglishName;
                codesByName[best.Item2.EnglishName] = code;
                culturesByCode[code] = best.Item1;
            }
        }

        public static bool IsCountryCodeValid(string code)
        {
            return code != null && namesByCode.ContainsKey(code);
        }

        public static bool IsCountryNameValid(string name)
        {
            return name != null && codesByName.ContainsKey(name);
        }

        public static string GetNameByCode(string code)
        {
            return IsCountryCodeValid(code) ? namesByCode[code] : FallbackName;
        }

        /// <summary>
        /// The upper-case two-letter code of the English country name.
        /// </summary>
        public static string GetCodeByName(string name)
        {
            return IsCountryNameValid(name) ? codesByName[name] : FallbackCode;
        }

        public static string GetFallbackCode()
        {
            return FallbackCode;
        }

        public static string GetFallbackName()
        {
            return FallbackName;
        }

        /// <summary>
        /// LCID of the country's culture; the invariant culture's for an unknown country.
        /// </summary>
        public static int GetCultureLCID(string code)
        {
            return GetCulture(code).LCID;
        }

        /// <summary>
        /// Name of the country's culture, e.g. "de-DE"; empty (invariant) for an unknown country.
        /// </summary>
        public static string GetCultureLanguage(string code)
        {
            return GetCulture(code).Name;
        }

        static CultureInfo GetCulture(string code)
        {
            CultureInfo culture;
            if (code == null || !culturesByCode.TryGetValue(code, out culture))
                culture = CultureInfo.InvariantCulture;
            return culture;
        }
    }
}
