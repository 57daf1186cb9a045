using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames.MageDice
{
	/// <summary>
	/// Вариант игры: стоимость, изображения, типы токенов, барабаны и таблица выплат.
	/// </summary>
	public sealed class GameVariant
	{
		public string Name { get; }
		public int GameType { get; }

		public int Cost { get; }
		public List<string> ReelImages { get; }

		/// <summary>
		/// Тип токена на каждый индекс.
		/// </summary>
		public List<int> Types { get; }

		/// <summary>
		/// Таблица выплат (двухмерная): сначала длина цепи минус один, затем индекс токена.
		/// </summary>
		public List<List<int>> Payouts { get; }

		/// <summary>
		/// Six reels at most; Reel accepts indices 0 to 5.
		/// </summary>
		private readonly List<int>[] _reels = new List<int>[6];

		public GameVariant(
			string n,
			int gtype,
			int amt,
			List<string> images,
			List<int> types,
			List<List<int>> pay,
			List<int> r0,
			List<int> r1,
			List<int> r2,
			List<int> r3,
			List<int> r4,
			List<int> r5)
		{
			Name = n;
			GameType = gtype;
			Cost = amt;
			ReelImages = images;
			Types = types;
			// Payouts must be set before the loop below, which calls TokenPays.
			Payouts = pay;

			_reels[0] = r0;
			_reels[1] = r1;
			_reels[2] = r2;
			_reels[3] = r3;
			_reels[4] = r4;
			_reels[5] = r5;

			// Признаки варианта определяются по типам токенов.
			for (int i = 0; i < types.Count; i++)
			{
				// Each index sets at most one flag, chosen by its type. ChainPaysOnTwo only looks
				// at indices that are not bonus, free-spin or multiplier tokens.
				if (types[i] == 5)      HasBonusReel = true;
				else if (types[i] == 7) HasBonusSpin = true;
				else if (types[i] == 6) HasBonusMult = true;
				else if (TokenPays(i, 2) != 0) ChainPaysOnTwo = true;
			}
		}

		public bool HasBonusReel { get; }
		public bool HasBonusSpin { get; }
		public bool HasBonusMult { get; }
		public bool ChainPaysOnTwo { get; }

		public List<int> Reel(int index) => _reels[index];

		public int TokenType(int idx) => Types[idx];

		public string TokenImage(int idx) => ReelImages[idx];

		/// <summary>Выплата за цепь из <paramref name="quantity"/> токенов данного индекса.</summary>
		public int TokenPays(int token, int quantity)
		{
			int result = 0;
			if (quantity <= 0)
			{
				return result;
			}

			if (!((quantity < Payouts.Count) && (quantity > Payouts[quantity].Count))
				&& (quantity - 1 < Payouts.Count)
				&& (token < Payouts[quantity - 1].Count))
			{
				// The row is chain length minus one, so a 3-chain of token 2 reads Payouts[2][2].
				// A non-positive quantity, or a missing row or column, gives 0.
				result = Payouts[quantity - 1][token];
			}
			return result;
		}

		public int FindType(int t)
		{
			for (int i = 0; i < Types.Count; i++)
			{
				if (Types[i] == t) return i;
			}
			// Returns the first index whose type is t, or -1 when none matches.
			return -1;
		}
	}
}
