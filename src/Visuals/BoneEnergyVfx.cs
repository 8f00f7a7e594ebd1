/*
 * Draws flight exhaust plumes at a character's hands and feet, and a rising energy vortex around
 * its body during a ritual. BoneEnergyVfx is built once per character: it finds the hand and foot
 * bones by name, creates one EnergyFlightPlume per limb, and works out from the skinned mesh where
 * each sole sits under its foot bone. Each frame its Apply picks one exhaust direction from
 * velocity and passes each plume a position and an on/off state. Each plume then fades its own
 * intensity and turns itself toward each camera just before that camera culls.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
namespace RiskOfInvincible.Visuals
{
    public sealed class EnergyFlightPlume : MonoBehaviour
    {
        /// <summary>
        /// Three stacked meshes: index 0 is a wide faint outer shell, index 1 the main ribbon, and
        /// index 2 a narrow bright core with its own material and tint.
        /// </summary>
        private readonly Renderer[] layers=new Renderer[3];
        private readonly MaterialPropertyBlock properties=new MaterialPropertyBlock();
        /// <summary>
        /// showing holds the active flag from the previous Apply, so sparks are started or stopped
        /// only when that flag changes.
        /// </summary>
        private Vector3 direction=Vector3.down; private float intensity; private bool showing;private EnergyVfxStyle style;private bool foot;private ParticleSystem sparks;
        /// <summary>
        /// Must run before the first Apply, because Apply reads style and sparks. Foot plumes get
        /// the larger trail and spark values.
        /// </summary>
        public void Initialize(EnergyVfxStyle style,bool foot)
        {
            this.style=style;this.foot=foot;
            for(var layer=0;layer<layers.Length;layer++)
            {
                var plume=style.Primitives.MeshObject(transform,layer==2?"PlumeCore":"ForkedExhaust",style.Primitives.PlumeMesh,layer==2?style.Core:style.Ribbon);
                plume.transform.localScale=layer==0?new(1.24f,1f,1.08f):layer==1?Vector3.one:new(0.56f,1,0.72f);
                layers[layer]=plume.GetComponent<Renderer>();
            }
            style.Primitives.Trail(gameObject,foot?0.14f:0.10f,0.08f);
            sparks=style.Primitives.Sparks(transform,"ExhaustMotes",0.23f,foot?0.07f:0.05f,12);
        }
        /// <summary>
        /// The camera hook is attached only while the plume is enabled, so hidden plumes cost
        /// nothing per camera.
        /// </summary>
        private void OnEnable(){SceneCamera.onSceneCameraPreCull+=FaceCamera;}
        private void OnDisable()
        {
            SceneCamera.onSceneCameraPreCull-=FaceCamera;
            if(sparks)sparks.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var trail=GetComponent<TrailRenderer>();if(trail)trail.Clear();
        }
        private void FaceCamera(SceneCamera camera)
        {
            // Rotates the plume about its own axis so its broad side faces the camera: forward
            // follows the exhaust direction, and up is the camera offset with its part along that
            // axis removed.
            var vertical=Vector3.ProjectOnPlane(camera.camera.transform.position-transform.position,direction);
            // When the camera looks straight down the plume axis the projection is almost zero and
            // cannot be normalised, so the camera's up is used instead.
            if(vertical.sqrMagnitude<0.001f)vertical=camera.camera.transform.up;
            transform.rotation=Util.QuaternionSafeLookRotation(direction,vertical.normalized);
        }
        public void Hide(){intensity=0;showing=false;gameObject.SetActive(false);}
        public void Apply(Vector3 position,Vector3 direction,float speed,bool active,float strength)
        {
            // Intensity moves at most 12 per second, so a full fade from 0 to 1 takes about 0.08
            // s.
            intensity=Mathf.MoveTowards(intensity,active?Mathf.Clamp01(strength):0,Time.deltaTime*12);
            // Once faded out, the object is deactivated, which also detaches the camera hook
            // through OnDisable.
            if(intensity<0.001f){showing=false;gameObject.SetActive(false);return;}
            gameObject.SetActive(true);transform.position=position;this.direction=direction;
            // A pulse of ±4.5% at 19 rad/s; feet are offset by 2 rad so hand and foot plumes do
            // not throb together.
            var pulse=1+0.045f*Mathf.Sin(Time.time*19+(foot?2:0));
            // Lerp clamps speed to 0..1, so at speed 0.5 a foot plume is (0.65+1.35)/2 = 1.0 long
            // before the pulse.
            transform.localScale=new((foot?0.16f:0.12f)*pulse,1,Mathf.Lerp(foot?0.65f:0.5f,foot?1.35f:1.05f,speed)*pulse);
            for(var layer=0;layer<layers.Length;layer++){
                // Alpha per layer is 0.18, 0.75 and 0.8 of intensity, outer to core.
                var a=intensity*(layer==2?0.8f:layer==1?0.75f:0.18f);
                properties.SetColor("_TintColor",layer==2?new(style.CoreTint.r,style.CoreTint.g,style.CoreTint.b,a):new(style.RibbonTint.r,style.RibbonTint.g,style.RibbonTint.b,a));
                layers[layer].SetPropertyBlock(properties);
            }
            var emission=sparks.emission;emission.rateOverTime=active?12*strength:0;
            if(active&&!showing)sparks.Play();if(!active&&showing)sparks.Stop(false,ParticleSystemStopBehavior.StopEmitting);showing=active;
        }
    }
    public sealed class EnergySwirl:MonoBehaviour
    {
        private readonly LineRenderer[] ribbons=new LineRenderer[6];
        /// <summary>
        /// Must be set before the component's Start runs, since Start builds everything from it.
        /// </summary>
        public EnergyVfxStyle Style; private EnergyVfxStyle style=>Style;
        private ParticleSystem particles;
        private void Start()
        {
            for(var s=0;s<ribbons.Length;s++){
                // Even ribbons are wide (0.13) and odd ones thin (0.03), so each pair gives a
                // thick band with a fine strand.
                ribbons[s]=style.Primitives.Line(transform,"SwirlingMolecularRibbon",s%2==0?0.13f:0.03f,s%2==1);
                ribbons[s].positionCount=64;
                ribbons[s].widthCurve=new AnimationCurve(new Keyframe(0,0),new Keyframe(0.15f,1),new Keyframe(0.75f,0.8f),new Keyframe(1,0));
            }
            particles=style.Primitives.Sparks(transform,"ReconstructionMolecules",1.2f,0.09f,48);
            // Particles orbit the local Y axis at 1.8 and drift up at 0.5, in local space so the
            // vortex moves with its object.
            var shape=particles.shape;shape.radius=1;var velocity=particles.velocityOverLifetime;velocity.enabled=true;velocity.space=ParticleSystemSimulationSpace.Local;velocity.orbitalY=1.8f;velocity.y=0.5f;
            var emission=particles.emission;emission.rateOverTime=24;particles.Play();
        }
        /// <summary>
        /// On first activation this runs before Start, when particles is still null; Start then
        /// plays them itself.
        /// </summary>
        private void OnEnable(){if(particles)particles.Play();}
        private void OnDisable(){if(particles)particles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);}
        private void Update()
        {
            for(var ribbon=0;ribbon<ribbons.Length;ribbon++)
                for(var point=0;point<64;point++)
                {
                    // ribbon/2 is integer division, so ribbons 0–5 get phase groups 0,0,1,1,2,2,
                    // spaced 120° apart; each strand spans 1.3 turns and spins at 2.8 rad/s.
                    var t=point/63f;var angle=t*Mathf.PI*2.6f+Time.time*2.8f+ribbon/2*Mathf.PI*2f/3;
                    // The radius bulges from 0.73 at the ends to 0.90 at mid-height, with a small
                    // 0.045 ripple that moves over time.
                    var radius=0.73f+0.17f*Mathf.Sin(t*Mathf.PI)+0.045f*Mathf.Sin(angle*3+Time.time*3);
                    ribbons[ribbon].SetPosition(point,new(Mathf.Cos(angle)*radius,Mathf.Lerp(-1.1f,1.55f,t),Mathf.Sin(angle)*radius));
                }
        }
    }
    public sealed class BoneEnergyVfx
    {
        private readonly CharacterBody body;
        private readonly EnergyFlightPlume[] plumes=new EnergyFlightPlume[4];
        private readonly int[] anchors=new int[4];
        private readonly int[] palms=new int[2];
        private readonly GameObject swirl;
        private readonly Transform[] bones;
        private readonly Vector3 rightSole,leftSole;
        private float handsResumeAt;
        public BoneEnergyVfx(Transform owner,Transform[] bones,PrivateModelAsset.Data data,EnergyVfxStyle style,bool feetOnly=false)
        {
            body=owner.GetComponent<CharacterBody>();
            this.bones=bones;
            string[] names={"Hand.L","Hand.R","Foot.L","Foot.R"};
            for(var i=0;i<names.Length;i++){
                anchors[i]=Array.IndexOf(data.BoneNames,names[i]);
                // With feetOnly the hand plumes stay null, which Apply and Hide skip, but hand
                // anchors are still looked up.
                if(feetOnly&&i<2)continue;
                var go=new GameObject("FlightEnergy_"+names[i]);
                // Plumes start inactive and keep their local pose under the owner; Apply activates
                // them only once they have intensity.
                go.SetActive(false);go.transform.SetParent(owner,false);plumes[i]=go.AddComponent<EnergyFlightPlume>();
                plumes[i].Initialize(style,i>=2);
            }
            palms[0]=Array.IndexOf(data.BoneNames,"Armature_l_Finger_02_01SHJnt");
            palms[1]=Array.IndexOf(data.BoneNames,"Armature_r_Finger_02_01SHJnt");
            var foot=anchors[3];
            var vertices=data.Mesh.vertices;var weights=data.Mesh.boneWeights;
            // Moves and OnFoot read foot when called, so reassigning foot below switches them to the
            // left foot.
            bool Moves(int index,float weight)=>weight>0.3f&&(index==foot||bones[index].IsChildOf(bones[foot]));
            bool OnFoot(int i){var w=weights[i];return Moves(w.boneIndex0,w.weight0)||Moves(w.boneIndex1,w.weight1)||Moves(w.boneIndex2,w.weight2)||Moves(w.boneIndex3,w.weight3);}
            // Sole search: take the vertices weighted above 0.3 to the foot bone or any of its
            // children, find their lowest mesh-space y, then average those within 0.035 of it.
            var minimum=float.PositiveInfinity;
            for(var i=0;i<vertices.Length;i++)if(OnFoot(i))minimum=Mathf.Min(minimum,vertices[i].y);
            var sum=Vector3.zero;var count=0;
            for(var i=0;i<vertices.Length;i++)if(OnFoot(i)&&vertices[i].y<=minimum+0.035f){sum+=vertices[i];count++;}
            // Treats the root bone's parent as the space the mesh vertices are in.
            Vector3 MeshToWorld(Vector3 point)=>bones[0].parent.TransformPoint(point);
            // The sole is stored in the foot bone's local space, using the bones' pose at
            // construction, so it follows the foot as it animates. With no matching vertices it
            // falls back to the bone origin.
            rightSole=count>0?bones[foot].InverseTransformPoint(MeshToWorld(sum/count)):Vector3.zero;
            // The left sole is found the same way, for every setup.
            {
                foot=anchors[2];minimum=float.PositiveInfinity;
                for(var i=0;i<vertices.Length;i++)if(OnFoot(i))minimum=Mathf.Min(minimum,vertices[i].y);
                sum=Vector3.zero;count=0;
                for(var i=0;i<vertices.Length;i++)if(OnFoot(i)&&vertices[i].y<=minimum+0.035f){sum+=vertices[i];count++;}
                leftSole=count>0?bones[foot].InverseTransformPoint(MeshToWorld(sum/count)):Vector3.zero;
            }
            swirl=new GameObject("EnergyVortex");swirl.SetActive(false);swirl.transform.SetParent(owner,false);
            swirl.AddComponent<EnergySwirl>().Style=style;
        }
        public void Apply(bool flying,bool handsBusy,bool ritual,Vector3 velocity,float speed,Transform pivot,float strength=1)
        {
            // With no CharacterBody the effect counts as alive.
            var alive=!body||body.healthComponent&&body.healthComponent.alive;
            // Hand plumes stay hidden until 0.12 s after the last frame with busy hands.
            if(handsBusy)handsResumeAt=Time.time+0.12f;
            // Slerps from straight down toward the reverse of motion. Speed 0.5 gives 0.65 of the
            // way, and from about 0.77 upward the exhaust points straight opposite the velocity.
            var direction=velocity.sqrMagnitude>0.2f?Vector3.Slerp(Vector3.down,-velocity.normalized,Mathf.Clamp01(speed*1.3f)):Vector3.down;
            for(var i=0;i<plumes.Length;i++)
                if(plumes[i])
                {
                    var visible=alive&&flying&&(i>=2||Time.time>=handsResumeAt);
                    var position=bones[anchors[i]].position;
                    // Hands sit 70% of the way toward the finger joint when it was found, or else
                    // 0.1 below the hand along the pivot's up; feet use their stored sole points.
                    if(i<2&&palms[i]>=0)position=Vector3.Lerp(position,bones[palms[i]].position,0.7f);
                    else if(i==3)position=bones[anchors[3]].TransformPoint(rightSole);
                    else if(i==2)position=bones[anchors[2]].TransformPoint(leftSole);
                    else position-=pivot.up*0.1f;
                    // Each plume starts 0.07 along the exhaust direction so it clears the limb.
                    plumes[i].Apply(position+direction*0.07f,direction,speed,visible,strength);
                }
            swirl.SetActive(alive&&ritual);
            // Identity rotation keeps the vortex upright in world space whatever the character's
            // facing.
            if(swirl.activeSelf){swirl.transform.position=body?body.corePosition:pivot.position;swirl.transform.rotation=Quaternion.identity;}
        }
        public void Hide(){foreach(var plume in plumes)if(plume)plume.Hide();if(swirl)swirl.SetActive(false);}
        public void Dispose()
        {
            foreach(var plume in plumes)if(plume)UnityEngine.Object.Destroy(plume.gameObject);
            if(swirl)UnityEngine.Object.Destroy(swirl);
        }
    }
}
