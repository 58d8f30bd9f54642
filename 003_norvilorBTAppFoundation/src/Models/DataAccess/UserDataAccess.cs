/*
 * Keeps one cached UserData behind a hidden single instance, and the static GetUser, SaveUser and
 * DeleteUser forward to it. Get loads the record stored under UserData.DefaultId on first use and
 * reuses it afterwards, so changes to the returned object persist only after SaveUser.
 */
using Newtonsoft.Json;
using Oblanor.Storage.Index.Api;
using norvilor.BTApp.Foundation.DataStorage;


namespace norvilor.BTApp.Foundation.Models.DataAccess
{
    public class UserDataAccess
    {
        private static UserDataAccess shared { get; set; }


        static UserDataAccess()
        {
            shared = new UserDataAccess();
        }


        private UserData currentInstance;


        public static UserData GetUser => shared.Get();


        public static void SaveUser()
        {
            shared.Save();
        }


        public static void DeleteUser()
        {
            shared.Delete();
        }


        public UserData Get()
        {
            if (currentInstance == null)
            {
                using (ILuceneIndexReader luceneIndexReader = LuceneDataManager.Shared.GetReader(typeof(UserData)))
                {
                    // When no record is stored, a new UserData is cached but not written until
                    // Save.
                    currentInstance = LuceneDataAccess.Get<UserData>(luceneIndexReader, UserData.DefaultId) ?? new UserData();
                }
            }

            return currentInstance;
        }


        public void Save()
        {
            using (ILuceneIndexWriter luceneIndexWriter = LuceneDataManager.Shared.GetWriter(typeof(UserData)))
            {
                //Save if the current user was at some point loaded.
                if (currentInstance != null)
                {
                    // Writes only a user that was loaded by Get; before that, the writer is opened
                    // and closed without a change.
                    LuceneDataAccess.InsertOrReplace(luceneIndexWriter, currentInstance);
                }
            }
        }


        public void Delete()
        {
            using (ILuceneIndexWriter luceneIndexWriter = LuceneDataManager.Shared.GetWriter(typeof(UserData)))
            {
                //Delete the user if it was at some point loaded.
                if (currentInstance != null)
                {
                    LuceneDataAccess.Delete(luceneIndexWriter, typeof(UserData), currentInstance.Id);
                    // Clearing the cache makes the next Get read the index again, which then
                    // yields a new UserData.
                    currentInstance = null;
                }
            }
        }
    }
}
