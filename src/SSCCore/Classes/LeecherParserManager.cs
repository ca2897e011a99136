/*
 * The leecher's parsers, by uid, and the choice of the parser for a site.
 */
using System.Collections.Generic;
using System.Linq;

using BrireNex.Models;
using BrireNex.SSCCore.LeecherParsers;
using BrireNex.SSCCore.LeecherParsersBase;

namespace BrireNex.SSCCore.Classes
{
    public class LeecherParserManager
    {
        static LeecherParserManager _instance;

        Dictionary<string, ILeecherParserBase> parserRegistry = new Dictionary<string, ILeecherParserBase>();

        private LeecherParserManager()
        {
            Register(new PlainPageParser());
        }

        public static LeecherParserManager DefaultInstance()
        {
            if (_instance == null)
            {
                _instance = new LeecherParserManager();
            }

            return _instance;
        }

        void Register(ILeecherParserBase parser)
        {
            parserRegistry[parser.GetParserUid()] = parser;
        }

        /// <summary>
        /// Every parser, keyed by its uid.
        /// </summary>
        public Dictionary<string, ILeecherParserBase> ParserRegistry { get { return parserRegistry; } }

        /// <summary>
        /// The site's parser; when its uid is not registered, the first parser that handles its
        /// URL (null if none does).
        /// </summary>
        public ILeecherParserBase GetParser(LeecherItem item)
        {
            ILeecherParserBase parser;
            if (item.ParserUnid != null && parserRegistry.TryGetValue(item.ParserUnid, out parser))
            {
                return parser;
            }

            return parserRegistry.Values.FirstOrDefault(p => p.IsHandler(item.URL));
        }
    }
}
