/*
 * Follows the GDB links from each sale-sign entity in a save map to the building it sells, and
 * gathers that building's display and economic data into a PropertyInfo keyed by the sign's hash.
 * Extract walks from the sign record through its sale-sign component link and the BuildingToSell
 * reference to the building record. It then reads values from the building's component and its
 * income component, searching each one before the building record itself. ReadRaw does every read,
 * ReadTag keeps only text-like references, AppendField formats labelled values, and TypeName turns
 * the building-type bit mask into words.
 */
using System;
using System.Collections.Generic;
using Peldelix.Gdb;

namespace Peldelix.Entities;

/// <summary>The static data behind shop/property signs.
/// The sign creature carries a logical GDB link; every building inherits
/// its value, name, address and descriptions from its gameplay component.</summary>
public sealed class PropertyInfo
{
    public string SaleSignEntityName { get; set; } = string.Empty;
    public uint BuildingEntityHash { get; set; }
    public string BuildingEntityName { get; set; } = string.Empty;
    public uint BuildingNameTag { get; set; }
    public uint BuildingAddressTag { get; set; }
    public uint BuildingAnecdotesTag { get; set; }
    public uint BuildingBenefitsTag { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Anecdotes { get; set; } = string.Empty;
    public string Benefits { get; set; } = string.Empty;
    /// <summary>
    /// -1 means no usable Int or Enum price was found.
    /// </summary>
    public int BasicSalePrice { get; set; } = -1;
    /// <summary>
    /// -1 means unknown. Otherwise the value is 1 or 0, read from a Bool field.
    /// </summary>
    public int CanRent { get; set; } = -1;
    public string BuildingTypeName { get; set; } = string.Empty;
    /// <summary>
    /// Labelled values in the order of the BuildingFields table, followed by the IncomeFields
    /// table. Fields that are missing or format to an empty string are left out.
    /// </summary>
    public List<KeyValuePair<string,string>> Fields { get; } = new();
}

public static class Engine_PropertyDetails
{
    /// <summary>
    /// Field and component hashes looked up in GDB records. They are compared as raw values.
    /// </summary>
    public const uint BuildingSaleSignComponent=0xBD0B8004;
    public const uint BuildingToSell=0x48FE32FA;
    public const uint BuildingComponent=0x2BB2DD22;
    public const uint BuildingIncomeComponent=0xFF54B615;
    public const uint BuildingName=0x6D0DD750;
    public const uint BuildingAddress=0x764CA4F3;
    public const uint BuildingAnecdotes=0x0F0F4579;
    public const uint BuildingBenefits=0xE9A32859;
    public const uint BasicSalePrice=0xF8926AC3;
    public const uint CanRent=0xCE8EC970;
    public const uint BuildingType=0x73909541;
    public const uint TypeField=0x161478BD;

    static readonly (string Label,uint Hash)[] BuildingFields={
        ("Building wealth offset",0x078705A7),("Economic change modifier",0x617E0339),("Economy value modifier",0xB8E6AEAD),
        ("Furniture value modifier",0x50A15F93),("Income multiplier",0x91BDB719),("Selling multiplier",0x9F5BE9E2),
        ("Not-for-sale adjustment",0x66705185),("Income-to-wealth multiplier",0xAA1B2BC5),("Decoration-to-wealth multiplier",0xAF5A30A6),
        ("Rent morality modifier",0xA90D8D54),("Beds",0xA47B4195),("Initial furniture level",0x96EB25B7),
        ("Cost to sleep here",0xBA25B9F0),("Can be decorated",0xE4B79F49),("Can sell once purchased",0x9572CC55),
        ("Check buyer is standing inside",0x70F96C57),("Is dungeon",0x42533825),("Dungeon rent",0x557421A8),("Populate",0x0D37617B)};
    static readonly (string Label,uint Hash)[] IncomeFields={("Days between income drops",0xA0330F81),("Maximum income drops",0xE78B07AA)};
    /// <summary>
    /// Each bit is tested separately, so one building can carry several type names.
    /// </summary>
    static readonly (uint Bit,string Name)[] TypeBits={(0x1,"Home"),(0x2,"Dock"),(0x4,"Farm"),(0x8,"Town hall"),(0x10,"Warehouse"),
        (0x20,"Shop"),(0x40,"Tavern"),(0x80,"Bordello"),(0x100,"Unique property"),(0x200,"Market stall"),(0x400,"Coach house")};

