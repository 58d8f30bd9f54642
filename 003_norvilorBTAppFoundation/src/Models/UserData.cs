/*
 * Stores the current user as one record whose Id starts as "default". User carries login
 * credentials, API key, the selected customer and area with their captions, and synchronization
 * settings keyed by area id. Clone copies a User so the copy can be changed without altering the
 * stored one.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.DataStorage;

namespace norvilor.BTApp.Foundation.Models
{
    [LuceneIndexConfigRef(LuceneIndexConfigId.Default)]
    public class UserData
    {
        public const string DefaultId = "default";

        public UserData()
        {
            this.Id = DefaultId;
        }
        [LuceneUniqueIdentifier]
        public string Id { get; set; }

        public User UserModel { get; set; }


    }

    public class User : IUserContext, ICloneable
    {                
        public string Login { get; set; }
        public string Password { get; set; }
        public string ApiKey { get; set; }
        public string CustomerId { get; set; }
        public string CustomerCaption { get; set; }
        public string AreaId { get; set; }
        public string AreaCaption { get; set; }

        /// <summary>
        /// Keyed by area id; null is preserved by Clone.
        /// </summary>
        public Dictionary<string, SynchronizationSettings> SyncSettingsByAreaId { get; set; }

        /// <summary>
        /// Builds a new dictionary so adding or removing entries leaves the original untouched; the
        /// entries themselves are carried over as they are, not cloned.
        /// </summary>
        public User Clone()
        {
            return new User()
            {
                Login = this.Login,
                Password = this.Password,
                ApiKey = this.ApiKey,
                CustomerId = this.CustomerId,
                CustomerCaption = this.CustomerCaption,
                AreaId = this.AreaId,
                AreaCaption = this.AreaCaption,
                SyncSettingsByAreaId = this.SyncSettingsByAreaId == null ? null :
                                       new Dictionary<string, SynchronizationSettings>(this.SyncSettingsByAreaId)
            };
        }

        /// <summary>
        /// Explicit ICloneable implementation that forwards to the typed Clone.
        /// </summary>
        object ICloneable.Clone()
        {
            return this.Clone();
        }
    }
}
