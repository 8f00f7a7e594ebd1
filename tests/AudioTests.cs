using System.IO;
using System.Linq;
using RiskOfInvincible.Audio;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RiskOfInvincible.Tests;

public class AudioTests
{
    /// <summary>
    /// A category's event id is the FNV hash of its name, so the tests need no id table and Posted
    /// can match by category.
    /// </summary>
    static uint Ev(string category) => AkSoundEngine.GetIDFromString(category);

    /// <summary>
    /// Writes PrivateAudio/&lt;category&gt;/b.bnk with one event whose id is also the bank id, plus
    /// a manifest with one clip for that event. sound lets several categories share one event and
    /// therefore one bank id. extra is raw JSON placed after the clip. bank only changes the name
    /// written into the manifest, since the file itself is always b.bnk.
    /// </summary>
    static void Bank(string category, float duration = .5f, bool loop = false, string bank = "b.bnk", string extra = "", string sound = null)
    {
        var dir = Directory.CreateDirectory(Path.Combine(TestHost.DataRoot, "PrivateAudio", category)).FullName;
        uint ev = Ev(sound ?? category);
        File.WriteAllBytes(Path.Combine(dir, "b.bnk"), AkSoundEngine.BuildStandInBank(ev, ev));
        // The $$ raw string makes single braces literal JSON and double braces holes, and
        // Invariant writes the duration as 0.5 rather than 0,5 under cultures with a decimal
        // comma.
        File.WriteAllText(Path.Combine(dir, "manifest.json"), System.FormattableString.Invariant($$"""{"wwiseBank":"{{bank}}","wwiseClips":[{"eventId":{{ev}},"duration":{{duration}},"loop":{{(loop ? "true" : "false")}}}{{extra}}]}"""));
    }

    /// <summary>
    /// Takes the newest post of the category whose emitter still exists and carries an AudioVoice.
    /// Destroyed emitters drop out through Unity's bool conversion, and null means none are left,
    /// which the tests read as the sound having ended.
    /// </summary>
    static AudioVoice Voice(string category) => Posted(category).Select(p => p.emitter ? p.emitter.GetComponent<AudioVoice>() : null).LastOrDefault(v => v);

    static (CharacterBody, Flight.FlightController) Flyer(RiskOfInvinciblePlugin plugin, Vector3 at, bool player = false)
    {
        var body = HostStandIn.SpawnBody("ROI_AudioFlyer", at, TeamIndex.Player, player, player);
        Flight.FlightSystem.Attach(body.gameObject, new Flight.FlightProfile(plugin.Config, "Audio", 40, 20, 30, 40, 0, 1));
        Engine.Step();
        return (body, body.GetComponent<Flight.FlightController>());
    }

    static AkAudioListener Listener(Vector3 position)
    {
        var go = new GameObject("Listener") { transform = { position = position } };
        go.AddComponent<AkGameObj>();
        return go.AddComponent<AkAudioListener>();
    }

    static AkSoundEngine.PlayingEvent[] Posted(string category) => AkSoundEngine.PostedEvents.Where(p => p.eventId == Ev(category)).ToArray();

    static void Mix(RiskOfInvinciblePlugin plugin, bool enabled = true, float volume = .7f, string sfx = "100")
    {
        plugin.Config.Bind("Core Audio", "Enabled", true).Value = enabled;
        plugin.Config.Bind("Core Audio", "Volume", .7f).Value = volume;
        RoR2.Console.instance.FindConVar("volume_sfx").SetString(sfx);
    }

