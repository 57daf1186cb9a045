/*
 * Builds an in-game Lua furniture-decorating runtime and installs it into a mounted archive's
 * startup script. Attach reads the current peldelix/mod_init.lua and prepends the runtime preamble
 * if it is missing. It then appends the caller's catalog chunk and Script, and registers the
 * result as a virtual file at the same path. Once the script runs, it listens for redecorating,
 * tick, level and save events. It lets the player select, add, take from storage or store
 * furniture inside one building. It keeps placements per level in the game's script save table and
 * reports its state outward as published values under Prefix.
 */
using System.Text;
using Peldelix.Bnk;
using Peldelix.Mods;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Inside Script a placement takes two steps. Commit rejects non-finite numbers and normalizes the
/// quaternion, rejecting any with length below 0.000001. It then spawns or unlimbos the entity,
/// moves it, and sets pending with a deadline two ticks ahead. The tick handler then calls Finish.
/// Finish accepts only when the entity sits within 0.02 units (squared distance under 0.0004) and
/// the orientation check passes (quaternion dot or yaw cosine above 0.999). Otherwise it rolls back
/// and publishes status 3. A session ends after 150 ticks without Call or Touch. Saved restores run
/// every 30 ticks while inactive.
/// </summary>
public static class Engine_DecorateRuntime
{
    /// <summary>
    /// Script's publish helper builds its keys with this same prefix, and the script reads
    /// peldelix.decorate.enabled under it. The words helper splits an id into four 16-bit values,
    /// lowest first. For example, 0x1234 is padded to 0000000000001234, so uid0 is 4660 and uid1 to
    /// uid3 are 0. Missing ids publish all zeros. The revision counter rises on every state call,
    /// so a reader can tell when a fresh snapshot has been written. Stored entries appear as
    /// storedN.id and storedN.kind, sorted by numeric id, and room objects as roomN.uid and
    /// roomN.kind, capped at 1024.
    /// </summary>
    public const string Prefix = "peldelix.decorate.";

