/*
 * Builds a small particle bank byte by byte in big-endian order, parses it into an FxBank, and
 * checks emitter and effect lookup by type, name and hash token, along with the sprite visual's
 * texture, grid and colour. It also checks that play requests keep integer ids too large for a
 * float, that a bank with a wrong magic is refused, and that JSON mod effects parse, report issues
 * by JSON pointer and serialize back stably. Bank() and ModEffect are internal so that
 * FxWriterTests can compose the same inputs.
 */
using System.Buffers.Binary;
using System.Text;
using Peldelix.Fx;
using Peldelix.Fx.Xex;
using Xunit;

namespace Peldelix.Tests;

public class FxTests
{
    /// <summary>
    /// These ids are written into Bank() and used again by the assertions to look the entities up;
    /// FxWriterTests imports them through a static using.
    /// </summary>
    internal const uint SystemId = 0x5150u;
    internal const uint EmitterId = 0x100u;
    internal const uint LightId = 0x200u;

    // A small particle bank, written the way the bank file lays it out: one sprite system, a
    // standard sphere emitter with a rate timeline, a point light, and two effects that both
    // claim the emitter.
    internal static byte[] Bank()
    {
        // Every multi-byte value goes through Bytes, which writes big-endian, so the whole bank
        // uses that byte order.
        var b = new Bytes();
        // The magic comes first; RefusesABankWithoutItsMagic overwrites its first byte.
        b.Ascii("ParticleBankFile");
        b.U32(2); // bank version
        b.U32(1); b.I32(0); // materials
        b.U32(1); b.I32(1); // systems
        b.U32(SystemId); b.U32(1); b.I32(1); // mode 1, one child
        b.F32(0f); b.U32(0xABCDu); // start, material id
        b.U32(7); b.I32(3); // header, three tags
        b.U32(2); b.F32(0.5f); // alpha
        b.U32(4); b.F32(0.5f); b.F32(1f); b.F32(0f); // colour
        // The texture tag writes the FNV-1 lower-case hash of the path, then the path itself as a
        // length, its ASCII bytes and a zero byte.
        b.U32(8); b.U32(XexBankParser.Fnv1LowerResourceName(@"art\fx\spark.tex")); b.Str(@"art\fx\spark.tex");
        b.U32(4); b.U32(2); b.U8(0); b.F32(12f); b.U8(0); b.U8(0); b.F32(0f);
        b.U32(9); // material trailing id
        b.F32(0f); b.F32(1f); b.U32(0); b.U32(3); // loop start, end, count; system trailing id
        b.U32(1); b.I32(2); // entities
        // Standard emitter, sphere, with the wrapper marker at version 3.
        b.U32(0); b.U32(EmitterId); b.U32(1);
        b.U32(0xBAADF00Du); b.U32(3); b.F32(0.25f); b.U8(1); b.U8(0);
        // With no keys, Scalar and Vector write only a key count of zero, so these are empty
        // timelines.
        Scalar(b); Scalar(b); Vector(b);
        for (int i = 6; i <= 11; i++) Scalar(b);
        Vector(b); Scalar(b); Scalar(b); Vector(b); Scalar(b);
        b.U8(0); b.U8(0); b.F32(1f); // release trail, collider, restitution
        // The rate timeline gets keys (0, 20) and (1, 5), which the test reads back as
        // emitter.Rate.Keys.
        b.U8(0); Scalar(b, (0f, 20f), (1f, 5f)); Scalar(b); // rate keyed, rate spread
        // The 40 written here is read back as MaxActive 40f.
        b.I32(40); b.F32(2f); b.F32(0.8f); b.F32(1f); b.F32(25f); b.F32(32f);
        b.U8(0); b.U8(0); b.U8(0);
        Common(b);
        // Point light.
        b.U32(7); b.U32(LightId); b.U32(0);
        // 0x4A4A comes back as the light's HaloTextureHash; the vector timeline has a single key
        // at time 0.
        b.U8(0); b.U32(0x4A4Au); Vector(b, (0f, 1f, 0.5f, 0.25f));
        for (int i = 15; i <= 23; i++) Scalar(b);
        Scalar(b); Scalar(b);
        Common(b);
        b.U32(3); b.I32(2); // effects, section version 3
        // fx_torch is written first, so it keeps EmitterId. It also lists the light with system 0,
        // and the test expects that part to have system -1.
        Effect(b, FxBank.Fnv1Lower("fx_torch"), (EmitterId, SystemId), (LightId, 0u));
        // This second claim on EmitterId is what raises AmbiguousTypes to 1.
        Effect(b, FxBank.Fnv1Lower("fx_other"), (EmitterId, SystemId));
        // These trailing bytes follow the framed sections; FxWriterTests checks that they are
        // still the last four bytes after composing.
        b.U32(0x7777u); // tail after the framed sections
        return b.ToArray();

        // This block is written after each entity's own fields, for both the emitter and the
        // light.
        static void Common(Bytes b)
        {
            b.U32(1); b.F32(1f); b.F32(2f); b.F32(3f); b.F32(0f); b.F32(0f); b.F32(0f); b.F32(1f);
            b.U8(0); b.I32(0); b.F32(16f); b.U32(5);
        }
        // A timeline is written as a key count followed by one (time, value) pair of floats per
        // key.
        static void Scalar(Bytes b, params (float T, float V)[] keys)
        {
            b.I32(keys.Length);
            foreach (var (t, v) in keys) { b.F32(t); b.F32(v); }
        }
        static void Vector(Bytes b, params (float T, float X, float Y, float Z)[] keys)
        {
            b.I32(keys.Length);
            foreach (var (t, x, y, z) in keys) { b.F32(t); b.F32(x); b.F32(y); b.F32(z); }
        }
        // Each item writes three words: the entity id, the system id and a zero. The 2 written as
        // priority shows up as the third field of each expected FxEffectPart.
        static void Effect(Bytes b, uint id, params (uint Entity, uint System)[] items)
        {
            b.U32(id); b.U8(0); b.U32(1); // z-sort, update frequency
            b.I32(1); b.U32(2); b.I32(items.Length); // one type vector, priority 2
            foreach (var (entity, system) in items) { b.U32(entity); b.U32(system); b.U32(0); }
            b.U32(11);
        }
    }

