/*
 * Parses the shipped test bank both as frames and as a model, and checks that writing it back with
 * no mod effects gives identical bytes. It then composes the JSON mod effect into the bank,
 * reparses the result and checks the new emitter and system values, the shipped effects and the
 * trailing bytes. Bank() and ModEffect come from FxTests through the static using.
 */
using System.Buffers.Binary;
using Peldelix.Fx;
using Peldelix.Fx.Xex;
using Xunit;
using static Peldelix.Tests.FxTests;

namespace Peldelix.Tests;

public class FxWriterTests
{
    [Fact]
    public void WriterKeepsAnUneditedBankAndStoresAModEffect()
    {
        var shipped = Bank();
        var frames = new XexBank();
        Assert.True(XexBankParser.ParseBank(shipped, frames));
        var unedited = new FxBank();
        Engine_FxBank.Parse(shipped, unedited);
        // With an empty mod result the writer reproduces the shipped bytes exactly.
        Assert.Equal(shipped, Engine_FxBankWriter.Write(shipped, frames, unedited, new Engine_FxModEffects.Result()));

        var issues = new List<Engine_FxEffectJson.Issue>();
        var effect = Assert.Single(Engine_FxEffectJson.Parse(ModEffect, issues));
        var composed = Engine_FxBankWriter.Compose(shipped, [new Engine_FxModEffects.Source("mod", "fx/effects/mod_flame.json", effect)], out var error);
        Assert.NotNull(composed);
        Assert.Equal(1, composed.Result.EffectsAdded);

        var back = new FxBank();
        Assert.True(Engine_FxBank.Parse(composed.Bytes, back), back.Error);
        var flame = back.FindByName("mod_flame")!;
        var part = Assert.Single(flame.Parts);
        var emitter = back.Emitters[part.Emitter];
        // The emitter's entity id is derived from the effect name, the role and the index, not
        // taken from the JSON typeId of 0.
        Assert.Equal(Engine_FxEffectJson.DerivedId("mod_flame", "emitter", 0), emitter.EntityId);
        Assert.Equal((48f, 0.3f), (emitter.MaxActive, emitter.SpawnRadius));
        Assert.Equal(new[] { (0f, 24f) }, emitter.Rate!.Keys);
        var visual = Assert.Single(back.Systems[part.System].Visuals);
        Assert.Equal(@"art\fx\flame.tex", visual.Texture);
        Assert.Equal((0.5f, 0.7f), (visual.SizeX, visual.SizeY));
        // The shipped effects are still there, drawing the shipped rows.
        Assert.Equal(2, back.FindByName("fx_torch")!.Parts.Count);
        // The last four bytes are still the 0x7777 tail that Bank() writes after its sections.
        Assert.Equal(0x7777u, BinaryPrimitives.ReadUInt32BigEndian(composed.Bytes.AsSpan(composed.Bytes.Length - 4)));
    }
}