    /// <summary>
    /// The whole script sits inside "if not PeldelixDecorate", so if the startup file ends up holding
    /// it twice, only the first copy runs. The later copies install no second set of event handlers
    /// or save hooks.
    /// </summary>
    public const string Script = """
        if not PeldelixDecorate then
            PeldelixDecorate = {}
            local D = PeldelixDecorate
            local saved = {version=1, nextid=1, levels={}}
            local building, house, level, selected, original, card, selectedEntry, storedItem, storedLevel
            local inventory = {}
            local active, revision, ticks, touched = false, 0, 0, 0
            local room, restored, restoring = {}, {}, {}
            local spawned = false
            local pending
            local currentLevel = ""
            local ready = false
            local function alive(e) return e and e:IsAlive() end
            local function finite(n) return type(n)=="number" and n==n and n~=math.huge and n~=-math.huge end
            local function publish(key, value) Peldelix.publish("peldelix.decorate." .. key, value) end
            local function uid(e) return alive(e) and Peldelix.uid(Peldelix.handle(e)) or "" end
            local function byuid(id)
                local h = id and Peldelix._by_uid(id)
                return h and Peldelix.entity(h) or nil
            end
            local function key(e) return string.lower(Peldelix.definition(Peldelix.handle(e)) or "") end
            local function current() return string.lower(Peldelix.level_name() or "") end
            local function entries()
                local list = saved.levels[level]
                if not list then list = {} saved.levels[level] = list end
                return list
            end
            local function position(e)
                local p, f = e:GetPosition(), Physics.GetFacingVector(e)
                local result={x=p:GetX(), y=p:GetY(), z=p:GetZ(), yaw=math.atan2(f:GetX(), f:GetY())}
                if Peldelix._decorate_rotation then result.qx,result.qy,result.qz,result.qw=Peldelix._decorate_rotation(Peldelix.handle(e)) end
                return result
            end
            local function move(e, p)
                Physics.SetFacingVector(e,CVector3(math.sin(p.yaw),math.cos(p.yaw),0))
                Physics.TeleportToPosition(e,CVector3(p.x,p.y,p.z))
                if p.qw then
                    if not Peldelix._decorate_rotation or not Peldelix._decorate_rotation(Peldelix.handle(e),p.qx,p.qy,p.qz,p.qw) then error("rotation unavailable") end
                end
            end
            local function placed(e,p)
                if not alive(e) then return false end
                local actual=position(e)
                return (actual.x-p.x)^2+(actual.y-p.y)^2+(actual.z-p.z)^2<0.0004 and
                    (p.qw and actual.qw and math.abs(actual.qx*p.qx+actual.qy*p.qy+actual.qz*p.qz+actual.qw*p.qw)>0.999 or
                    not p.qw and math.cos(actual.yaw-p.yaw)>0.999)
            end
            local function movable(e)
                local definitions=PeldelixDecorateMovable[key(e)]
                if not definitions then return nil end
                local value=#definitions==1 and 1 or UpgradeableFurniture.GetCurrentLevel(e)+1
                return definitions[value],value
            end
            local function setOwner(e,owner)
                if OwnedEntity.IsAvailable(e) then OwnedEntity.SetOwner(e,owner) end
            end
            local function replacement(item)
                if item.added then
                    local inventory=PeldelixDecorateCatalog[item.card]
                    return inventory and inventory.definition
                end
                local definitions=item.sourceRecord and PeldelixDecorateMovable[item.sourceRecord]
                return definitions and definitions[item.upgrade]
            end
            local function cancelRestoring()
                for _,stage in pairs(restoring) do
                    if stage.created and alive(stage.entity) then stage.entity:Destroy() end
                end
                restoring={}
            end
            local function words(id, prefix)
                id = string.gsub(id or "", "^0x", "")
                id = string.rep("0", math.max(0,16-#id)) .. id
                for i=0,3 do publish(prefix .. i,tonumber(string.sub(id,13-i*4,16-i*4),16) or 0) end
            end
            local function named(name)
                local search=SearchTools.StartNewSearch("object")
                SearchTools.FilterWithName(search,name)
                return SearchTools.GetSearchResults(search)[1]
            end
            local function state(status)
                publish("active",active and 1 or 0)
                publish("selected",(alive(selected) or card or storedItem) and 1 or 0)
                publish("status",status or 0)
                words(uid(selected),"uid")
                words(card,"card")
                publish("stored",storedItem and tonumber(selectedEntry) or 0)
                words(storedItem and storedItem.model,"model")
                if storedItem and storedItem.offset then for i=1,12 do publish("offset"..i,storedItem.offset[i]) end end
                words(house,"house")
                words(string.format("%08x",alive(building) and Peldelix.handle(building) or 0),"building")
                if alive(selected) or card or storedItem then
                    local p=alive(selected) and position(selected) or original
                    publish("x",p.x) publish("y",p.y) publish("z",p.z) publish("yaw",p.yaw)
                    publish("qx",p.qx or 0) publish("qy",p.qy or 0) publish("qz",p.qz or -math.sin(p.yaw/2)) publish("qw",p.qw or math.cos(p.yaw/2))
                end
                revision=revision+1
                publish("revision",revision)
            end
            local function reject(reason)
                Peldelix._error("decorate placement failed: " .. reason)
                state(3)
            end
            local function belongs(e)
                if not alive(e) or not alive(building) then return false end
                local id=uid(e)
                for _,item in pairs(entries()) do if not item.stored and not item.retired and item.uid==id and item.house==house then return true end end
                if not PeldelixDecorateFurniture[key(e)] then return false end
                if OwnedEntity.IsAvailable(e) then
                    local owner=OwnedEntity.GetOwner(e)
                    if alive(owner) then return owner==building end
                end
                return Whereabouts.IsAvailable(e) and Whereabouts.GetBuildingWeAreInsideOf(e)==building
            end
            function D.Refresh()
                room={}
                if not active then return end
                local search=SearchTools.StartNewSearch("object")
                SearchTools.FilterWithEC(search,Object.GetECType())
                local found=SearchTools.GetSearchResults(search)
                for _,e in ipairs(found) do
                    if belongs(e) and e~=selected then
                        room[#room+1]=e
                        if #room>=1024 then break end
                    end
                end
                inventory={}
                for name,list in pairs(saved.levels) do
                    for id,item in pairs(list) do
                        if item.stored then inventory[#inventory+1]={id=id,item=item,level=name} end
                    end
                end
                table.sort(inventory,function(a,b) return tonumber(a.id)<tonumber(b.id) end)
                publish("storedcount",#inventory)
                for i,entry in ipairs(inventory) do
                    publish("stored"..i..".id",tonumber(entry.id))
                    publish("stored"..i..".kind",entry.item.kind or 0)
                end
                publish("count",#room)
                for i,e in ipairs(room) do
                    words(uid(e),"room" .. i .. ".uid")
                    local definition=key(e)
                    local itemCard
                    for _,item in pairs(entries()) do if item.uid==uid(e) then itemCard=item.card break end end
                    local item=itemCard and PeldelixDecorateCatalog[itemCard]
                    publish("room" .. i .. ".kind",item and item.kind or PeldelixDecorateFurniture[definition] or 0)
                end
            end
            local function rollback()
                local wasPending=pending
                if storedItem and wasPending and alive(selected) then ScriptFunction.PutEntityInLimbo(selected)
                elseif spawned and alive(selected) then selected:Destroy() end
                if wasPending and not spawned and not storedItem and alive(selected) and original then move(selected,original) end
                if wasPending and wasPending.source then selected=wasPending.source
                elseif spawned then selected=nil end
                spawned=false pending=nil
            end
            function D.Cancel(quiet)
                rollback()
                selected, original, card, selectedEntry, storedItem, storedLevel=nil,nil,nil,nil,nil,nil
                state(quiet and 0 or 6)
            end
            function D.End()
                D.Cancel(true)
                active=false
                if alive(building) and Peldelix._end_redecorating then Peldelix._end_redecorating(Peldelix.handle(building)) end
                building,house=nil,nil
                room={}
                state()
            end
            function D.Touch() touched=ticks end
            function D.Select(index)
                D.Cancel(true)
                local e=room[index]
                if not belongs(e) then state(1) return end
                selected=e original=position(e)
                for id,item in pairs(entries()) do if item.uid==uid(e) then selectedEntry=id break end end
                state()
            end
            function D.Add(id)
                D.Cancel(true)
                if saved.nextid>1000000 then state(3) return end
                local item=PeldelixDecorateCatalog[id]
                local hero=GetPlayerHero()
                if not active or not item or not alive(hero) or (Peldelix.item_count(Peldelix.handle(hero),id) or 0)<1 then state(2) return end
                local p=hero:GetPosition()
                local f=Physics.GetFacingVector(hero)
                p=p+f*2
                card=id original={x=p:GetX(),y=p:GetY(),z=p:GetZ(),yaw=math.atan2(f:GetX(),f:GetY())}
                state()
            end
            function D.Take(id)
                D.Cancel(true)
                for _,entry in ipairs(inventory) do
                    if entry.id==tostring(id) and entry.item.stored then
                        selectedEntry=entry.id storedItem=entry.item storedLevel=entry.level original=entry.item
                        state() return
                    end
                end
                state(2)
            end
            function D.Store(model,...)
                if pending then return end
                if card or storedItem then D.Cancel() return end
                if not belongs(selected) or type(model)~="string" then state(1) return end
                local offset={...}
                if #offset~=12 then reject("missing preview transform") return end
                for _,n in ipairs(offset) do if not finite(n) then reject("invalid preview transform") return end end
                local p=original
                D.Commit(p.x,p.y,p.z,p.yaw,p.qx,p.qy,p.qz,p.qw)
                if pending then pending.store=true pending.model=model pending.offset=offset end
            end
            function D.Commit(x,y,z,yaw,qx,qy,qz,qw)
                if pending then return end
                if not active or not alive(building) or (not alive(selected) and not card and not storedItem) then state(1) return end
                if not finite(x) or not finite(y) or not finite(z) or not finite(yaw) then reject("invalid position or rotation") return end
                local p={x=x,y=y,z=z,yaw=yaw}
                if qw~=nil then
                    if not finite(qx) or not finite(qy) or not finite(qz) or not finite(qw) then reject("invalid rotation") return end
                    local length=math.sqrt(qx*qx+qy*qy+qz*qz+qw*qw)
                    if length<0.000001 then reject("invalid rotation") return end
                    p.qx=qx/length p.qy=qy/length p.qz=qz/length p.qw=qw/length
                end
                local request={pose=p,tick=ticks+2}
                if storedItem then
                    ScriptFunction.CreateEntityFromLimbo(storedItem.name,CVector3(x,y,z))
                    selected=named(storedItem.name)
                    if not alive(selected) then selected=nil reject("stored object unavailable") return end
                    pending=request
                    setOwner(selected,building)
                elseif card then
                    local hero=GetPlayerHero()
                    local before=Peldelix.item_count(Peldelix.handle(hero),card) or 0
                    if before<1 then D.Cancel() state(2) return end
                    selected=Debug.CreateEntityAtPosition(PeldelixDecorateCatalog[card].definition,"PeldelixDecoratePlaced_" .. saved.nextid,CVector3(x,y,z))
                    if not alive(selected) then selected=nil reject("could not spawn " .. PeldelixDecorateCatalog[card].definition) return end
                    spawned=true
                    pending=request
                    setOwner(selected,building)
                elseif not belongs(selected) then state(1) return
                elseif PeldelixDecorateMovable[key(selected)] then
                    local definition,upgrade=movable(selected)
                    if not definition then reject("no movable definition for " .. key(selected) .. " at grade " .. tostring(upgrade)) return end
                    if not selectedEntry and saved.nextid>1000000 then reject("saved furniture limit reached") return end
                    request.source=selected request.sourceUid=uid(selected) request.sourceRecord=key(selected)
                    request.definition=definition request.upgrade=upgrade
                    local copy=Debug.CreateEntityAtPosition(definition,"PeldelixDecoratePlaced_" .. (selectedEntry or saved.nextid),CVector3(x,y,z))
                    if not alive(copy) then reject("could not spawn " .. definition .. " for " .. request.sourceUid) return end
                    selected=copy spawned=true pending=request
                    setOwner(selected,building)
                end
                pending=request
                move(selected,p)
            end
            function D.Finish()
                if not pending then return end
                local p=pending.pose
                if not placed(selected,p) then
                    if alive(selected) then
                        local actual=position(selected)
                        Peldelix._error(string.format("decorate placement rejected %s: requested %.3f %.3f %.3f %.3f; actual %.3f %.3f %.3f %.3f",
                            uid(selected),p.x,p.y,p.z,p.yaw,actual.x,actual.y,actual.z,actual.yaw))
                    else Peldelix._error("decorate placement failed: entity disappeared before confirmation") end
                    rollback() state(3) return
                end
                local crossLevel=storedItem and storedLevel~=level
                local id=not crossLevel and selectedEntry or tostring(saved.nextid)
                local item=storedItem or selectedEntry and entries()[selectedEntry] or {}
                if crossLevel then
                    local previous=item item={}
                    for k,v in pairs(previous) do item[k]=v end
                end
                local identity,record=uid(selected),key(selected)
                if pending.store then
                    local name="PeldelixDecorateStored_"..id
                    local previousName=selected:GetName()
                    selected:SetName(name)
                    local ok=pcall(ScriptFunction.PutEntityInLimbo,selected)
                    if not ok or alive(selected) then
                        if alive(selected) then selected:SetName(previousName) end
                        rollback() state(3) return
                    end
                    item.name=name item.model=pending.model item.offset=pending.offset
                    item.kind=PeldelixDecorateFurniture[record] or 0
                end
                if card then
                    local hero=GetPlayerHero()
                    local before=alive(hero) and Peldelix.item_count(Peldelix.handle(hero),card) or 0
                    if before<1 then D.Cancel() state(2) return end
                    Inventory.RemoveItemOfType(hero,PeldelixDecorateCatalog[card].inventory)
                    if (Peldelix.item_count(Peldelix.handle(hero),card) or 0)~=before-1 then D.Cancel() state(2) return end
                    item.card=card item.definition=PeldelixDecorateCatalog[card].definition item.added=true
                end
                if pending.source then
                    item.source=pending.sourceUid item.sourceRecord=pending.sourceRecord
                    item.definition=pending.definition item.upgrade=pending.upgrade
                    pending.source:Destroy()
                end
                item.uid=identity item.house=house item.record=record
                item.stored=pending.store or nil
                if crossLevel then storedItem.stored=nil storedItem.retired=true end
                item.x=p.x item.y=p.y item.z=p.z item.yaw=p.yaw
                item.qx=p.qx item.qy=p.qy item.qz=p.qz item.qw=p.qw
                entries()[id]=item
                if not selectedEntry or crossLevel then saved.nextid=saved.nextid+1 end
                restored[id]=true
                spawned=false pending=nil
                selected,original,card,selectedEntry,storedItem,storedLevel=nil,nil,nil,nil,nil,nil
                D.Refresh()
                state(5)
            end
            function D.Call(op,...)
                if op~="End" and op~="Touch" and (not active or current()~=level or not alive(building)) then return end
                touched=ticks
                local ok,err=pcall(D[op],...)
                if not ok then
                    pcall(D.Cancel)
                    state(3)
                    Peldelix._error("decorate: " .. tostring(err))
                end
            end
            local function restore()
                local here=current()
                if here~=currentLevel then
                    if active then D.End() end
                    currentLevel=here restored={} restoring={}
                end
                local list=saved.levels[here]
                if not list then return end
                for id,item in pairs(list) do
                    if not restored[id] and type(item)=="table" and finite(item.x) and finite(item.y) and finite(item.z) and finite(item.yaw) then
                        local stage=restoring[id]
                        if item.stored or item.retired then
                            local e=byuid(item.uid)
                            if alive(e) and key(e)==item.record then e:Destroy() end
                            local source=item.source and byuid(item.source)
                            if alive(source) and key(source)==item.sourceRecord then source:Destroy() end
                            restored[id]=true
                        elseif stage then
                            if placed(stage.entity,item) then
                                if alive(stage.source) then stage.source:Destroy() end
                                item.uid=uid(stage.entity) item.record=key(stage.entity)
                                if stage.sourceUid then
                                    item.source=stage.sourceUid item.sourceRecord=stage.sourceRecord
                                    item.definition=stage.definition item.upgrade=stage.upgrade
                                end
                                restored[id]=true
                            elseif stage.created and alive(stage.entity) then stage.entity:Destroy() end
                            restoring[id]=nil
                        else
                            local owner=byuid(item.house)
                            if alive(owner) then
                                local e=byuid(item.uid)
                                if alive(e) and item.record and key(e)~=item.record then e=nil end
                                local source=item.source and byuid(item.source)
                                if alive(source) and key(source)~=item.sourceRecord then source=nil end
                                local definition=replacement(item)
                                local upgrade
                                local created=false
                                if alive(e) and PeldelixDecorateMovable[key(e)] then
                                    source=e
                                    definition,upgrade=movable(e)
                                    e=nil
                                end
                                if not alive(e) and definition then
                                    local name="PeldelixDecoratePlaced_" .. id
                                    local search=SearchTools.StartNewSearch("object")
                                    SearchTools.FilterWithName(search,name)
                                    e=SearchTools.GetSearchResults(search)[1]
                                    if alive(e) and key(e)~=Peldelix.hash(definition) then e=nil end
                                    if not alive(e) then
                                        e=Debug.CreateEntityAtPosition(definition,name,CVector3(item.x,item.y,item.z))
                                        created=alive(e)
                                    end
                                end
                                if alive(e) then
                                    local ok=pcall(function() setOwner(e,owner) move(e,item) end)
                                    if ok then
                                        restoring[id]={entity=e,source=source,created=created,
                                            sourceUid=upgrade and uid(source),sourceRecord=upgrade and key(source),definition=definition,upgrade=upgrade}
                                    elseif created then e:Destroy() end
                                end
                            end
                        end
                    end
                end
            end
            Peldelix.on("redecorating",function(e)
                if e.player~=1 then return end
                if not e.on or e.on==0 then if active then D.End() end return end
                if (Peldelix.value("peldelix.decorate.enabled") or 0)<1 then return end
                if not Peldelix.world_here() then return end
                if active then D.End() end
                cancelRestoring()
                building=Peldelix.entity(e.building)
                if not alive(building) then return end
                house=uid(building) level=current()
                active=true touched=ticks
                D.Refresh() state()
            end)
            Peldelix.on("tick",function()
                ticks=ticks+1
                if active and (ticks-touched>150 or not alive(building) or current()~=level or (Peldelix.value("peldelix.decorate.enabled") or 0)<1) then D.End() end
                if pending and ticks>=pending.tick then D.Call("Finish") end
                if ticks%30==0 and ready and not active and Peldelix.world_here() and alive(GetPlayerHero()) then restore() end
            end)
            Peldelix.on("level_loaded",function() ready=true restored={} restoring={} end)
            Peldelix.on("level_unloading",function() D.End() ready=false restored={} restoring={} currentLevel="" end)
            Peldelix.on("game_saving",function() D.Cancel() cancelRestoring() end)
            local getSave,loadSave=GetSaveTable,LoadScriptSave
            GetSaveTable=function()
                D.Cancel()
                cancelRestoring()
                local result=getSave()
                result.PeldelixDecorate=saved
                return result
            end
            LoadScriptSave=function(data)
                D.End()
                cancelRestoring()
                local value=data and data.PeldelixDecorate
                saved=type(value)=="table" and value.version==1 and type(value.levels)=="table" and value or {version=1,nextid=1,levels={}}
                if not finite(saved.nextid) or saved.nextid<1 then saved.nextid=1 end
                for name,list in pairs(saved.levels) do
                    if type(name)~="string" or type(list)~="table" then saved.levels[name]=nil
                    else
                        for id,item in pairs(list) do
                            local number=tonumber(id)
                            if type(id)~="string" or not finite(number) or number<1 or number>1000000 or
                                type(item)~="table" or type(item.uid)~="string" or type(item.house)~="string" or
                                not finite(item.x) or not finite(item.y) or not finite(item.z) or not finite(item.yaw) then list[id]=nil
                            else saved.nextid=math.max(saved.nextid,number+1) end
                        end
                    end
                end
                saved.nextid=math.min(1000001,math.floor(saved.nextid))
                ready=false restored={} restoring={} currentLevel=""
                return loadSave(data)
            end
            if PlutoPermanentsSaveTable then
                AddToPermanentsTables(GetSaveTable,"PeldelixDecorateGetSave")
                AddToPermanentsTables(LoadScriptSave,"PeldelixDecorateLoadSave")
                AddFunctionsInTableToPermanentsTables(D,"PeldelixDecorateFunctions")
            end
            state()
        end
        """;

