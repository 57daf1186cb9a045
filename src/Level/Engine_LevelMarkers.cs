/*
 * Builds a Godot node tree of editor marker gizmos for a level from its gdb group data and the
 * matching save file. Build parses the group gdb, reads the sibling save's entities and loads
 * supplemental gdbs. It looks up each entity's record in the group view first and then in the
 * supplemental views, and classifies it into one of five marker categories. It then adds either an
 * octahedron gizmo or a line-strip polyline under a per-layer container beneath "Markers/Layers".
 * Every marker node carries category metadata, which SetCategoryVisibility later matches to show
 * or hide that category.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Gdb;

namespace Peldelix.Level;

public static class Engine_LevelMarkers
{
    /// <summary>
    /// MarkerCategoryMeta is the meta key stamped on each marker node. The Trigger and Spline
    /// category strings also serve as name substrings in ClassifyMarker, so renaming them changes
    /// classification.
    /// </summary>
    public const string NodeName="Markers",MarkerCategoryMeta="peldelix_marker_category",CategoryNpcMarker="NPCMarker",CategorySpawner="Spawner",CategorySpline="Spline",CategoryVaultLine="VaultLine",CategoryTrigger="Trigger";
    /// <summary>
    /// Field hashes of component references looked up on records, either as local type-6 fields or
    /// as inherited references.
    /// </summary>
    public const uint HashVillageComponent=381213629u,HashMarkerLocationTypeComponent=1029867693u,HashCreatureGeneratorComponent=1841288948u,HashSplineComponent=752937122u,HashVaultLineComponent=906782512u;
    /// <summary>
    /// Returns null when the gdb cannot be read or parsed, when the save has no entities, or when
    /// no marker is counted. Records listed in alreadySpawnedHashes are classified only by their
    /// local spline, vault-line or spawner components.
    /// </summary>
    public static Node3D?Build(LevelEntry level,Func<string,byte[]?>read,ISet<uint>?alreadySpawnedHashes,out MarkerBuildStats stats)
    {
        stats=new MarkerBuildStats();
        string? path;
        byte[]?gdbBytes=Engine_LevelGdb.TryRead(level,read,out path);
        // On this early return, stats stays all zero.
        if(gdbBytes==null||!GdbView.TryParseShared(gdbBytes,out var groupView,out _))return null;
        // The save file is looked up next to the gdb, with its extension swapped to ".save".
        string savePath=Engine_LevelGdb.SiblingWithExtension(path!,".save");
        var save=Engine_GdbSaveMap.ParseDocument(read(savePath),out _);
        var records=save.GetAllEntities(true);
        if(records.Count==0)return null;
        var supplemental=new List<(string path,GdbView view)>();
        foreach(string grp in Engine_LevelProps.SupplementalGdbPaths){
            // The read tries the bare path and then a "data/"-prefixed one, but the recorded
            // source path is the prefixed form in both cases.
            byte[]?bytes=read(grp)??read("data/"+grp);
            if(bytes!=null&&GdbView.TryParseShared(bytes,out var v,out _))supplemental.Add(("data/"+grp,v));
        }
        // The group view comes first and the supplemental views follow in list order. Inherited
        // component lookups and point collection search them in this order.
        var allViews=new List<GdbView>(supplemental.Count+1){groupView};
        foreach((_,var v)in supplemental)allViews.Add(v);
        var root=new Node3D{Name=NodeName};
        var layersRoot=new Node3D{Name="Layers"};
        root.AddChild(layersRoot);
        // A single counter table is shared by all layers, so name suffixes are unique across the
        // whole tree, not just per container.
        var counters=new Dictionary<string,int>(StringComparer.Ordinal);
        var layerContainers=new Dictionary<string,Node3D>(StringComparer.Ordinal);
        // Blank layer names map to "Unassigned". A cached container is reused unless Godot has
        // freed it. The tag and load state stamped on a container come from the first entity seen
        // in that layer.
        Node3D GetOrCreateLayerContainer(string?layerName,string?layerTag,GdbSaveLoadState loadState){
            string safeLayerName=string.IsNullOrWhiteSpace(layerName)?"Unassigned":layerName;
            if(layerContainers.TryGetValue(safeLayerName,out var c)&&GodotObject.IsInstanceValid(c))return c;
            var container=new Node3D{Name=safeLayerName};
            LevelRecordMetadata.StampLayerContainer(container,safeLayerName,layerTag,loadState);
            layersRoot.AddChild(container);
            layerContainers[safeLayerName]=container;
            return container;
        }
        // Arguments are radius and half-height. Spawners get a larger diamond, and triggers a
        // squat one with equal radius and half-height.
        var octaMesh=BuildOctahedronMesh(0.42f,0.75f);var spawnerMesh=BuildOctahedronMesh(0.58f,1.05f);var triggerMesh=BuildOctahedronMesh(0.5f,0.5f);
        var npcMat=CreateMarkerMaterial(new Color(0.2f,0.85f,1f,0.85f));var spawnerMat=CreateMarkerMaterial(new Color(1f,0.28f,0.32f,0.88f));var triggerMat=CreateMarkerMaterial(new Color(1f,0.82f,0.22f,0.78f));var splineMat=CreateLineMaterial(new Color(1f,0.65f,0.15f,0.95f));var vaultMat=CreateLineMaterial(new Color(0.25f,0.95f,0.45f,0.95f));
        foreach(var e in records){
            // A zero hash cannot be looked up, so the record is ignored.
            uint hash=e.RecordHash;if(hash==0)continue;
            bool skip=alreadySpawnedHashes!=null&&alreadySpawnedHashes.Contains(hash);
            string src=path!;GdbView? view=null;int recIdx=-1;
            // When both the group view and a supplemental view hold the hash, the group view wins
            // and src stays the gdb path.
            if(groupView.TryLookup(hash,out recIdx))view=groupView;
            else foreach((string p,var v)in supplemental)if(v.TryLookup(hash,out recIdx)){view=v;src=p;break;}
            if(view==null)continue;
            string? category=ClassifyMarker(view,recIdx,allViews,e.EntityName,skip);
            if(category==null)continue;
            bool hasPlacement=Engine_GdbPlacements.TryLookupPlacement(view,hash,e.EntityName,true,out var placement);
            List<Vector3>?points=null;
            if(category==CategorySpline||category==CategoryVaultLine){
                uint compHash=category==CategorySpline?HashSplineComponent:HashVaultLineComponent;
                points=ExtractComponentPoints(allViews,hash,compHash);
            }
            // Only line categories can produce points, so any other record without a placement is
            // dropped here.
            if(!hasPlacement&&(points==null||points.Count==0))continue;
            // Without a placement, the node sits at the first extracted point with no rotation.
            Transform3D xform=hasPlacement?GdbTransformMath.BuildTransform(placement):new Transform3D(Basis.Identity,points![0]);
            // The label falls back from the save entity name to the placement's entity name, and
            // then to category plus hash, for example "Spawner_0001A2B3".
            string label=!string.IsNullOrWhiteSpace(e.EntityName)?e.EntityName:!string.IsNullOrWhiteSpace(placement?.EntityName)?placement!.EntityName!:$"{category}_{hash:X8}";
            Node3D node;
            // A spline or vault line with fewer than two points falls to the gizmo branch. There
            // it gets the default cyan NPC mesh but keeps its own category meta and counter.
            if((category==CategorySpline||category==CategoryVaultLine)&&points!=null&&points.Count>=2){
                var lineMat=category==CategorySpline?splineMat:vaultMat;var lineLabel=category==CategorySpline?new Color(1f,0.75f,0.25f,1f):new Color(0.35f,1f,0.55f,1f);
                node=BuildPolylineMarkerNode(points,xform,lineMat,label,lineLabel);
            } else {
                ArrayMesh mesh;StandardMaterial3D mat;Color labelColor;
                switch(category){
                    case CategorySpawner: (mesh,mat,labelColor)=(spawnerMesh,spawnerMat,new Color(1f,0.45f,0.45f,1f));break;
                    case CategoryTrigger: (mesh,mat,labelColor)=(triggerMesh,triggerMat,new Color(1f,0.88f,0.35f,1f));break;
                    default: (mesh,mat,labelColor)=(octaMesh,npcMat,new Color(0.35f,0.9f,1f,1f));break;
                }
                node=BuildGizmoMarkerNode(mesh,mat,xform,label,labelColor);
            }
            var containerNode=GetOrCreateLayerContainer(e.LayerName,e.LayerTag,e.LoadState);
            // For example, label "Gate" and hash 0x1A2B3 give "Gate [0x0001A2B3]". UniqueChildName
            // then sanitises the name and adds a suffix on repeats.
            node.Name=UniqueChildName(counters,$"{label} [0x{hash:X8}]");
            node.SetMeta(MarkerCategoryMeta,category);
            containerNode.AddChild(node);
            LevelNodeCategory nodeCategory;
            switch(category){
                case CategorySpawner:nodeCategory=LevelNodeCategory.CombatSpawner;break;
                case CategorySpline:case CategoryVaultLine:nodeCategory=LevelNodeCategory.PatrolOrSpline;break;
                case CategoryTrigger:nodeCategory=LevelNodeCategory.TriggerOrExit;break;
                default:nodeCategory=LevelNodeCategory.VillageOrNpcMarker;break;
            }
            // The parent hash comes from the placement when one was found, otherwise from the
            // record's own parent field.
            uint parentHash=hasPlacement?placement!.ParentHash:ReadParentHash(view,recIdx);
            // node.Transform is the transform given at construction, either the placement
            // transform or the first-point transform.
            LevelRecordMetadata.StampRecordNode(node,hash,parentHash,label,e.LayerName,e.LayerTag,e.LoadState,src,node.Transform,nodeCategory,false);
            Engine_LevelProps.ApplyEditorLoadStateVisuals(node,e.LoadState,visibleInEditor:true);
            // Every returned category matches one case here, so each node added to the tree is
            // counted once.
            switch(category){
                case CategoryNpcMarker:stats.NpcMarkers++;break;
                case CategorySpawner:stats.Spawners++;break;
                case CategorySpline:stats.Splines++;break;
                case CategoryVaultLine:stats.VaultLines++;break;
                case CategoryTrigger:stats.Triggers++;break;
            }
        }
        // An empty root is freed rather than returned, so callers only ever receive a tree with
        // markers in it.
        if(stats.Total==0){root.QueueFree();return null;}
        return root;
    }
    /// <summary>
    /// Acts only on a direct child named "Markers" of levelRoot. Without one, the call does
    /// nothing.
    /// </summary>
    public static void SetCategoryVisibility(Node levelRoot,string category,bool visible)
    {
        var root=levelRoot.GetNodeOrNull<Node3D>(NodeName);if(root==null)return;
        SetCategoryVisibilityRecursive(root,category,visible);
    }
    private static void SetCategoryVisibilityRecursive(Node current,string category,bool visible)
    {
        // Recursion stops at the first node tagged with the requested category. Its label children
        // follow through Godot's inherited visibility, while untagged and other-category nodes
        // keep being searched.
        if(current is Node3D n&&n.HasMeta(MarkerCategoryMeta)&&string.Equals(n.GetMeta(MarkerCategoryMeta).AsString(),category,StringComparison.Ordinal)){n.Visible=visible;return;}
        int count=current.GetChildCount();for(int i=0;i<count;i++)SetCategoryVisibilityRecursive(current.GetChild(i),category,visible);
    }
    /// <summary>
    /// Already-spawned records consult only local spline, vault and spawner components and get null
    /// otherwise. Other records try components in priority order and then name heuristics:
    /// "MarkerLevelExit_01" gives Trigger, "Marker_Guard" gives NPCMarker, "PlayerStart" gives
    /// Trigger and "PatrolRoute" gives Spline.
    /// </summary>
    private static string? ClassifyMarker(GdbView ownerView,int recordIndex,List<GdbView> allViews,string entityName,bool alreadyVisual)
    {
        // The record's own hash is the key that inherited-component lookups resolve against.
        uint recordHash=ownerView.RecordHash(recordIndex);
        if(alreadyVisual){
            bool hasSpline = HasLocalComponent(ownerView, recordIndex, HashSplineComponent);
            bool hasVault = HasLocalComponent(ownerView, recordIndex, HashVaultLineComponent);
            bool hasSpawner = HasLocalComponent(ownerView, recordIndex, HashCreatureGeneratorComponent);
            if (hasSpline) return CategorySpline;
            if (hasVault) return CategoryVaultLine;
            if (hasSpawner) return CategorySpawner;
            return null;
        }
        if(HasComponent(ownerView,recordIndex,allViews,recordHash,HashSplineComponent))return CategorySpline;
        if(HasComponent(ownerView,recordIndex,allViews,recordHash,HashVaultLineComponent))return CategoryVaultLine;
        if(HasComponent(ownerView,recordIndex,allViews,recordHash,HashCreatureGeneratorComponent)||entityName.Contains("CreatureGenerator",StringComparison.OrdinalIgnoreCase)||entityName.StartsWith("CreatureGen",StringComparison.OrdinalIgnoreCase))return CategorySpawner;
        bool hasVillage=HasComponent(ownerView,recordIndex,allViews,recordHash,HashVillageComponent);
        bool hasMarkerLocType=HasComponent(ownerView,recordIndex,allViews,recordHash,HashMarkerLocationTypeComponent);
        if(hasVillage||hasMarkerLocType)return CategoryNpcMarker;
        if(entityName.StartsWith("Marker",StringComparison.OrdinalIgnoreCase)){if(entityName.Contains(CategoryTrigger,StringComparison.OrdinalIgnoreCase)||entityName.Contains("LevelExit",StringComparison.OrdinalIgnoreCase))return CategoryTrigger;return CategoryNpcMarker;}
        if(entityName.Contains(CategoryTrigger,StringComparison.OrdinalIgnoreCase)||entityName.Contains("PlayerStart",StringComparison.OrdinalIgnoreCase)||entityName.Contains("LevelExit",StringComparison.OrdinalIgnoreCase))return CategoryTrigger;
        if(entityName.Contains("NavLine",StringComparison.OrdinalIgnoreCase)||entityName.Contains("Patrol",StringComparison.OrdinalIgnoreCase)||entityName.Contains(CategorySpline,StringComparison.OrdinalIgnoreCase))return CategorySpline;
        return null;
    }
    private static bool HasLocalComponent(GdbView ownerView,int recordIndex,uint componentFieldHash)
    {
        // Only a type-6 field counts. A raw value of 0 or 2166136261 is treated as an empty
        // reference.
        if(!ownerView.TryFindLocal(recordIndex,componentFieldHash,6,out var field))return false;
        uint raw=field.Raw;return raw!=0&&raw!=2166136261u;
    }
    private static bool HasComponent(GdbView ownerView,int recordIndex,List<GdbView> allViews,uint recordHash,uint componentFieldHash)
    {
        if(HasLocalComponent(ownerView,recordIndex,componentFieldHash))return true;
        // When no local field exists, an inherited reference found across all views also counts,
        // under the same emptiness test.
        var inherited=Engine_LevelFx.Inherited(allViews,recordHash,componentFieldHash,GdbFieldType.Reference);
        if(inherited is{} ir){uint raw=ir.Raw;if(raw!=0&&raw!=2166136261u)return true;}
        return false;
    }
    /// <summary>
    /// Returns 0 when the record has no local field 1600329685 of type 6.
    /// </summary>
    private static uint ReadParentHash(GdbView view,int recordIndex)=>view.TryFindLocal(recordIndex,1600329685u,6,out var field)?field.Raw:0u;
    /// <summary>
    /// Follows the component reference from the entity and gathers points depth-first. An absent or
    /// empty reference yields an empty list.
    /// </summary>
    private static List<Vector3> ExtractComponentPoints(List<GdbView> views,uint entityHash,uint componentFieldHash)
    {
        var points=new List<Vector3>();
        var voidFormRef=Engine_LevelFx.Inherited(views,entityHash,componentFieldHash,GdbFieldType.Reference);
        if(voidFormRef is not{} field||field.Raw==0||field.Raw==2166136261u)return points;
        var visited=new HashSet<uint>();
        CollectVec3RecordsRecursive(views,field.Raw,0,visited,points);
        return points;
    }
    private static void CollectVec3RecordsRecursive(List<GdbView> views,uint currentHash,int depth,HashSet<uint>visited,List<Vector3>points)
    {
        // depth > 4 limits the walk to five levels below the component reference. The visited set
        // stops cycles and means a record shared by several paths adds its point only once.
        if(currentHash==0||currentHash==2166136261u||depth>4||!visited.Add(currentHash))return;
        foreach(var view in views){
            // Only the first view holding the hash is examined. The return at the end skips the
            // remaining views.
            if(!view.TryLookup(currentHash,out int recIdx))continue;
            // The reader returns values in x, z, y order and they are assembled as (x, y, z). A
            // vec3 record with any non-finite value is not added, and its reference fields are
            // scanned instead.
            if(view.TryReadVec3Record(recIdx,out var rx,out var rz,out var ry))if(float.IsFinite(rx)&&float.IsFinite(ry)&&float.IsFinite(rz)){points.Add(new Vector3(rx,ry,rz));return;}
            // Reference fields are followed in the record's field order, which sets the point
            // order. The parent field is skipped so the walk does not climb back up the hierarchy.
            foreach(var field in view.Fields(recIdx)){if(!field.IsReference)continue;if(field.Hash==1600329685u)continue;uint refHash=field.Raw;if(refHash==0||refHash==2166136261u)continue;CollectVec3RecordsRecursive(views,refHash,depth+1,visited,points);}
            return;
        }
    }
    private static MeshInstance3D BuildGizmoMarkerNode(ArrayMesh mesh,StandardMaterial3D material,Transform3D transform,string labelText,Color labelColor)
    {
        var markerMesh=new MeshInstance3D{Mesh=mesh,MaterialOverride=material,Transform=transform,CastShadow=GeometryInstance3D.ShadowCastingSetting.Off,GIMode=GeometryInstance3D.GIModeEnum.Disabled};
        // The label floats 0.95 above the gizmo, always faces the camera, and fades out beyond 90
        // units.
        var label=new Label3D{Name="Label",Text=labelText,Position=new Vector3(0f,0.95f,0f),Billboard=BaseMaterial3D.BillboardModeEnum.Enabled,Modulate=labelColor,OutlineModulate=new Color(0f,0f,0f,0.85f),OutlineSize=6,FontSize=24,PixelSize=0.0045f,VisibilityRangeEnd=90f,VisibilityRangeFadeMode=GeometryInstance3D.VisibilityRangeFadeModeEnum.Self};
        markerMesh.AddChild(label);return markerMesh;
    }
    private static MeshInstance3D BuildPolylineMarkerNode(List<Vector3> worldPoints,Transform3D nodeTransform,StandardMaterial3D material,string labelText,Color labelColor)
    {
        // Points arrive in world space and are moved into node-local space, so the mesh placed at
        // nodeTransform lands back on them. For example, with the node at (10,0,5), the point
        // (12,0,5) becomes (2,0,0).
        var inverse = nodeTransform.AffineInverse();
        var localPoints = new Vector3[worldPoints.Count];for (int i = 0; i < worldPoints.Count; i++) localPoints[i] = inverse * worldPoints[i];
        var arrays = new Godot.Collections.Array();arrays.Resize((int)Mesh.ArrayType.Max);arrays[(int)Mesh.ArrayType.Vertex] = localPoints;
        var mesh = new ArrayMesh();Engine_ArrayMeshes.AddSurface(mesh,Mesh.PrimitiveType.LineStrip,arrays);
        var markerMesh = new MeshInstance3D{Mesh=mesh,MaterialOverride=material,Transform=nodeTransform,CastShadow=GeometryInstance3D.ShadowCastingSetting.Off,GIMode=GeometryInstance3D.GIModeEnum.Disabled};
        // The label sits 0.8 above the first point and shows the point count, for example "Route
        // (6 pts)".
        var label=new Label3D{Name="Label",Text=$"{labelText} ({worldPoints.Count} pts)",Position=localPoints[0]+new Vector3(0f,0.8f,0f),Billboard=BaseMaterial3D.BillboardModeEnum.Enabled,Modulate=labelColor,OutlineModulate=new Color(0f,0f,0f,0.85f),OutlineSize=6,FontSize=22,PixelSize=0.0045f,VisibilityRangeEnd=110f,VisibilityRangeFadeMode=GeometryInstance3D.VisibilityRangeFadeModeEnum.Self};
        markerMesh.AddChild(label);return markerMesh;
    }
    private static ArrayMesh BuildOctahedronMesh(float radius,float halfHeight)
    {
        var top=new Vector3(0,halfHeight,0);var bottom=new Vector3(0,-halfHeight,0);var px=new Vector3(radius,0,0);var nx=new Vector3(-radius,0,0);var pz=new Vector3(0,0,radius);var nz=new Vector3(0,0,-radius);
        // Eight triangles, four meeting at the top apex and four at the bottom, each around the
        // equator points px, pz, nx and nz.
        var verts = new Vector3[]{top,px,pz,top,pz,nx,top,nx,nz,top,nz,px,bottom,pz,px,bottom,nx,pz,bottom,nz,nx,bottom,px,nz};
        var normals = new Vector3[verts.Length];
        // Each face gets one flat normal from the cross product of its two edges from the apex,
        // shared by all three of its vertices.
        for(int i=0;i<verts.Length;i+=3){var n=(verts[i+1]-verts[i]).Cross(verts[i+2]-verts[i]).Normalized();normals[i]=n;normals[i+1]=n;normals[i+2]=n;}
        var surfaceData = new Godot.Collections.Array();surfaceData.Resize((int)Mesh.ArrayType.Max);surfaceData[(int)Mesh.ArrayType.Vertex]=verts;surfaceData[(int)Mesh.ArrayType.Normal]=normals;
        var mesh = new ArrayMesh();Engine_ArrayMeshes.AddSurface(mesh,Mesh.PrimitiveType.Triangles,surfaceData);return mesh;
    }
    /// <summary>
    /// Unshaded with alpha blending. Culling is off, so faces show from both sides whatever their
    /// winding.
    /// </summary>
    private static StandardMaterial3D CreateMarkerMaterial(Color color)=>new StandardMaterial3D{AlbedoColor=color,ShadingMode=BaseMaterial3D.ShadingModeEnum.Unshaded,Transparency=BaseMaterial3D.TransparencyEnum.Alpha,CullMode=BaseMaterial3D.CullModeEnum.Disabled};
    /// <summary>
    /// An opaque unshaded material for line strips. Its colour's alpha is not used for blending.
    /// </summary>
    private static StandardMaterial3D CreateLineMaterial(Color color)=>new StandardMaterial3D{AlbedoColor=color,ShadingMode=BaseMaterial3D.ShadingModeEnum.Unshaded};
    /// <summary>
    /// ':', '/', '"' and '@' are replaced with '_', since Godot rejects them in node names. The
    /// first use of a name returns it bare. Later uses get "X (2)", then "X (3)".
    /// </summary>
    private static string UniqueChildName(Dictionary<string,int>counters,string baseName)
    {
        var sb=new System.Text.StringBuilder(baseName.Length);
        foreach(char c in baseName)sb.Append(c==':'||c=='/'||c=='"'||c=='@'?'_':c);
        string sanitized=sb.ToString();
        if(counters.TryGetValue(sanitized,out int count)){count++;counters[sanitized]=count;return $"{sanitized} ({count})";}
        counters[sanitized]=1;return sanitized;
    }
}
