/*
 * Checks the option list the wardrobe builds for one clothing slot and the comma-joined hint text
 * made from it.
 */
using Peldelix.Equipment;
using Peldelix.Hero;
using Xunit;

namespace Peldelix.Tests;

public class CharactersWardrobeTests
{
    [Fact]
    public void WardrobeOffersNoneThenEachGarmentOfTheSlot()
    {
        var coat = new ClothingEntry { RecordHash = 0x10, Slot = ClothingSlot.Coat, Name = "Highwayman Coat" };
        var twin = new ClothingEntry { RecordHash = 0x20, Slot = ClothingSlot.Coat, Name = "Highwayman Coat" };
        var vest = new ClothingEntry { RecordHash = 0x30, Slot = ClothingSlot.Coat, Name = "Vest, Leather" };

        List<WardrobeOption> options = Engine_HeroWardrobe.OptionsFor(new[] { coat, twin, vest });

        Assert.Null(options[0].Entry);
        Assert.Same(coat, options[1].Entry);
        Assert.Same(vest, options[3].Entry);
        // The names in the hint are joined by commas, so the comma in "Vest, Leather" turns into a
        // space. The second coat that repeats an earlier name gets its record hash as eight hex
        // digits.
        Assert.Equal("None,Highwayman Coat,Highwayman Coat (0x00000020),Vest  Leather", Engine_HeroWardrobe.HintFor(options));
    }
}