    [Fact]
    public void PlayingACategoryLoadsItsBankOnceAndMixesEachListener()
    {
        // ROI_TestTwin posts the UtilityBoom event, so both folders hold a bank with the same id
        // and the second load finds it already loaded; one bank must remain.
        Bank("UtilityBoom"); Bank("ROI_TestTwin", sound: "UtilityBoom");
        var plugin = TestHost.Start();
        try
        {
            Mix(plugin, volume: .5f, sfx: "50");
            var listener = Listener(new Vector3(76, 0, 0));
            var twin = new PrivateOneShotAudio("ROI_TestTwin");
            Assert.True(UtilityBoomAudio.Play(Vector3.zero, false, .8f));
            Assert.True(UtilityBoomAudio.Play(Vector3.zero, false, .8f));
            Assert.NotNull(twin.Play(Vector3.zero, 1f, true));
            Assert.Single(AkSoundEngine.LoadedBanks);
            var posted = Posted("UtilityBoom");
            Assert.Equal(3, posted.Length);
            // 0.1 is half of gain .8 × volume .5 × slider .5 = .2, so the listener 76 units away
            // is expected to hear the first boom at half strength.
            Assert.Equal(.1f, AkSoundEngine.BusVolumes[(posted[0].emitter, listener.gameObject)], 4);
            // The clip lasts .5 s, yet the emitter must still exist at .65 s and be gone by .75 s,
            // with every instance stopped.
            Engine.Run(.65f);
            Assert.True(posted[0].emitter);
            Engine.Run(.1f);
            Assert.False(posted[0].emitter);
            Assert.All(posted, p => Assert.True(p.stopped));
            twin.Shutdown();
            Assert.Single(AkSoundEngine.LoadedBanks);
        }
        finally { Mix(plugin); TestHost.Stop(plugin); }
        Assert.Empty(AkSoundEngine.LoadedBanks);

        plugin = TestHost.Start();
        // This bank is loaded before the host plays, so the host finds it already loaded, and it
        // must survive the host's stop.
        AkSoundEngine.LoadBank(AkSoundEngine.BuildStandInBank(Ev("UtilityBoom"), Ev("UtilityBoom")), out _);
        Assert.True(UtilityBoomAudio.Play(Vector3.zero, true));
        TestHost.Stop(plugin);
        Assert.Single(AkSoundEngine.LoadedBanks);
    }

    [Fact]
    public void FlightWindRisesWithSpeedHandsOverToFastWindAndFadesOnLanding()
    {
        Bank("WindSlow", loop: true); Bank("WindFast", loop: true);
        var plugin = TestHost.Start();
        var listener = Listener(Vector3.zero);
        var (body, flight) = Flyer(plugin, new Vector3(0, 20, 0));
        body.gameObject.AddComponent<FlightAudioDriver>();
        Assert.True(flight.RequestFlight(true));
        flight.LabDirection = Vector3.forward;
        float last = 0f;
        // Until the slow wind starts, speed must stay at or below 2.1; once it starts, its gain
        // may only rise, and never past .38.
        for (int i = 0; i < 90; i++)
        {
            Engine.Step();
            var rising = Voice("WindSlow");
            if (!rising) { Assert.True(flight.Velocity.magnitude <= 2.1f); continue; }
            Assert.InRange(rising.Gain, last, .38f); last = rising.Gain;
        }
        var slow = Voice("WindSlow");
        Assert.Equal(.38f, slow.Gain, 3);
        // With the listener at the origin and the slider at 100, the bus volume is gain × volume:
        // .38 × .7 = .266.
        Assert.Equal(.38f * .7f, AkSoundEngine.BusVolumes[(slow.gameObject, listener.gameObject)], 3);
        Assert.Empty(Posted("WindFast"));
        // Boosting must hand over within 1.5 s: the slow voice is destroyed, its instance is
        // stopped, and the fast wind plays at .48.
        flight.LabBoost = true;
        Engine.Run(1.5f);
        Assert.False(slow);
        Assert.True(Posted("WindSlow")[0].stopped);
        Assert.Equal(.48f, Voice("WindFast").Gain, 3);
        // After landing, the fast wind fades to between .3 and .46 within .1 s, and .3 s later it
        // is gone with every instance stopped.
        flight.RequestFlight(false);
        Engine.Run(.1f);
        Assert.InRange(Voice("WindFast").Gain, .3f, .46f);
        Engine.Run(.3f);
        Assert.False(Voice("WindFast"));
        Assert.All(AkSoundEngine.PostedEvents, p => Assert.True(p.stopped));
        TestHost.Stop(plugin);
    }