	/// <summary>
	/// Every call reads the current startup file and appends another copy of Script. The
	/// PeldelixDecorate guard inside the script makes the extra copies inert.
	/// </summary>
	public static void Attach(BnkFileSystem mounted, string catalog)
	{
		// When the archive has no startup file yet, previous is empty, so the written file becomes
		// preamble, catalog and Script alone. When it exists, its bytes are decoded as UTF-8 and
		// kept whole. This includes any earlier catalog and Script copies, so each Attach makes
		// the file longer. The script's own guard keeps only the first copy's handlers and save
		// hooks active.
		var previous = mounted.TryGetFile("peldelix/mod_init.lua", out var file)
			? Encoding.UTF8.GetString(file.ReadAllBytes()) : "";
		// Script calls Peldelix.on at load time, so the preamble must precede it. The preamble is
		// prepended only when that exact text, compared ordinally, is absent, so repeated attaches
		// don't stack preambles.
		if (!previous.Contains("function Peldelix.on(", StringComparison.Ordinal))
			previous = ModLua.RuntimePreamble() + previous;
		// Newlines keep the end of one chunk from joining the first line of the next. The catalog
		// comes before Script. The script reads PeldelixDecorateCatalog, PeldelixDecorateMovable and
		// PeldelixDecorateFurniture as globals but defines none of them.
		var bytes = Encoding.UTF8.GetBytes(previous + "\n" + catalog + "\n" + Script);
		// The lambda returns the single array built above on every read, and the declared length
		// is taken from that same array, so the size and the content always agree. The file is
		// registered under the same virtual path and name it was read from. This lets later Attach
		// calls find this combined text through TryGetFile and build on it.
		mounted.AddVirtualFile("peldelix/mod_init.lua", "peldelix/mod_init.lua",
			bytes.Length, () => bytes, "Peldelix");
	}
}
