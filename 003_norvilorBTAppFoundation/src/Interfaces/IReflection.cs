/*
 * Reflection helpers that read one attribute from a type, or list an object's properties that
 * carry a given attribute as PropertyInfoSlim values.
 */
using System;

namespace norvilor.BTApp.Foundation.Interfaces
{
    public interface IReflection
    {
        TAttribute GetAttribute<TAttribute>(Type fromType) where TAttribute : Attribute;

        PropertyInfoSlim<TAttribute>[] GetAttributedPropertyValues<TAttribute>(object item) where TAttribute : Attribute;
    }
}
