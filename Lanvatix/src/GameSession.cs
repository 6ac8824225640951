/*
 * Runs one networked building session on Unity Netcode named messages, either as host or dedicated
 * server (Host) or as a client (Join). Clients send input, build, profile and chat requests to the
 * server, which checks them against per-peer rate gates and then changes the one authoritative
 * WorldData. The server sends back full worlds, deltas, chat and notices. It also simulates every
 * avatar in FixedUpdate and streams a roster snapshot from LateUpdate. Initialize must run first
 * because it creates the transport and manager that the other methods use. ClearSession resets all
 * session state on start, leave and disconnect, and a dirty flag drives the 30-second autosave and
 * the save before exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Lanvatix
{
    public sealed class GameSession : MonoBehaviour
    {
        /// <summary>
        /// Sent as the connection payload and compared as UTF-8 text in Approve, so a client with
        /// any other value is refused.
        /// </summary>
        const string Protocol="lanvatix-2";
        public const ushort DefaultPort=17777;
        /// <summary>
        /// Host, Load, an incoming nv.world and ClearSession each replace this object, while deltas
        /// and HandleBuild change it in place.
        /// </summary>
        public WorldData World{get;private set;}=new WorldData();
        /// <summary>
        /// Keyed by Netcode client id. AddPlayer fills it on the server and ApplyRoster fills it on
        /// clients.
        /// </summary>
        public readonly Dictionary<ulong,AvatarView> Avatars=new();
        /// <summary>
        /// AddChat keeps at most 40 lines and drops the oldest first.
        /// </summary>
        public readonly List<ChatLine> Chat=new();
        public string Status { get; private set; }="Ready to create.";
        public string PlayerName="Builder";
        public int AvatarColor;
        public string SaveDirectory;
        NetworkManager manager;
        UnityTransport transport;
        /// <summary>
        /// Server-side state for each connection. ServerMessage accepts a client message only if
        /// its sender has an entry here.
        /// </summary>
        readonly Dictionary<ulong,Peer> peers=new();
        /// <summary>
        /// Shared gate on the client side that throttles full-world requests made after a delta
        /// fails to apply.
        /// </summary>
        readonly RateGate resync=new RateGate(2);
        readonly RoomAdmission admission=new RoomAdmission();
        /// <summary>
        /// Realtime deadlines for the next roster broadcast and the next autosave.
        /// </summary>
        double nextSnapshot,nextSave;
        /// <summary>
        /// dirty marks unsaved server changes. stopped keeps OnApplicationQuit from saving twice.
        /// leaving picks the disconnect text. measure turns on full-world byte estimates.
        /// </summary>
        bool dirty,stopped,leaving,measure;
        /// <summary>
        /// Advanced once per jump press, so the server can spot a new jump even though input
        /// travels unreliably.
        /// </summary>
        uint localJumpSequence;
        public WorldView View{get;private set;}
        public bool Active=>manager!=null&&manager.IsListening;
        public bool IsServer=>manager!=null&&manager.IsServer;
        public bool Connected=>manager!=null&&manager.IsConnectedClient;
        public ulong LocalId=>manager==null?0:manager.LocalClientId;
        public AvatarView LocalAvatar=>Avatars.TryGetValue(LocalId,out var avatar)?avatar:null;
        /// <summary>
        /// Template 1 never allows building, which matches the refusal in HandleBuild.
        /// </summary>
        public bool CanBuild=>Connected&&(IsServer||World.guestsCanBuild)&&World.template!=1;
        /// <summary>
        /// Each template has its own save file in SaveDirectory.
        /// </summary>
        public string SavePath=>Path.Combine(SaveDirectory,"world-"+World.template+".json");
        public int ReceivedSnapshots{get;private set;}
        public int ReceivedWorlds{get;private set;}
        public int ReceivedDeltas{get;private set;}
        public int RejectedMessages{get;private set;}
        public int ThrottledMessages{get;private set;}
        public long AcceptedMessages{get;private set;}
        public long WorldBytesSent{get;private set;}
        public long DeltaBytesSent{get;private set;}
        public long FullWorldEquivalentBytes{get;private set;}
        public event Action WorldChanged,SessionCleared;
        public event Action ExitBlocked;

        /// <summary>
        /// Per-client server state: spawn slot, the latest accepted input, separate rate gates for
        /// each kind of message, and an undo stack of inverse commands.
        /// </summary>
        sealed class Peer
        {
            public int spawnSlot;
            public uint lastJumpSequence;
            /// <summary>
            /// FixedUpdate resets input that is older than 0.35 s, so an avatar stops when its
            /// input stops arriving.
            /// </summary>
            public double lastInput;
            public readonly MessageBudget messages=new MessageBudget();
            public InputCommand input=new InputCommand();
            public RateGate movement=new RateGate(0.015);
            public RateGate action=new RateGate(0.1);
            public RateGate chat=new RateGate(1.2);
            public RateGate profile=new RateGate(1);
            /// <summary>
            /// Holds inverse commands: a placed block pushes a delete by id, and a deleted block
            /// pushes a restore with a copy of the block.
            /// </summary>
            public Stack<BuildCommand> undo=new Stack<BuildCommand>();
            public RateGate snapshot=new RateGate(2);
        }

        public void Initialize(WorldView view)
        {
            View=view;SaveDirectory=Application.persistentDataPath;
            measure=GameApp.HasArg("--metrics");
            // The object is created inactive so that the transport and manager get their settings
            // before Unity runs their Awake and OnEnable on activation.
            var go=new GameObject("Unity Netcode + Transport");
            go.SetActive(false);
            transport=go.AddComponent<UnityTransport>();
            transport.MaxPacketQueueSize=512;
            transport.DisconnectTimeoutMS=10000;
            manager=go.AddComponent<NetworkManager>();
            // Approval is on so every client passes through Approve. The world reaches clients
            // through named messages, not scenes.
            manager.NetworkConfig=new NetworkConfig{NetworkTransport=transport,EnableSceneManagement=false,ConnectionApproval=true,TickRate=30,ProtocolVersion=2,ClientConnectionBufferTimeout=10};
            go.SetActive(true);
            manager.ConnectionApprovalCallback=Approve;
            manager.OnClientConnectedCallback+=OnConnected;
            manager.OnClientDisconnectCallback+=OnDisconnected;
            manager.OnTransportFailure+=()=>{Status="Transport failed. Check address and UDP port.";ClearSession();};
            // Returning false from wantsToQuit cancels the quit, so a failed save keeps the
            // application open.
            Application.wantsToQuit+=SaveBeforeExit;
            View.Apply(World);
        }

        /// <summary>
        /// Returns false if a session is already running or shutting down. The template is clamped
        /// to 0..2, and a stored world for that template is loaded with repair. Any load exception
        /// aborts hosting before the network starts.
        /// </summary>
        public bool Host(int template,ushort port=DefaultPort,bool dedicated=false)
        {
            if(Active||manager.ShutdownInProgress)return false;
            leaving=false;
            ClearSession();
            World=new WorldData{template=Mathf.Clamp(template,0,2),name=TemplateName(Mathf.Clamp(template,0,2))};
            var recovered="";
            try{if(WorldStore.HasStoredWorld(SavePath))World=WorldStore.LoadRecovering(SavePath,World.template,out recovered);}
            catch(Exception exception){Status="Cannot host: "+exception.Message;Debug.LogWarning("LANVATIX_SAVE_BLOCKED "+Status);return false;}
            View.ClearBlocks();View.Apply(World);
            transport.SetConnectionData("127.0.0.1",port,"0.0.0.0");
            manager.NetworkConfig.ConnectionData=System.Text.Encoding.UTF8.GetBytes(Protocol);
            // A dedicated server uses StartServer and has no local player, so no avatar is added
            // for it below.
            if(!(dedicated?manager.StartServer():manager.StartHost())){Status="Could not start. Is the UDP port already in use?";return false;}
            // Handlers are registered only after a successful start, so a failed start leaves none
            // registered.
            RegisterMessages();
            if(!dedicated&&!Avatars.ContainsKey(LocalId))AddPlayer(LocalId);
            // The first autosave check comes 30 s after hosting.
            nextSave=Time.realtimeSinceStartupAsDouble+30;
            Status=dedicated?"Dedicated server ready on UDP "+port:"Hosting on UDP "+port;
            if(recovered.Length>0)
            {
                Status+=". "+recovered;
                Debug.LogWarning("LANVATIX_SAVE_RECOVERED "+recovered);
            }
            Debug.Log("LANVATIX_SERVER_READY port="+port+" template="+World.template);
            return true;
        }

        /// <summary>
        /// Rejects blank addresses and addresses longer than 253 characters, then trims the address
        /// before it reaches the transport.
        /// </summary>
        public bool Join(string address,ushort port=DefaultPort)
        {
            if(Active||manager.ShutdownInProgress)return false;
            if(string.IsNullOrWhiteSpace(address)||address.Length>253){Status="Enter a valid server address.";return false;}
            leaving=false;
            ClearSession();View.ClearBlocks();
            manager.NetworkConfig.ConnectionData=System.Text.Encoding.UTF8.GetBytes(Protocol);
            try
            {
                transport.SetConnectionData(address.Trim(),port);
                if(!manager.StartClient()){Status="Connection could not start.";return false;}
                RegisterMessages();
                Status="Connecting to "+address+":"+port+"...";
                return true;
            }
            catch(Exception e){Status="Connection failed: "+e.Message;manager.Shutdown();return false;}
        }

        void Approve(NetworkManager.ConnectionApprovalRequest request,NetworkManager.ConnectionApprovalResponse response)
        {
            // The payload must be under 64 bytes before it is decoded at all.
            var protocolOk=request.Payload!=null&&request.Payload.Length<64&&System.Text.Encoding.UTF8.GetString(request.Payload)==Protocol;
            // A slot is reserved only when the protocol matches. OnConnected or OnDisconnected
            // releases the reservation.
            response.Approved=protocolOk&&admission.Reserve(request.ClientNetworkId,manager.ConnectedClientsIds.Count);
            response.CreatePlayerObject=false;
            response.Pending=false;
            // OnDisconnected on the client compares against these reason strings, so both places
            // must use the same text.
            response.Reason=response.Approved?"":protocolOk?"Room full (16 players).":"Incompatible client version.";
        }

        /// <summary>
        /// Channels sent from client to server go through ServerMessage. Handlers for
        /// server-to-client channels ignore messages when this instance is the server or when the
        /// sender is not client 0.
        /// </summary>
        void RegisterMessages()
        {
            var messages=manager.CustomMessagingManager;
            messages.RegisterNamedMessageHandler("nv.input",(id,r)=>ServerMessage<InputCommand>(id,r,HandleInput));
            messages.RegisterNamedMessageHandler("nv.build",(id,r)=>ServerMessage<BuildCommand>(id,r,HandleBuild));
            messages.RegisterNamedMessageHandler("nv.profile",(id,r)=>ServerMessage<ProfileCommand>(id,r,HandleProfile));
            messages.RegisterNamedMessageHandler("nv.chat.request",(id,r)=>ServerMessage<ChatLine>(id,r,HandleChat));
            // The server answers a world request only within that peer's snapshot gate.
            messages.RegisterNamedMessageHandler("nv.world.request",(id,_)=>{if(IsServer&&peers.TryGetValue(id,out var peer)&&peer.snapshot.Allow(Time.realtimeSinceStartupAsDouble))Send("nv.world",id,World);});
            // An incoming world is capped at the save-file size and must pass validation before it
            // replaces the local copy and triggers a full redraw.
            messages.RegisterNamedMessageHandler("nv.world",(id,r)=>{if(IsServer||id!=0)return;var next=Read<WorldData>(r,WorldStore.MaxFileBytes);if(!WorldRules.Validate(next,out _))return;World=next;ReceivedWorlds++;View.ClearBlocks();View.Apply(World);WorldChanged?.Invoke();});
            // If a delta does not apply to the local world, the client asks for the full world,
            // and the resync gate throttles those requests.
            messages.RegisterNamedMessageHandler("nv.delta",(id,r)=>{if(IsServer||id!=0)return;var delta=Read<WorldDelta>(r,4096);if(!WorldRules.ApplyDelta(World,delta)){if(resync.Allow(Time.realtimeSinceStartupAsDouble))Send("nv.world.request",0,new Notice());return;}ReceivedDeltas++;View.ApplyDelta(delta);WorldChanged?.Invoke();});
            messages.RegisterNamedMessageHandler("nv.roster2",(id,r)=>{if(IsServer||id!=0)return;var roster=RosterCodec.Read(r);if(roster!=null)ApplyRoster(roster);});
            messages.RegisterNamedMessageHandler("nv.chat",(id,r)=>{if(IsServer||id!=0)return;var line=Read<ChatLine>(r,2048);if(line!=null)AddChat(line);});
            messages.RegisterNamedMessageHandler("nv.notice",(id,r)=>{if(IsServer||id!=0)return;var n=Read<Notice>(r,2048);if(n!=null)Status=n.text;});
        }

        T Read<T>(FastBufferReader reader,int max)where T:class
        {
            return MessageCodec.Read<T>(reader,max);
        }

        /// <summary>
        /// Checks run in this order: known peer, message budget, then decoding with a 4096-byte
        /// cap. A throttled message is counted and dropped without being decoded.
        /// </summary>
        void ServerMessage<T>(ulong id,FastBufferReader reader,Action<ulong,T> action)where T:class
        {
            if(!IsServer||!peers.TryGetValue(id,out var peer))return;
            if(!peer.messages.Allow(Time.realtimeSinceStartupAsDouble)){ThrottledMessages++;return;}
            var typed=Read<T>(reader,4096);if(typed==null){RejectedMessages++;return;}
            AcceptedMessages++;action(id,typed);
        }

        /// <summary>
        /// Serializes to JSON and writes it as two-byte characters. The buffer of json.Length*2+16
        /// leaves room for the length header, so a 100-character JSON gets a 216-byte buffer.
        /// </summary>
        void Send<T>(string channel,ulong id,T data,NetworkDelivery delivery=NetworkDelivery.ReliableFragmentedSequenced)
        {
            if(!Active||manager.CustomMessagingManager==null)return;
            var json=JsonUtility.ToJson(data);
            using var writer=new FastBufferWriter(json.Length*2+16,Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(json,false);
            if(channel=="nv.world")WorldBytesSent+=writer.Length;
            if(channel=="nv.delta")DeltaBytesSent+=writer.Length;
            manager.CustomMessagingManager.SendNamedMessage(channel,id,writer,delivery);
        }

        /// <summary>
        /// Skips the server's own id because the server has already applied the change locally.
        /// </summary>
        void Broadcast<T>(string channel,T data){foreach(var id in manager.ConnectedClientsIds)if(id!=NetworkManager.ServerClientId)Send(channel,id,data);}

        /// <summary>
        /// Runs on both sides. The server adds the avatar and sends the world to each remote
        /// client. A client that sees its own id sends its stored name and color.
        /// </summary>
        void OnConnected(ulong id)
        {
            admission.Release(id);
            if(IsServer){AddPlayer(id);if(id!=0)Send("nv.world",id,World);}            
            if(id==LocalId&&!IsServer){Send("nv.profile",0,new ProfileCommand{name=PlayerName,color=AvatarColor});Status="Connected. Welcome to the world.";}
        }

        /// <summary>
        /// Takes the lowest spawn slot that no peer holds; with peers in slots 0 and 2, the new
        /// player gets slot 1. A remote player is named "Builder &lt;id&gt;" with color id %
        /// ColorCount until its profile arrives.
        /// </summary>
        void AddPlayer(ulong id)
        {
            if(Avatars.ContainsKey(id))return;
            int slot=Enumerable.Range(0,RoomAdmission.Capacity).First(x=>!peers.Values.Any(p=>p.spawnSlot==x));
            peers[id]=new Peer{spawnSlot=slot};
            var data=new PlayerData{id=id,name=id==LocalId?Clean(PlayerName,20,"Builder"):"Builder "+id,position=WorldView.Checkpoints[0]+RoomAdmission.SpawnOffset(slot),color=id==LocalId?AvatarColor:(int)(id%WorldRules.ColorCount)};
            var go=new GameObject("Player "+id);go.transform.SetParent(transform);
            var avatar=go.AddComponent<AvatarView>();avatar.Initialize(View,data,true);Avatars.Add(id,avatar);
            Debug.Log("LANVATIX_PLAYER_JOIN id="+id);
        }

        /// <summary>
        /// Runs on both sides. When a client loses its own connection, it keeps the two known
        /// approval reasons word for word and shows a generic message for any other cause.
        /// </summary>
        void OnDisconnected(ulong id)
        {
            admission.Release(id);
            peers.Remove(id);
            if(Avatars.TryGetValue(id,out var avatar)){Destroy(avatar.gameObject);Avatars.Remove(id);}            
            if(!IsServer&&id==LocalId){var reason=manager.DisconnectReason;if(!string.IsNullOrEmpty(reason))Debug.Log("LANVATIX_DISCONNECT "+reason);Status=leaving?"Disconnected. Your next world is waiting.":(reason=="Room full (16 players)."||reason=="Incompatible client version.")?reason:"Connection lost. Check the server address and UDP port, then join again.";ClearSession();}
        }

        /// <summary>
        /// The roster is the full list of players. A roster larger than Capacity is dropped whole.
        /// An entry with a color out of range is skipped, so an avatar already shown with that id
        /// is removed below.
        /// </summary>
        void ApplyRoster(Roster roster)
        {
            if(roster.players==null||roster.players.Count>RoomAdmission.Capacity)return;
            ReceivedSnapshots++;
            var ids=new HashSet<ulong>();
            foreach(var p in roster.players)
            {
                if(p==null||p.color<0||p.color>=WorldRules.ColorCount)continue;
                ids.Add(p.id);
                if(!Avatars.TryGetValue(p.id,out var avatar)){var go=new GameObject("Player "+p.id);go.transform.SetParent(transform);avatar=go.AddComponent<AvatarView>();avatar.Initialize(View,p,false);Avatars.Add(p.id,avatar);}                
                avatar.Receive(p);
            }
            // ToArray copies the keys so the dictionary can be changed inside the loop.
            foreach(var id in Avatars.Keys.Where(x=>!ids.Contains(x)).ToArray()){Destroy(Avatars[id].gameObject);Avatars.Remove(id);}            
        }

        /// <summary>
        /// The host passes input straight to HandleInput. A client sends it unreliable and
        /// sequenced, and the jump sequence carries the jump across lost packets.
        /// </summary>
        public void SubmitInput(InputCommand input)
        {
            if(!Connected)return;
            if(input.jump)localJumpSequence=JumpSequence.Next(localJumpSequence);
            input.jumpSequence=localJumpSequence;
            if(IsServer)HandleInput(LocalId,input);else Send("nv.input",0,input,NetworkDelivery.UnreliableSequenced);
        }

        /// <summary>
        /// Drops input that comes too fast or is not finite, and limits the move vector to length
        /// 1; (1,1) becomes about (0.707,0.707). A jump is latched when the sequence is newer and
        /// stays set until FixedUpdate has simulated one step.
        /// </summary>
        void HandleInput(ulong id,InputCommand input)
        {
            if(!peers.TryGetValue(id,out var peer)||!peer.movement.Allow(Time.realtimeSinceStartupAsDouble))return;
            if(!WorldRules.Finite(input.x)||!WorldRules.Finite(input.z)||!WorldRules.Finite(input.yaw))return;
            var vector=Vector2.ClampMagnitude(new Vector2(input.x,input.z),1);
            peer.input.x=vector.x;peer.input.z=vector.y;peer.input.yaw=input.yaw;
            if(JumpSequence.IsNewer(input.jumpSequence,peer.lastJumpSequence))
            {
                peer.input.jump=true;
                peer.lastJumpSequence=input.jumpSequence;
            }
            else if(input.jumpSequence==0&&peer.lastJumpSequence==0)
            {
                // When both sequences are zero, the raw jump flag is used and ORed in, so the jump
                // is kept until FixedUpdate clears it.
                peer.input.jump|=input.jump;
            }
            peer.input.sprint=input.sprint;peer.lastInput=Time.realtimeSinceStartupAsDouble;
        }

        public void SubmitBuild(BuildCommand command)
        {
            if(!Connected)return;
            if(IsServer)HandleBuild(LocalId,command);else Send("nv.build",0,command);
        }

        /// <summary>
        /// Respawn is allowed even when building is off, and client 0 may build when guests may
        /// not. Each change runs the same steps: check it, change World, push the inverse onto
        /// undo, then bump the revision, mark dirty, apply locally and broadcast the delta.
        /// </summary>
        void HandleBuild(ulong id,BuildCommand command)
        {
            if(!peers.TryGetValue(id,out var peer)||!peer.action.Allow(Time.realtimeSinceStartupAsDouble))return;
            if(command.action=="respawn"){Respawn(Avatars[id]);return;}
            if(World.template==1||(id!=0&&!World.guestsCanBuild)){Tell(id,"Building is disabled in this room.");return;}
            var avatar=Avatars[id];
            // The base revision is recorded before any change is made.
            var delta=new WorldDelta{baseRevision=World.revision};
            if(!WorldRules.CanCommit(World,command.action=="place",out var limit)){Tell(id,limit);return;}
            if(command.action=="place")
            {
                var block=command.block;
                if(!WorldRules.CanPlace(World,block,avatar.transform.position,out var reason)){Tell(id,reason);return;}
                // Half-extents of 0.46 test just inside a unit cell on all layers and ignore
                // triggers.
                if(Physics.CheckBox(block.Position,Vector3.one*0.46f,Quaternion.identity,~0,QueryTriggerInteraction.Ignore)){Tell(id,"Space is blocked by a player or scenery.");return;}
                // Ids come from nextId, and the world stores a copy so the command's block object
                // is not shared.
                block.id=World.nextId++;World.blocks.Add(block.Copy());
                delta.added=block.Copy();
                peer.undo.Push(new BuildCommand{action="delete",id=block.id});
            }
            else if(command.action=="delete")
            {
                var target=World.blocks.Find(x=>x.id==command.id);
                if(target==null){Tell(id,"This part was already removed.");return;}
                if(Vector3.Distance(target.Position,avatar.transform.position)>WorldRules.Reach){Tell(id,"Move closer to delete this part.");return;}
                World.blocks.Remove(target);
                peer.undo.Push(new BuildCommand{action="restore",block=target.Copy()});
                delta.removedId=target.id;
            }
            else if(command.action=="undo")
            {
                if(peer.undo.Count==0){Tell(id,"Nothing to undo.");return;}
                // The entry is peeked and only popped on success, so an undo that is out of reach
                // or blocked can be tried again.
                var entry=peer.undo.Peek();
                if(entry.action=="delete")
                {
                    var block=World.blocks.Find(x=>x.id==entry.id);
                    if(block!=null&&Vector3.Distance(block.Position,avatar.transform.position)>WorldRules.Reach){Tell(id,"Move closer to undo.");return;}
                    // An entry whose block is already gone is discarded, so it cannot block later
                    // undos.
                    if(block==null){peer.undo.Pop();Tell(id,"Part was already removed.");return;}
                    World.blocks.Remove(block);
                    delta.removedId=block.id;
                }
                else
                {
                    if(!WorldRules.CanPlace(World,entry.block,avatar.transform.position,out var reason)){Tell(id,reason);return;}
                    if(Physics.CheckBox(entry.block.Position,Vector3.one*0.46f)){Tell(id,"Cannot undo into occupied space.");return;}
                    World.blocks.Add(entry.block.Copy());
                    delta.added=entry.block.Copy();
                }
                peer.undo.Pop();
            }
            else return;
            // Take(64) lists entries newest first, and Reverse pushes them oldest first, so the
            // newest stays on top. With 65 entries, the oldest is dropped.
            if(peer.undo.Count>64)peer.undo=new Stack<BuildCommand>(peer.undo.Take(64).Reverse());
            World.revision++;delta.revision=World.revision;delta.nextId=World.nextId;
            // This explicit flag tells receivers whether added holds a block, whatever the JSON
            // does with the null.
            delta.hasAdded=delta.added!=null;
            dirty=true;View.ApplyDelta(delta);
            // Estimates the cost of sending the whole world to each remote client. A
            // 1000-character world with 3 clients adds (2000+4)*3 = 6012.
            if(measure)FullWorldEquivalentBytes+=(JsonUtility.ToJson(World).Length*2L+4)*manager.ConnectedClientsIds.Count(x=>x!=0);
            Broadcast("nv.delta",delta);WorldChanged?.Invoke();
            Tell(id,"World updated · "+World.blocks.Count+" parts");
        }

        /// <summary>
        /// Stores the name and color in PlayerPrefs even while offline, and only sends them when
        /// connected.
        /// </summary>
        public void UpdateProfile(string name,int color)
        {
            PlayerName=Clean(name,20,"Builder");AvatarColor=Mathf.Clamp(color,0,7);
            PlayerPrefs.SetString("playerName",PlayerName);PlayerPrefs.SetInt("avatarColor",AvatarColor);PlayerPrefs.Save();
            if(!Connected)return;
            var message=new ProfileCommand{name=PlayerName,color=AvatarColor};
            if(IsServer)HandleProfile(LocalId,message);else Send("nv.profile",0,message);
        }

        /// <summary>
        /// The server cleans the name and clamps the color again. Clients see the change through
        /// the next roster.
        /// </summary>
        void HandleProfile(ulong id,ProfileCommand profile)
        {
            if(!peers[id].profile.Allow(Time.realtimeSinceStartupAsDouble))return;
            var avatar=Avatars[id];avatar.Data.name=Clean(profile.name,20,"Builder");avatar.Data.color=Mathf.Clamp(profile.color,0,7);avatar.Receive(avatar.Data);
        }

        public void SubmitChat(string value)
        {
            if(!Connected)return;
            var line=new ChatLine{text=value};
            if(IsServer)HandleChat(LocalId,line);else Send("nv.chat.request",0,line);
        }

        /// <summary>
        /// The sender name comes from the server's avatar data, not from the message. Text is
        /// cleaned to 120 characters, and empty text is dropped silently.
        /// </summary>
        void HandleChat(ulong id,ChatLine line)
        {
            if(!peers[id].chat.Allow(Time.realtimeSinceStartupAsDouble)){Tell(id,"Please wait before chatting again.");return;}
            var text=Clean(line.text,120,"");if(text.Length==0)return;
            var message=new ChatLine{name=Avatars[id].Data.name,text=text};AddChat(message);Broadcast("nv.chat",message);
        }

        void AddChat(ChatLine line){Chat.Add(line);if(Chat.Count>40)Chat.RemoveAt(0);}
        /// <summary>
        /// The local player gets the text as Status, and a remote player gets it as an nv.notice.
        /// </summary>
        void Tell(ulong id,string text)
        {
            if(id==LocalId)Status=text;else Send("nv.notice",id,new Notice{text=text});
        }

        /// <summary>
        /// Trims the text, removes control characters and angle brackets, and keeps at most max
        /// characters. "  &lt;b&gt;Hi&lt;/b&gt;  " becomes "bHi/b". Text that is null, blank or
        /// left empty gets the fallback.
        /// </summary>
        public static string Clean(string value,int max,string fallback)
        {
            if(string.IsNullOrWhiteSpace(value))return fallback;
            var builder=new System.Text.StringBuilder();
            foreach(var c in value.Trim())
            {
                if(char.IsControl(c)||c=='<'||c=='>')continue;
                if(builder.Length>=max)break;
                builder.Append(c);
            }
            return builder.Length==0?fallback:builder.ToString();
        }

        /// <summary>
        /// Only the server saves, and dirty is cleared only when the save succeeds.
        /// </summary>
        public bool Save()
        {
            if(!IsServer){Status="Only the host can save this world.";return false;}
            try{WorldStore.Save(SavePath,World);dirty=false;Status="World saved locally on the server.";return true;}
            catch(Exception exception){Status="Save failed: "+exception.Message;Debug.LogError(Status);return false;}
        }

        /// <summary>
        /// Undo stacks are cleared because their ids refer to the world being replaced. Everyone
        /// respawns, and each client gets the full world.
        /// </summary>
        public bool Load()
        {
            if(!IsServer)return false;
            try
            {
                World=WorldStore.LoadRecovering(SavePath,World.template,out var recovered);
                View.ClearBlocks();View.Apply(World);
                foreach(var peer in peers.Values)peer.undo.Clear();
                foreach(var avatar in Avatars.Values)Respawn(avatar);
                dirty=false;
                Broadcast("nv.world",World);
                WorldChanged?.Invoke();
                Status=recovered.Length>0?recovered:"Saved world restored.";
                return true;
            }
            catch(Exception exception){Status="Load failed: "+exception.Message;return false;}
        }

        /// <summary>
        /// The change is refused when CanCommit refuses, and is otherwise sent as a full world with
        /// a new revision.
        /// </summary>
        public void ToggleBuildPermission()
        {
            if(!IsServer)return;
            if(!WorldRules.CanCommit(World,false,out var reason)){Status=reason;return;}
            World.guestsCanBuild=!World.guestsCanBuild;World.revision++;dirty=true;Broadcast("nv.world",World);
        }

        /// <summary>
        /// On template 1 a player respawns at the last checkpoint reached, and elsewhere at
        /// checkpoint 0. The index is clamped to 0..5 and offset by the player's spawn slot.
        /// </summary>
        void Respawn(AvatarView player)
        {
            int checkpoint=World.template==1?player.Data.checkpoint:0;
            var origin=peers.TryGetValue(player.Data.id,out var peer)?RoomAdmission.SpawnOffset(peer.spawnSlot):Vector3.up*0.2f;
            player.Teleport(WorldView.Checkpoints[Mathf.Clamp(checkpoint,0,5)]+origin);
        }

        /// <summary>
        /// Runs the server's simulation: each peer's latest input drives its avatar for one fixed
        /// step. Falling below y=-12 or going past 60 on x or z respawns the avatar.
        /// </summary>
        void FixedUpdate()
        {
            if(!IsServer)return;
            var now=Time.realtimeSinceStartupAsDouble;
            foreach(var kv in peers)
            {
                if(!Avatars.TryGetValue(kv.Key,out var avatar))continue;
                var peer=kv.Value;
                if(now-peer.lastInput>0.35)peer.input=new InputCommand();
                avatar.Simulate(peer.input,Time.fixedDeltaTime);
                // Clearing the jump after one step makes a latched jump fire only once.
                peer.input.jump=false;
                if(avatar.transform.position.y<-12||Mathf.Abs(avatar.transform.position.x)>60||Mathf.Abs(avatar.transform.position.z)>60)Respawn(avatar);
                if(World.template==1)
                {
                    // The course has checkpoints 1 to 5 after the start, and each pays 10 coins
                    // when reached within 1.5 units, which makes the 50 coins in the final
                    // message.
                    int next=avatar.Data.checkpoint+1;
                    if(next<WorldView.Checkpoints.Length&&Vector3.Distance(avatar.transform.position,WorldView.Checkpoints[next])<1.5f)
                    {
                        avatar.Data.checkpoint=next;avatar.Data.coins+=10;avatar.Data.finished=next==5;
                        Tell(kv.Key,next==5?"Course complete! 50 session coins earned in total.":"Checkpoint "+next+" reached. +10 coins.");
                    }
                }
            }
            // Autosaves every 30 s, but only when something has changed.
            if(now>=nextSave)
            {
                nextSave=now+30;
                if(dirty)Save();
            }
        }

        /// <summary>
        /// Sends the roster at about 15 Hz (every 66.7 ms). The buffer is written once and sent to
        /// each remote client.
        /// </summary>
        void LateUpdate()
        {
            if(!IsServer)return;
            var now=Time.realtimeSinceStartupAsDouble;
            if(now>=nextSnapshot)
            {
                nextSnapshot=now+1.0/15;
                using var writer=new FastBufferWriter(RosterCodec.MaxBytes,Unity.Collections.Allocator.Temp);
                RosterCodec.Write(writer,Avatars.Values.Select(x=>x.Data).ToList());
                foreach(var id in manager.ConnectedClientsIds)if(id!=NetworkManager.ServerClientId)manager.CustomMessagingManager.SendNamedMessage("nv.roster2",id,writer,NetworkDelivery.UnreliableSequenced);
            }
        }

        public void Leave() { TryLeave(); }
        /// <summary>
        /// If the save fails, the session stays connected and false is returned.
        /// </summary>
        public bool TryLeave()
        {
            if(!SaveBeforeExit())
                return false;
            leaving=true;
            if(Active)manager.Shutdown();
            ClearSession();Status="Disconnected. Your next world is waiting.";
            return true;
        }

        /// <summary>
        /// Returns true for clients, for a world with no unsaved changes, or after a successful
        /// save. Otherwise it blocks the exit and raises ExitBlocked.
        /// </summary>
        bool SaveBeforeExit()
        {
            if(!IsServer||!dirty||Save())return true;
            Status="Save failed: world kept open. Check save folder and retry.";
            ExitBlocked?.Invoke();
            return false;
        }

        /// <summary>
        /// Resets avatars, peers, chat, counters, reservations, the resync gate, the jump sequence
        /// and the world in one place, so every new session starts from the same state.
        /// </summary>
        void ClearSession()
        {
            foreach(var avatar in Avatars.Values)if(avatar!=null)Destroy(avatar.gameObject);
            Avatars.Clear();peers.Clear();Chat.Clear();ReceivedSnapshots=0;ReceivedWorlds=0;ReceivedDeltas=0;dirty=false;admission.Clear();resync.Reset();localJumpSequence=0;
            World=new WorldData();View.ClearBlocks();
            WorldBytesSent=0;DeltaBytesSent=0;FullWorldEquivalentBytes=0;RejectedMessages=0;ThrottledMessages=0;AcceptedMessages=0;
            SessionCleared?.Invoke();
        }
        void OnApplicationQuit() { if(!stopped&&IsServer&&dirty)Save();stopped=true; }
        /// <summary>
        /// Removes the static quit handler so a destroyed session is never called, and destroys the
        /// network objects.
        /// </summary>
        void OnDestroy()
        {
            Application.wantsToQuit-=SaveBeforeExit;
            if(manager!=null)Destroy(manager.gameObject);
        }
        /// <summary>
        /// Any id other than 1 or 2 gets the name of template 0.
        /// </summary>
        public static string TemplateName(int id)=>id switch{2=>"Blank Canvas",1=>"Skyline Obby",_=>"Creative Commons"};
    }
}
