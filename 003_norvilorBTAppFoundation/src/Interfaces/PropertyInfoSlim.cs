/*
 * Carries one property's type, name, current value and its attributes of type TAttribute, in the
 * shape LuceneDataAccess receives from IReflection.GetAttributedPropertyValues to build index
 * fields.
 */
using System;
using System.Collections.Generic;


namespace norvilor.BTApp.Foundation.Interfaces
{
    public class PropertyInfoSlim<TAttribute> where TAttribute : Attribute
    {
        public Type Type { get; private set; }
        public string Name { get; private set; }
        public object Value { get; private set; }
        public IEnumerable<TAttribute> Attributes { get; private set; }


        public PropertyInfoSlim(Type type, string name, object value, IEnumerable<TAttribute> attributes)
        {
            this.Type = type;
            this.Name = name;
            this.Value = value;
            this.Attributes = attributes;
        }
    }
}
