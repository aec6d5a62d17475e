/*
 * Holds one process-wide cache of string maps keyed by object id. Get gives null for a missing
 * key. SetIfNotPresent keeps the first map stored under a key and returns false for every later
 * one while that key is present.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CALLATIA.Structure.Shared.Cache
{
    public static class ObjectReferenceRepository
    {
        /// <summary>The output path and name of each referenced object, by the object's id.</summary>
        public static ObjectReferenceCache Cache { get; } = new ObjectReferenceCache();
    }

    public class ObjectReferenceCache : ConcurrentDictionary<string, Dictionary<string, string>>
    {
        public Dictionary<string, string> Get(string key)
        {
            return TryGetValue(key, out var value) ? value : null;
        }

        public bool SetIfNotPresent(string key, Dictionary<string, string> value)
        {
            return TryAdd(key, value);
        }
    }
}
