/*
 * The corpse policy is tested on small arrays of slot summaries, where a span limits which slots
 * are considered. The skip index is tested through one park-and-hit cycle inside a walk.
 * Attachment placement is checked against a record written straight into a private dictionary.
 */
using Godot;
using Peldelix.Entities;
using Xunit;

namespace Peldelix.Tests;

/// <summary>Entities: which retained corpse fades out first when the count is over the cap.</summary>
public sealed class EntitiesCorpseTests
{
    [Fact]
    public void EvictionTakesTheOldestDistantLiveCorpseElseTheOldestLiveOne()
    {
        var camera = Vector3.Zero;
        // Each summary gives a position, an age-like value where larger means older, and whether
        // the slot is already fading.
        Engine_CorpsePolicy.CorpseSlotSummary[] slots =
        {
            new(new Vector3(5, 0, 0), 40f, false),   // near, oldest live
            new(new Vector3(30, 0, 0), 10f, false),  // distant
            new(new Vector3(40, 0, 0), 20f, false),  // distant, older
            new(new Vector3(50, 0, 0), 90f, true),   // already fading
        };

        // Slots 1 and 2 are the distant ones, and slot 2 at 20 is older than slot 1 at 10. The
        // older near slot 0 loses, and fading slot 3 is never a candidate.
        Assert.Equal(2, Engine_CorpsePolicy.SelectEvictionIndex(slots, camera));
        // With no distant slot, the oldest live one is chosen, here the only one.
        Assert.Equal(0, Engine_CorpsePolicy.SelectEvictionIndex(slots.AsSpan(0, 1), camera));
        // A span holding only a fading slot gives -1.
        Assert.Equal(-1, Engine_CorpsePolicy.SelectEvictionIndex(slots.AsSpan(3, 1), camera));
    }

    [Fact]
    public void AnEntryParkedInAWalkAndHitLaterInItIsOwnedAndDrawn()
    {
        var index = new Engine_EntitySkipIndex();
        index.BeginWalk();
        // The record value 42 is what AddDrawn reports once the entry has been hit.
        index.Park(0x1000u, 7ul, Engine_EntitySkipIndex.Kind.Still, 42u, "still");

        Assert.True(index.TryHit(0x1000u, 7ul, out var kind));
        Assert.Equal(Engine_EntitySkipIndex.Kind.Still, kind);
        Assert.True(index.Owns(0x1000u));
        Assert.Equal(1, index.OwnedHits);
        var records = new HashSet<uint>();
        index.AddDrawn(records, new List<(uint Address, string Key)>());
        Assert.Equal(new[] { 42u }, records);
    }

    [Fact]
    public void AFurnitureModelOnAHandDummyIsNotPlacedWhenNoFlagIsGiven()
    {
        var attachments = new Engine_EntityAttachments();
        // The private _byChild field is read by reflection, so renaming it breaks this test at
        // runtime.
        var byChild = (Dictionary<uint, Engine_EntityAttachments.Record>)typeof(Engine_EntityAttachments)
            .GetField("_byChild", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(attachments)!;
        byChild[1u] = new Engine_EntityAttachments.Record
        {
            Child = 1u, HaveGrip = true, DummyResolved = true, DummyFound = true, Dummy = "Character.Carry.Hand.R",
        };

        Assert.False(attachments.TryPlace(1u, Transform3D.Identity, Transform3D.Identity, Transform3D.Identity,
            null, [], out _, childModelPath: "Props/Chair01"));
    }
}
