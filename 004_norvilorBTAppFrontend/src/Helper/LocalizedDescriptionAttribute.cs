using System;
using System.Reflection;

namespace norvilor.BTApp.Frontend.Helper
{
    /// <summary>
    /// Names the resource key of an enum value's display text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class LocalizedDescriptionAttribute : Attribute
    {
        public string ResourceKey { get; }

        public LocalizedDescriptionAttribute(string resourceKey)
        {
            ResourceKey = resourceKey;
        }

        /// <summary>
        /// The text in the current language; a value without the attribute gives its name.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var attribute = value.GetType().GetField(value.ToString())?.GetCustomAttribute<LocalizedDescriptionAttribute>();
            return attribute == null ? value.ToString() : ResourceLoader.Instance[attribute.ResourceKey];
        }
    }
}
