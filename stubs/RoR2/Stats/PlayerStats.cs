// Stand-in for the game's per-player run statistics (RoR2.Stats.PlayerStatsComponent; not the game's code): on a
// player's master it counts kills and deaths from GlobalEventManager.onCharacterDeathGlobal and, every
// transmitInterval seconds, at game over and when disabled, hands the new part to the local user's profile
// through UserProfile.ApplyDeltaStatSheet.
using UnityEngine;

namespace RoR2.Stats
{
    /// <summary>
    /// Kills and deaths accumulate in currentStats, and each flush sends the profile only
    /// currentStats minus the recordedStats snapshot before copying currentStats into that
    /// snapshot, so no count reaches the profile twice; when no profile is found the flush returns
    /// before the copy, so those counts stay pending until a later flush.
    /// </summary>
    [RequireComponent(typeof(CharacterMaster))]
    public class PlayerStatsComponent : MonoBehaviour
    {
        public float transmitInterval = 10f;
        public StatSheet currentStats { get; private set; } = StatSheet.New();
        StatSheet recordedStats = StatSheet.New();
        float transmitTimer;

        public CharacterMaster characterMaster { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController { get; private set; }

        void Awake()
        {
            characterMaster = GetComponent<CharacterMaster>();
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
        }

        void OnEnable()
        {
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            Run.onClientGameOverGlobal += OnGameOver;
        }

        void OnDisable()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
            Run.onClientGameOverGlobal -= OnGameOver;
            FlushToProfile();
        }

        void OnCharacterDeath(DamageReport report)
        {
            if (report == null || !characterMaster) return;
            if (report.attackerMaster == characterMaster)
            {
                currentStats.PushStatValue(StatDef.totalKills, 1ul);
                if (report.attackerBody) currentStats.PushStatValue(PerBodyStatDef.killsAs, report.attackerBody.bodyIndex, 1ul);
                if (report.victimBody) currentStats.PushStatValue(PerBodyStatDef.killsAgainst, report.victimBody.bodyIndex, 1ul);
            }
            if (report.victimMaster == characterMaster)
            {
                currentStats.PushStatValue(StatDef.totalDeaths, 1ul);
                if (report.victimBody) currentStats.PushStatValue(PerBodyStatDef.deathsAs, report.victimBody.bodyIndex, 1ul);
                if (report.attackerBody) currentStats.PushStatValue(PerBodyStatDef.deathsFrom, report.attackerBody.bodyIndex, 1ul);
            }
        }

        void OnGameOver(Run run, RunReport report) => FlushToProfile();

        void FixedUpdate()
        {
            transmitTimer += Time.fixedDeltaTime;
            if (transmitTimer < transmitInterval) return;
            transmitTimer = 0f;
            FlushToProfile();
        }

        // Hands what was counted since the last flush to the profile of the local user playing this master.
        public void FlushToProfile()
        {
            var controller = playerCharacterMasterController ? playerCharacterMasterController : GetComponent<PlayerCharacterMasterController>();
            var networkUser = controller ? controller.networkUser : null;
            var profile = networkUser ? networkUser.localUser?.userProfile : null;
            if (profile == null) return;
            var delta = StatSheet.New();
            StatSheet.GetDelta(delta, currentStats, recordedStats);
            StatSheet.Copy(currentStats, recordedStats);
            profile.ApplyDeltaStatSheet(delta);
        }
    }
}
