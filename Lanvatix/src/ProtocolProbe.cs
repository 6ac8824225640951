/*
 * Runs a protocol check from the client against a loopback server. After joining an empty world,
 * it sends malformed, oversized, spoofed and burst named messages, then requires the session to
 * stay connected and unchanged. It then requires ordinary movement, building, undo, chat and
 * profile changes to still work. Start runs every step in order and waits on session state against
 * realtime deadlines. Send and Prefix write raw frames to the server, and Finish writes the JSON
 * report and quits.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
namespace Lanvatix{public sealed class ProtocolProbe:MonoBehaviour{GameSession session;readonly Report report=new();string output;IEnumerator Start(){session=GameApp.Instance.Session;output=GameApp.Arg("--report",Path.Combine(Application.persistentDataPath,"protocol.json"));Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));if(GameApp.Arg("--connect","")!="127.0.0.1"){Finish(false,"Protocol QA requires an explicit loopback target.");yield break;}var deadline=Time.realtimeSinceStartup+25f;while(!session.Connected||session.LocalAvatar==null||session.ReceivedWorlds==0){if(Time.realtimeSinceStartup>deadline){Finish(false,"Join timed out");yield break;}yield return null;}if(session.World.blocks.Count>0||session.World.revision!=0){Finish(false,"Requires an isolated empty world");yield break;}
// Build payloads cover empty or null JSON, an array, missing or null blocks, a block without kind,
// a duplicated action key, a fractional id, actions without required data, and an x far beyond int
// range.
var malformed=new[]{"{}","null","[]","{\"action\":\"place\"}","{\"action\":\"place\",\"block\":null}","{\"action\":\"place\",\"block\":{\"x\":3,\"y\":0,\"z\":-2,\"color\":2,\"rotation\":0}}","{\"action\":\"place\",\"block\":{\"x\":3,\"y\":0,\"z\":-2,\"kind\":0,\"color\":2,\"rotation\":0},\"action\":\"delete\"}","{\"action\":\"delete\"}","{\"action\":\"delete\",\"id\":1.5}","{\"action\":\"restore\"}","{\"action\":\"load\"}","{\"action\":\"place\",\"block\":{\"x\":999999999999999999999999999999999,\"y\":0,\"z\":-2,\"kind\":0,\"color\":2,\"rotation\":0}}"};
// Waiting 0.12 s of realtime between frames keeps the malformed build traffic apart from the later
// burst.
foreach(var bad in malformed){Send("nv.build",bad);report.malformedSent++;yield return new WaitForSecondsRealtime(.12f);}
var inputs=new[]{"{}","{\"jump\":true}","{\"x\":NaN,\"z\":0,\"yaw\":0,\"jump\":false,\"sprint\":false}","{\"x\":0,\"z\":0,\"yaw\":1e100,\"jump\":false,\"sprint\":false}","{\"x\":0,\"z\":0,\"yaw\":0,\"jump\":false,\"sprint\":false,\"jumpSequence\":-1}"};
foreach(var bad in inputs){Send("nv.input",bad);report.malformedSent++;yield return new WaitForSecondsRealtime(.035f);}
// Profile frames, and the chat frames below, go out back to back with no wait.
foreach(var bad in new[]{"{}","{\"name\":null,\"color\":0}","{\"name\":\"Invalid\",\"color\":99}"}){Send("nv.profile",bad);report.malformedSent++;}
// The text is 121 characters long.
var longText=JsonUtility.ToJson(new ChatLine{text=new string('a',121)});
foreach(var bad in new[]{"{}","{\"text\":null}","{\"text\":true}",longText}){Send("nv.chat.request",bad);report.malformedSent++;}
// Each frame holds only a uint count with no payload after it. The last frame claims 3 and carries
// exactly three filler bytes.
foreach(var count in new uint[]{0,1,2048,1073741824,2147483647,uint.MaxValue}){Prefix(count,0);report.malformedSent++;}Prefix(3,3);report.malformedSent++;
// The first frame adds a serialized one-byte array after the string. The second concatenates two
// JSON objects in one string.
Send("nv.build","{\"action\":\"respawn\"}",true);report.malformedSent++;Send("nv.build","{\"action\":\"respawn\"} {}");report.malformedSent++;
Send("nv.chat.request",JsonUtility.ToJson(new ChatLine{text=new string('a',2500)}));report.malformedSent++;
// These channels are outside the set used for requests, so they are counted separately as spoof
// attempts. The later Status and chat-name checks look for their "spoof" text.
foreach(var channel in new[]{"nv.world","nv.delta","nv.notice","nv.chat"}){Send(channel,"{\"text\":\"spoof\",\"name\":\"spoof\"}");report.spoofSent++;}
// Sends 6 rounds of 50 empty build frames, 300 in total, yielding one frame between rounds.
for(int i=0;i<6;i++){for(int j=0;j<50;j++){Send("nv.build","{}");report.burstSent++;}yield return null;}
yield return new WaitForSecondsRealtime(2f);
// After a 2 s settle, any disconnect, revision, block, chat or status change fails the run.
if(!session.Connected||session.World.revision!=0||session.World.blocks.Count!=0||session.Chat.Count!=0||session.Status=="spoof"){Finish(false,"Malformed or client-spoofed traffic changed state or disconnected the client");yield break;}
var start=session.LocalAvatar.transform.position;for(int i=0;i<20;i++){session.SubmitInput(new InputCommand{z=1});yield return new WaitForSecondsRealtime(.04f);}session.SubmitInput(new InputCommand());yield return new WaitForSecondsRealtime(.3f);report.movement=Vector3.Distance(start,session.LocalAvatar.transform.position);
// A valid place must move revision from 0 to exactly 1 with one block.
session.SubmitBuild(new BuildCommand{action="place",block=new BlockData{x=3,z=-2,color=2}});deadline=Time.realtimeSinceStartup+5f;while(session.World.revision!=1&&Time.realtimeSinceStartup<deadline)yield return null;if(session.World.revision!=1||session.World.blocks.Count!=1){Finish(false,"Valid build failed after malformed traffic");yield break;}
// Undo is expected to reach revision 2. It is not checked until the final verdict.
yield return new WaitForSecondsRealtime(.15f);session.SubmitBuild(new BuildCommand{action="undo"});deadline=Time.realtimeSinceStartup+5f;while(session.World.revision!=2&&Time.realtimeSinceStartup<deadline)yield return null;
// The profile goes through the raw Send path, and the wait covers both the chat echo and the color
// change.
session.SubmitChat("protocol-ok");Send("nv.profile","{\"name\":\"ProtocolProbe\",\"color\":6}");deadline=Time.realtimeSinceStartup+5f;while((!session.Chat.Any(x=>x.text=="protocol-ok")||session.LocalAvatar.Data.color!=6)&&Time.realtimeSinceStartup<deadline)yield return null;
bool ok=session.Connected&&session.World.revision==2&&session.World.blocks.Count==0&&report.movement>2&&session.Chat.Any(x=>x.text=="protocol-ok"&&x.name!="spoof")&&session.LocalAvatar.Data.color==6&&session.ReceivedSnapshots>10;
Finish(ok,"Malformed frames rejected; valid movement, build, undo, chat and profile recovered after bounded burst");}
/// <summary>
/// The buffer gives two bytes per UTF-16 character plus 16 bytes for the string length prefix and
/// the optional trailing array.
/// </summary>
void Send(string channel,string json,bool trailing=false){using var w=new FastBufferWriter(json.Length*2+16,Allocator.Temp);w.WriteValueSafe(json,false);if(trailing)w.WriteValueSafe(new byte[]{1});NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(channel,NetworkManager.ServerClientId,w,NetworkDelivery.ReliableFragmentedSequenced);}
/// <summary>
/// Sixteen bytes fit the 4-byte count plus up to 12 filler bytes.
/// </summary>
void Prefix(uint count,int payloadBytes=0){using var w=new FastBufferWriter(16,Allocator.Temp);w.WriteValueSafe(count);for(int i=0;i<payloadBytes;i++)w.WriteValueSafe((byte)123);NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage("nv.build",NetworkManager.ServerClientId,w,NetworkDelivery.ReliableFragmentedSequenced);}
/// <summary>
/// Records the final world revision, block count, world hash and snapshot count for both pass and
/// fail. On failure it exits with code 3.
/// </summary>
void Finish(bool passed,string detail){report.passed=passed;report.detail=detail;report.revision=session.World.revision;report.parts=session.World.blocks.Count;report.hash=EngineeringProbe.Hash(session.World);report.snapshots=session.ReceivedSnapshots;File.WriteAllText(output,JsonUtility.ToJson(report,true));Debug.Log("LANVATIX_PROTOCOL "+(passed?"PASS ":"FAIL ")+detail);Application.Quit(passed?0:3);}
[System.Serializable]sealed class Report{public bool passed;public string detail,hash;public int malformedSent,burstSent,spoofSent,revision,parts,snapshots;public float movement;}}}
