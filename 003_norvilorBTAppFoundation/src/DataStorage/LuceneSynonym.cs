/*
 * Repeatable property attribute whose synonyms InsertOrReplace indexes, either always or, with
 * PropertyValue set, only when the property's resolved value equals it.
 */
using System;
using System.Collections.Generic;


namespace norvilor.BTApp.Foundation.DataStorage
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class LuceneSynonym : Attribute
    {
        public string PropertyValue { get; set; }
        public IEnumerable<string> Synonyms { get; private set; }


        public LuceneSynonym(params string[] synonyms)
        {
            this.Synonyms = synonyms;
        }
    }
}
