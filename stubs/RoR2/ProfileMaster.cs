// Stand-in for the game's PlayerCharacterMasterController (RoR2; not the game's code): marks a master as a player's
// and links it to its NetworkUser (networkUser setter, or found as the user whose masterObject is this master).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    [RequireComponent(typeof(CharacterMaster))]
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> instancesList = new();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();

        NetworkUser networkUser_;
        public CharacterMaster master { get; private set; }

        public NetworkUser networkUser
        {
            get
            {
                if (networkUser_) return networkUser_;
                foreach (var user in NetworkUser.readOnlyInstancesList) if (user && user.masterObject == gameObject) return user;
                return null;
            }
            set { networkUser_ = value; if (value) value.masterObject = gameObject; }
        }
        public bool isConnected => networkUser;
        public CharacterBody body => master ? master.GetBody() : null;
        public bool hasEffectiveAuthority => master && Util.HasEffectiveAuthority(master.gameObject);

        void Awake() => master = GetComponent<CharacterMaster>();
        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

    }
}
