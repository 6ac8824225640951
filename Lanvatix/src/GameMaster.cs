/*
 * Builds a player avatar out of primitive shapes and drives it in one of two ways: the
 * authoritative side moves it with a CharacterController from input commands, while other
 * instances ease it toward positions they receive. Both sides swing the limbs from the speed they
 * measure each frame. Two probe components automate checks against the running GameSession.
 * CollaborationProbe waits until the session is ready, then reads numbered request files in order,
 * applies each operation and writes JSON snapshots before and after it. EngineeringProbe runs one
 * scenario chosen by command-line arguments, writes a pass/fail report and quits with exit code 0
 * or 3; it also supplies the world hash that both probes report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;

namespace Lanvatix
{
    /// <summary>
    /// On the authoritative side, Simulate moves the avatar and writes its state back into Data.
    /// Elsewhere, Receive stores a target that Update eases toward. Update animates the limbs on
    /// both sides.
    /// </summary>
    public sealed class AvatarView : MonoBehaviour
    {
        public PlayerData Data;
        public CharacterController Controller { get; private set; }
        /// <summary>
        /// Hinge transforms placed at the shoulders and hips; Update rotates them to swing the
        /// limbs.
        /// </summary>
        Transform leftArm,rightArm,leftLeg,rightLeg;
        Material shirt;
        /// <summary>
        /// materials keeps the four materials made in Initialize so OnDestroy can hand each back to
        /// owner. previous is last frame's position, used to measure speed. distance accumulates
        /// travel and sets the stride phase.
        /// </summary>
        WorldView owner;Material[] materials;Vector3 target,previous;float angle,verticalSpeed,distance;bool authoritative;
        public void Initialize(WorldView view,PlayerData data,bool server)
        {
            // Setting target and previous to the spawn point means the first Update measures zero
            // speed and has nothing to interpolate across.
            Data=data;authoritative=server;target=previous=data.position;transform.position=data.position;
            var skin=view.Material(new Color(.98f,.81f,.59f),false);shirt=view.Material(WorldView.Palette[data.color],false);
            var pants=view.Material(new Color(.17f,.23f,.35f),false);var dark=view.Material(new Color(.1f,.15f,.22f),false);
            owner=view;materials=new[]{skin,shirt,pants,dark};
            view.Primitive("Head",PrimitiveType.Sphere,new Vector3(0,1.68f,0),new Vector3(.57f,.55f,.5f),skin,transform);
            view.Primitive("Body",PrimitiveType.Sphere,new Vector3(0,1.05f,0),new Vector3(.7f,.72f,.38f),shirt,transform);
            view.Primitive("Eye",PrimitiveType.Sphere,new Vector3(-.13f,1.73f,.257f),new Vector3(.055f,.075f,.016f),dark,transform);
            view.Primitive("Eye",PrimitiveType.Sphere,new Vector3(.13f,1.73f,.257f),new Vector3(.055f,.075f,.016f),dark,transform);
            view.Primitive("Smile",PrimitiveType.Sphere,new Vector3(0,1.57f,.257f),new Vector3(.16f,.028f,.016f),dark,transform);
            leftArm=Limb(view,"Left arm",new Vector3(-.5f,1.36f,0),new Vector3(.26f,.7f,.32f),skin);rightArm=Limb(view,"Right arm",new Vector3(.5f,1.36f,0),new Vector3(.26f,.7f,.32f),skin);
            leftLeg=Limb(view,"Left leg",new Vector3(-.2f,.68f,0),new Vector3(.31f,.68f,.34f),pants);rightLeg=Limb(view,"Right leg",new Vector3(.2f,.68f,0),new Vector3(.31f,.68f,.34f),pants);
            // Only the server gets a controller, and Simulate uses it only when authoritative. A
            // height of 1.95 centred at .98 spans about 0 to 1.955, so the feet sit at the
            // transform origin.
            if(server){Controller=gameObject.AddComponent<CharacterController>();Controller.center=new Vector3(0,.98f,0);Controller.height=1.95f;Controller.radius=.36f;Controller.stepOffset=.32f;Controller.slopeLimit=50;Controller.skinWidth=.035f;}
        }
        /// <summary>
        /// The limb mesh is offset down by half its height, so its top meets the hinge. For an arm
        /// with height .7 hinged at 1.36, the centre sits .35 below the hinge and rotation swings
        /// the limb from its top.
        /// </summary>
        Transform Limb(WorldView view,string label,Vector3 pivot,Vector3 scale,Material material)
        {var hinge=new GameObject(label).transform;hinge.SetParent(transform,false);hinge.localPosition=pivot;view.Primitive(label,PrimitiveType.Sphere,new Vector3(0,-scale.y/2,0),scale,material,hinge);return hinge;}
        public void Receive(PlayerData data)
        {
            // The colour index is clamped into 0 through 7 before it indexes the palette. The yaw
            // is kept as the angle that Update slerps toward.
            Data=data;target=data.position;angle=data.yaw;if(shirt)shirt.color=WorldView.Palette[Mathf.Clamp(data.color,0,7)];
            // A gap of more than 5 units, such as after a teleport, snaps at once instead of
            // sliding visibly across the world through Update's lerp.
            if(Vector3.Distance(transform.position,target)>5)transform.position=target;
        }
        public void Simulate(InputCommand input,float dt)
        {
            if(!authoritative)return;
            var direction=Vector3.ClampMagnitude(new Vector3(input.x,0,input.z),1);
            // While grounded and falling, the speed is reset to -2 rather than left to accumulate.
            // This keeps a small downward push that holds the controller on the ground.
            if(Controller.isGrounded&&verticalSpeed<0)verticalSpeed=-2;
            // The jump check comes after the reset, so it overrides it. With 8.5 up and gravity
            // 24, the apex comes after about .35 s at a rise of 8.5²/(2·24) ≈ 1.5 units.
            if(Controller.isGrounded&&input.jump)verticalSpeed=8.5f;
            // Gravity is 24 units/s², and fall speed is capped at 35.
            verticalSpeed=Mathf.Max(verticalSpeed-24*dt,-35);
            // The direction is clamped to length 1, so diagonal input is no faster. The horizontal
            // speed is 5.5, or 8 when sprinting.
            Controller.Move((direction*(input.sprint?8:5.5f)+Vector3.up*verticalSpeed)*dt);
            // Atan2(x,z) gives a yaw where 0 faces +z. Below a magnitude of .1, the last heading
            // is kept, so releasing input does not snap the avatar's facing.
            if(direction.sqrMagnitude>.01f)transform.rotation=Quaternion.Euler(0,Mathf.Atan2(direction.x,direction.z)*Mathf.Rad2Deg,0);
            // Writing back means Data carries the simulated position and yaw for whatever reads it
            // from the server.
            Data.position=transform.position;Data.yaw=transform.eulerAngles.y;
        }

        public void Teleport(Vector3 position)
        {
            // The controller is disabled around the move because an enabled CharacterController
            // can override a direct position write. Clearing verticalSpeed stops an old fall speed
            // from carrying over.
            if(Controller)Controller.enabled=false;
            transform.position=position;Data.position=target=position;verticalSpeed=0;
            if(Controller)Controller.enabled=true;
        }
        void Update()
        {
            // Smoothing uses the factor 1-e^(-k·dt), so it is independent of frame rate. At 60 fps
            // and k=18, each frame closes about 26% of the gap.
            if(!authoritative){transform.position=Vector3.Lerp(transform.position,target,1-Mathf.Exp(-18*Time.deltaTime));transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.Euler(0,angle,0),1-Mathf.Exp(-16*Time.deltaTime));}
            // Speed comes from actual displacement, so it works for both simulated and
            // interpolated avatars. The delta time is floored at .001 to avoid dividing by zero.
            var speed=Vector3.Distance(transform.position,previous)/Mathf.Max(Time.deltaTime,.001f);previous=transform.position;
            // The phase advances with distance, capped at 10 units/s. A full swing takes about
            // 2π/7 ≈ .9 units. The amplitude is speed×7 degrees, capped at 35, which is reached at
            // 5 units/s.
            distance+=Mathf.Min(speed,10)*Time.deltaTime;var stride=Mathf.Sin(distance*7)*Mathf.Min(speed*7,35);
            // Each arm moves with the opposite leg, giving a cross-limb gait.
            leftArm.localRotation=rightLeg.localRotation=Quaternion.Euler(stride,0,0);
            rightArm.localRotation=leftLeg.localRotation=Quaternion.Euler(-stride,0,0);
        }
        /// <summary>
        /// The owner check covers a destroyed view, and the null check covers an avatar whose
        /// Initialize never ran.
        /// </summary>
        void OnDestroy(){if(owner&&materials!=null)foreach(var material in materials)owner.ReleaseMaterial(material);}
    }

    /// <summary>
    /// An outside process drives this component through files that share a path prefix. For each N
    /// it writes request-N. The probe writes sent-N before applying the request and reply-N after
    /// the request's wait.
    /// </summary>
    public sealed class CollaborationProbe:MonoBehaviour
    {
        GameSession session;string output;
        /// <summary>
        /// Counts failed read attempts across all requests; every snapshot reports it.
        /// </summary>
        int requestReadRetries;
        /// <summary>
        /// operation selects the case. build is used only by "build", and allowed only by
        /// "permission". wait delays the reply and is clamped to 0–3 seconds.
        /// </summary>
        [Serializable]public sealed class Request{public string operation;public BuildCommand build;public bool allowed;public float wait=.5f;}
        [Serializable]public sealed class Response
        {
            public bool connected;public bool host;public bool canBuild;public bool valid;public string status;public string hash;public string utc;
            public WorldData world;public int requestReadRetries;
        }
        Response Snapshot()
        {
            // The hash is EngineeringProbe.Hash over the world's JSON. utc uses the round-trip "O"
            // format.
            return new Response{connected=session.Connected,host=session.IsServer,canBuild=session.CanBuild,valid=WorldRules.Validate(session.World,out _),
                status=session.Status,hash=EngineeringProbe.Hash(session.World),world=session.World,utc=DateTime.UtcNow.ToString("O"),
                requestReadRetries=requestReadRetries};
        }
        /// <summary>
        /// Writing to .tmp and then moving it over the target means a reader never finds a
        /// half-written JSON file at the final path.
        /// </summary>
        void Write(string path,Response value){File.WriteAllText(path+".tmp",JsonUtility.ToJson(value,true));File.Move(path+".tmp",path,true);}
        IEnumerator Start()
        {
            session=GameApp.Instance.Session;
            // output is a path prefix, not a file; every file name is built by appending a suffix
            // to it.
            output=GameApp.Arg("--report",Path.Combine(Application.persistentDataPath,"collaboration"));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
            float deadline=Time.realtimeSinceStartup+25;
            // The session is ready when it is connected and has a local avatar. Clients must also
            // have at least one full world, while the host does not wait for one. Readiness has 25
            // seconds before the probe exits with code 3.
            while(!session.Connected||session.LocalAvatar==null||(!session.IsServer&&session.ReceivedWorlds==0))
            {if(Time.realtimeSinceStartup>deadline){Debug.LogError("LANVATIX_COLLAB_JOIN_TIMEOUT");Application.Quit(3);yield break;}yield return null;}
            Write(output+".ready.json",Snapshot());
            // Requests must arrive numbered from 1 in sequence, and at most 300 are handled.
            // Running past the last one quits with code 3.
            for(int processed=1;processed<=300;processed++)
            {
                string request=output+".request-"+processed+".json";
                // The wait for the next request has no time limit while connected; a disconnect
                // exits with code 3.
                while(!File.Exists(request)){if(!session.Connected){Application.Quit(3);yield break;}yield return null;}
                float readDeadline=Time.realtimeSinceStartup+3;string raw;
                // A failed read is retried every frame for up to 3 seconds, and each failure is
                // counted.
                while(!ProbeFiles.TryRead(request,out raw))
                {requestReadRetries++;if(Time.realtimeSinceStartup>readDeadline){Debug.LogError("LANVATIX_COLLAB_REQUEST_READ_TIMEOUT "+request);Application.Quit(3);yield break;}yield return null;}
                var command=JsonUtility.FromJson<Request>(raw);
                // The sent snapshot is taken before the operation, so it and the reply bracket the
                // operation's effect.
                Write(output+".sent-"+processed+".json",Snapshot());
                switch(command.operation)
                {
                    case "build":session.SubmitBuild(command.build);break;
                    // The toggle is called only when guestsCanBuild differs from the requested
                    // value, so repeating the same value changes nothing.
                    case "permission":if(session.World.guestsCanBuild!=command.allowed)session.ToggleBuildPermission();break;
                    case "save":session.Save();break;
                    case "load":session.Load();break;
                    // finish replies immediately, without the wait, and exits with 0.
                    case "finish":Write(output+".reply-"+processed+".json",Snapshot());Application.Quit(0);yield break;
                    // sample applies nothing; it only yields the snapshot pair.
                    case "sample":break;
                    default:Debug.LogError("LANVATIX_COLLAB_INVALID_OPERATION");Application.Quit(3);yield break;
                }
                // A wait of zero or less skips the delay; a wait of 10 becomes 3 seconds.
                if(command.wait>0)yield return new WaitForSecondsRealtime(Mathf.Clamp(command.wait,0,3));
                Write(output+".reply-"+processed+".json",Snapshot());
            }
            Application.Quit(3);
        }
    }

    /// <summary>
    /// Without --scenario, only metrics and client input load run, and the probe never finishes or
    /// quits on its own.
    /// </summary>
    public sealed class EngineeringProbe : MonoBehaviour
    {
        GameSession session;string output,scenario;bool inputLoad;double nextInput;int inputsSent,initialRevision;
        /// <summary>
        /// Gives a lowercase hex SHA-256, 64 characters, of the UTF-8 JsonUtility serialization, so
        /// equal serialized worlds give equal hashes.
        /// </summary>
        public static string Hash(WorldData world)
        {using var digest=SHA256.Create();return BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(JsonUtility.ToJson(world)))).Replace("-","").ToLowerInvariant();}
        void Start()
        {
            session=GameApp.Instance.Session;scenario=GameApp.Arg("--scenario","");inputLoad=GameApp.HasArg("--input-load");
            output=GameApp.Arg("--report",Path.Combine(Application.persistentDataPath,"engineering.json"));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
            // The first metrics snapshot comes after 1 second, then one every second, written to
            // the --metrics path or to the report path plus ".metrics.json".
            if(GameApp.HasArg("--metrics"))InvokeRepeating(nameof(Metrics),1,1);
            if(scenario!="")StartCoroutine(Run());
        }
        [Serializable]public sealed class Report
        {
            public bool passed;public string scenario,detail,hash;public int players,parts,revision,initialRevision,worlds,deltas,created,removed,materials,rejectedMessages,throttledMessages,inputsSent;
            public long worldBytes,deltaBytes,fullEquivalentBytes,managedBytes,acceptedMessages;
        }
        /// <summary>
        /// passed, detail and initialRevision stay at their defaults here; Finish fills them in.
        /// </summary>
        Report Snapshot()
        {
            return new Report{scenario=scenario,players=session.Avatars.Count,parts=session.World.blocks.Count,
                revision=session.World.revision,hash=Hash(session.World),worlds=session.ReceivedWorlds,deltas=session.ReceivedDeltas,
                created=session.View.CreatedBlocks,removed=session.View.RemovedBlocks,materials=session.View.OwnedMaterialCount,
                worldBytes=session.WorldBytesSent,deltaBytes=session.DeltaBytesSent,fullEquivalentBytes=session.FullWorldEquivalentBytes,
                managedBytes=GC.GetTotalMemory(false),rejectedMessages=session.RejectedMessages,throttledMessages=session.ThrottledMessages,
                inputsSent=inputsSent,acceptedMessages=session.AcceptedMessages};
        }
        void Update()
        {
            // Client-only load: empty inputs at about 30 per second.
            if(!inputLoad||!session.Connected||session.IsServer||Time.realtimeSinceStartupAsDouble<nextInput)return;
            // Scheduling from the current time means a stalled frame sends one input, not a burst
            // to catch up.
            nextInput=Time.realtimeSinceStartupAsDouble+1.0/30.0;
            session.SubmitInput(new InputCommand());inputsSent++;
        }
        /// <summary>
        /// The directory is created on every write because the metrics path can differ from the
        /// report path.
        /// </summary>
        void Write(string path,Report report){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));File.WriteAllText(path,JsonUtility.ToJson(report,true));}
        void Metrics(){Write(GameApp.Arg("--metrics",output+".metrics.json"),Snapshot());}
        void Finish(bool passed,string detail)
        {
            var report=Snapshot();report.passed=passed;report.detail=detail;report.initialRevision=initialRevision;
            Write(output,report);Debug.Log("LANVATIX_ENGINEERING "+(passed?"PASS ":"FAIL ")+scenario+" "+detail);Application.Quit(passed?0:3);
        }
        IEnumerator Run()
        {
            // lifecycle runs before the connection wait because it uses only the view.
            if(scenario=="lifecycle"){yield return Lifecycle();yield break;}
            float deadline=Time.realtimeSinceStartup+30;
            while(!session.Connected||session.LocalAvatar==null||(!session.IsServer&&session.ReceivedWorlds==0))
            {if(Time.realtimeSinceStartup>deadline){Finish(false,"Connection/snapshot timeout");yield break;}yield return null;}
            // The .ready file holds the starting revision so the outside coordinator knows this
            // instance can begin.
            initialRevision=session.World.revision;File.WriteAllText(output+".ready",initialRevision.ToString());
            if(scenario=="writer"){yield return Writer();yield break;}
            if(scenario=="reconnect"){yield return Reconnect();yield break;}
            if(scenario=="capacity"){yield return Capacity();yield break;}
            if(scenario=="jump-loss"){yield return JumpLoss();yield break;}
            if(scenario=="snapshot")
            {
                // Passes when both the world and the rendered count equal --expect-blocks (default
                // 0) and the world validates.
                yield return new WaitForSeconds(1);int expected=int.Parse(GameApp.Arg("--expect-blocks","0"));
                Finish(session.World.blocks.Count==expected&&WorldRules.Validate(session.World,out _)&&session.View.RenderedCount==expected,"Snapshot count="+session.World.blocks.Count);yield break;
            }
            // The default soak runs until a chat line reads SOAK_DONE, which Writer sends, or
            // until --run-seconds (default 180) pass.
            bool injected=false;deadline=Time.realtimeSinceStartup+float.Parse(GameApp.Arg("--run-seconds","180"),CultureInfo.InvariantCulture);
            while(!session.Chat.Any(c=>c.text=="SOAK_DONE"))
            {
                // The local revision is decremented once after two deltas arrive. The pass check
                // then requires at least two full worlds received.
                if(scenario=="resync"&&!injected&&session.ReceivedDeltas>=2){session.World.revision--;injected=true;}
                if(!session.Connected||Time.realtimeSinceStartup>deadline){Finish(false,"Disconnected or completion timeout");yield break;}
                yield return null;
            }
            yield return new WaitForSeconds(1);
            // After a one-second settle, the rendered count must match the block count.
            bool ok=session.View.RenderedCount==session.World.blocks.Count&&WorldRules.Validate(session.World,out _);
            // For any scenario other than resync, this condition is true.
            bool resync=scenario!="resync"||(injected&&session.ReceivedWorlds>=2);Finish(ok&&resync,"Observer converged; resync="+resync);
        }
        IEnumerator Writer()
        {
            yield return new WaitForSeconds(2);int initial=session.World.blocks.Count;int revision=session.World.revision;
            // Unparsable input falls back to 3 cycles, and parsed values are clamped to 1–30.
            int cycles=int.TryParse(GameApp.Arg("--cycles","3"),out int requested)?Mathf.Clamp(requested,1,30):3;
            for(int cycle=0;cycle<cycles;cycle++)
            {
                // Blocks alternate between x 4 and 5 while z steps from -16 to -7, and kind and
                // colour cycle through their counts. Every placement must raise the revision by
                // exactly one.
                for(int i=0;i<20;i++)
                {int before=session.World.revision;session.SubmitBuild(new BuildCommand{action="place",block=new BlockData{x=4+i%2,z=-16+i/2,y=0,kind=i%WorldRules.KindCount,color=i%WorldRules.ColorCount}});yield return AwaitRevision(before);if(session.World.revision!=before+1){Finish(false,"Placement failed at "+cycle+"/"+i+" "+session.Status);yield break;}}
                // Twenty undos follow, and each must also raise the revision by one rather than
                // lower it.
                for(int i=0;i<20;i++)
                {int before=session.World.revision;session.SubmitBuild(new BuildCommand{action="undo"});yield return AwaitRevision(before);if(session.World.revision!=before+1){Finish(false,"Undo failed: "+session.Status);yield break;}}
            }
            session.SubmitChat("SOAK_DONE");
            yield return new WaitForSeconds(2);
            // Each cycle is 40 edits, so 3 cycles need revision +120, 120 received deltas and the
            // original block count.
            bool ok=session.World.blocks.Count==initial&&session.World.revision==revision+cycles*40&&session.ReceivedDeltas==cycles*40;
            Finish(ok,"Completed "+(cycles*40)+" authoritative edits");
        }
        IEnumerator JumpLoss()
        {
            yield return new WaitForSeconds(.5f);
            // One jump input is followed by 3 seconds of empty inputs at about 30 Hz. A takeoff
            // counts when y passes start+.3 and re-arms only below start+.1, so one jump counts
            // once. Passing needs one takeoff, a rise between 1 and 1.8, and landing within .12.
            float start=session.LocalAvatar.Data.position.y,peak=start;float deadline=Time.realtimeSinceStartup+3;int takeoffs=0;bool above=false;
            session.SubmitInput(new InputCommand{jump=true});
            while(Time.realtimeSinceStartup<deadline)
            {
                yield return new WaitForSecondsRealtime(1f/30);float y=session.LocalAvatar.Data.position.y;peak=Mathf.Max(peak,y);
                if(y>start+.3f&&!above){takeoffs++;above=true;}if(y<start+.1f)above=false;session.SubmitInput(new InputCommand());
            }
            float end=session.LocalAvatar.Data.position.y;
            Finish(takeoffs==1&&peak-start>1&&peak-start<1.8f&&Mathf.Abs(end-start)<.12f,"Jump packet loss: takeoffs="+takeoffs+", rise="+(peak-start).ToString("F3")+", landing error="+Mathf.Abs(end-start).ToString("F3"));
        }
        /// <summary>
        /// Always waits .2 s, then waits until the revision differs from the given value or 5 s
        /// pass. It does not fail by itself; callers check the revision afterward.
        /// </summary>
        IEnumerator AwaitRevision(int revision)
        {
            yield return new WaitForSeconds(.2f);
            float deadline=Time.realtimeSinceStartup+5;
            while(session.World.revision==revision&&Time.realtimeSinceStartup<deadline)yield return null;
        }
        /// <summary>
        /// Sorting by id and joining each block's JSON gives a string that compares content
        /// regardless of list order.
        /// </summary>
        string Contents(){return string.Join("|",session.World.blocks.OrderBy(b=>b.id).Select(b=>JsonUtility.ToJson(b)));}
        IEnumerator Capacity()
        {
            if(session.World.blocks.Count!=WorldRules.MaxBlocks){Finish(false,"Expected a full 768-part world");yield break;}
            int revision=session.World.revision,nextId=session.World.nextId;string contents=Contents();
            var placement=new BuildCommand{action="place",block=new BlockData{x=4,z=-12,y=0,kind=11,color=2}};
            session.SubmitBuild(placement);yield return new WaitForSeconds(1);
            // A rejection must leave the revision and block count unchanged and set a status
            // containing "limit".
            if(session.World.revision!=revision||session.World.blocks.Count!=WorldRules.MaxBlocks||!session.Status.Contains("limit")){Finish(false,"Full-world placement was not explicitly rejected");yield break;}
            // The block nearest the local avatar is deleted to free one slot.
            var removal=session.World.blocks.OrderBy(b=>Vector3.Distance(b.Position,session.LocalAvatar.Data.position)).First();
            session.SubmitBuild(new BuildCommand{action="delete",id=removal.id});yield return AwaitRevision(revision);
            if(session.World.revision!=revision+1||session.World.blocks.Count!=WorldRules.MaxBlocks-1){Finish(false,"Could not free capacity");yield break;}
            session.SubmitBuild(placement);yield return AwaitRevision(revision+1);
            if(session.World.revision!=revision+2||session.World.blocks.Count!=WorldRules.MaxBlocks){Finish(false,"Freed capacity could not be reused");yield break;}
            // The first undo reverses the placement and the second restores the deletion. The
            // check needs revision +4, nextId advanced by exactly one, and identical contents,
            // including the restored block's original id.
            session.SubmitBuild(new BuildCommand{action="undo"});yield return AwaitRevision(revision+2);
            session.SubmitBuild(new BuildCommand{action="undo"});yield return AwaitRevision(revision+3);
            bool ok=session.World.revision==revision+4&&session.World.nextId==nextId+1&&session.World.blocks.Count==WorldRules.MaxBlocks&&Contents()==contents;
            Finish(ok,"Rejected part 769; delete/place/two undos restored all 768 original parts");
        }
        IEnumerator Reconnect()
        {
            // The world hash and owned material count form the baseline. The port defaults to
            // 17778.
            string expected=Hash(session.World);int materials=session.View.OwnedMaterialCount;ushort port=ushort.Parse(GameApp.Arg("--port","17778"));
            for(int i=0;i<12;i++)
            {
                // Twelve leave and rejoin cycles run. Each must reconnect within 10 s, receive a
                // world, match the hash after .2 s and keep the same material count.
                session.Leave();yield return new WaitForSeconds(.4f);
                if(!session.Join(GameApp.Arg("--connect","127.0.0.1"),port)){Finish(false,"Reconnect refused");yield break;}
                float deadline=Time.realtimeSinceStartup+10;
                while(!session.Connected||session.LocalAvatar==null||session.ReceivedWorlds==0){if(Time.realtimeSinceStartup>deadline){Finish(false,"Reconnect timeout");yield break;}yield return null;}
                yield return new WaitForSeconds(.2f);if(Hash(session.World)!=expected){Finish(false,"Reconnect world mismatch");yield break;}
                if(session.View.OwnedMaterialCount!=materials){Finish(false,"Materials grew across reconnects");yield break;}
            }
            Finish(true,"12 reconnects; stable world hash and material ownership");
        }
        IEnumerator Lifecycle()
        {
            // The baseline is taken after template 0 has had one frame. The native count covers
            // every loaded Material.
            var view=session.View;view.SetTemplate(0);yield return null;int baseline=view.OwnedMaterialCount;
            int nativeBaseline=Resources.FindObjectsOfTypeAll<Material>().Length;
            for(int i=0;i<60;i++)
            {
                // Three switches per cycle, each given a frame, make 180 switches over 60 cycles.
                view.SetTemplate(1);yield return null;view.SetTemplate(2);yield return null;view.SetTemplate(0);yield return null;
                // The avatar is created as non-server, so it gets no controller. Destroy is
                // deferred, so two frames pass before the check to let OnDestroy release its
                // materials.
                var avatar=new GameObject("Lifecycle avatar");avatar.AddComponent<AvatarView>().Initialize(view,new PlayerData{name="Test",color=i%WorldRules.ColorCount},false);
                Destroy(avatar);yield return null;yield return null;
                if(view.OwnedMaterialCount!=baseline){Finish(false,"Material ownership grew on cycle "+i);yield break;}
                // The native count may fall but must never rise above the baseline.
                if(Resources.FindObjectsOfTypeAll<Material>().Length>nativeBaseline){Finish(false,"Native material count grew on cycle "+i);yield break;}
            }
            Finish(true,"180 template switches and 60 avatar lifetimes; owned/native materials stable at "+baseline+"/"+nativeBaseline);
        }
    }
}
