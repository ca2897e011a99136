/*
 * Keeps one XmlSerializer per type, keyed by the type's full name, and creates it on first
 * request; the lock makes lookup and creation one step, so concurrent callers get the same
 * instance.
 */
using System;

namespace BrireNex.Core.Classes
{
    public class XmlSerializerCache
    {
        private static System.Collections.Generic.Dictionary<string, System.Xml.Serialization.XmlSerializer> hash = new System.Collections.Generic.Dictionary<string, System.Xml.Serialization.XmlSerializer>();

        public static System.Xml.Serialization.XmlSerializer GetSerializer(System.Type T)
        {
            System.Xml.Serialization.XmlSerializer output = null;

            lock (hash)
            {
                try
                {
                    output = hash[T.FullName]; // throws KeyNotFoundException
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                    output = new System.Xml.Serialization.XmlSerializer(T);
                    // Types sharing a full name share one serializer.
                    hash[T.FullName] = output;
                }
            }

            return output;
        } 
    }
}
