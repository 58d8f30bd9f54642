/*
 * Marks the property whose ToString() value becomes the document id.
 */
using System;

namespace norvilor.BTApp.Foundation.DataStorage
{
    [AttributeUsage(AttributeTargets.Property)]
    public class LuceneUniqueIdentifier : Attribute
    {

    }
}
