// Stand-in for the CALLATIA backend settings cache (CALLATIA.Cache.AppSettings), which can't be had:
// it serves the settings from one JSON document instead of the CALLATIA backend.
using System.Collections.Generic;
using System.Threading.Tasks;
using CALLATIA.Cache.AppSettings.Backend;
using Newtonsoft.Json.Linq;

namespace CALLATIA.Cache.AppSettings
{
    public interface IBackendAppSettingsCacheConsumer
    {
        IBackendAppSettingsCache AppSettingsCache { get; set; }
    }
}

namespace CALLATIA.Cache.AppSettings.Backend
{
    public interface IBackendAppSettingsCache
    {
        T Get<T>(string key);
        Task<IDictionary<TKey, TValue>> GetDictionaryAsync<TKey, TValue>(string key);
        Task<IDictionary<TKey1, Dictionary<TKey2, TValue>>> GetDictionaryAsync<TKey1, TKey2, TValue>(string key);
        Task<IDictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, TValue>>>> GetDictionaryAsync<TKey1, TKey2, TKey3, TValue>(string key);
    }

    /// <summary>Serves each setting from the property of its key in a JSON document; a missing key gives the type's default.</summary>
    public class JsonBackendAppSettingsCache : IBackendAppSettingsCache
    {
        private readonly JObject settings;

        public JsonBackendAppSettingsCache(string json)
        {
            settings = JObject.Parse(json);
        }

        public T Get<T>(string key)
        {
            JToken value = settings[key];
            return value == null || value.Type == JTokenType.Null ? default : value.ToObject<T>();
        }

        public Task<IDictionary<TKey, TValue>> GetDictionaryAsync<TKey, TValue>(string key)
        {
            return Task.FromResult<IDictionary<TKey, TValue>>(Get<Dictionary<TKey, TValue>>(key));
        }

        public Task<IDictionary<TKey1, Dictionary<TKey2, TValue>>> GetDictionaryAsync<TKey1, TKey2, TValue>(string key)
        {
            return GetDictionaryAsync<TKey1, Dictionary<TKey2, TValue>>(key);
        }

        public Task<IDictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, TValue>>>> GetDictionaryAsync<TKey1, TKey2, TKey3, TValue>(string key)
        {
            return GetDictionaryAsync<TKey1, Dictionary<TKey2, Dictionary<TKey3, TValue>>>(key);
        }
    }
}
