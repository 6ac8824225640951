/*
 * Stores a block-building world as JSON with a backup and an interrupted-save file, and shows it
 * in a Unity scene. WorldStore.Save validates the world, writes a flushed temp file, then swaps it
 * over the main file while keeping the old one as .bak. Load reads it under size, depth and
 * duplicate-key limits and builds WorldData through FromObject, which validates again.
 * LoadRecovering tries the main file, then .bak, then .tmp, and rewrites the main file from the
 * first good fallback. WorldView builds per-template scenery and keeps one GameObject per block
 * id, synced from a whole world or a WorldDelta, and destroys the materials and meshes it created.
 */
using Newtonsoft.Json; using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
namespace Lanvatix {
public static class WorldStore {
 /// <summary>
 /// 256 KiB (262144 bytes), checked against the file length on read and the encoded bytes on write.
 /// </summary>
 public const int MaxFileBytes=256*1024;
 /// <summary>
 /// Any one of the three files counts, so a lone .bak or .tmp is enough to block a first save.
 /// </summary>
 public static bool HasStoredWorld(string path){return File.Exists(path)||File.Exists(path+".bak")||File.Exists(path+".tmp");}
 public static void Save(string path,WorldData world){
  string err;if(!WorldRules.Validate(world,out err))throw new InvalidDataException(err);
  // Loading the current file also validates it, and a template mismatch throws before anything is
  // written. With no main file but a .bak or .tmp present, saving is refused so those are not
  // overwritten before LoadRecovering sees them.
  bool existing=File.Exists(path);if(existing)CheckTemplate(Load(path),world.template);else if(HasStoredWorld(path))throw new InvalidDataException("Recover the existing backup or interrupted save before saving.");
  // The full new content lands in .tmp before the main file is touched; GetFullPath gives a bare
  // file name a directory to create.
  Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));string tmp=path+".tmp";WriteDurable(tmp,world);
  // File.Replace puts the temp file in place and keeps the previous main file as .bak; a first
  // save has nothing to replace, so it is a move.
  if(existing)File.Replace(tmp,path,path+".bak");else File.Move(tmp,path);
 }
  public static WorldData Load(string path){
   if(new FileInfo(path).Length>MaxFileBytes)throw new InvalidDataException("World file is too large.");
   // The strict UTF-8 decoder throws DecoderFallbackException on bad bytes. Dates stay plain
   // strings, and a repeated key is an error. After the root object, any further token means
   // trailing content.
   try{using(var text=new StringReader(File.ReadAllText(path,new UTF8Encoding(false,true))))using(var json=new JsonTextReader(text){MaxDepth=16,DateParseHandling=DateParseHandling.None}){JObject root=JObject.Load(json,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});if(json.Read())throw new InvalidDataException("Unexpected content after world object.");return FromObject(root);}}
   catch(Exception e) when(e is JsonException||e is OverflowException||e is DecoderFallbackException){throw new InvalidDataException("World JSON is malformed or has invalid values.",e);}
  }
  /// <summary>
  /// Builds a world only from fields of the exact JSON types, throwing InvalidDataException on the
  /// first missing or wrong one.
  /// </summary>
  internal static WorldData FromObject(JObject root){
   var blocks=(JArray)Require(root,"blocks",JTokenType.Array);
   // The count is checked before any block is built.
   if(blocks.Count>WorldRules.MaxBlocks)throw new InvalidDataException("Too many world parts.");
   var world=new WorldData{schema=Integer(root,"schema"),template=Integer(root,"template"),revision=Integer(root,"revision"),nextId=Integer(root,"nextId"),name=(string)Require(root,"name",JTokenType.String),guestsCanBuild=(bool)Require(root,"guestsCanBuild",JTokenType.Boolean)};
   foreach(JToken token in blocks){var o=token as JObject;if(o==null)throw new InvalidDataException("World part must be an object.");world.blocks.Add(new BlockData{id=Integer(o,"id"),x=Integer(o,"x"),y=Integer(o,"y"),z=Integer(o,"z"),kind=Integer(o,"kind"),color=Integer(o,"color"),rotation=Integer(o,"rotation")});}
   // Validation runs last, so the rules see the complete world with every block.
   string err; if(!WorldRules.Validate(world,out err))throw new InvalidDataException(err);return world;
  }

  /// <summary>
  /// A field holding JSON null has type Null, not the requested type, so it is rejected like a
  /// missing one.
  /// </summary>
  static JToken Require(JObject source,string field,JTokenType type){var t=source[field];if(t==null||t.Type!=type)throw new InvalidDataException("Missing or invalid world field: "+field);return t;}
  /// <summary>
  /// Accepts integer tokens, and float tokens with a whole value in int range: 3.0 gives 3, while
  /// 3.5 and 1e10 are rejected. An integer token outside int range makes the cast throw
  /// OverflowException, which Load turns into InvalidDataException.
  /// </summary>
  static int Integer(JObject source,string field){var t=source[field];if(t!=null&&t.Type==JTokenType.Integer)return(int)t;if(t!=null&&t.Type==JTokenType.Float){double d=(double)t;if(!double.IsNaN(d)&&!double.IsInfinity(d)&&d>=int.MinValue&&d<=int.MaxValue&&Math.Truncate(d)==d)return(int)d;}throw new InvalidDataException("Missing or non-integral world field: "+field);}
 static void CheckTemplate(WorldData world,int expected){if(world.template!=expected)throw new InvalidDataException("Save belongs to another template. Files were retained.");}
  /// <summary>
  /// Serialized with Unity's JsonUtility, pretty-printed. The size check happens before the file is
  /// created, so an oversized world leaves no file. Flush(true) pushes the bytes to disk before the
  /// caller renames the file.
  /// </summary>
  static void WriteDurable(string path,WorldData world){var bytes=new UTF8Encoding(false).GetBytes(JsonUtility.ToJson(world,true));if(bytes.Length>MaxFileBytes)throw new InvalidDataException("World file is too large.");using(var stream=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}}
 public static WorldData LoadRecovering(string path,int expectedTemplate,out string notice){
  notice="";string lastError="";var invalid=new List<string>();
  // Candidates are tried in order: main, .bak, .tmp. Unreadable ones are remembered and skipped,
  // but a template mismatch throws at once. A good main file is returned with nothing written.
  foreach(string candidate in new[]{path,path+".bak",path+".tmp"}){if(!File.Exists(candidate))continue;WorldData loaded;try{loaded=Load(candidate);}catch(InvalidDataException e){invalid.Add(candidate);lastError=e.Message;continue;}CheckTemplate(loaded,expectedTemplate);if(candidate==path)return loaded;
   // UTC time plus a GUID keeps names unique, and Copy with overwrite false never replaces an
   // earlier copy. Only candidates that failed before this one are copied aside.
   string stamp=DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff")+"-"+Guid.NewGuid().ToString("N");foreach(string bad in invalid)File.Copy(bad,bad+".corrupt-"+stamp,false);string temp=path+".recovery-"+stamp+".tmp";
   // The main file is rebuilt through its own temp file. Replace keeps no backup because the bad
   // main was already copied aside. The finally removes the temp file if the swap did not consume
   // it.
   try{WriteDurable(temp,loaded);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);} 
   notice="Recovered world from "+(candidate.EndsWith(".bak",StringComparison.Ordinal)?"backup":"interrupted save")+"; original files retained.";return loaded;
  }
  // lastError is the message from the last unreadable candidate, or empty when none of the three
  // files exists.
  throw new InvalidDataException("No valid world, backup, or interrupted save. Files retained; restore a valid save before hosting. "+lastError);
 }
}
 /// <summary>
 /// The first call passes, and later calls pass once now reaches the last allowed time plus
 /// interval. With interval 0.5: Allow(10) is true, Allow(10.2) is false, Allow(10.5) is true.
 /// Refused calls do not move the deadline, and Reset lets the next call pass.
 /// </summary>
 public sealed class RateGate { private readonly double interval; private double next=double.NegativeInfinity; public RateGate(double interval){this.interval=interval;} public void Reset(){next=double.NegativeInfinity;} public bool Allow(double now){if(now<next)return false;next=now+interval;return true;} }
 [Serializable] public sealed class InputCommand { public float x,z,yaw;public bool jump,sprint;public uint jumpSequence; }
 [Serializable] public sealed class BuildCommand { public string action;public BlockData block;public int id;
 }
 /// <summary>
 /// ApplyDelta removes removedId only when it is above zero, and adds only when hasAdded is set.
 /// </summary>
 [Serializable] public sealed class WorldDelta { public int baseRevision,revision,nextId,removedId;public bool hasAdded;public BlockData added;
}
[Serializable] public sealed class ProfileCommand { public string name;public int color; }
[Serializable] public sealed class ChatLine { public string name,text; }
 [Serializable] public sealed class PlayerData { public ulong id;public string name;public Vector3 position;public float yaw;public int color,coins,checkpoint;public bool finished;
 }
 [Serializable] public sealed class Notice { public string text; }
 /// <summary>
 /// Attached by AddBlock to each rendered part, so code holding the GameObject can get back the
 /// block id and cell.
 /// </summary>
 public sealed class BlockHandle:MonoBehaviour { public int Id;public Vector3Int Cell;}
 /// <summary>
 /// Runs in edit mode too, which is why DisposeOwned uses DestroyImmediate outside play mode.
 /// </summary>
 [ExecuteAlways]
 public sealed class WorldView:MonoBehaviour { public static readonly string[] PartNames=new[]{"Block","Timber","Glass","Stone","Grass","Metal","Neon","Ramp","Workbench","Portal prop","Crate","Bench"};
  public static readonly string[] ModuleIds=new[]{"workbench","portal_frame","crate","bench"};
  /// <summary>
  /// Indexed by kind like PartNames; kind 7 is null because ramps use the generated mesh instead of
  /// a module.
  /// </summary>
  public static readonly string[] PartModuleIds=new[]{"part_0","part_1","part_2","part_3","part_4","part_5","part_6",null,"workbench","portal_frame","crate","bench"};
  public static readonly Color[] Palette=new[]{new Color(.3f,.87f,.69f),new Color(.37f,.62f,1),new Color(1,.66f,.29f),new Color(.98f,.43f,.48f),new Color(.72f,.54f,.97f),new Color(.92f,.94f,.97f),new Color(.27f,.34f,.45f),new Color(.99f,.86f,.38f)};
  /// <summary>
  /// Index 0 is the spawn point for every template; template 1 lays its course through all six.
  /// </summary>
  public static readonly Vector3[] Checkpoints={new Vector3(0,0,-12),new Vector3(0,1,-6),new Vector3(3,2,0),new Vector3(-1,3,6),new Vector3(3,4,12),new Vector3(0,5,18)};
  /// <summary>
  /// Block id to its GameObject: the only record of which blocks are on screen.
  /// </summary>
  readonly Dictionary<int,GameObject> rendered=new Dictionary<int,GameObject>();
  /// <summary>
  /// Cache keyed by kind*WorldRules.ColorCount+color, one material per pair.
  /// </summary>
  readonly Dictionary<int,Material> partMaterials=new Dictionary<int,Material>();
  readonly List<Material> ownedMaterials=new List<Material>();
  /// <summary>
  /// The subset of ownedMaterials made by the current scenery, released when the template changes.
  /// </summary>
  readonly List<Material> sceneryMaterials=new List<Material>();
  public Transform Scenery{get;private set;}
  public int OwnedMaterialCount{get{return ownedMaterials.Count;}}
  public int RenderedCount{get{return rendered.Count;}}
  public int CreatedBlocks{get;private set;}
  public int RemovedBlocks{get;private set;}
  public int Template{get{return template;}}
  /// <summary>
  /// -1 makes the first SetTemplate build scenery.
  /// </summary>
  int template=-1;
 Transform blocks;
 /// <summary>
 /// Returns null when the Standard shader cannot be found. Every material created here is recorded
 /// in ownedMaterials, and glow adds emission at 65% of the base colour.
 /// </summary>
 public Material Material(Color color,bool glow=false){
  Shader shader=Shader.Find("Standard");if(shader==null)return null;Material material=new Material(shader);material.enableInstancing=true;material.color=color;material.SetFloat("_Glossiness",.18f);if(glow){material.EnableKeyword("_EMISSION");material.SetColor("_EmissionColor",color*.65f);}ownedMaterials.Add(material);return material;
 }
 /// <summary>
 /// Materials this view did not create are ignored.
 /// </summary>
 public void ReleaseMaterial(Material material){if(material!=null&&ownedMaterials.Remove(material))DisposeOwned(material);}
 /// <summary>
 /// Destroy is deferred and cannot run in edit mode, so DestroyImmediate is used there.
 /// </summary>
 public static void DisposeOwned(UnityEngine.Object value){if(value==null)return;if(Application.isPlaying)Destroy(value);else DestroyImmediate(value);}
 /// <summary>
 /// With collision off, the collider is disabled first because Destroy only takes effect at the end
 /// of the frame.
 /// </summary>
 public GameObject Primitive(string label,PrimitiveType type,Vector3 position,Vector3 scale,Material material,Transform parent,bool collision=true){var item=GameObject.CreatePrimitive(type);item.name=label;item.transform.SetParent(parent,false);item.transform.localPosition=position;item.transform.localScale=scale;var renderer=item.GetComponent<Renderer>();if(renderer!=null)renderer.sharedMaterial=material;if(!collision){var collider=item.GetComponent<Collider>();if(collider!=null){collider.enabled=false;Destroy(collider);}}return item;}
 public void SetTemplate(int value){
  if(template==value)return;template=value;
   // The old scenery is hidden before its deferred Destroy so it vanishes at once. baseline marks
   // where this template's materials start in ownedMaterials.
   if(Scenery!=null){Scenery.gameObject.SetActive(false);Destroy(Scenery.gameObject);}foreach(Material material in sceneryMaterials)ReleaseMaterial(material);sceneryMaterials.Clear();int baseline=ownedMaterials.Count;
  Scenery=new GameObject("World scenery").transform;Scenery.SetParent(transform);
 var ground=Material(new Color(.34f,.53f,.49f));var cliff=Material(new Color(.16f,.26f,.32f));var grid=Material(new Color(.77f,.81f,.72f));
 var wood=Material(new Color(.38f,.27f,.23f));var foliage=Material(new Color(.24f,.67f,.46f));
 var glow=Material(Palette[0],true);var marble=Material(Palette[5]);var trim=Material(Palette[1]);
 // Template 1 gets the checkpoint course; any other value gets the island and grid, and only 0
 // adds trees, pavilion and display blocks.
 if(value!=1){
  Primitive("Floating island",PrimitiveType.Cube,new Vector3(0,-1.75f,0),new Vector3(51,3,51),cliff,Scenery);Primitive("Build ground",PrimitiveType.Cube,new Vector3(0,-.25f,0),new Vector3(50,.5f,50),ground,Scenery);
  // i runs from -24 to 24 in steps of 2, giving 25 lines each way (50 strips), all without
  // colliders.
  for(int i=-24;i<=24;i+=2){Primitive("Grid",PrimitiveType.Cube,new Vector3(i,.004f,0),new Vector3(.018f,.007f,48),grid,Scenery,false);Primitive("Grid",PrimitiveType.Cube,new Vector3(0,.004f,i),new Vector3(48,.007f,.018f),grid,Scenery,false);}
  if(value==0){
   for(int ring=0;ring<14;ring++){
    // 14 trees evenly spaced on a radius-21 circle, 2π/14 radians apart.
    float angle=ring*Mathf.PI*2/14;Vector3 position=new Vector3(Mathf.Cos(angle)*21,0,Mathf.Sin(angle)*21);
    var trunk=Primitive("Tree trunk",PrimitiveType.Cylinder,position+Vector3.up*1.3f,new Vector3(.65f,1.3f,.65f),wood,Scenery);
    var crown=Primitive("Tree crown",PrimitiveType.Sphere,position+Vector3.up*3.5f,new Vector3(3,3.5f,3),foliage,Scenery);
    // When the tree prefab exists, the primitive trunk and crown are only hidden, so their
    // colliders remain.
    if(CreateModule("tree_round",Scenery,position,1.25f)!=null){foreach(var source in new[]{trunk,crown}){var renderer=source.GetComponent<Renderer>();if(renderer!=null)renderer.enabled=false;}}
    // Rings 0, 3, 6, 9 and 12 get a rock cluster: five in all.
    if(ring%3==0)CreateModule("rock_cluster",Scenery,position+new Vector3(1.7f,0,1),1);
   }
   foreach(float x in new[]{-9,-5})foreach(float z in new[]{3,7})Primitive("Pavilion pillar",PrimitiveType.Cube,new Vector3(x,1.8f,z),new Vector3(.5f,3.6f,.5f),marble,Scenery);
   Primitive("Pavilion roof",PrimitiveType.Cube,new Vector3(-7,3.8f,5),new Vector3(6,.45f,6),trim,Scenery);Primitive("Pavilion floor",PrimitiveType.Cube,new Vector3(-7,.15f,5),new Vector3(6,.3f,6),grid,Scenery);
   // i/2 is integer division: positions are (7,.5), (8.4,.5), (7,1.5), (8.4,1.5), each with its
   // own material.
   for(int i=0;i<4;i++)Primitive("Display blocks",PrimitiveType.Cube,new Vector3(7+i%2*1.4f,.5f+i/2,5),Vector3.one,Material(Palette[i]),Scenery);
  }
 }else{
  // Each checkpoint gets an island, pad and marker, and the pad at index 5 glows. Every checkpoint
  // after the first also gets a jump platform halfway from the previous one.
  for(int i=0;i<Checkpoints.Length;i++){Vector3 point=Checkpoints[i];Primitive("Checkpoint island "+i,PrimitiveType.Cube,point+Vector3.down*.65f,new Vector3(4,1.3f,4),cliff,Scenery);Primitive("Checkpoint pad",PrimitiveType.Cube,point+Vector3.down*.08f,new Vector3(4,.16f,4),i==5?glow:ground,Scenery);Primitive("Checkpoint marker",PrimitiveType.Cylinder,point+Vector3.up*.025f,new Vector3(1.8f,.025f,1.8f),glow,Scenery,false);if(i>0){Vector3 midpoint=(Checkpoints[i-1]+point)*.5f;Primitive("Jump platform",PrimitiveType.Cube,midpoint-Vector3.up*.2f,new Vector3(2,.4f,2),marble,Scenery);}}
 }
 Vector3 spawn=Checkpoints[0];Primitive("Spawn ring",PrimitiveType.Cylinder,spawn+Vector3.up*.03f,new Vector3(3,.025f,3),glow,Scenery,false);
 // Nine backdrop islands at radius 61, 0.79 radians apart, at heights cycling -5, -3, -1;
 // colliders off.
 for(int i=0;i<9;i++){Vector3 p=new Vector3(Mathf.Cos(i*.79f)*61,-5+i%3*2,Mathf.Sin(i*.79f)*61);Primitive("Distant island",PrimitiveType.Cube,p,new Vector3(8+i%3*3,3,8+i%2*4),cliff,Scenery,false);Primitive("Distant meadow",PrimitiveType.Cube,p+Vector3.up*1.6f,new Vector3(8+i%3*3,.3f,8+i%2*4),ground,Scenery,false);}
  // Every material created since baseline is recorded, so the next template switch releases it.
  sceneryMaterials.AddRange(ownedMaterials.GetRange(baseline,ownedMaterials.Count-baseline));
 }
 /// <summary>
 /// Kinds 1, 3 and 4 blend the palette colour toward brown, gray or green, and kind 6 glows. Kind 5
 /// is metallic, and kind 2 becomes alpha-blended with no depth writes in the transparent queue. A
 /// null material is not cached, so a later call tries again.
 /// </summary>
 public Material PartMaterial(int kind,int color){int key=kind*WorldRules.ColorCount+color;Material material;if(partMaterials.TryGetValue(key,out material))return material;Color value=Palette[color];if(kind==1)value=Color.Lerp(value,new Color(.62f,.4f,.23f),.65f);if(kind==3)value=Color.Lerp(value,Color.gray,.6f);if(kind==4)value=Color.Lerp(value,new Color(.3f,.7f,.37f),.65f);material=Material(value,kind==6);if(material==null)return null;if(kind==5){material.SetFloat("_Metallic",.65f);material.SetFloat("_Glossiness",.65f);}if(kind==2){value.a=.42f;material.color=value;material.SetFloat("_Mode",3);material.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.SrcAlpha);material.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);material.SetInt("_ZWrite",0);material.EnableKeyword("_ALPHABLEND_ON");material.renderQueue=(int)UnityEngine.Rendering.RenderQueue.Transparent;}partMaterials[key]=material;return material;}
 /// <summary>
 /// A wedge in the unit cell with the bottom at y -0.5 and the top edge along z +0.5: bottom, back,
 /// two sides and a two-triangle slope, 8 triangles in all. It is used as the ramp's MeshCollider.
 /// </summary>
 Mesh ramp;Mesh rampVisual;Mesh Ramp(){if(ramp!=null)return ramp;ramp=new Mesh{name="Grid ramp"};ramp.vertices=new[]{new Vector3(-.5f,-.5f,-.5f),new Vector3(.5f,-.5f,-.5f),new Vector3(-.5f,-.5f,.5f),new Vector3(.5f,-.5f,.5f),new Vector3(-.5f,.5f,.5f),new Vector3(.5f,.5f,.5f)};ramp.triangles=new[]{0,2,1,1,2,3,2,4,3,3,4,5,0,4,2,1,3,5,0,1,4,1,5,4};ramp.RecalculateNormals();ramp.RecalculateBounds();return ramp;}
 Mesh RampVisual(){
  if(rampVisual!=null)return rampVisual;
  var physical=Ramp();var source=physical.vertices;var indices=physical.triangles;var vertices=new Vector3[indices.Length];var renderedIndices=new int[indices.Length];
  // Each triangle corner gets its own vertex, so the recalculated normals are flat per face.
  // Swapping the second and third corners reverses each triangle's winding compared with the
  // physical mesh.
  for(int i=0;i<indices.Length;i+=3){vertices[i]=source[indices[i]];vertices[i+1]=source[indices[i+2]];vertices[i+2]=source[indices[i+1]];renderedIndices[i]=i;renderedIndices[i+1]=i+1;renderedIndices[i+2]=i+2;}
  rampVisual=new Mesh{name="Grid ramp visual"};rampVisual.vertices=vertices;rampVisual.triangles=renderedIndices;rampVisual.RecalculateNormals();rampVisual.RecalculateBounds();
  return rampVisual;
 }