    /// <summary>
    /// Signs whose chain breaks before a building hash is found are left out. A building hash with
    /// no record of its own still gets an entry that holds only its name.
    /// </summary>
    public static Dictionary<uint,PropertyInfo> Extract(GdbMulti multi, IReadOnlyList<KeyValuePair<uint,string>> saveMap)
    {
        var fallbackNames=new Dictionary<uint,string>();
        // TryAdd keeps the first name seen for a repeated hash. That name is preferred over the
        // catalogue's name for the building.
        foreach(var item in saveMap)fallbackNames.TryAdd(item.Key,item.Value);

        var result=new Dictionary<uint,PropertyInfo>();
        foreach(var sign in saveMap)
        {
            if(!multi.TryLookup(sign.Key,out var signRecord))continue;
            if(!multi.TryFindInherited(signRecord,BuildingSaleSignComponent,6,out _,out uint linkHash,out _))continue;
            if(!IsRef(linkHash))continue;
            if(!multi.TryLookup(linkHash,out var linkRecord))continue;
            if(!multi.TryFindInherited(linkRecord,BuildingToSell,-1,out _,out uint buildingHash,out var buildingType))continue;
            // The building link is accepted only when its field is a String, Reference or
            // ResourceReference and the value passes IsRef.
            if(buildingType is not(GdbFieldType.String or GdbFieldType.Reference or GdbFieldType.ResourceReference) || !IsRef(buildingHash))continue;

            var info=new PropertyInfo{SaleSignEntityName=sign.Value,BuildingEntityHash=buildingHash,
                BuildingEntityName=fallbackNames.TryGetValue(buildingHash,out var name)?name:multi.NameOf(buildingHash)};
            if(multi.TryLookup(buildingHash,out var buildingRecord))
            {
                if(multi.TryFindInherited(buildingRecord,BuildingComponent,6,out _,out uint componentHash,out _) && IsRef(componentHash) && multi.TryLookup(componentHash,out var component))
                {
                    // The component comes first, so its values override any that the building
                    // record also carries.
                    var sources=new[] { component, buildingRecord };
                    info.BuildingNameTag=ReadTag(multi,sources,BuildingName);
                    info.BuildingAddressTag=ReadTag(multi,sources,BuildingAddress);
                    info.BuildingAnecdotesTag=ReadTag(multi,sources,BuildingAnecdotes);
                    info.BuildingBenefitsTag=ReadTag(multi,sources,BuildingBenefits);
                    info.DisplayName=info.BuildingNameTag!=0?multi.NameOf(info.BuildingNameTag):string.Empty;
                    info.Address=info.BuildingAddressTag!=0?multi.NameOf(info.BuildingAddressTag):string.Empty;
                    if(ReadRaw(multi,sources,BasicSalePrice,out uint price,out var priceType) && (priceType==GdbFieldType.Int || priceType==GdbFieldType.Enum))
                        info.BasicSalePrice=unchecked((int)price);
                    if(ReadRaw(multi,sources,CanRent,out uint canRent,out var canRentType) && canRentType==GdbFieldType.Bool)
                        info.CanRent=canRent!=0?1:0;

                    uint typeValue=0;
                    if(ReadRaw(multi,sources,BuildingType,out uint rawType,out var rawTypeField))
                    {
                        // The type is either held directly as an Int or Enum, or as a reference to
                        // a record whose TypeField holds the Int or Enum.
                        if(rawTypeField==GdbFieldType.Int || rawTypeField==GdbFieldType.Enum) typeValue=rawType;
                        else if((rawTypeField==GdbFieldType.Reference || rawTypeField==GdbFieldType.ResourceReference) && IsRef(rawType) && multi.TryLookup(rawType,out var type) && multi.TryFindInherited(type,TypeField,-1,out _,out uint enumValue,out var enumType) && (enumType==GdbFieldType.Int || enumType==GdbFieldType.Enum))
                            typeValue=enumValue;
                    }
                    // A zero type mask leaves BuildingTypeName empty.
                    if(typeValue!=0)info.BuildingTypeName=TypeName(typeValue);

                    foreach(var field in BuildingFields)AppendField(multi,info,sources,field.Label,field.Hash);
                }
                if(multi.TryFindInherited(buildingRecord,BuildingIncomeComponent,6,out _,out uint incomeHash,out _) && IsRef(incomeHash) && multi.TryLookup(incomeHash,out var income))
                {
                    var sources=new[] { income, buildingRecord };
                    foreach(var field in IncomeFields)AppendField(multi,info,sources,field.Label,field.Hash);
                }
            }
            if(string.IsNullOrEmpty(info.DisplayName))info.DisplayName=info.BuildingEntityName;
            // A repeated sign hash overwrites the earlier entry.
            result[sign.Key]=info;
        }
        return result;
    }

