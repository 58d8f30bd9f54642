/*
 * Edits a Lucene document that is being written. Values are read back as strings, and values are
 * added, replaced or removed per field. Every string value becomes a Field whose store, index and
 * term-vector settings come from the LuceneFieldFlags. Text read from a TextReader is tokenized by
 * the owning writer for a given culture.
 */
namespace Oblanor.Storage.Index.Provider
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    using Lucene.Net.Analysis;
    using Lucene.Net.Documents;

    using Oblanor.Storage.Index.Api;

    internal class LuceneWriterDocument : ILuceneWriterDocument
    {
        private readonly LuceneIndexWriter writer;
        private readonly Document document;
        /// <summary>
        /// Whether the wrapped document already existed. The value is given by the caller and only
        /// reported back.
        /// </summary>
        private readonly bool isExisting;

        internal LuceneWriterDocument(LuceneIndexWriter writer, bool isExisting, Document document)
        {
            this.writer = writer;
            this.isExisting = isExisting;
            this.document = document;
        }

        public bool IsExisting
        {
            get
            {
                return this.isExisting;
            }
        }

        public Document Document
        {
            get
            {
                return this.document;
            }
        }

        public string GetValue(string fieldName)
        {
            return this.document.GetStringValue(fieldName);
        }

        public IEnumerable<string> GetValues(string fieldName)
        {
            return this.document.GetStringValues(fieldName);
        }

        public IEnumerable<string> GetFieldNames()
        {
            return this.document.GetFieldNames();
        }

        private Field CreateField(LuceneFieldFlags flags, string fieldName, string value)
        {
            var store = flags.GetStore();
            var index = flags.GetIndex();
            var termVector = flags.GetTermVector();
            return new Field(fieldName, value, store, index, termVector);
        }

        /// <summary>
        /// Only the term-vector setting of the flags is used here. The writer builds the token
        /// stream from the reader and the culture.
        /// </summary>
        private Field CreateField(LuceneFieldFlags flags, string fieldName, TextReader reader, CultureInfo culture)
        {
            var termVector = flags.GetTermVector();
            TokenStream stream = writer.CreateTokenStream(fieldName, reader, culture);
            return new Field(fieldName, stream, termVector);
        }

        public void AddValue(LuceneFieldFlags flags, string fieldName, string value)
        {
            var field = CreateField(flags, fieldName, value);
            this.document.Add(field);
        }

        public void SetValue(LuceneFieldFlags flags, string fieldName, string value)
        {
            // The field is built before the old values are removed, so if building it throws, the
            // document keeps its previous values.
            var field = CreateField(flags, fieldName, value);
            this.document.RemoveFields(fieldName);
            this.document.Add(field);
        }

        public void SetValue(LuceneFieldFlags flags, string fieldName, TextReader reader, CultureInfo culture)
        {
            // The new field is built first here too, before any existing values of the name are
            // dropped.
            var field = CreateField(flags, fieldName, reader, culture);
            this.document.RemoveFields(fieldName);
            this.document.Add(field);
        }

        public void SetValues(LuceneFieldFlags flags, string fieldName, IEnumerable<string> values)
        {
            // Old values are removed first, so an empty sequence leaves the field with no values.
            // Each value becomes its own field with the same name.
            this.document.RemoveFields(fieldName);
            foreach (var value in values)
            {
                var field = CreateField(flags, fieldName, value);
                this.document.Add(field);
            }
        }

        public void RemoveField(string fieldName)
        {
            this.document.RemoveFields(fieldName);
        }
    }
}
