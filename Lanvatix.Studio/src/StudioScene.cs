/*
 * Keeps a Unity object tree in step with a project's entity list, building each entity's visual,
 * collider and point light. Initialize must run first, because visuals use its cache object and
 * its app reference. Apply creates, reparents, updates and removes objects keyed by entity id, and
 * switches to a full Rebuild when the project id changes. A visual is rebuilt only when its
 * recorded VisualState no longer matches the entity. Model files load once per asset through a
 * shared task cache into a hidden prototype, which is then cloned. Loading counts model
 * attachments still in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GLTFast;
using UnityEngine;

namespace Lanvatix.Studio
{
    public sealed class StudioScene : MonoBehaviour
    {
        public readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();
        private readonly Dictionary<Color,Material> materials=new Dictionary<Color,Material>();
        /// <summary>
        /// One import task per asset path, so overlapping requests share a single load. A task that
        /// fails is removed so that a later request tries again.
        /// </summary>
        private readonly Dictionary<string,Task<GameObject>> models=new Dictionary<string,Task<GameObject>>();
        private readonly List<GltfImport> importers=new List<GltfImport>();
        /// <summary>
        /// Holds the fields that shaped each entity's current visual, plus its content object.
        /// Apply compares these fields to decide whether to rebuild, and pending model loads
        /// compare the content object to tell whether they are stale.
        /// </summary>
        private readonly Dictionary<string,VisualState> visuals=new Dictionary<string,VisualState>();
        private string projectId;
        private Transform root;
        private Transform modelCache;
        private StudioApp app;
        public int Loading{get;private set;}
        /// <summary>
        /// The cache object is inactive, so prototypes parented to it are never rendered. Clones
        /// must be activated explicitly.
        /// </summary>
        public void Initialize(StudioApp owner){
            app=owner;
            modelCache=new GameObject("Asset cache").transform;
            modelCache.SetParent(transform);
            modelCache.gameObject.SetActive(false);
        }
        public Material Material(Color color){
            // One shared material per exact colour. Entries are only released in OnDestroy.
            if(materials.TryGetValue(color,out Material material))return material;
            material=new Material(Shader.Find("Standard")){color=color,enableInstancing=true};
            material.SetFloat("_Glossiness",0.22f);
            materials.Add(color,material);
            return material;
        }
        public void Rebuild(StudioProject project){
            // The object is deactivated before Destroy because Destroy takes effect at the end of
            // the frame; the old tree would otherwise still render and collide until then.
            // Clearing visuals also makes any pending model load see its content as stale.
            if(root!=null){
                root.gameObject.SetActive(false);
                Destroy(root.gameObject);
            }
            Objects.Clear();
            visuals.Clear();
            root=null;
            Apply(project);
        }
        public void Apply(StudioProject project){
            // When the project changes, Rebuild clears everything and calls back here with root
            // set to null.
            if(root!=null&&projectId!=project.id){Rebuild(project);return;}
            if(root==null){root=new GameObject("Editable scene").transform;root.SetParent(transform);projectId=project.id;}
            var ids=new HashSet<string>(project.entities.Select(e=>e.id));
            // Children that carry a StudioHandle belong to other entities. They are moved to root
            // before the removed object is destroyed, so they are not destroyed along with it; the
            // passes below put them back under their proper parents.
            foreach(var id in Objects.Keys.Where(id=>!ids.Contains(id)).ToArray()){var old=Objects[id];foreach(Transform child in old.transform.Cast<Transform>().ToArray()){if(child.GetComponent<StudioHandle>()!=null)child.SetParent(root,false);}old.SetActive(false);Destroy(old);Objects.Remove(id);visuals.Remove(id);}
            // All missing objects are created before any parent lookup. A parent id that is absent
            // from the project makes Objects[e.parent] throw.
            foreach(var entity in project.entities){if(!Objects.ContainsKey(entity.id)){var go=new GameObject(entity.name);go.transform.SetParent(root,false);go.AddComponent<StudioHandle>().Id=entity.id;Objects.Add(entity.id,go);}}
            // Misparented objects are first lifted to root so that the next pass never puts an
            // object under one of its current descendants, for example when two entities swap the
            // parent and child roles.
            foreach(var e in project.entities){Transform parent=string.IsNullOrEmpty(e.parent)?root:Objects[e.parent].transform;if(Objects[e.id].transform.parent!=parent)Objects[e.id].transform.SetParent(root,false);}
            // Name, local transform and visibility are written on every call. The visual is
            // rebuilt only when kind, asset, behavior, color or collision has changed, so a move
            // or a rename keeps the existing visual.
            foreach(var e in project.entities){var go=Objects[e.id];var t=go.transform;Transform parent=string.IsNullOrEmpty(e.parent)?root:Objects[e.parent].transform;if(t.parent!=parent)t.SetParent(parent,false);go.name=e.name;t.localPosition=e.position;t.localEulerAngles=e.rotation;t.localScale=e.scale;go.SetActive(e.visible);if(!visuals.TryGetValue(e.id,out var old)||!old.Matches(e))CreateVisual(e,go);}
            // Pushes the new transforms to the physics scene so that physics queries in the same
            // frame see them.
            Physics.SyncTransforms();
        }
        private void CreateVisual(StudioEntity e,GameObject go){
            // The old content is destroyed, and so are the colliders and lights on the entity
            // object itself, because AddCollider and the Light kind add fresh ones there.
            if(visuals.TryGetValue(e.id,out var previous)&&previous.content!=null){previous.content.SetActive(false);Destroy(previous.content);}
            foreach(var collider in go.GetComponents<Collider>()){collider.enabled=false;Destroy(collider);}
            foreach(var light in go.GetComponents<Light>()){light.enabled=false;Destroy(light);}
            var content=new GameObject("Visual");
            content.transform.SetParent(go.transform,false);
            // Recorded before any model load starts, so AttachModel's CurrentVisual check
            // recognises this content as current.
            visuals[e.id]=new VisualState{kind=e.kind,asset=e.asset,behavior=e.behavior,color=e.color,collision=e.collision,content=content};
            if(e.kind=="Group")return;
            // AttachModel is not awaited. It returns at its first await and handles its own
            // errors.
            if(e.kind=="Model"){AttachModel(e,go,content);return;}
            // Prefab kinds load from Resources under Modules/. If the prefab is missing, the code
            // falls through to a primitive.
            string module=e.kind=="Tree"?"tree_round":e.kind=="Rock"?"rock_cluster":e.kind=="Workbench"?"workbench":e.kind=="Portal"?"portal_frame":e.kind=="Crate"?"crate":e.kind=="Bench"?"bench":null;
            // A white entity keeps the prefab's own colours; any other colour is applied as a
            // tint.
            if(module!=null){var prefab=Resources.Load<GameObject>("Modules/"+module);if(prefab!=null){var instance=Instantiate(prefab,content.transform);instance.transform.localPosition=Vector3.zero;instance.transform.localRotation=prefab.transform.localRotation;instance.transform.localScale=prefab.transform.localScale;if(e.color!=Color.white)Tint(instance.transform,e.color);AddCollider(e,go,content);return;}}
            // Sphere and Light become spheres, Cylinder and Spawn become cylinders, Capsule
            // becomes a capsule, and any other kind becomes a cube.
            var primitive=GameObject.CreatePrimitive(e.kind=="Sphere"||e.kind=="Light"?PrimitiveType.Sphere:e.kind=="Cylinder"||e.kind=="Spawn"?PrimitiveType.Cylinder:e.kind=="Capsule"?PrimitiveType.Capsule:PrimitiveType.Cube);
            // The primitive's own collider is removed because AddCollider puts a box on the entity
            // object instead. All primitives share the white material, and colour comes from a
            // property block.
            primitive.name="Geometry";primitive.transform.SetParent(content.transform,false);var geometryCollider=primitive.GetComponent<Collider>();geometryCollider.enabled=false;Destroy(geometryCollider);primitive.GetComponent<Renderer>().sharedMaterial=Material(Color.white);Tint(primitive.transform,e.color);
            if(e.kind=="Light"){primitive.transform.localScale=Vector3.one*0.25f;var l=go.AddComponent<Light>();l.type=LightType.Point;l.color=e.color;l.range=8;l.intensity=0.8f;}
            AddCollider(e,go,content);
        }
        private void AddCollider(StudioEntity e,GameObject go,GameObject content){
            // Only in play mode, and only for solid static models (collision on, behavior None),
            // each mesh gets a MeshCollider that matches its exact shape. All other cases get a
            // single box.
            if(app.Playing&&e.kind=="Model"&&e.collision&&e.behavior=="None"){
                foreach(var meshFilter in content.GetComponentsInChildren<MeshFilter>()){var meshCollider=meshFilter.gameObject.AddComponent<MeshCollider>();meshCollider.sharedMesh=meshFilter.sharedMesh;}
                return;
            }
            // The box fits the content's local bounds, with each axis at least .1. While editing,
            // the box is enabled and solid. In play mode: collision on with None stays solid; Kill
            // and Script become triggers; Checkpoint without collision becomes an enabled trigger;
            // None without collision is disabled; a Light is always disabled.
            Bounds b=LocalBounds(content.transform);var c=go.AddComponent<BoxCollider>();c.center=b.center;c.size=Vector3.Max(b.size,Vector3.one*0.1f);c.isTrigger=app.Playing&&(!e.collision||e.behavior=="Kill"||e.behavior=="Script");c.enabled=!app.Playing||e.collision||e.behavior=="Kill"||e.behavior=="Checkpoint"||e.behavior=="Script";if(e.kind=="Light"&&app.Playing)c.enabled=false;
        }
        /// <summary>
        /// Returns false once the entity's visual has been rebuilt, removed or cleared by Rebuild
        /// after this content was created.
        /// </summary>
        private bool CurrentVisual(string id,GameObject content)=>content!=null&&visuals.TryGetValue(id,out var state)&&state.content==content;
        private async Task AttachModel(StudioEntity e,GameObject go,GameObject content){
            // The counter is raised before the first await, and finally lowers it on every way
            // out.
            Loading++;
            try{
                if(!models.TryGetValue(e.asset,out var task)){task=LoadModel(e.asset);models.Add(e.asset,task);}
                var prefab=await task;
                // While the load was pending, the entity may have been destroyed or its visual
                // replaced; in that case the result is dropped without instantiating.
                if(go==null||!CurrentVisual(e.id,content))return;
                if(prefab==null)throw new IOException("Unable to import model: "+e.name);
                var instance=Instantiate(prefab,content.transform);
                instance.SetActive(true);
                instance.transform.localPosition=Vector3.zero;
                instance.transform.localRotation=Quaternion.identity;
                instance.transform.localScale=Vector3.one;
                if(e.color!=Color.white)Tint(instance.transform,e.color);
                AddCollider(e,go,content);
            }catch(Exception ex){
                // The failed task is forgotten so that the next use reloads it. If the visual is
                // still current, a pink cube with a collider stands in for the model and the error
                // is reported.
                models.Remove(e.asset);
                if(go!=null&&CurrentVisual(e.id,content)){
                    var primitive=GameObject.CreatePrimitive(PrimitiveType.Cube);primitive.transform.SetParent(content.transform,false);var collider=primitive.GetComponent<Collider>();collider.enabled=false;Destroy(collider);primitive.GetComponent<Renderer>().sharedMaterial=Material(new Color(0.95f,0.3f,0.5f));AddCollider(e,go,content);
                    if(app!=null)app.Notify("Asset error: "+ex.Message);
                }
            }finally{Loading--;}
        }
        private async Task<GameObject> LoadModel(string asset){
            string path=Path.Combine(StudioServices.AssetsPath,asset);
            // Both checks run inside the async method, so a failure faults the returned task
            // rather than throwing at the call.
            if(!StudioDocument.SafeAsset(asset)||!File.Exists(path))throw new FileNotFoundException("Model missing from the asset library.");
            var gltf=new GltfImport();
            // Kept so that OnDestroy can dispose every importer, including those whose load
            // failed.
            importers.Add(gltf);
            if(!await gltf.Load(new Uri(path).AbsoluteUri))throw new InvalidDataException("GLB import failed.");
            var prototype=new GameObject(asset);
            // Parented under the inactive cache, so the prototype stays hidden and its clones
            // start inactive.
            prototype.transform.SetParent(modelCache,false);
            if(!await gltf.InstantiateMainSceneAsync(prototype.transform)){Destroy(prototype);throw new InvalidDataException("GLB has no usable scene.");}
            // Imported colliders, cameras and lights are stripped, so clones carry only what
            // AddCollider and CreateVisual add.
            foreach(var collider in prototype.GetComponentsInChildren<Collider>(true))Destroy(collider);
            foreach(var camera in prototype.GetComponentsInChildren<Camera>(true))Destroy(camera);
            foreach(var light in prototype.GetComponentsInChildren<Light>(true))Destroy(light);
            return prototype;
        }
        /// <summary>
        /// Shares the model cache and removes the task on failure before rethrowing. A null parent
        /// still waits for the load, then returns null without cloning.
        /// </summary>
        public async Task<GameObject> InstantiateAsset(string asset,Transform parent){if(!models.TryGetValue(asset,out var task)){task=LoadModel(asset);models.Add(asset,task);}GameObject prefab;try{prefab=await task;}catch{models.Remove(asset);throw;}if(parent==null)return null;var instance=Instantiate(prefab,parent);instance.SetActive(true);instance.transform.localPosition=Vector3.zero;instance.transform.localRotation=Quaternion.identity;instance.transform.localScale=Vector3.one;return instance;}
        /// <summary>
        /// Writes only the local transforms. Parenting, names, visibility and visuals are left
        /// untouched, and ids without an object are skipped.
        /// </summary>
        public void SyncTransforms(StudioProject p){foreach(var e in p.entities)if(Objects.TryGetValue(e.id,out var go)){go.transform.localPosition=e.position;go.transform.localEulerAngles=e.rotation;go.transform.localScale=e.scale;}Physics.SyncTransforms();}
        /// <summary>
        /// Maps the 8 corners of each mesh's bounds into root's local space, including inactive
        /// children. For example, a child unit cube scaled by 2 at local (1,0,0) gives a centre of
        /// (1,0,0) and a size of (2,2,2). With no meshes, the result is a unit box at the origin.
        /// </summary>
        public static Bounds LocalBounds(Transform root){var initialized=false;var bounds=new Bounds(Vector3.zero,Vector3.zero);foreach(var filter in root.GetComponentsInChildren<MeshFilter>(true)){if(filter.sharedMesh==null)continue;var mesh=filter.sharedMesh.bounds;for(int i=0;i<8;i++){var point=mesh.center+Vector3.Scale(mesh.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));point=root.InverseTransformPoint(filter.transform.TransformPoint(point));if(!initialized){bounds=new Bounds(point,Vector3.zero);initialized=true;}else bounds.Encapsulate(point);}}return initialized?bounds:new Bounds(Vector3.zero,Vector3.one);
        }
        /// <summary>
        /// Returns the world-space union of all renderer bounds. An object with no renderers adds a
        /// unit box at its position, and if no id matches, the result is a unit box at the origin.
        /// </summary>
        public Bounds Bounds(IEnumerable<string> ids){bool any=false;var result=new Bounds(Vector3.zero,Vector3.one);void Add(Bounds b){if(!any){result=b;any=true;}else result.Encapsulate(b);}foreach(var id in ids)if(Objects.TryGetValue(id,out var go)){var renderers=go.GetComponentsInChildren<Renderer>(true);foreach(var renderer in renderers)Add(renderer.bounds);if(renderers.Length==0)Add(new Bounds(go.transform.position,Vector3.one));}return result;}
        /// <summary>
        /// Uses a property block so the shared per-colour materials are never changed. Both colour
        /// property names are set so that shaders using either one are tinted.
        /// </summary>
        public void Tint(Transform target,Color color){foreach(var renderer in target.GetComponentsInChildren<Renderer>()){var block=new MaterialPropertyBlock();renderer.GetPropertyBlock(block);block.SetColor("_Color",color);block.SetColor("_BaseColor",color);renderer.SetPropertyBlock(block);}}
        /// <summary>
        /// Only the fields that drive visual construction are compared; the content object is
        /// excluded.
        /// </summary>
        private sealed class VisualState{public string kind,asset,behavior;public Color color;public bool collision;public GameObject content;public bool Matches(StudioEntity e)=>kind==e.kind&&asset==e.asset&&behavior==e.behavior&&color==e.color&&collision==e.collision;}
        /// <summary>
        /// Model prototypes need no separate cleanup because they are children of this object.
        /// </summary>
        private void OnDestroy(){foreach(var material in materials.Values)if(material!=null)Destroy(material);foreach(var import in importers)import.Dispose();}

    }
}
