/*
 * Maps integer item category codes to plural folder names and singular labels, and parses folder
 * names back into codes. Order sets the display sequence for sorting. Negative codes all count as
 * unknown or unset, and codes with no constant are written as "Category N". Both cases survive a
 * round trip through FolderOf and TryParseFolder.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Equipment
{
    public static class Engine_ItemCategories
    {
        public const int Uncategorised = 0;
        public const int Weapon = 1;
        public const int Archaeology = 2;
        public const int Gift = 3;
        public const int Trophy = 4;
        public const int Alcohol = 5;
        public const int Potion = 6;
        public const int Augment = 7;
        public const int Dye = 8;
        public const int Hair = 9;
        public const int Beard = 10;
        public const int Moustache = 11;
        public const int Tattoo = 12;
        public const int Makeup = 13;
        public const int HeroTitle = 14;
        public const int Furniture = 15;
        public const int Quest = 16;
        public const int Hat = 17;
        public const int Coat = 18;
        public const int Shirt = 19;
        public const int Gloves = 20;
        public const int Trousers = 21;
        public const int Boots = 22;
        /// <summary>
        /// No constant uses the value 24, so FolderOf(24) gives "Category 24".
        /// </summary>
        public const int Accessory = 23;
        public const int Outfit = 25;
        public const int MiscProp = 26;

        public const string UnknownFolder = "Other";

        /// <summary>
        /// Lists all 26 constants once each, Quest first and Uncategorised last. A code's position
        /// here is its Rank.
        /// </summary>
        public static readonly int[] Order = new int[] {
            Quest, Weapon, Outfit, Hat, Coat, Shirt, Gloves, Trousers, Boots, Accessory,
            Hair, Beard, Moustache, Tattoo, Makeup, Dye, Potion, Augment, Alcohol,
            Gift, Trophy, Archaeology, HeroTitle, Furniture, MiscProp, Uncategorised,
        };

        /// <summary>
        /// Plural folder name for a code. Any negative code gives "Other". Any other code without a
        /// constant gives "Category N", for example 30 gives "Category 30".
        /// </summary>
        public static string FolderOf(int category) => category switch
        {
            Uncategorised => "Uncategorised",
            Weapon => "Weapons",
            Archaeology => "Archaeology",
            Gift => "Gifts",
            Trophy => "Trophies",
            Alcohol => "Alcohol",
            Potion => "Potions",
            Augment => "Augments",
            Dye => "Dyes",
            Hair => "Hair",
            Beard => "Beards",
            Moustache => "Moustaches",
            Tattoo => "Tattoos",
            Makeup => "Makeup",
            HeroTitle => "Hero Titles",
            Furniture => "Furniture",
            Quest => "Quest Items",
            Hat => "Hats",
            Coat => "Coats",
            Shirt => "Shirts",
            Gloves => "Gloves",
            Trousers => "Trousers",
            Boots => "Boots",
            Accessory => "Accessories",
            Outfit => "Outfits",
            MiscProp => "Misc Props",
            < 0 => UnknownFolder,
            _ => $"Category {category}",
        };

        /// <summary>
        /// Singular counterpart of FolderOf. Negative codes give "Unknown" here instead of "Other".
        /// </summary>
        public static string LabelOf(int category) => category switch
        {
            Uncategorised => "Uncategorised",
            Weapon => "Weapon",
            Archaeology => "Archaeology",
            Gift => "Gift",
            Trophy => "Trophy",
            Alcohol => "Alcohol",
            Potion => "Potion",
            Augment => "Augment",
            Dye => "Dye",
            Hair => "Hair",
            Beard => "Beard",
            Moustache => "Moustache",
            Tattoo => "Tattoo",
            Makeup => "Makeup",
            HeroTitle => "Hero Title",
            Furniture => "Furniture",
            Quest => "Quest Item",
            Hat => "Hat",
            Coat => "Coat",
            Shirt => "Shirt",
            Gloves => "Gloves",
            Trousers => "Trousers",
            Boots => "Boots",
            Accessory => "Accessory",
            Outfit => "Outfit",
            MiscProp => "Misc Prop",
            < 0 => "Unknown",
            _ => $"Category {category}",
        };

        /// <summary>
        /// Any negative code is shown as "-1 (unset)", so -7 also prints "-1 (unset)". A code of 5
        /// gives "5 (Alcohol)".
        /// </summary>
        public static string DescribeCategory(int category) =>
            category < 0 ? "-1 (unset)" : $"{category} ({LabelOf(category)})";

        /// <summary>
        /// Reverses FolderOf, ignoring case. Known folder names are tried in Order sequence first.
        /// "Other" maps to -1, so every negative code comes back as -1.
        /// </summary>
        public static bool TryParseFolder(string folder, out int category)
        {
            foreach (int c in Order)
            {
                if (FolderOf(c).Equals(folder, StringComparison.OrdinalIgnoreCase))
                {
                    category = c;
                    return true;
                }
            }
            if (folder.Equals(UnknownFolder, StringComparison.OrdinalIgnoreCase))
            {
                category = -1;
                return true;
            }
            // Reads the number after "Category ", so "Category 30" gives 30. If the number does
            // not parse, the method falls through and returns false with -1.
            if (folder.StartsWith("Category ", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(folder.Substring("Category ".Length), out category))
                return true;

            category = -1;
            return false;
        }

        /// <summary>
        /// Codes not in Order, including negatives and 24, all share rank 26 and sort after every
        /// known category.
        /// </summary>
        public static int Rank(int category)
        {
            int index = System.Array.IndexOf(Order, category);
            return index >= 0 ? index : Order.Length;
        }

        /// <summary>
        /// Equal ranks are broken by numeric value, so -1, 24 and 30 sort in that order at the end.
        /// SortCategories([0, 1, 16]) returns [16, 1, 0].
        /// </summary>
        public static int CompareCategories(int a, int b)
        {
            int byRank = Rank(a).CompareTo(Rank(b));
            return byRank != 0 ? byRank : a.CompareTo(b);
        }

        public static List<int> SortCategories(IEnumerable<int> categories)
        {
            // Copies the input before sorting, so the caller's sequence is left unchanged.
            List<int> list = new List<int>(categories);
            list.Sort(CompareCategories);
            return list;
        }
    }
}
