/*
 * Reads and writes FakeLubricator objects through LuceneDataAccess, using a single instance
 * created by the static constructor. Each method opens its own reader or writer from
 * LuceneDataManager, so Initialize must have run first, and disposes it before returning. Writes
 * commit immediately through the default autoCommit.
 */
using System;
using System.Linq;
using Oblanor.Storage.Index.Api;
using norvilor.BTApp.Foundation.DataStorage;
using Xamarin.Essentials;


namespace norvilor.BTApp.Foundation.Models.DataAccess
{
    [LuceneIndexConfigRef(LuceneIndexConfigId.Default)]
    public class FakeLubricatorAccess
    {
        public static FakeLubricatorAccess Shared { get; private set; }


        static FakeLubricatorAccess()
        {
            Shared = new FakeLubricatorAccess();
        }
       

        public FakeLubricator Get(string lubricatorId)
        {
            QueryGroupClause qgClause = new QueryGroupClause();

            // The id is lowercased because InsertOrReplace lowercases indexed string values; a
            // null lubricatorId throws here.
            QueryCompareClause qcClause = new QueryCompareClause(nameof(FakeLubricator.Id), QueryCompareOperator.Equal, lubricatorId.ToLowerInvariant());
            qgClause.Clauses.Add(qcClause);

            // true.ToString() is "True", which is lowercased to "true" to match the stored
            // lowercase text.
            qcClause = new QueryCompareClause("_IsLatest", QueryCompareOperator.Equal, true.ToString().ToLowerInvariant());
            qgClause.Clauses.Add(qcClause);

            using (var luceneIndexReader = LuceneDataManager.Shared.GetReader(typeof(Lubricator)))
            {
                // FirstOrDefault enumerates inside the using block and yields null when no
                // document matches both clauses.
                return LuceneDataAccess.Get<FakeLubricator>(luceneIndexReader, qgClause, new QueryParameters()).FirstOrDefault();
            }
        }


        public FakeLubricator[] GetAll()
        {
            using (var luceneIndexReader = LuceneDataManager.Shared.GetReader(typeof(FakeLubricator)))
            {
                return LuceneDataAccess.GetAll<FakeLubricator>(luceneIndexReader).ToArray();
            }
        }


        public void InsertOrReplace(FakeLubricator fakeLubricator)
        {
            using (var luceneIndexWriter = LuceneDataManager.Shared.GetWriter(typeof(FakeLubricator)))
            {
                LuceneDataAccess.InsertOrReplace(luceneIndexWriter, fakeLubricator);
            }
        }


        public void Delete(FakeLubricator fakeLubricator)
        {
            using (var luceneIndexWriter = LuceneDataManager.Shared.GetWriter(typeof(FakeLubricator)))
            {
                // Deletes the document whose key is built from the type name and UId.
                LuceneDataAccess.Delete(luceneIndexWriter, typeof(FakeLubricator), fakeLubricator.UId);
            }
        }
    }
}
