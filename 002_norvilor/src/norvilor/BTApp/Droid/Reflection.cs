using System;
using System.Linq;
using System.Reflection;
using norvilor.BTApp.Foundation.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(norvilor.BTApp.Droid.Reflection))]

namespace norvilor.BTApp.Droid
{
    /// <summary>
    /// Reads attributes through System.Reflection, inherited ones included.
    /// </summary>
    public class Reflection : IReflection
    {
        public TAttribute GetAttribute<TAttribute>(Type fromType) where TAttribute : Attribute
        {
            return fromType.GetCustomAttribute<TAttribute>(true);
        }

        /// <summary>
        /// One entry for each public instance property that carries TAttribute, with its current
        /// value.
        /// </summary>
        public PropertyInfoSlim<TAttribute>[] GetAttributedPropertyValues<TAttribute>(object item) where TAttribute : Attribute
        {
            return item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new { Property = p, Attributes = p.GetCustomAttributes<TAttribute>(true).ToArray() })
                .Where(p => p.Attributes.Length > 0)
                .Select(p => new PropertyInfoSlim<TAttribute>(p.Property.PropertyType, p.Property.Name, p.Property.GetValue(item), p.Attributes))
                .ToArray();
        }
    }
}