    /// <summary>
    /// Gain passes the speed through unchanged, so the hum's gain shows the value it is given. Hum
    /// and Kick are static and used by the next test too, so both tests shut them down.
    /// </summary>
    sealed class Loop : FlightAudioLoop
    {
        internal static readonly PrivateOneShotAudio Hum = new("ROI_TestHum"), Kick = new("ROI_TestKick");
        protected override float Gain(float speed) => speed;
        protected override AudioVoice StartLoop(Vector3 position) => Hum.Play(position, 0f, true);
        protected override AudioVoice Engage(Vector3 position) => Kick.Play(position, 1f, true);
    }

    [Fact]
    public void FlightLoopFollowsSpeedAndEngagesOnTakeoffAndBoost()
    {
        Bank("ROI_TestHum", loop: true); Bank("ROI_TestKick");
        var plugin = TestHost.Start();
        var (body, flight) = Flyer(plugin, new Vector3(0, 20, 0));
        body.gameObject.AddComponent<Loop>();
        Engine.Run(.2f);
        Assert.Empty(AkSoundEngine.PostedEvents);
        flight.RequestFlight(true);
        flight.LabDirection = Vector3.forward;
        Engine.Run(.1f);
        Assert.Equal(1f, Voice("ROI_TestKick").Gain);
        Engine.Run(2f);
        Assert.Equal(.5f, Voice("ROI_TestHum").Gain, 2);
        Assert.Single(Posted("ROI_TestKick"));
        // Boost with move input and sprint held must post a second kick at .6 at once and drive
        // the hum to 1 within 2 s; landing then stops the single hum instance.
        body.inputBank.moveVector = Vector3.forward; body.inputBank.sprint.PushState(true); flight.LabBoost = true;
        Engine.Step();
        Assert.Equal(.6f, Voice("ROI_TestKick").Gain);
        Engine.Run(2f);
        Assert.Equal(1f, Voice("ROI_TestHum").Gain, 2);
        Assert.Equal(2, Posted("ROI_TestKick").Length);
        flight.RequestFlight(false);
        Engine.Run(1.1f);
        Assert.Single(Posted("ROI_TestHum"));
        Assert.True(Posted("ROI_TestHum")[0].stopped);
        TestHost.Stop(plugin);
        Loop.Hum.Shutdown(); Loop.Kick.Shutdown();
    }

    [Fact]
    public void SelectionFlightTakesOffOncePerResetThenRaisesTheFlightVoice()
    {
        Bank("ROI_TestHum", loop: true); Bank("ROI_TestKick", duration: 2f);
        var plugin = TestHost.Start();
        var owner = new GameObject("Preview").transform;
        var audio = new SelectionFlightAudio(owner, p => Loop.Kick.Play(p, 1f, false), p => Loop.Hum.Play(p, 0f, false), () => Loop.Kick.Duration);
        float age = 0f;
        void Apply(float seconds, float energy) { for (float t = 0; t < seconds; t += 1f / 60f) { audio.Apply(age, energy, Vector3.up); Engine.Step(); age += 1f / 60f; } }
        // With the kick lasting 2 s, 1.85 s of full energy posts one kick and no hum; .1 s later
        // the hum has started and is still rising below .29.
        Apply(1.85f, 1f);
        Assert.Single(Posted("ROI_TestKick"));
        Assert.Empty(Posted("ROI_TestHum"));
        Apply(.1f, 1f);
        var hum = Voice("ROI_TestHum");
        Assert.InRange(hum.Gain, .01f, .29f);
        // Half energy settles the hum at .15 on the owner transform. After Reset stops everything,
        // the next Apply takes off again with a second kick.
        Apply(.2f, .5f);
        Assert.Equal(.15f, hum.Gain, 3);
        Assert.Equal(owner, hum.transform.parent);
        audio.Reset();
        Assert.All(AkSoundEngine.PostedEvents, p => Assert.True(p.stopped));
        Apply(.1f, 1f);
        Assert.Equal(2, Posted("ROI_TestKick").Length);
        TestHost.Stop(plugin);
        Loop.Hum.Shutdown(); Loop.Kick.Shutdown();
    }

