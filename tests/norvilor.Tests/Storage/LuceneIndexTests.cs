/*
 * Exercises the index provider through LuceneIndexFactory: CreateIndex builds an in-memory index
 * of four documents keyed by a uid term, and the helpers open a reader for each query. Ids cuts
 * the shared 14-character prefix "Lubricator|AA:" from each id, so results read "01" to "04".
 * Writes become visible to readers only after Commit, and an index allows a single writer at a
 * time, while readers may be opened beside it. The tests cover updates and deletes by term, query
 * clauses, sorting and paging, value counts, suggestions, numeric prefix coding, stop words,
 * commit data, an index on disk and the errors the provider raises.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Oblanor.Storage.Index.Api;
using Oblanor.Storage.Index.Provider;
using Xunit;

namespace norvilor.Tests.Storage
{
    /// <summary>
    /// The index provider's jobs through LuceneIndexFactory and ILuceneIndex.
    /// </summary>
    public class LuceneIndexTests
    {
        /// <summary>
        /// Shared by all tests; each test creates and disposes its own index.
        /// </summary>
        private static readonly LuceneIndexFactory Factory = new LuceneIndexFactory();

        /// <summary>
        /// Four lubricators: id (exact, upper case and separators as the app stores keys), plant,
        /// a prefix-coded received time and an analysed description.
        /// </summary>
        private static ILuceneIndex CreateIndex()
        {
            // The caller owns the index and disposes it.
            var index = Factory.CreateMemoryIndex();
            using (var writer = index.CreateIndexWriter())
            {
                Save(writer, "Lubricator|AA:01", "north", 100, "red pump");
                Save(writer, "Lubricator|AA:02", "north", 200, "blue pump");
                Save(writer, "Lubricator|AA:03", "south", 300, "red valve");
                // The fourth document has no plant field; null-value and set tests rely on that.
                Save(writer, "Lubricator|AA:04", null, 400, "red pump motor");
                // Committed before the writer is disposed, so readers see all four documents.
                writer.Commit();
            }
            return index;
        }

        private static void Save(ILuceneIndexWriter writer, string id, string plant, long time, string text)
        {
            // Returns the document stored under that uid if there is one, otherwise a new one.
            var doc = writer.CreateOrUpdate(new LuceneTerm("uid", id));
            doc.SetValue(LuceneFieldFlags.IndexAndStore, "Id", id);
            // A null plant leaves the field out entirely, which is what EQ null and a null in a
            // value set match.
            if (plant != null)
            {
                doc.SetValue(LuceneFieldFlags.IndexAndStore, "Plant", plant);
            }
            // Prefix-coded so that the text order of the terms follows the number order, which the
            // range operators rely on.
            doc.SetValue(LuceneFieldFlags.IndexAndStore, "Time", NumericUtils.LongToPrefixCoded(time));
            // Analysed into lower-case word terms, so both "red" and "Red Pump" find the text.
            doc.SetValue(LuceneFieldFlags.AnalyzeIndexAndStore, "Text", text);
            // Stored only: it comes back with the document but cannot be searched.
            doc.SetValue(LuceneFieldFlags.Store, "json", "{\"id\":\"" + id + "\"}");
        }

        private static string[] Ids(ILuceneIndex index, QueryClause clause, QueryParameters parameters = null)
        {
            using (var reader = index.CreateIndexReader())
            {
                // Removes the 14-character prefix, for example "Lubricator|AA:03" becomes "03";
                // results keep the order the reader returns.
                return reader.QueryDocuments(clause, parameters ?? new QueryParameters()).Select(d => d.GetValue("Id").Substring(14)).ToArray();
            }
        }

        private static int Count(ILuceneIndex index, QueryClause clause)
        {
            using (var reader = index.CreateIndexReader())
            {
                return reader.QueryCount(clause);
            }
        }

        [Fact]
        public void WritesUpdatesAndDeletesDocumentsByTerm()
        {
            using (var index = CreateIndex())
            {
                var exact = new QueryCompareClause("Id", QueryCompareOperator.Equal, "Lubricator|AA:02");
                var indexed = new List<string>();
                var deleted = new List<string>();
                // Two rounds, so the second update finds the document that the first one wrote.
                for (int i = 0; i < 2; i++)
                {
                    // Saved again twice: the stored fields come back and are written once more.
                    using (var writer = index.CreateIndexWriter())
                    {
                        // Records the term of every document written, once per commit.
                        writer.DocumentIndexing += (s, e) => indexed.Add(e.Term.Value);
                        var doc = writer.CreateOrUpdate(new LuceneTerm("uid", "Lubricator|AA:02"));
                        // Found in both rounds, which shows that an update does not lose the
                        // document.
                        Assert.True(doc.IsExisting);
                        doc.SetValue(LuceneFieldFlags.IndexAndStore, "Plant", "east" + i);
                        writer.Commit();
                    }
                }
                using (var reader = index.CreateIndexReader())
                {
                    var found = reader.QueryDocuments(exact);
                    // The second round's value wins and the document is still unique.
                    Assert.Equal("east1", Assert.Single(found).GetValue("Plant"));
                    // The stored json, which the update did not set, comes back unchanged.
                    Assert.Equal("{\"id\":\"Lubricator|AA:02\"}", found[0].GetValue("json"));
                    // A null clause counts every document: still four, with no duplicate left by
                    // the updates.
                    Assert.Equal(4, reader.QueryCount(null));
                }
                Assert.Equal(new[] { "Lubricator|AA:02", "Lubricator|AA:02" }, indexed);

                using (var writer = index.CreateIndexWriter())
                {
                    writer.DocumentDeleting += (s, e) => deleted.Add(e.Term.Value);
                    // The writer's own search sees the document before the delete.
                    Assert.Single(writer.Search(new LuceneTerm("uid", "Lubricator|AA:02")));
                    writer.DeleteDocument(new LuceneTerm("uid", "Lubricator|AA:02"));
                    writer.Commit();
                    // After the commit the writer's search no longer finds it.
                    Assert.Empty(writer.Search(new LuceneTerm("uid", "Lubricator|AA:02")));
                }
                Assert.Equal(new[] { "Lubricator|AA:02" }, deleted);
                Assert.Equal(0, Count(index, exact));
                // Three documents are left after the delete.
                Assert.Equal(3, Count(index, null));

                // Deleted and created again in one batch: the new document is kept, without the old fields.
                using (var writer = index.CreateIndexWriter())
                {
                    writer.DeleteDocument(new LuceneTerm("uid", "Lubricator|AA:03"));
                    var doc = writer.CreateOrUpdate(new LuceneTerm("uid", "Lubricator|AA:03"));
                    // The delete earlier in the same batch hides the old document, so this one
                    // starts empty.
                    Assert.False(doc.IsExisting);
                    doc.SetValue(LuceneFieldFlags.IndexAndStore, "Id", "Lubricator|AA:03");
                    writer.Commit();
                }
                Assert.Equal(1, Count(index, new QueryCompareClause("Id", QueryCompareOperator.Equal, "Lubricator|AA:03")));
                // The old document's plant "south" did not come back with the new one.
                Assert.Equal(0, Count(index, new QueryCompareClause("Plant", QueryCompareOperator.Equal, "south")));
            }
        }

        [Theory]
        [InlineData(QueryCompareOperator.GE, "200", "02,03,04")]
        [InlineData(QueryCompareOperator.GT, "200", "03,04")]
        [InlineData(QueryCompareOperator.LE, "200", "01,02")]
        [InlineData(QueryCompareOperator.LT, "200", "01")]
        [InlineData(QueryCompareOperator.EQ, "north", "01,02")]
        [InlineData(QueryCompareOperator.NE, "north", "03,04")]
        [InlineData(QueryCompareOperator.EQ, null, "04")]
        [InlineData(QueryCompareOperator.NE, null, "01,02,03")]
        [InlineData(QueryCompareOperator.Wildcard, "*th", "01,02,03")]
        public void CompareClausesSelectByOperator(QueryCompareOperator op, string value, string expected)
        {
            // Example row: GE with "200" selects the times 200, 300 and 400, that is 02, 03 and
            // 04.
            using (var index = CreateIndex())
            {
                // Numbers are compared in their prefix-coded form, as the sync compares times.
                bool numeric = op >= QueryCompareOperator.GE;
                // Relies on GE, GT, LE and LT being declared after EQ, NE and Wildcard in the
                // operator enum.
                var clause = new QueryCompareClause(numeric ? "Time" : "Plant", op, numeric ? NumericUtils.LongToPrefixCoded(long.Parse(value)) : value);
                // Sorted, so the check does not depend on the order of the results.
                Assert.Equal(expected, string.Join(",", Ids(index, clause).OrderBy(i => i)));
            }
        }

        [Fact]
        public void SetGroupAndExpressionClausesCombine()
        {
            using (var index = CreateIndex())
            {
                // An IN set over the plant.
                Assert.Equal(new[] { "03" }, Ids(index, new QuerySetClause { Field = "Plant", Values = new[] { "south" } }));
                // NOT IN also returns 04, which has no plant at all.
                Assert.Equal(new[] { "01", "02", "04" }, Ids(index, new QuerySetClause { Field = "Plant", Values = new[] { "south" }, IsNotIn = true }));
                // Null stands for documents without the field, also beside other values.
                Assert.Equal(new[] { "03", "04" }, Ids(index, new QuerySetClause { Field = "Plant", Values = new[] { null, "south" } }));
                // NOT IN with null excludes 04 as well, leaving only the north documents.
                Assert.Equal(new[] { "01", "02" }, Ids(index, new QuerySetClause { Field = "Plant", Values = new[] { null, "south" }, IsNotIn = true }));

                var and = new QueryGroupClause();
                // A group is a conjunction by default: north and red leave only 01.
                and.Clauses.Add(new QueryCompareClause("Plant", QueryCompareOperator.Value, "north"));
                and.Clauses.Add(new QueryCompareClause("Text", QueryCompareOperator.Value, "red"));
                Assert.Equal(new[] { "01" }, Ids(index, and));

                var or = new QueryGroupClause(QueryGroupOperator.Disjunction);
                or.Clauses.Add(new QueryCompareClause("Plant", QueryCompareOperator.Value, "south"));
                // A wildcard on the exact id field matches the ending "01".
                or.Clauses.Add(new QueryCompareClause("Id", QueryCompareOperator.WildcardMatch, "*01"));
                Assert.Equal(new[] { "01", "03" }, Ids(index, or));

                var not = new QueryGroupClause(QueryGroupOperator.Not);
                not.Clauses.Add(new QueryCompareClause("Plant", QueryCompareOperator.Value, "north"));
                // Every document without north, including 04 with no plant.
                Assert.Equal(new[] { "03", "04" }, Ids(index, not));
                // The negation replaces north inside the conjunction: not north and red gives 03
                // and 04.
                and.Clauses[0] = not;
                Assert.Equal(new[] { "03", "04" }, Ids(index, and));

                // Both words are required; the upper-case input still matches the lower-case
                // terms, and 02 has no "red".
                Assert.Equal(new[] { "01", "04" }, Ids(index, new QueryExpressionClause { Field = "Text", Value = "Red Pump", UseAndOperator = true }));
                // Without UseAndOperator either word suffices, so all four match.
                Assert.Equal(new[] { "01", "02", "03", "04" }, Ids(index, new QueryExpressionClause { Field = "Text", Value = "red pump" }));
                // An empty group matches every document.
                Assert.Equal(4, Count(index, new QueryGroupClause()));
            }
        }

        [Fact]
        public void SortsByFieldsAndPages()
        {
            using (var index = CreateIndex())
            {
                // Plant descending, then time ascending: 03, 01, 02, 04; skipping one and taking
                // two leaves 01 and 02.
                var parameters = new QueryParameters
                {
                    SortBy = new List<SortBy> { new SortByField("Plant", true), new SortByField("Time", false) },
                    Skip = 1,
                    Top = 2,
                };
                // Reversed: south, north, north, then the document without a plant.
                Assert.Equal(new[] { "01", "02" }, Ids(index, null, parameters));
                // Without sorting, the order is 01 to 04, so skip 1 and top 2 give 02 and 03.
                Assert.Equal(new[] { "02", "03" }, Ids(index, null, new QueryParameters { Skip = 1, Top = 2 }));
                // "red" matches 01, 03 and 04, and skipping one leaves 03 and 04.
                Assert.Equal(new[] { "03", "04" }, Ids(index, new QueryExpressionClause { Field = "Text", Value = "red" }, new QueryParameters { Skip = 1, Top = 2 }));
                // Skipping all four documents leaves nothing.
                Assert.Empty(Ids(index, null, new QueryParameters { Skip = 4 }));
            }
        }

        [Fact]
        public void CountsOccurrencesOfValues()
        {
            using (var index = CreateIndex())
            using (var reader = index.CreateIndexReader())
            {
                // Plant values among the "red" documents 01, 03 and 04.
                var plants = reader.QueryOccurrences(new QueryCompareClause("Text", QueryCompareOperator.Value, "red"), new[] { "Plant" })[0];
                Assert.Equal("Plant", plants.FieldName);
                Assert.Equal(new[] { "north:1", "south:1" }, plants.Select(o => o.Value + ":" + o.Count));
                // Document 04 is the one red document without a plant.
                Assert.Equal(1, plants.NullOccurrences);
                Assert.Equal(2, plants.NotNullOccurrences);
                // Counts over the whole index, not just the matches: north appears in 01 and 02.
                Assert.Equal(new[] { "north:2", "south:1" }, plants.GetAllOccurrences().Select(o => o.Value + ":" + o.Count));
            }
        }

        [Fact]
        public void SuggestsTermsForTypedText()
        {
            using (var index = CreateIndex())
            using (var reader = index.CreateIndexReader())
            {
                // Suggests from the analysed text field and returns at most five terms.
                var parameters = new SuggestionParameters { SearchFields = new[] { "Text" }, Analyze = true, Top = 5 };
                // Formats each suggestion as value:count.
                string Suggest(string search) => string.Join(",", reader.QuerySuggestions(null, parameters, search).Select(o => o.Value + ":" + o.Count));

                // By count descending, then by value: pump and red appear in three documents each.
                Assert.Equal("pump:3,red:3,blue:1,motor:1,valve:1", Suggest(""));
                // A partial word is completed from the terms that start with it.
                Assert.Equal("pump:3", Suggest("pu"));
                // Finished words narrow the documents and are put back in front.
                Assert.Equal("Red motor:1", Suggest("Red mo"));
                // The star is taken as typed text rather than as a wildcard, so nothing matches.
                Assert.Equal("", Suggest("pu*"));
                parameters.FuzzyMatch = true;
                parameters.FuzzyMinSimilarity = 0.5f;
                parameters.FuzzyPrefixLength = 1;
                // Fuzzy matching, with the first letter fixed by the prefix length of 1, turns
                // "pimp" into "pump".
                Assert.Equal("pump:3", Suggest("pimp"));
                // A word no longer than the prefix matches by its prefix alone.
                Assert.Equal("pump:3", Suggest("p"));
                parameters.FuzzyMatch = false;
                // A trailing space finishes the word: only 02 has "blue", and its other term is
                // suggested after it.
                Assert.Equal("blue pump:1", Suggest("blue "));
                parameters.SortByValue = true;
                // Sorted by value alone, and the counts stay as before.
                Assert.Equal("blue:1,motor:1,pump:3,red:3,valve:1", Suggest(""));
            }
        }

        [Fact]
        public void ManyValuedFieldsKeepNumberOrder()
        {
            // Documents 0 to 39 hold N from -20 to 19 and D from -20.5 to 18.5.
            using (var index = Factory.CreateMemoryIndex())
            {
                using (var writer = index.CreateIndexWriter())
                {
                    // 40 values: more than the bit set form holds, so the list form serves them.
                    for (int i = 0; i < 40; i++)
                    {
                        var doc = writer.CreateOrUpdate(new LuceneTerm("uid", i.ToString()));
                        doc.SetValue(LuceneFieldFlags.IndexAndStore, "N", NumericUtils.IntToPrefixCoded(i - 20));
                        doc.SetValue(LuceneFieldFlags.IndexAndStore, "D", NumericUtils.DoubleToPrefixCoded(i - 20.5));
                    }
                    writer.Commit();
                }
                // N ≥ 0 holds for i from 20 to 39, that is 20 documents.
                Assert.Equal(20, Count(index, new QueryCompareClause("N", QueryCompareOperator.GE, NumericUtils.IntToPrefixCoded(0))));
                // D ≥ -0.5 also holds for i from 20 to 39, that is 20.
                Assert.Equal(20, Count(index, new QueryCompareClause("D", QueryCompareOperator.GE, NumericUtils.DoubleToPrefixCoded(-0.5))));
                // All values but 0: 39 documents.
                Assert.Equal(39, Count(index, new QueryCompareClause("N", QueryCompareOperator.NE, NumericUtils.IntToPrefixCoded(0))));
                // The two end values -20 and 19, one document each.
                Assert.Equal(2, Count(index, new QuerySetClause { Field = "N", Values = new[] { NumericUtils.IntToPrefixCoded(-20), NumericUtils.IntToPrefixCoded(19) } }));
                using (var reader = index.CreateIndexReader())
                {
                    // Every one of the 40 documents has an N value.
                    Assert.Equal(40, reader.QueryOccurrences(null, new[] { "N" })[0].NotNullOccurrences);
                }
            }
        }

        [Fact]
        public void StopWordsOfACultureAreLeftOutOfTextFields()
        {
            using (var index = Factory.CreateMemoryIndex())
            {
                // A single stop word for "en".
                index.SetStopWords(new CultureInfo("en"), new HashSet<string> { "the" });
                Assert.Contains("the", index.GetStopWords(new CultureInfo("en")));
                Assert.Equal(new[] { "en" }, index.GetStopWordCultures().Select(c => c.Name));
                using (var writer = index.CreateIndexWriter())
                {
                    // Text fields of one culture in one batch: each keeps its own token stream.
                    writer.CreateOrUpdate(new LuceneTerm("uid", "1")).SetValue(LuceneFieldFlags.Store, "Text", new StringReader("The pump"), new CultureInfo("en-GB"));
                    writer.CreateOrUpdate(new LuceneTerm("uid", "2")).SetValue(LuceneFieldFlags.Store, "Text", new StringReader("The valve"), new CultureInfo("en-GB"));
                    // Without a culture no stop words apply, so "the" is kept.
                    writer.CreateOrUpdate(new LuceneTerm("uid", "3")).SetValue(LuceneFieldFlags.Store, "Text", new StringReader("The gear"), null);
                    writer.Commit();
                }
                Assert.Equal(1, Count(index, new QueryCompareClause("Text", QueryCompareOperator.EQ, "pump")));
                Assert.Equal(1, Count(index, new QueryCompareClause("Text", QueryCompareOperator.EQ, "valve")));
                // Only document 3, the one without a culture, holds "the".
                Assert.Equal(1, Count(index, new QueryCompareClause("Text", QueryCompareOperator.EQ, "the")));

                // Null removes the culture's stop words.
                index.SetStopWords(new CultureInfo("en"), null);
                Assert.Null(index.GetStopWords(new CultureInfo("en")));
            }
        }

        [Fact]
        public void CommitsUserDataChangeTrackingAndOptimizes()
        {
            using (var index = CreateIndex())
            {
                int modified = 0;
                // Counts IndexModified events from here on, so the commit inside CreateIndex is
                // not counted.
                index.IndexModified += (s, e) => modified++;
                // No version exists until a commit passes one.
                Assert.Null(index.GetChangeTrackingVersion());
                // The commit in CreateIndex already set the modification time.
                Assert.NotEqual(DateTime.MinValue, index.GetLastModified());
                using (var writer = index.CreateIndexWriter())
                {
                    // User data goes out with the next commit and can be read back from readers.
                    writer.UserData["owner"] = "tests";
                    writer.CreateOrUpdate(new LuceneTerm("uid", "x")).SetValue(LuceneFieldFlags.IndexAndStore, "Id", "x");
                    writer.Commit(42);
                    // Nothing changed since, so this commit writes nothing.
                    writer.Commit(7);
                }
                // Only the first commit changed the index, so the event fired once.
                Assert.Equal(1, modified);
                // The version from the commit that wrote nothing was not kept.
                Assert.Equal(42, index.GetChangeTrackingVersion());
                // Never optimized until Optimize is called.
                Assert.Equal(DateTime.MinValue, index.GetLastOptimized());

                index.Optimize();
                Assert.NotEqual(DateTime.MinValue, index.GetLastOptimized());
                using (var reader = index.CreateIndexReader())
                {
                    Assert.Equal("tests", reader.UserData["owner"]);
                    // The four seed documents plus "x".
                    Assert.Equal(5, reader.QueryCount(null));
                }
            }
        }

        [Fact]
        public void DirectoryIndexIsCreatedOnDiskAndOpenedAgain()
        {
            // A unique temporary folder, so runs do not share an index.
            string path = Path.Combine(Path.GetTempPath(), "norvilor-index-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var index = Factory.CreateDirectoryIndex(path))
                {
                    // No index exists on disk before the first writer.
                    Assert.False(index.IndexExists);
                    // A writer disposed without a commit still leaves the new index behind.
                    index.CreateIndexWriter().Dispose();
                    Assert.True(index.IndexExists);
                    using (var writer = index.CreateIndexWriter())
                    {
                        // Stored only, so the uid term is what the query below finds.
                        writer.CreateOrUpdate(new LuceneTerm("uid", "UserData|default")).SetValue(LuceneFieldFlags.Store, "json", "{}");
                        writer.Commit();
                    }
                }
                // Two index objects on the same folder share its lock.
                using (var index = Factory.CreateDirectoryIndex(path))
                using (var other = Factory.CreateDirectoryIndex(path))
                {
                    // Not locked while no writer is open.
                    Assert.False(index.IsLocked);
                    // The document written by the first object is read through the second.
                    Assert.Equal(1, Count(index, new QueryCompareClause("uid", QueryCompareOperator.Equal, "UserData|default")));
                    using (index.CreateIndexWriter())
                    {
                        // The index on disk is locked by the first writer; the failed writer is finalized harmlessly.
                        Assert.ThrowsAny<IOException>(() => other.CreateIndexWriter());
                        // Runs finalizers while the first writer still holds the lock; the failed
                        // writer's finalizer must leave that lock alone.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                    // Once the first writer is disposed, the second object can open a writer.
                    other.CreateIndexWriter().Dispose();
                }
            }
            finally
            {
                // Recursive, so the index files go with the folder.
                Directory.Delete(path, true);
            }
        }

        [Fact]
        public void RejectsWhatItCannotDo()
        {
            // Not in a using at creation, so the index is still in scope after disposal for the
            // last assertions.
            var index = CreateIndex();
            using (index)
            using (var writer = index.CreateIndexWriter())
            {
                // A second writer without a timeout fails at once with this message.
                Assert.Equal("An index writer still exists", Assert.Throws<Exception>(() => index.CreateIndexWriter()).Message);
                // With a timeout it waits 10 ms and then gives up.
                Assert.Throws<TimeoutException>(() => index.CreateIndexWriter(TimeSpan.FromMilliseconds(10)));

                // A reader may be opened while a writer exists.
                var reader = index.CreateIndexReader();
                // The unclosed parenthesis cannot be parsed.
                Assert.Throws<QueryExpressionParseException>(() => reader.QueryCount(new QueryExpressionClause { Field = "Text", Value = "red AND (" }));
                // Unlike EQ, a range operator does not accept a null value.
                Assert.Throws<QueryException>(() => reader.QueryCount(new QueryCompareClause("Time", QueryCompareOperator.GT, null)));
                // A set without any values is refused.
                Assert.Throws<QueryException>(() => reader.QueryCount(new QuerySetClause { Field = "Plant" }));
                Assert.Throws<ArgumentException>(() => index.CreateIndexReader(-1));
                reader.Dispose();
                // A disposed reader refuses further queries.
                Assert.Throws<ObjectDisposedException>(() => reader.QueryCount(null));
            }
            // The using block disposed the index.
            Assert.True(index.IsDisposed);
            Assert.Throws<ObjectDisposedException>(() => index.CreateIndexWriter());
        }
    }
}
