/*
 * Keeps synchronization timestamps per customer area inside the stored user model, where the
 * empty-string key holds settings shared by all areas. Area keys are compared case-insensitively.
 * Loading a specific area merges its entry with the shared one by taking the later value of each
 * timestamp. Saving and clearing never edit the current user object; they swap in a modified clone
 * and then call SaveUser.
 */
using System;
using System.Collections.Generic;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public class UserSynchronizationSettingsProvider : ISynchronizationSettingsProvider
    {
        public SynchronizationSettings LoadSettings(string customerAreaId)
        {
            // Picks the later of two optional timestamps, treating a missing one as absent: null
            // and 10:00 give 10:00, 09:00 and 10:00 give 10:00.
            DateTime? ChooseLater(DateTime? e, DateTime? l)
            {
                if (!e.HasValue) return l;
                if (!l.HasValue) return e;
                return e.Value >= l.Value ? e : l;
            }

            var user = Models.DataAccess.UserDataAccess.GetUser?.UserModel;
            if (user == null)
            {
                throw new InvalidOperationException("User data is not available. Please log in first.");
            }

            var settingsByAreaId = user?.SyncSettingsByAreaId;
            if (settingsByAreaId == null) return new SynchronizationSettings();

            if (customerAreaId == null) customerAreaId = "";

            // The stored map is copied with a case-insensitive comparer, so "Area1" and "area1"
            // find the same entry whatever comparer the stored map uses.
            settingsByAreaId = new Dictionary<string, SynchronizationSettings>(
                settingsByAreaId,
                StringComparer.OrdinalIgnoreCase);

            settingsByAreaId.TryGetValue(customerAreaId, out var current);
            // Merging applies only when a specific area is asked for and shared settings exist;
            // e.g. area LastSend 10:00 with shared 11:00 yields 11:00.
            if (customerAreaId != "" && settingsByAreaId.TryGetValue("", out var commonSettings))
            {
                if (current != null)
                {
                    return new SynchronizationSettings
                    {
                        LastRetrieveIncludingPicturesTimestamp = ChooseLater(current.LastRetrieveIncludingPicturesTimestamp, commonSettings.LastRetrieveIncludingPicturesTimestamp),
                        LastRetrieveTimestamp = ChooseLater(current.LastRetrieveTimestamp, commonSettings.LastRetrieveTimestamp),
                        LastSendTimestamp = ChooseLater(current.LastSendTimestamp, commonSettings.LastSendTimestamp)
                    };
                }
                // With no entry for the area, a copy of the shared settings is returned, so the
                // caller's changes do not reach them.
                return commonSettings.Clone();
            }

            // Here the stored entry object itself is returned, not a clone; a missing entry gives
            // new empty settings.
            return current ?? new SynchronizationSettings();
        }

        public virtual void SaveSettings(string customerAreaId, SynchronizationSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            var user = Models.DataAccess.UserDataAccess.GetUser?.UserModel;
            if (user == null)
            {
                throw new InvalidOperationException("User data is not available. Please log in first.");
            }

            // Null or missing area ids are stored under the empty-string key, meaning they
            // overwrite the shared settings.
            var settingsByAreaId = user?.SyncSettingsByAreaId == null
                ? new Dictionary<string, SynchronizationSettings>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, SynchronizationSettings>(user?.SyncSettingsByAreaId, StringComparer.OrdinalIgnoreCase);
            // A clone is stored so that later changes to the caller's object do not alter the
            // saved settings.
            settingsByAreaId[customerAreaId ?? ""] = settings.Clone();

            // The clone with the new map replaces the current user model before SaveUser is
            // called.
            var updatedUser = user.Clone();
            updatedUser.SyncSettingsByAreaId = settingsByAreaId;
            Models.DataAccess.UserDataAccess.GetUser.UserModel = updatedUser;
            Models.DataAccess.UserDataAccess.SaveUser();
        }

        public virtual void ClearSettings()
        {
            var user = Models.DataAccess.UserDataAccess.GetUser?.UserModel;
            if (user == null)
            {
                throw new InvalidOperationException("User data is not available. Please log in first.");
            }

            var updatedUser = user.Clone();
            // With the map set to null, LoadSettings returns empty settings for every area until
            // something is saved again.
            updatedUser.SyncSettingsByAreaId = null;
            Models.DataAccess.UserDataAccess.GetUser.UserModel = updatedUser;
            Models.DataAccess.UserDataAccess.SaveUser();
        }
    }
}