    /// <summary>
    /// Makes a local user whose network user's master is the body's master and gives the body
    /// client authority on the local connection. It then hangs a listener at the origin of a camera
    /// rig that views the body.
    /// </summary>
    static AkAudioListener Player(CharacterBody body)
    {
        var user = LocalUserManager.AddUser(new UserProfile());
        body.GetComponent<NetworkIdentity>().AssignClientAuthority(NetworkServer.localConnection);
        NetworkUser.CreateStandIn(user).masterObject = body.master.gameObject;
        var rig = new GameObject("Rig").AddComponent<CameraRigController>();
        rig.localUserViewer = user; rig.target = body.gameObject;
        var listener = Listener(Vector3.zero);
        listener.transform.SetParent(rig.transform, false);
        return listener;
    }

    [Fact]
    public void FlybyPlaysOnceAtTheCrossingForThePassedListenerOnly()
    {
        Bank("FlightFlyby");
        var plugin = TestHost.Start();
        new GameObject("Run").AddComponent<Run>();
        new GameObject("Floor") { layer = LayerIndex.world.intVal }.AddComponent<BoxCollider>().size = new Vector3(400, 1, 400);
        var viewer = HostStandIn.SpawnBody("ROI_Viewer", new Vector3(0, 1.5f, 0), TeamIndex.Player, true, true);
        var (body, flight) = Flyer(plugin, new Vector3(-60, 3.8f, 0), true);
        var own = Player(body);
        var passed = Player(viewer);
        flight.RequestFlight(true);
        flight.LabDirection = Vector3.right; flight.LabBoost = true;
        body.inputBank.moveVector = Vector3.right; body.inputBank.sprint.PushState(true);
        // The flyer starts 60 units on the -x side of the viewer and boosts along +x. The loop
        // stops at the first flyby post, giving up after 300 steps.
        for (int i = 0; i < 300 && Posted("FlightFlyby").Length == 0; i++) Engine.Step();
        var voice = Voice("FlightFlyby");
        Assert.InRange(body.transform.position.x, 0f, 1f);
        Assert.InRange(voice.transform.position.x, -.5f, .5f);
        // Both rigs stay at the origin, so both listeners share one position and only the rig's
        // target tells them apart. The passed viewer gets gain .85 × volume .7, and the flyer's
        // own listener gets 0.
        Assert.Equal(.85f * .7f, AkSoundEngine.BusVolumes[(voice.gameObject, passed.gameObject)], 3);
        Assert.Equal(0f, AkSoundEngine.BusVolumes[(voice.gameObject, own.gameObject)]);
        Engine.Run(1f);
        Assert.Single(Posted("FlightFlyby"));
        TestHost.Stop(plugin);
    }

    [Fact]
    public void DistantImpactsArriveAfterTheirTravelSplitByDistance()
    {
        foreach (var c in new[] { "UtilityBoom", "UtilityBoomDistant", "UtilityBoomFar", "specialImpace", "MeteorImpactDistant", "MeteorImpactFar", "rockbreak" }) Bank(c);
        var plugin = TestHost.Start();
        // The far listener is 355 units out on x. Its distant layers must not post before .95 s
        // and must be posted by 1.05 s, split .2124 and .0802, while the near boom is not posted
        // again.
        var far = Listener(new Vector3(355, 0, 0));
        var near = Listener(new Vector3(0, 0, 5));
        Flight.SonicBoomEffect.Spawn(Vector3.zero, Vector3.forward);
        Engine.Step();
        var boom = Voice("UtilityBoom");
        Assert.Equal(.99f, boom.Gain, 2);
        Assert.Equal(0f, AkSoundEngine.BusVolumes[(boom.gameObject, far.gameObject)]);
        Engine.Run(.95f);
        Assert.Empty(Posted("UtilityBoomDistant"));
        Engine.Run(.1f);
        Assert.Single(Posted("UtilityBoom"));
        Assert.Equal(.2124f, Voice("UtilityBoomDistant").Gain, 3);
        Assert.Equal(.0802f, Voice("UtilityBoomFar").Gain, 3);
        Assert.Equal(.2124f * .7f, AkSoundEngine.BusVolumes[(Voice("UtilityBoomDistant").gameObject, far.gameObject)], 3);

        // With the far listener gone, ground impacts play only near: the first at .842 gain with
        // no rockbreak, the second with rockbreak at .75 and no far meteor layer.
        Object.Destroy(far.gameObject);
        GroundImpactAudio.Play(Vector3.zero, true, false, false);
        Engine.Step();
        Assert.Equal(.842f, Voice("specialImpace").Gain, 3);
        Assert.Empty(Posted("rockbreak"));
        GroundImpactAudio.Play(Vector3.zero, true, true, false);
        Engine.Step();
        Assert.Equal(2, Posted("specialImpace").Length);
        Assert.Equal(.75f, Voice("rockbreak").Gain, 2);
        Assert.Empty(Posted("MeteorImpactFar"));
        TestHost.Stop(plugin);
    }

