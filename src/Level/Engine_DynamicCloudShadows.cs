/*
 * Keeps a 256-texel cloud density map lined up over the active cameras so other shaders can sample
 * cloud shadows. The map is drawn in a 2D sub-viewport from the sky material's cloud parameters.
 * Sync is the only entry point: it creates the caster node on first use, fits a square map at
 * cloud base height around the points where sun rays through each camera reach that height, and
 * copies changed sky parameters into the density material. A capture is requested only when the
 * source, the snapped projection or a watched resource changes, or when the refresh interval has
 * passed. The texture and projection are published as global shader parameters, and Disable zeroes
 * the projection.
 */
using Godot;
using System;
using Peldelix.Core;

namespace Peldelix.Level; internal static class CloudShadowNames { public static readonly StringName dynamic_cloud_mask=(StringName)"dynamic_cloud_mask",dynamic_cloud_projection=(StringName)"dynamic_cloud_projection",shadow_map_center=(StringName)"shadow_map_center",shadow_map_extent=(StringName)"shadow_map_extent",sun_engine=(StringName)"sun_engine";}
[Tool] public partial class Engine_DynamicCloudShadows : Node {
    public const string NodeName="DynamicCloudShadows";
    /// <summary>
    /// Sky shader parameters mirrored into the density material; _values and _resources use the
    /// same index order.
    /// </summary>
    static readonly string[] Parameters={"volumetric_clouds","cloud_volume_shape","cloud_volume_detail","cloud_shape","cloud_detail","cloud_coverage","cloud_density","cloud_softness","cloud_scale","cloud_height","cloud_speed","cloud_time","cloud_offset","cloud_motion_multiplier","wind_dir","overcast","storm","sun_engine"};
    /// <summary>
    /// Cloud base height in world units, map resolution in texels, and at least 66,667 µs between
    /// timed refreshes, about 15 per second.
    /// </summary>
    const float CloudBase=1400; const int MapSize=256; const ulong RefreshIntervalUsec=66667;
    SubViewport _densityViewport; ShaderMaterial _densityMaterial, _source; ulong? _lastRefresh; Vector4 _projection; bool _published, _resourcesChanged;
    /// <summary>
    /// Each copied Variant is owned here and disposed when it is replaced or on exit; _resources
    /// keeps the Resource ones so their Changed signal can be unhooked.
    /// </summary>
    readonly Variant[] _values=new Variant[Parameters.Length]; readonly Resource[] _resources=new Resource[Parameters.Length];
    public int DensityUpdateCount {get; private set;}
    // Shader resources update in place and publish the viewport texture once.
    public static void Sync(Node owner, ref Engine_DynamicCloudShadows caster, ShaderMaterial sky, bool enabled, Camera3D camera, DirectionalLight3D sun=null) {
        var sunDirection=(Vector3)(sky?.GetShaderParameter(CloudShadowNames.sun_engine)??Vector3.Zero);
        // The sun's Z is read as its height, so a sun with a Z component at or below 0.03 turns
        // shadows off.
        if(!enabled||sky==null||sunDirection.Z<=.03f) {caster?.Disable();return;}
        if(caster==null){caster=new() {Name=NodeName};owner.AddChild(caster);caster.BuildDensityMap();}
        // Swaps Y and Z so the sun's height lies on the world up axis used below.
        var direction=new Vector3(sunDirection.X,sunDirection.Z,sunDirection.Y).Normalized();
        // Map width in world units is three times the light's shadow distance, with a floor of
        // 4000; without a light, 600*3 is under the floor, so 4000 is used.
        var distance=MathF.Max(4000,(sun?.DirectionalShadowMaxDistance??600)*3);
        Vector3 minimum=Vector3.Zero,maximum=Vector3.Zero; int hits=0;
        // Shadows outside active views are harmless, so fit every current view.
        foreach(var item in Engine_Views.Cameras(camera)) {
            // Follows the sun ray from the camera up to the plane y = CloudBase.
            var origin=item.GlobalPosition;var hit=origin+direction*((CloudBase-origin.Y)/direction.Y);
            minimum=hits==0?hit:minimum.Min(hit);maximum=hits==0?hit:maximum.Max(hit);hits++;
        }
        // With no cameras, the map is centred where the ray from the world origin meets cloud
        // base.
        var center=hits switch{0=>direction*(CloudBase/direction.Y),1=>minimum,_=>(minimum+maximum)*.5f};
        // Widen the map in quarter steps until every view's footprint fits.
        if(hits>1) {
            var extent=maximum-minimum;
            // For example, with distance 4000 and a footprint 3000 wide, required is 5000; rounded
            // up in steps of 1000, distance becomes 5000.
            var required=MathF.Max(extent.X,extent.Z)+distance*.5f;
            if(required>distance) {
                var step=distance*.25f;
                distance=MathF.Ceiling(required/step)*step;
            }
        }
        // Snapping the centre to whole texels keeps the map still while cameras move within one
        // texel, which is 4000/256 = 15.625 units at the base width.
        var snapStep=distance/MapSize;
        var mapCenter=new Vector2(SnapMapCoordinate(center.X,snapStep),SnapMapCoordinate(center.Z,snapStep));
        var projection=new Vector4(mapCenter.X,mapCenter.Y,distance,1);
        var projectionChanged=projection!=caster._projection;
        var now=Time.GetTicksUsec();
        // A full copy is forced when nothing is published yet or when the sky material has
        // changed.
        var source=!caster._published||caster._source!=sky;
        var due=projectionChanged||caster._resourcesChanged||RefreshDue(now,caster._lastRefresh);
        if(!source&&!due) return;
        caster._lastRefresh=now;
        var sourceChanged=source||projectionChanged||caster._resourcesChanged;
        for(var i=0;i<Parameters.Length;i++) {
            var value=sky.GetShaderParameter(Parameters[i]);
            // Unchanged values are disposed straight away, so the stored Variant stays the only
            // one kept.
            if(!source&&SameParameter(value,caster._values[i])){value.Dispose();continue;}
            caster._values[i].Dispose();caster._values[i]=value;
            var next=value.VariantType==Variant.Type.Object?value.AsGodotObject() as Resource:null;
            // Moves the Changed subscription so that edits to a referenced resource mark the
            // density for recapture.
            if(caster._resources[i]!=next){if(caster._resources[i]!=null)caster._resources[i].Changed-=caster.InvalidateDensity;
                caster._resources[i]=next;if(next!=null)next.Changed+=caster.InvalidateDensity;}
            // Any copied parameter counts as a change and triggers a capture below.
            caster._densityMaterial.SetShaderParameter(Parameters[i],value);sourceChanged=true;
        }
        caster._source=sky;caster._resourcesChanged=false;
        if(!sourceChanged)return;
        caster._densityMaterial.SetShaderParameter(CloudShadowNames.shadow_map_center,mapCenter);
        caster._densityMaterial.SetShaderParameter(CloudShadowNames.shadow_map_extent,distance);
        // One-shot capture requires changed resources or a new quantized map.
        caster._densityViewport.RenderTargetUpdateMode=SubViewport.UpdateMode.Once;caster.DensityUpdateCount++;
        // The mask texture is set only on the first publish after creation or after Disable.
        if(!caster._published) RenderingServer.GlobalShaderParameterSet(CloudShadowNames.dynamic_cloud_mask,caster._densityViewport.GetTexture());
        // The projection is republished only when the source or the snapped projection changes.
        if(source||projectionChanged) RenderingServer.GlobalShaderParameterSet(CloudShadowNames.dynamic_cloud_projection,projection);
        caster._projection=projection;
        caster._published=true;
    }
    public static bool RefreshDue(ulong nowUsec,ulong? lastUsec) {
        // No previous refresh, or a clock reading earlier than the last one, counts as due.
        if(lastUsec is not {} last||nowUsec<last)return true;
        return nowUsec-last>=RefreshIntervalUsec;
    }
    public static bool SameParameter(in Variant left,in Variant right) {
        if(left.VariantType!=right.VariantType) return false;
        // Types not listed here, such as Color, always count as different, so they are copied
        // again on every refresh.
        return left.VariantType switch
        {
            Variant.Type.Nil=>true,
            Variant.Type.Bool=>left.AsBool()==right.AsBool(),
            Variant.Type.Int=>left.AsInt64()==right.AsInt64(),
            Variant.Type.Float=>left.AsDouble()==right.AsDouble(),
            Variant.Type.Vector2=>left.AsVector2()==right.AsVector2(),Variant.Type.Vector3=>left.AsVector3()==right.AsVector3(),
            Variant.Type.Object=>left.AsGodotObject()==right.AsGodotObject(),
            _=>false
        };
    }
    public static float SnapMapCoordinate(float coordinate,float texelSize) {
        if(!float.IsFinite(texelSize)||texelSize<=0) throw new ArgumentOutOfRangeException(nameof(texelSize));
        if(!float.IsFinite(coordinate)) throw new ArgumentOutOfRangeException(nameof(coordinate));
        // Floors the coordinate to a multiple of the texel size: with 15.625, 100 gives 93.75 and
        // -10 gives -15.625.
        return MathF.Floor(coordinate/texelSize)*texelSize;
    }
    void BuildDensityMap() {
        _densityMaterial=new() {Shader=GD.Load<Shader>("res://src/Engine/level/environment/dynamic/dynamic_cloud_shadow_density.gdshader")};
        // This 2D-only viewport has its own world and stays idle until Sync asks for a one-shot
        // update.
        _densityViewport=new() {Name="CloudShadowDensity",Size=new Vector2I(MapSize,MapSize),Disable3D=true,World2D=new(),RenderTargetUpdateMode=SubViewport.UpdateMode.Disabled};AddChild(_densityViewport);
        _densityViewport.AddChild(new ColorRect() {Size=new(MapSize,MapSize),Material=_densityMaterial});
    }
    /// <summary>
    /// Clearing _published and _lastRefresh makes the next enabled Sync republish and capture at
    /// once.
    /// </summary>
    void Disable() { if(_published) RenderingServer.GlobalShaderParameterSet(CloudShadowNames.dynamic_cloud_projection,Vector4.Zero);_published=false;_lastRefresh=null;if(_densityViewport!=null)_densityViewport.RenderTargetUpdateMode=SubViewport.UpdateMode.Disabled; }
    void InvalidateDensity() { _resourcesChanged=true; }
    /// <summary>
    /// Unhooks every Changed handler and releases the stored Variants when the node leaves the
    /// tree.
    /// </summary>
    public override void _ExitTree() { Disable();for(var i=0;i<_values.Length;i++){if(_resources[i]!=null)_resources[i].Changed-=InvalidateDensity;_resources[i]=null;_values[i].Dispose();} }
}
