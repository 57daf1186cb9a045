using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower
{
    /// <summary>
    /// Deck of warriors and numbered cards dealt into a triangle of rows. Shuffle logic,
    /// burn cards, cheat replacement, and the scoring rules for rows of matching cards.
    /// </summary>
    public sealed class DeckOfCards
    {
        private readonly IPubRandom _random;

        /// <summary>
        /// Builds the deck of warriors and numbered cards.
        /// </summary>
        public DeckOfCards(
            int rangeOfCards,
            int numberOfCards,
            int numberOfWarriors,
            int numberOfRows,
            IPubRandom random)
        {
            _random = random;

            RangeOfCards = rangeOfCards;
            NumberOfCards = numberOfCards;
            NumberOfWarriors = numberOfWarriors;
            NumberOfRows = numberOfRows;

            // Warriors are stored as 0 and come first, followed by each value 1..rangeOfCards
            // repeated numberOfCards times. With range 3, two of each and one warrior, the deck is
            // [0,1,1,2,2,3,3], 7 cards.
            Cards = new List<int>(numberOfWarriors + (rangeOfCards * numberOfCards));
            for (int a = 0; a < NumberOfWarriors; a++)
            {
                Cards.Add(0);
            }
            for (int a = 1; a <= RangeOfCards; a++)
            {
                for (int b = 0; b < NumberOfCards; b++)
                {
                    Cards.Add(a);
                }
            }

            TotalCards = Cards.Count;
        }

        public List<int> Cards { get; }

        public int TotalCards { get; }

        public int RangeOfCards { get; }

        public int NumberOfCards { get; }

        public int NumberOfWarriors { get; }

        public int NumberOfRows { get; }

        public int BurnedCard { get; private set; }

        public int CheatCard { get; private set; }

        /// <summary>
        /// Simulates shuffling the deck by doing 7 passes. Each pass pulls cards at
        /// random and puts them on the end of the deck. At the end of a shuffle,
        /// there is no burned card.
        /// </summary>
        public void Shuffle()
        {
            for (int shufflePass = 0; shufflePass < 7; shufflePass++)
            {
                // Each moved card lands past the shrinking pick range, so every card moves exactly
                // once per pass and each pass fully reorders the deck. The index stays below a
                // because NextDouble is below 1.
                for (int a = TotalCards; a > 0; a--)
                {
                    int index = (int)Math.Floor(_random.NextDouble() * a);
                    int tempCard = Cards[index];
                    Cards.RemoveAt(index);
                    Cards.Add(tempCard);
                }
                BurnedCard = 0;
            }
        }

        /// <summary>
        /// Searches through the cards to find the last warrior. This is used to tell
        /// if the player has used all his burn cards, and in order to find a replace
        /// card during a cheat.
        /// </summary>
        public int FindLastHero()
        {
            // Scans the whole deck, not only the dealt rows; -1 means no warrior.
            for (int i = TotalCards - 1; i >= 0; i--)
            {
                if (Cards[i] == 0)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Replaces a card with the last warrior. Only works if the warrior is above
        /// the replaced card.
        /// </summary>
        public bool ExecuteCheat(int replace)
        {
            int last = FindLastHero();
            // No warrior gives -1, which also fails this test.
            if (last <= replace)
            {
                return false;
            }
            // Three-way rotation: the deck's last card fills the warrior's slot, the replaced card
            // goes to the end, and the warrior takes its place. Card counts are kept, even when
            // the warrior is itself the last card.
            Cards[last] = Cards[TotalCards - 1];
            Cards[TotalCards - 1] = Cards[replace];
            Cards[replace] = 0;
            CheatCard = replace;

            return true;
        }
        /// <summary>
        /// Finds the first stacked card of a busted row and swaps it with the first card on the deck.
        /// </summary>
        public bool UseBurnCard(int row)
        {
            if (!RowIsBusted(row))
            {
                return false;
            }

            int previous = row - 1;
            int start = RowIndex(previous);
            int end = start + previous - 1;
            int index = 0;

            // Scans the row above from left to right, checking each card's lower-left and then
            // lower-right neighbour; the index == 0 tests keep the first match. Zero can mean "not
            // found" because a busted row is at least row 3, which starts at index 3.
            for (int i = start; i <= end; i++)
            {
                if (Cards[i] == Cards[i + previous]
                    && index == 0)
                {
                    index = i + previous;
                }
                if (Cards[i] == Cards[i + previous + 1]
                    && index == 0)
                {
                    index = i + previous + 1;
                }
            }

            if (index > 0)
            {
                int tmp1 = Cards[index];
                int tmp2 = Cards[0];
                Cards[index] = tmp2;
                Cards[0] = tmp1;

                BurnedCard = index;

                return true;
            }
            return false;
        }
        /// <summary>
        /// Calculates the index of the first card in the row.
        /// </summary>
        public static int RowIndex(int row)
        {
            // Row r (1-based) starts at r(r-1)/2, so row 4 starts at 6 and covers 6..9. Rows 0 and
            // 1 both give 0.
            int ind = 0;
            for (int a = 1; a < row; a++)
            {
                ind += a;
            }
            return ind;
        }
        /// <summary>
        /// Returns whether the row holds at least one warrior.
        /// </summary>
        public bool RowHasWarrior(int row)
        {
            int start = RowIndex(row);
            int end = start + row - 1;

            for (int a = start; a <= end; a++)
            {
                if (Cards[a] == 0)
                {
                    return true;
                }
            }

            // no warriors, return false
            return false;
        }
        /// <summary>
        /// Returns if there is a stacking pair on a row, including a busted pair.
        /// </summary>
        public bool StackedPair(int row)
        {
            if (row <= 2)
            {
                return false;
            }

            int previous = row - 1;
            int start = RowIndex(previous);
            int end = start + previous - 1;

            // The card at position k of row r-1 sits over positions k and k+1 of row r, at indices
            // a+previous and a+previous+1.
            for (int a = start; a <= end; a++)
            {
                if (
                    Cards[a] == Cards[a + previous]
                    || Cards[a] == Cards[a + previous + 1])
                {
                    return true;
                }
            }

            // no stacks, return false
            return false;
        }
        /// <summary>
        /// Checks to see if a single card is stacked over another, functioning as
        /// a stacking indicator.
        /// </summary>
        public bool IsCardStacked(int card)
        {
            if (Cards[card] == 0)
            {
                return false;
            }

            // The loop finds the card's row: firstCard ends as the row number, amountOfCards as
            // the row's first index and secondCard as its last. Card 4 gives row 3, indices 3..5.
            int firstCard = 1;
            int amountOfCards = 0;
            int secondCard = 0;
            while (secondCard < card)
            {
                amountOfCards += firstCard;
                secondCard += firstCard + 1;
                firstCard++;
            }

            // testing card is in the first two rows, so it can't be stacked
            if (firstCard <= 2)
            {
                return false;
            }

            // The leftmost card has no upper-left neighbour, and the rightmost has none on the
            // upper right.
            if (card != amountOfCards && Cards[card] == Cards[card - firstCard])
            {
                return true;
            }
            if (card != secondCard && Cards[card] == Cards[card - firstCard + 1])
            {
                return true;
            }

            // no stacks, return false
            return false;
        }
        /// <summary>
        /// Returns whether a row is busted.
        /// </summary>
        public bool RowIsBusted(int row)
        {
            // A row whose cards all match is never busted, even with a stacked pair; neither is a
            // row holding a warrior.
            return !RowHasWarrior(row) && StackedPair(row) && (RowBonus(row) == 1);
        }
        /// <summary>
        /// Adds up the values of the cards on the row.
        /// </summary>
        public int RowValue(int row)
        {
            int start = RowIndex(row);
            int end = start + row - 1;
            int tempTotal = 0;

            for (int a = start; a <= end; a++)
            {
                tempTotal += Cards[a];
            }

            return tempTotal;
        }
        public int JackpotValue()
        {
            int tmpTotal = 0;

            // Row 1 is left out, and warriors add 0.
            for (int a = 2; a <= NumberOfRows; a++)
            {
                tmpTotal += RowValue(a);
            }

            return tmpTotal;
        }
        /// <summary>
        /// Goes across a row, adding 1 for every card it finds to the bonus total.
        /// If it finds a card that doesn't match the start, returns 1.
        /// </summary>
        public int RowBonus(int row)
        {
            // A fully matching row scores its length: row 1 always gives 1, and a row of four 3s
            // gives 4. A row of only warriors also counts as matching.
            int start = RowIndex(row);
            int end = start + row - 1;
            int firstcard = Cards[start];

            for (int a = start; a <= end; a++)
            {
                if (firstcard != Cards[a])
                {
                    return 1;
                }
            }

            return row;
        }
        /// <summary>
        /// Gets the largest bonus of the rows up to the given row.
        /// </summary>
        public int TotalBonus(int row)
        {
            // Every row from 1 up scores at least 1, so the fallback to 1 only matters when row is
            // below 1.
            int bonus = 0;

            for (int a = 1; a <= row; a++)
            {
                int tempCheck = RowBonus(a);
                if (tempCheck > bonus)
                {
                    bonus = tempCheck;
                }
            }

            //makes sure, in case of bust, to return 1 as the correct multiplier
            return bonus >= 1 ? bonus : 1;
        }

    }
}