/// <summary>
/// Blocks whose id is already rendered are left as they are. Ids missing from the world are
/// removed.
/// </summary>
public void Apply(WorldData world){
  SetTemplate(world.template);
  if(blocks==null){blocks=new GameObject("User creations").transform;blocks.SetParent(transform);}
  var keep=new HashSet<int>();foreach(var block in world.blocks){keep.Add(block.id);AddBlock(block);}
 // Ids are collected first because removing from rendered while enumerating it would throw.
 var remove=new List<int>();foreach(var pair in rendered)if(!keep.Contains(pair.Key))remove.Add(pair.Key);foreach(int id in remove)RemoveBlock(id);
}
 /// <summary>
 /// Removal runs before addition, and neither step checks baseRevision.
 /// </summary>
 public void ApplyDelta(WorldDelta delta){if(delta.removedId>0)RemoveBlock(delta.removedId);if(delta.hasAdded)AddBlock(delta.added);}
 /// <summary>
 /// Parts are scaled to 0.99 and turned in quarter turns about Y (rotation 3 is 270°). A missing
 /// module is logged and replaced by a plain cube. Materials named with NV_glass or accent are
 /// swapped for cached ones in the block's colour, with glass and kinds 8 and up using kind 0 for
 /// accents. The sharedMaterials array is a copy, so it is assigned back.
 /// </summary>
 public GameObject CreatePartObject(BlockData block,Transform parent,bool collision){var part=new GameObject(PartNames[block.kind]);part.transform.SetParent(parent,false);part.transform.localPosition=block.Position;part.transform.localScale=Vector3.one*.99f;part.transform.localRotation=Quaternion.Euler(0,block.rotation*90,0);if(block.kind==7){part.AddComponent<MeshFilter>().sharedMesh=RampVisual();part.AddComponent<MeshRenderer>().sharedMaterial=PartMaterial(block.kind,block.color);}else{var module=CreateModule(PartModuleIds[block.kind],part.transform,Vector3.down*.5f,1);if(module==null){Debug.LogWarning("LANVATIX_MODULE_MISSING "+PartModuleIds[block.kind]);Primitive("Missing model",PrimitiveType.Cube,Vector3.zero,Vector3.one,PartMaterial(block.kind,block.color),part.transform,false);}else foreach(var r in module.GetComponentsInChildren<Renderer>()){var m=r.sharedMaterials;for(int j=0;j<m.Length;j++)if(m[j]!=null){if(m[j].name.Contains("NV_glass"))m[j]=PartMaterial(2,block.color);else if(m[j].name.Contains("accent"))m[j]=PartMaterial(block.kind==2||block.kind>=8?0:block.kind,block.color);}r.sharedMaterials=m;}}
  if(collision){if(block.kind==7)part.AddComponent<MeshCollider>().sharedMesh=Ramp();else part.AddComponent<BoxCollider>();}return part;}
 /// <summary>
 /// A duplicate id is ignored. The container is created here too, because a delta can arrive before
 /// any Apply.
 /// </summary>
 void AddBlock(BlockData block){if(rendered.ContainsKey(block.id))return;if(blocks==null){blocks=new GameObject("User creations").transform;blocks.SetParent(transform);}var part=CreatePartObject(block,blocks,true);part.name="Part "+block.id;var handle=part.AddComponent<BlockHandle>();handle.Id=block.id;handle.Cell=block.Cell;rendered.Add(block.id,part);CreatedBlocks++; }
 /// <summary>
 /// Unknown ids are ignored; hiding first makes the deferred Destroy take effect visually at once.
 /// </summary>
 void RemoveBlock(int id){GameObject value;if(!rendered.TryGetValue(id,out value))return;value.SetActive(false);Destroy(value);rendered.Remove(id);RemovedBlocks++;}
 /// <summary>
 /// Loads Resources/Modules/&lt;id&gt;, or returns null if absent. The prefab's own offset and
 /// scale are multiplied by scale, and its rotation is kept.
 /// </summary>
 public static GameObject CreateModule(string id,Transform parent,Vector3 position,float scale){var source=Resources.Load<GameObject>("Modules/"+id);if(source==null)return null;var module=UnityEngine.Object.Instantiate(source,parent,false);module.name=id;module.transform.localPosition=position+source.transform.localPosition*scale;module.transform.localRotation=source.transform.localRotation;module.transform.localScale=source.transform.localScale*scale;return module;}
 /// <summary>
 /// Only blocks are cleared; scenery and cached materials stay.
 /// </summary>
 public void ClearBlocks(){foreach(var pair in rendered){pair.Value.SetActive(false);Destroy(pair.Value);RemovedBlocks++;}rendered.Clear();}
  /// <summary>
  /// Part materials are included, since PartMaterial creates them through Material.
  /// </summary>
  void OnDestroy(){foreach(Material material in ownedMaterials)if(material!=null)DisposeOwned(material);if(ramp!=null)DisposeOwned(ramp);if(rampVisual!=null)DisposeOwned(rampVisual);}
}
}