    [Fact]
    public void BankModelLooksUpEmittersAndEffectsByType()
    {
        var bank = new FxBank();
        // Parse returns false and fills bank.Error, which serves as the assertion message.
        Assert.True(Engine_FxBank.Parse(Bank(), bank), bank.Error);

        var emitter = bank.EmitterForType(EmitterId)!;
        Assert.True(emitter.HasMotion);
        Assert.Equal(0.25f, emitter.SpawnRadius);
        Assert.Equal(40f, emitter.MaxActive);
        Assert.Equal(new[] { (0f, 20f), (1f, 5f) }, emitter.Rate!.Keys);
        Assert.True(bank.EmitterForType(LightId)!.IsLight);
        Assert.Equal(0x4A4Au, bank.EmitterForType(LightId)!.HaloTextureHash);

        // The first effect to claim a type keeps it; the second claim counts as ambiguous.
        Assert.Equal(FxBank.Fnv1Lower("fx_torch"), bank.EffectForType(EmitterId));
        Assert.Equal(1, bank.AmbiguousTypes);

        // A mixed-case name still finds the effect stored under the hash of "fx_torch".
        var torch = bank.FindByName("FX_Torch")!;
        Assert.Equal(new[] { new FxEffectPart(0, 0, 2, 0, -1), new FxEffectPart(1, -1, 2, 0, -1) }, torch.Parts);
        // The token is "FX_" followed by the hash in eight upper-case hex digits, and it parses
        // back to that hash.
        Assert.True(FxBank.TryParseHashToken($"FX_{torch.NameHash:X8}", out var token));
        Assert.Same(torch, bank.FindByHash(token));
        Assert.Equal(1, bank.Composition(torch.NameHash).Lights);

        var visual = Assert.Single(bank.Systems[0].Visuals);
        Assert.Equal(@"art\fx\spark.tex", visual.Texture);
        Assert.Equal((4, 2), (visual.TexCols, visual.TexRows));
        Assert.Equal(new[] { 0.5f, 1f, 0f }, visual.Color);
    }

    [Fact]
    public void PlayRequestsKeepIdsAndEntitiesPastFloatPrecision()
    {
        // 16777217 is 2^24 + 1, the first integer a float cannot hold exactly, so passing shows
        // the id and entity are not read through a float.
        var request = Assert.NotNull(Engine_FxPlayer.ParseRequest("op=stop,id=16777217,entity=16777219"));
        Assert.Equal(16777217u, request.Id);
        Assert.Equal(16777219u, request.Entity);
    }

    [Fact]
    public void RefusesABankWithoutItsMagic()
    {
        var bytes = Bank();
        bytes[0] = (byte)'X';
        var bank = new FxBank();
        Assert.False(Engine_FxBank.Parse(bytes, bank));
        Assert.False(bank.Ok);
        Assert.Equal("bad magic", bank.Error);
    }

