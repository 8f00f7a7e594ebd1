// Stand-in for the game's user profiles and local users (RoR2; not the game's code): a profile holds a stat sheet
// and the viewed-notification set; local users are signed in by the host through LocalUserManager.AddUser.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using RoR2.Stats;
using UnityEngine;

namespace RoR2
{
    public class UserProfile
    {
        public string fileName;
        public string name = "";
        public bool canSave;
        public StatSheet statSheet = StatSheet.New();
        public readonly HashSet<string> viewedViewables = new();
        public bool saveRequestPending;

        public static event Action<UserProfile, string> onUserProfileViewedViewable;
        public event Action onStatsReceived;

        public bool HasViewedViewable(string viewableName) => viewedViewables.Contains(viewableName);

        public void MarkViewableAsViewed(string viewableName)
        {
            if (string.IsNullOrEmpty(viewableName) || !viewedViewables.Add(viewableName)) return;
            onUserProfileViewedViewable?.Invoke(this, viewableName);
            RequestEventualSave();
        }

        public void RequestEventualSave() { if (canSave) saveRequestPending = true; }

        // Harmony target: the game calls it when a run's stats reach the profile; it adds the delta into the sheet.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyDeltaStatSheet(StatSheet deltaStatSheet)
        {
            statSheet ??= StatSheet.New();
            StatSheet.ApplyDelta(statSheet, deltaStatSheet);
            onStatsReceived?.Invoke();
            RequestEventualSave();
        }
    }

    public class LocalUser
    {
        UserProfile userProfile_;
        CameraRigController cameraRigController_;

        public int id;
        public Rewired.Player inputPlayer;
        public bool isUIFocused { get; set; }

        public UserProfile userProfile
        {
            get => userProfile_;
            set { if (userProfile_ == value) return; userProfile_ = value; onProfileChanged?.Invoke(); }
        }
        public event Action onProfileChanged;

        // The player object whose localUser is this one (set by the networking side, see NetworkUser.CreateStandIn).
        public NetworkUser currentNetworkUser
        {
            get
            {
                foreach (var user in NetworkUser.readOnlyLocalPlayersList) if (user && user.localUser == this) return user;
                foreach (var user in NetworkUser.readOnlyInstancesList) if (user && user.localUser == this) return user;
                return null;
            }
        }

        public CharacterMaster cachedMaster { get { var u = currentNetworkUser; return u ? u.master : null; } }
        public CharacterBody cachedBody { get { var m = cachedMaster; return m ? m.GetBody() : null; } }

        // The rig this user views through: the one assigned, else a live rig whose localUserViewer is this user.
        public CameraRigController cameraRigController
        {
            get
            {
                if (cameraRigController_) return cameraRigController_;
                foreach (var rig in CameraRigController.readOnlyInstancesList) if (rig && rig.localUserViewer == this) return rig;
                return null;
            }
            set => cameraRigController_ = value;
        }
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> localUsersList = new();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();
        public static event Action<LocalUser> onUserSignIn;
        public static event Action<LocalUser> onUserSignOut;
        public static event Action onLocalUsersUpdated;

        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;
        public static LocalUser FindLocalUser(int localUserId) => localUsersList.Find(u => u.id == localUserId);

        // Stand-in entry point (the game signs users in from its menus): signs `profile` in as a new local user.
        public static LocalUser AddUser(UserProfile profile, Rewired.Player inputPlayer = null)
        {
            var id = 0;
            while (localUsersList.Exists(u => u.id == id)) id++;
            var user = new LocalUser { id = id, userProfile = profile, inputPlayer = inputPlayer };
            localUsersList.Add(user);
            onUserSignIn?.Invoke(user);
            onLocalUsersUpdated?.Invoke();
            return user;
        }

        public static void RemoveUser(LocalUser user)
        {
            if (!localUsersList.Remove(user)) return;
            onUserSignOut?.Invoke(user);
            onLocalUsersUpdated?.Invoke();
        }

        public static void ClearUsers() { foreach (var user in localUsersList.ToArray()) RemoveUser(user); }
    }
}
