using System;


namespace norvilor.BTApp.Foundation.DataStorage
{
    public static class StaticLuceneConfig
    {

        /// <summary>
        /// The timeout to use for Lucene IndexWriter
        /// </summary>
        public static TimeSpan LuceneIndexWriterTimeout
        {
            get
            {
                // A new 10-second TimeSpan is created on each access.
                return TimeSpan.FromSeconds(10);
            }
        }


        /// <summary>
        /// Used to invalidate all local data storages
        /// </summary>
        public static int GlobalDataVersion { get; } = 1;
    }
}