    sealed class Thud : MonoBehaviour, IImpactAudioPresentation
    {
        public void PlayImpact(Vector3 position, bool local) => GroundImpactAudio.Play(position, false, false, local);
    }

    static T Relay<T>(string name) where T : Component
    {
        var body = HostStandIn.SpawnBody(name, Vector3.zero, TeamIndex.Player);
        body.gameObject.AddComponent<Thud>();
        return body.gameObject.AddComponent<T>();
    }

    [Fact]
    public void ServerImpactsAndPunchesPlayOnceOnClientsButNotForLateJoiners()
    {
        Bank("rockbreak");
        // The four punch categories all post the one Punch event.
        for (int i = 1; i <= 4; i++) Bank("Punch" + i, sound: "Punch");
        var plugin = TestHost.Start();
        Listener(Vector3.zero);
        var server = Relay<ImpactAudioRelay>("ROI_Server");
        var client = Relay<ImpactAudioRelay>("ROI_Client");
        // The server plays its own emit once. The client plays the serialized update once even
        // though it arrives twice, at the emitted position, and a late joiner copying the full
        // state must not replay it.
        server.Emit(Vector3.one);
        Assert.Single(Posted("rockbreak"));
        var sent = NetworkSerialization.Serialize(server, false);
        NetworkSerialization.Deserialize(client, sent, false);
        NetworkSerialization.Deserialize(client, sent, false);
        Assert.Equal(2, Posted("rockbreak").Length);
        Assert.Equal(Vector3.one, Posted("rockbreak")[1].emitter.transform.position);
        var late = Relay<ImpactAudioRelay>("ROI_Late");
        NetworkSerialization.Copy(server, late, true);
        Assert.Equal(2, Posted("rockbreak").Length);

        var punches = Relay<Combat.PunchAudioRelay>("ROI_Puncher");
        punches.Emit(Vector3.one);
        Assert.Single(Posted("Punch"));
        var joined = NetworkSerialization.Serialize(punches, true);
        var update = NetworkSerialization.Serialize(punches, false);
        RoR2.Networking.NetworkManagerSystem.StopHostStandIn();
        var peer = Relay<Combat.PunchAudioRelay>("ROI_Peer");
        NetworkSerialization.Deserialize(peer, update, false);
        NetworkSerialization.Deserialize(peer, update, false);
        Assert.Equal(2, Posted("Punch").Length);
        var later = Relay<Combat.PunchAudioRelay>("ROI_Later");
        NetworkSerialization.Deserialize(later, joined, true);
        NetworkSerialization.Deserialize(later, update, false);
        Assert.Equal(2, Posted("Punch").Length);
        TestHost.Stop(plugin);
    }

