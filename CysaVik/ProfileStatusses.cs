/*
 * Keeps ProfileStatus entries keyed by profile id and stores them in ProfileStatus.json under the
 * app data path. Load falls back to an empty instance when nothing is read. Each update method
 * creates a missing entry, stamps it with the local current time and saves the whole set at once.
 * RemoveNonExistingProfiles drops entries whose id is not in the loaded profile list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaVik
{
    public class ProfileStatusses
    {
        private const string cFileName = "ProfileStatus.json";

        public Dictionary<int, ProfileStatus> Dict { get; set; } = new Dictionary<int, ProfileStatus>();   

        private ProfileStatusses()
        { }

        public static ProfileStatusses Load()
        {
            var serializer = new Serializer(AppData.GetAppDataPath(cFileName));
            serializer.Load(out ProfileStatusses profileStatusses);
            // A null result from the serializer becomes an empty instance, so callers never get
            // null.
            if (profileStatusses == null)
            {
                profileStatusses = new ProfileStatusses();
            }
            return profileStatusses;
        }

        public void Save()
        {
            var serializer = new Serializer(AppData.GetAppDataPath(cFileName));
            serializer.Save<ProfileStatusses>(this);
        }

        public void RemoveNonExistingProfiles()
        {
            Profiles profiles = null;
            try
            {
                profiles = Profiles.Load();
            }
            catch (Exception ex)
            {
                // If loading the profiles fails, the error is logged and pruning is skipped,
                // leaving Dict unchanged.
                ErrorLog.Instance.Add(new ErrorLogItem(ex, ""));
                return;
            }

            // A null or empty profile list also skips pruning, so no status is removed for lack of
            // profiles.
            if ((profiles == null) || !profiles.List.Any())
            {
                return;
            }

            var existingProfiles = new HashSet<int>(profiles.List.Select(p => p.Id));
            // Keys are copied to a list first because removing from Dict while enumerating it
            // would throw.
            var removeKeys = Dict.Where(ps => !existingProfiles.Contains(ps.Key)).Select(ps => ps.Key).ToList();

            if (removeKeys.Count > 0)
            {
                removeKeys.ForEach(g => Dict.Remove(g));
                Save();
            }
        }

        public void AddOrUpdateProfilesRegularlyProcessedDate(int profileId)
        {
            if (!Dict.ContainsKey(profileId))
            {
                Dict.Add(profileId, new ProfileStatus()
                {
                    ProfileId = profileId
                });
            }

            Dict[profileId].LastApplicationTime = DateTime.Now;
            Save();
        }

        public void AddOrUpdateSubsequentlyProcessedDate(int profileId, DateTime from, DateTime to)
        {
            if (!Dict.ContainsKey(profileId))
            {
                Dict.Add(profileId, new ProfileStatus()
                {
                    ProfileId = profileId
                });
            }

            Dict[profileId].LastCaughtUpTime = DateTime.Now;
            Dict[profileId].CaughtUpFrom = from;
            Dict[profileId].CaughtUpTo = to;
            Save();
        }
    }
}
