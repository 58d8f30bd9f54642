/*
 * Creates indexes over a Lucene directory that the caller supplies, over a file-system folder, or
 * in memory.
 */
using Lucene.Net.Store;
using Oblanor.Storage.Index.Api;

namespace Oblanor.Storage.Index.Provider
{
	public class LuceneIndexFactory : ILuceneIndexFactory
	{
		public ILuceneIndex CreateIndex(Directory directory)
		{
			return new LuceneIndex(directory);
		}

		public ILuceneIndex CreateDirectoryIndex(string path)
		{
			path = System.IO.Path.GetFullPath(path);
			// Makes sure the folder exists before FSDirectory opens it; no index files appear
			// until something commits.
			System.IO.Directory.CreateDirectory(path);
			Directory directory = FSDirectory.Open(path);
			return CreateIndex(directory);
		}

		public ILuceneIndex CreateMemoryIndex()
		{
			Lucene.Net.Store.Directory directory = new RAMDirectory();
			return CreateIndex(directory);
		}
	}
}