    /// <summary>
    /// Returns the first source, in array order, that holds the field through inheritance. On
    /// failure raw is 0 and type is Bool.
    /// </summary>
    static bool ReadRaw(GdbMulti multi, GdbCursor[] sources, uint fieldHash, out uint raw, out GdbFieldType type)
    {
        foreach(var source in sources)
            if(multi.TryFindInherited(source,fieldHash,-1,out _,out raw,out type))return true;
        raw=0;type=GdbFieldType.Bool;return false;
    }

    /// <summary>
    /// Yields 0 unless the field is a String or ResourceReference that passes IsRef.
    /// </summary>
    static uint ReadTag(GdbMulti multi, GdbCursor[] sources, uint fieldHash)
        => ReadRaw(multi,sources,fieldHash,out uint raw,out var type) && (type is GdbFieldType.String or GdbFieldType.ResourceReference) && IsRef(raw) ? raw : 0;

    /// <summary>
    /// Formats the value by its field type. Bools become Yes or No, and ints and enums are signed.
    /// Empty values, such as unhandled types or non-finite floats, are not added.
    /// </summary>
    static void AppendField(GdbMulti multi, PropertyInfo info, GdbCursor[] sources, string label, uint hash)
    {
        if(!ReadRaw(multi,sources,hash,out uint raw,out var type)) return;
        string value = type switch {
            GdbFieldType.Bool => raw!=0?"Yes":"No",
            GdbFieldType.Int or GdbFieldType.Enum => unchecked((int)raw).ToString(),
            GdbFieldType.Float => FormatFloat(raw),
            GdbFieldType.String or GdbFieldType.Reference or GdbFieldType.ResourceReference => multi.NameOf(raw),
            _ => string.Empty};
        if(value.Length!=0)info.Fields.Add(new KeyValuePair<string,string>(label,value));
    }

    static string FormatFloat(uint raw)
    {
        // The raw bits are reinterpreted as a float: 0x3FC00000 becomes 1.5 and prints as "1.5".
        // The "0.###" format rounds 0.12345 to "0.123".
        float f=BitConverter.Int32BitsToSingle(unchecked((int)raw));
        return float.IsFinite(f)?f.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture):string.Empty;
    }

    /// <summary>
    /// Joins the names of the set bits with " / ". Any leftover bits, or a value with no known bit,
    /// add the whole value in hex: 0x21 gives "Home / Shop", and 0x1001 gives "Home / Type
    /// 0x00001001".
    /// </summary>
    static string TypeName(uint value)
    {
        string result=string.Empty; uint remaining=value;
        foreach(var bit in TypeBits)
            if((value&bit.Bit)!=0){result=result.Length==0?bit.Name:result+" / "+bit.Name;remaining&=~bit.Bit;}
        if(remaining!=0||result.Length==0)
        { string raw=$"Type 0x{value:X8}"; result=result.Length==0?raw:result+" / "+raw; }
        return result;
    }
    /// <summary>
    /// Zero and this one fixed value are both treated as an absent link.
    /// </summary>
    static bool IsRef(uint hash)=>hash!=0 && hash!=0x811C9DC5;
}