    [Fact]
    public void MixFollowsSwitchesSliderAndDistanceAndRefusesBadManifests()
    {
        // ROI_TestPair's manifest adds a clip with event id 1, which its bank does not hold;
        // ROI_TestNested's manifest names x/b.bnk while the file is written as b.bnk.
        Bank("UtilityBoom"); Bank("ROI_TestPair", extra: ",{\"eventId\":1}"); Bank("ROI_TestNested", bank: "x/b.bnk");
        var plugin = TestHost.Start();
        try
        {
            var near = Listener(new Vector3(12, 0, 0)).gameObject;
            var far = Listener(new Vector3(0, 0, 140)).gameObject;
            UtilityBoomAudio.Play(Vector3.zero, false);
            var voice = Voice("UtilityBoom").gameObject;
            // At 12 units the voice gets the full .7 volume and at 140 units nothing; halving the
            // slider gives .35 once a .06 s step has passed.
            Assert.Equal(.7f, AkSoundEngine.BusVolumes[(voice, near)], 4);
            Assert.Equal(0f, AkSoundEngine.BusVolumes[(voice, far)]);
            Mix(plugin, sfx: "50");
            Engine.Step(.06f);
            Assert.Equal(.35f, AkSoundEngine.BusVolumes[(voice, near)], 4);
            // Volume 0 refuses new plays and silences the live voice. Disabling audio refuses both
            // the one-shot and the flight wind, so only the first boom is ever posted.
            Mix(plugin, volume: 0f);
            Assert.False(UtilityBoomAudio.Play(Vector3.zero, false));
            Engine.Step(.06f);
            Assert.Equal(0f, AkSoundEngine.BusVolumes[(voice, near)]);
            Mix(plugin, enabled: false);
            Assert.False(UtilityBoomAudio.Play(Vector3.zero, false));
            Assert.Null(FlightWindAudio.Play(false, Vector3.zero, true));
            Assert.Single(AkSoundEngine.PostedEvents);
            Mix(plugin);

            UnityEngine.Debug.Messages.Clear();
            foreach (var bad in new[] { "ROI_TestPair", "ROI_TestNested" })
                Assert.Null(new PrivateOneShotAudio(bad).Play(Vector3.zero, 1f, false));
            Assert.Equal(2, UnityEngine.Debug.Messages.Count(m => m.Contains("Private one-shot audio unavailable")));
            // Created before its folder exists, the late sound must still play once the folder is
            // written, so availability is not fixed at construction.
            var late = new PrivateOneShotAudio("ROI_TestLate");
            Assert.Null(late.Play(Vector3.zero, 1f, false));
            Bank("ROI_TestLate");
            Assert.NotNull(late.Play(Vector3.zero, 1f, false));
            late.Shutdown();
        }
        finally { Mix(plugin); TestHost.Stop(plugin); }
    }

    [Fact]
    public void TravellingImpactsFollowTheirListenerAndDropWhenItOrTheMixGoes()
    {
        foreach (var c in new[] { "UtilityBoom", "UtilityBoomDistant", "UtilityBoomFar" }) Bank(c);
        var plugin = TestHost.Start();
        try
        {
            // The walker starts 355 units out and the second listener 300. After .4 s the walker
            // moves to 100 and the other is destroyed, leaving exactly two instances, both aimed
            // at the walker, with nothing more posted.
            var walker = Listener(new Vector3(355, 0, 0));
            var gone = Listener(new Vector3(0, 0, 300));
            DistantImpactAudio.Utility(Vector3.zero);
            Engine.Run(.4f);
            walker.transform.position = new Vector3(100, 0, 0);
            Object.Destroy(gone.gameObject);
            Engine.Step();
            Assert.Equal(2, AkSoundEngine.PostedEvents.Count);
            Assert.All(AkSoundEngine.PostedEvents, p => Assert.Equal(p.emitter.GetComponent<AudioVoice>().TargetListener, walker.gameObject));
            Engine.Run(1f);
            Assert.Equal(2, AkSoundEngine.PostedEvents.Count);

            // Turning audio off and on again must drop this in-flight impact, so 1.2 s later
            // nothing has been added.
            DistantImpactAudio.Utility(Vector3.zero);
            Engine.Step();
            Mix(plugin, enabled: false);
            Engine.Step();
            Mix(plugin);
            Engine.Run(1.2f);
            Assert.Equal(2, AkSoundEngine.PostedEvents.Count);
            // Fired just before the host stops; afterwards no travelling impact object may remain,
            // and it must never post.
            DistantImpactAudio.Utility(Vector3.zero);
        }
        finally { Mix(plugin); TestHost.Stop(plugin); }
        Engine.Run(1.2f);
        Assert.Null(GameObject.Find("ROI_TravellingImpact"));
        Assert.Equal(2, AkSoundEngine.PostedEvents.Count);
    }
}
