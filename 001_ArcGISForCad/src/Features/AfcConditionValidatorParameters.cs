using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using System.Windows.Forms;

namespace ArcGISForCad.Features
{
    /// <summary>
    /// Holds the rule settings used when features are edited: core settings first, then settings
    /// cached from the condition service.
    /// </summary>
    public class ConditionDto
    {
        public static ConditionDto Instance { get; set; }
        public IConditionService ConditionService { get; set; }
        public IColorActionService ColorService { get; set; }
        public IDictionary<ConditionKeyDto, ConditionValueDto> CoreSettings { get; set; } = new Dictionary<ConditionKeyDto, ConditionValueDto>();
        public IDictionary<ConditionKeyDto, ConditionValueDto> CachedSettings { get; set; } = new Dictionary<ConditionKeyDto, ConditionValueDto>();
        public bool IsCoreDto(ConditionKeyDto key)
        {
            return CoreSettings != null && CoreSettings.ContainsKey(key);
        }

        /// <summary>Get the key dto from the core or cached settings</summary>
        /// <param name="key">DisplayName or Code value of the key dto</param>
        /// <returns>ConditionKeyDto, or null when not found</returns>
        public ConditionKeyDto this[string key]
        {
            get
            {
                // A key matches by display name or by its code as text; core settings are searched
                // before cached ones.
                var result = CoreSettings?.Keys?.FirstOrDefault(x => x.DisplayName == key || x.Code.ToString() == key);
                if (result == null)
                    result = CachedSettings?.Keys?.FirstOrDefault(x => x.DisplayName == key || x.Code.ToString() == key);
                return result;
            }
        }

        /// <summary>Get the value dto of a key dto from the core or cached settings</summary>
        /// <param name="key">ConditionKeyDto instance from the settings dictionaries</param>
        /// <returns>ConditionValueDto</returns>
        public ConditionValueDto this[ConditionKeyDto key]
        {
            get
            {
                if (key == null)
                    return null;
                ConditionValueDto result = null;
                // Core settings win when the same key appears in both dictionaries.
                CoreSettings?.TryGetValue(key, out result);
                if (result != null)
                    return result;

                CachedSettings?.TryGetValue(key, out result);

                return result;
            }
        }

        /// <summary>Request the key and value dtos from core or cached settings</summary>
        /// <param name="key">DisplayName or Code value of the key dto</param>
        /// <returns>Tuple of ConditionKeyDto and ConditionValueDto</returns>
        public Tuple<ConditionKeyDto, ConditionValueDto> RequestDto(string key)
        {
            // SEARCH LOCAL CONDITION KEY STORE
            var cachedDto = this[key];

            // KEY DEPENDENCY FOUND !!!
            if (cachedDto != null)
            {
                return new Tuple<ConditionKeyDto, ConditionValueDto>(cachedDto, this[cachedDto]);
            }

            // REQUEST KEY INSTANCE FROM CORE SERVICE
            var tuple = ConditionService.RequestConditionValidator(key);

            // KEY DEPENDENCY NOT FOUND !
            if (tuple == null)
            {
                return null;
            }

            var keyDto = tuple.Item1;
            var valueDto = tuple.Item2;

            // KEY DEPENDENCY FOUND
            // if the key is already a core, return it

            if (CoreSettings.ContainsKey(keyDto))
            {
                return tuple;
            }

            // if not, cache it
            CacheSetting(keyDto, valueDto);
            return tuple;

        }

        /// <summary>Caches a condition setting in the CachedSettings</summary>
        /// <param name="key">The ConditionKeyDto object to cache</param>
        /// <param name="value">The ConditionValueDto object to cache</param>
        public void CacheSetting(ConditionKeyDto key, ConditionValueDto value)
        {
            if (key == null || value == null)
                return;

            // The first cached value for a key is kept; later values for the same key are ignored.
            if (CachedSettings.ContainsKey(key))
                return;

            CachedSettings.Add(key, value);
        }

    }


    public class ConditionValueDto
    {
        public IDictionary<string, IConvertible> SuggestedValues { get; set; }
        public bool CanCustomize { get; set; }
        public bool AllowMultiple { get; set; }
    }

}