    /// <summary>
    /// A single effect in format 1 with one part, one emitter and one system; group 1 becomes the
    /// third field of the part.
    /// </summary>
    internal const string ModEffect = """
        { "format": 1, "name": "mod_flame", "updateFrequency": 1, "scale": 1, "tint": [1, 0.5, 1],
          "parts": [ { "emitter": 0, "system": 0, "group": 1, "vector": 0 } ],
          "emitters": [ { "typeId": 0, "subType": 1, "maxActive": 48, "spawnRadius": 0.3,
                          "params": { "rate": [[0, 24]], "speed": [[0, 1.5], [1, 0.2]] } } ],
          "systems": [ { "mode": 1, "visuals": [ { "hasTexture": true, "texture": "art\\fx\\flame.tex",
                          "hasSize": true, "sizeX": 0.5, "sizeY": 0.7 } ] } ] }
        """;

    [Fact]
    public void EffectJsonReadsReportsAndWritesBack()
    {
        var issues = new List<Engine_FxEffectJson.Issue>();
        // Parse returns the effects that loaded and appends every issue found; only those with
        // Error set block loading.
        var effect = Assert.Single(Engine_FxEffectJson.Parse(ModEffect, issues));
        Assert.DoesNotContain(issues, i => i.Error);
        Assert.Equal(new[] { 1f, 0.5f, 1f }, effect.Tint);
        var emitter = Assert.Single(effect.Emitters);
        Assert.True(emitter.HasMotion);
        Assert.Equal(new[] { (0f, 1.5f), (1f, 0.2f) }, emitter.Speed!.Keys);
        Assert.Equal(new FxEffectPart(0, 0, 1, 0, -1), Assert.Single(effect.Parts));

        var text = Engine_FxEffectJson.Serialize(effect);
        // Serialize, parse and serialize again must give the same text, so the output is stable
        // even though it need not match the hand-written input.
        Assert.Equal(text, Engine_FxEffectJson.Serialize(Assert.Single(Engine_FxEffectJson.Parse(text, issues))));
    }

    [Fact]
    public void EffectJsonRefusesBadFields()
    {
        var issues = new List<Engine_FxEffectJson.Issue>();
        // A string in a numeric field is an error, reported at the JSON pointer of that field.
        var bad = ModEffect.Replace("\"maxActive\": 48", "\"maxActive\": \"lots\"");
        Assert.Empty(Engine_FxEffectJson.Parse(bad, issues));
        var issue = Assert.Single(issues, i => i.Error);
        Assert.Equal("/emitters/0/maxActive", issue.Pointer);

        issues.Clear();
        // The only emitter has index 0, so a part pointing at emitter 3 is refused.
        Assert.Empty(Engine_FxEffectJson.Parse(ModEffect.Replace("\"emitter\": 0", "\"emitter\": 3"), issues));
        Assert.Equal("/parts/0/emitter", Assert.Single(issues, i => i.Error).Pointer);

        // An unknown key is only a warning: the effect still loads.
        issues.Clear();
        Assert.Single(Engine_FxEffectJson.Parse(ModEffect.Replace("\"scale\": 1", "\"scael\": 1"), issues));
        Assert.Equal("/scael", Assert.Single(issues).Pointer);
        Assert.False(issues[0].Error);

        // A list whose format this reader does not know loads none of its effects.
        issues.Clear();
        // The effect is wrapped in an object with an "effects" list and format 2, and its own
        // format key is removed; the error is reported on the wrapper's /format.
        Assert.Empty(Engine_FxEffectJson.Parse("{ \"format\": 2, \"effects\": [" + ModEffect.Replace("\"format\": 1, ", "") + "] }", issues));
        Assert.Equal("/format", Assert.Single(issues, i => i.Error).Pointer);
    }

    /// <summary>
    /// I32 reinterprets the int's bits and F32 writes the float's IEEE bits, both through the
    /// big-endian U32. Str writes the length without the trailing zero byte.
    /// </summary>
    sealed class Bytes
    {
        readonly List<byte> _bytes = new();
        public void U8(byte v) => _bytes.Add(v);
        public void U32(uint v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(s, v); _bytes.AddRange(s.ToArray()); }
        public void I32(int v) => U32((uint)v);
        public void F32(float v) => U32(BitConverter.SingleToUInt32Bits(v));
        public void Ascii(string s) => _bytes.AddRange(Encoding.ASCII.GetBytes(s));
        public void Str(string s) { U32((uint)s.Length); Ascii(s); U8(0); }
        public byte[] ToArray() => _bytes.ToArray();
    }
}
