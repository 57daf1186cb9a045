/*
 * Runs the rules of one dice board with no drawing. Init builds switches from the variant and
 * wires them into a neighbour graph. Each spin method rolls or forces switch values and calls
 * Update, which records winners as parallel lists of chain, amount and token type. ResolveAndPay
 * folds those into payout, free-spin and multiplier counters. NewSpin clears the per-spin results,
 * so the expected order is NewSpin, a spin, then ResolveAndPay.
 */
using System;
using System.Collections.Generic;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.MageDice
{
	/// <summary>
	/// Игровая доска Mage Dice: набор коммутаторов и правила выплат.
	/// Это чистый расчёт (без отрисовки); см. <see cref="Init"/>,
	/// <see cref="BeginSpin"/>, <see cref="Update"/> и <see cref="ResolveAndPay"/>.
	/// </summary>
	public class GameBoard
	{
		protected readonly IPubRandom Random;
		protected readonly Audio Audio;

		/// <summary>
		/// In board type 3 with a bonus reel this also holds the bonus switch at index 3. Loops
		/// bounded by Variant.GameType skip it; loops over the list include it.
		/// </summary>
		private readonly List<Switch> _switches = new List<Switch>();
		/// <summary>
		/// _chains, _payouts and _payoutTypes are parallel: entry i of each describes the same
		/// winner.
		/// </summary>
		private readonly List<List<Switch>> _chains = new List<List<Switch>>();
		private readonly List<int> _payouts = new List<int>();
		private readonly List<int> _payoutTypes = new List<int>();

		public GameBoard(GameVariant v, IPubRandom random, Audio audio)
		{
			Variant = v;
			Random = random;
			Audio = audio;
			BonusSwitch = null;
			BoardType = Variant.GameType;
			_bonusUnlocked = 0;
			_bonusLevel = 0;
			_runningPayout = 0;
			_betMultiple = 1;
			_nextBonusMultiplier = 1;
			_bonusMultiplier = 1;
			_payout = 0;
			_freeSpins = 0;
			_totalFreeSpins = 0;
			_newFreeSpins = 0;
			_betMultipleLimitHit = false;
		}

		public GameVariant Variant { get; private set; }
		public int BoardType { get; }

		public Switch BonusSwitch { get; protected set; }

		protected List<Switch> Switches => _switches;

		private int _bonusUnlocked;
		private int _bonusLevel;
		private int _runningPayout;
		private int _betMultiple;
		private int _nextBonusMultiplier;
		private int _bonusMultiplier;
		private int _payout;
		private int _freeSpins;
		private int _totalFreeSpins;
		private int _newFreeSpins;
		private bool _betMultipleLimitHit;

		public int RunningPayout => _runningPayout;
		public int BonusUnlocked => _bonusUnlocked;
		protected int BonusLevel => _bonusLevel;
		/// <summary>
		/// True for any recorded winner, including multiplier and free-spin entries.
		/// </summary>
		public bool Paid => _chains.Count > 0;
		public int BetMultiple => _betMultiple;
		public int NextBonusMultiplier => _nextBonusMultiplier;
		public int BonusMultiplier => _bonusMultiplier;
		public int Payout => _payout;
		public int FreeSpins => _freeSpins;
		public int TotalFreeSpins => _totalFreeSpins;
		public int NewFreeSpins => _newFreeSpins;

		public IReadOnlyList<List<Switch>> Chains => _chains;
		public IReadOnlyList<int> Payouts => _payouts;
		public IReadOnlyList<int> PayoutTypes => _payoutTypes;

		/// <summary>
		/// True when free spins remain but fewer than were awarded. With 5 awarded, it is false at
		/// 5 and true from 4 down to 1.
		/// </summary>
		public bool AutoPlayFreeSpins()
		{
			return (_freeSpins > 0) && (_freeSpins < _totalFreeSpins);
		}

		public virtual Switch GetSwitch(int i)
		{
			return _switches[i];
		}

		public virtual void Dispose()
		{
			foreach (var sw in _switches) sw.Dispose();
			_switches.Clear();
		}

		/// <summary>
		/// Virtual factories let a subclass supply its own switch type.
		/// </summary>
		protected virtual Switch BuildSwitch(int id, int reeltype, int value)
			=> new Switch(Variant, id, reeltype, value, Random);

		protected virtual Switch BuildBonusSwitch(int id, int reeltype, int value)
			=> new Switch(Variant, id, reeltype, value, Random);

		/// <summary>
		/// Строит коммутаторы и соединения между ними по варианту.
		/// </summary>
		public void Init()
		{
			BonusSwitch = null;

			// Indices of chain-payout tokens (type 8), shuffled and handed out as starting values;
			// Opening falls back to token 0 when there are too few.
			var chainTokens = new List<int>();
			for (int i = 0; i < Variant.Types.Count; i++)
			{
				if (Variant.Types[i] == 8)
				{
					chainTokens.Add(i);
				}
			}
			for (int i = 0; i < chainTokens.Count; i++)
			{
				int target = (int)Math.Floor(Random.NextDouble() * chainTokens.Count);
				int temp = chainTokens[i];
				chainTokens[i] = chainTokens[target];
				chainTokens[target] = temp;
			}

			int Opening(int index) => index < chainTokens.Count ? chainTokens[index] : 0;

			switch (BoardType)
			{
				// On three- and four-switch boards every switch neighbours every other. The
				// six-switch graph lists each link from both ends, so adjacency is mutual.
				case 3:
					_switches.Add(BuildSwitch(0, 0, Opening(0)));
					_switches.Add(BuildSwitch(1, 1, Opening(1)));
					_switches.Add(BuildSwitch(2, 2, Opening(2)));

					if (Variant.HasBonusReel)
					{
						BonusSwitch = BuildBonusSwitch(3, 3, Opening(4));
						_switches.Add(BonusSwitch);
					}

					Wire(0, 1, 2);
					Wire(1, 0, 2);
					Wire(2, 0, 1);
					break;

				case 4:
					_switches.Add(BuildSwitch(0, 0, Opening(0)));
					_switches.Add(BuildSwitch(1, 1, Opening(1)));
					_switches.Add(BuildSwitch(2, 2, Opening(2)));
					_switches.Add(BuildSwitch(3, 3, Opening(3)));

					Wire(0, 1, 2, 3);
					Wire(1, 0, 2, 3);
					Wire(2, 0, 1, 3);
					Wire(3, 0, 1, 2);
					break;

				case 6:
					_switches.Add(BuildSwitch(0, 0, Opening(0)));
					_switches.Add(BuildSwitch(1, 1, Opening(1)));
					_switches.Add(BuildSwitch(2, 2, Opening(2)));
					_switches.Add(BuildSwitch(3, 3, Opening(3)));
					_switches.Add(BuildSwitch(4, 4, Opening(4)));
					_switches.Add(BuildSwitch(5, 5, Opening(5)));

					Wire(0, 1, 2);
					Wire(1, 0, 2, 3, 4);
					Wire(2, 0, 1, 4, 5);
					Wire(3, 1, 4);
					Wire(4, 1, 2, 3, 5);
					Wire(5, 2, 4);
					break;
			}
		}

		/// <summary>
		/// Adds one-way links from the first switch to each listed one.
		/// </summary>
		private void Wire(int from, params int[] neighbours)
		{
			foreach (int n in neighbours)
			{
				GetSwitch(from).AddNeighbor(GetSwitch(n));
			}
		}

		public virtual void NewSpin()
		{
			_chains.Clear();
			_payouts.Clear();
			_payoutTypes.Clear();
			_bonusUnlocked = 0;
			_bonusLevel = 0;

			// While free spins remain, one is consumed and RunningPayout keeps accumulating across
			// them; otherwise both totals restart.
			if (_freeSpins > 0)
			{
				_freeSpins--;
			}
			else
			{
				_runningPayout = 0;
				_totalFreeSpins = 0;
			}

			// A multiplier earned in the previous resolution applies to this spin.
			_bonusMultiplier = _nextBonusMultiplier;
			_payout = 0;
			_newFreeSpins = 0;

			foreach (var b in _switches)
			{
				b.NewSpin();
			}
		}

		/// <summary>
		/// Отладка (симуляция): принудительное появление определённого результата прокрутки.
		/// </summary>
		public void DebugForceSwitches(IReadOnlyList<int> ary)
		{
			// ary needs at least GameType entries, one per main switch.
			for (int i = 0; i < Variant.GameType; i++)
			{
				GetSwitch(i).DebugForceValue(ary[i]);
			}
			Update();
		}

		/// <summary>
		/// Прокручивает все основные коммутаторы и подсчитывает выигрыши.
		/// </summary>
		public void BeginSpin()
		{
			for (int i = 0; i < Variant.GameType; i++)
			{
				GetSwitch(i).Roll();
			}
			Update();
		}

		public void DebugForceBonusSwitch(int val)
		{
			BonusSwitch?.DebugForceValue(val);
			Update();
		}

		public void BeginBonusSpin()
		{
			BonusSwitch?.Roll();
			Update();
		}

		/// <summary>
		/// Same as BeginBonus2Spin, except that the bonus switch takes a forced value.
		/// </summary>
		public void DebugForceBonus2Switch(int val)
		{
			BonusSwitch?.DebugForceValue(val);
			for (int i = 0; i < Variant.GameType; i++)
			{
				GetSwitch(i).Roll();
			}
			Update();
		}

		public void BeginBonus2Spin()
		{
			BonusSwitch?.Roll();
			for (int i = 0; i < Variant.GameType; i++)
			{
				GetSwitch(i).Roll();
			}
			Update();
		}

		/// <summary>
		/// Only chain payouts (type 8) scale with the stake. Example: base 3, Cost 10, bet multiple
		/// 2, bonus multiplier 1 gives 60. Free-spin and multiplier entries keep their raw counts.
		/// </summary>
		public void AddWinner(List<Switch> s, int val, int tokenType)
		{
			if (tokenType == 8)
			{
				val *= (CostPerSpin() * _bonusMultiplier);
			}

			_chains.Add(s);
			_payouts.Add(val);
			_payoutTypes.Add(tokenType);
		}

		public void Update()
		{
			// Bonus level 1 looks only at the bonus switch. Landing on another bonus token raises
			// it to level 2 with no payout; otherwise its token pays as a three-long chain.
			if (_bonusLevel == 1)
			{
				if ((BonusSwitch != null) && (Variant.Types[BonusSwitch.Value] == 5))
				{
					_bonusUnlocked = 2;
					_bonusLevel = 2;
					return;
				}
				if (BonusSwitch != null)
				{
					AddWinner(new List<Switch> { BonusSwitch }, Variant.TokenPays(BonusSwitch.Value, 3), 8);
					_bonusUnlocked = 0;
				}
				return;
			}
			else if (_bonusLevel == 2)
			{
				// Every switch in the list, bonus switch included, pays as a three-long chain.
				foreach (var sw in _switches)
				{
					AddWinner(new List<Switch> { sw }, Variant.TokenPays(sw.Value, 3), 8);
				}
				_bonusUnlocked = 0;
				return;
			}

			for (int i = 0; i < Variant.Types.Count; i++)
			{
				int type = Variant.Types[i];

				switch (type)
				{
					case 5: // Bonus
						int bonusCount = 0;
						for (int j = 0; j < Variant.GameType; j++)
						{
							if (GetSwitch(j).Value == i) bonusCount++;
						}
						// The bonus unlocks only when exactly three main switches show this token.
						if (bonusCount == 3)
						{
							_bonusUnlocked = 1;
							_bonusLevel = 1;
						}
						break;

					case 6: // Множитель бонуса
						for (int j = 0; j < Variant.GameType; j++)
						{
							var sw = GetSwitch(j);
							if (sw.Value == i)
							{
								// Each multiplier token shown adds 1 to the next bonus multiplier
								// when resolved.
								AddWinner(new List<Switch> { sw }, 1, 6);
							}
						}
						break;

					case 7: // Бесплатные прокрутки
					case 8: // Цепочка выплат
						for (int j = 0; j < Variant.GameType; j++)
						{
							// Visited flags are reset per token index, so each token's search
							// starts fresh.
							GetSwitch(j).Visited = false;
						}

						for (int j = 0; j < Variant.GameType; j++)
						{
							var group = new List<Switch>();
							var queue = new Queue<Switch>();

							queue.Enqueue(GetSwitch(j));

							// Breadth-first search over neighbours collects the connected switches
							// that show token i. If the start switch is already visited or shows
							// another token, the group stays empty, and TokenPays returns 0 for
							// length 0.
							while (queue.Count > 0)
							{
								var current = queue.Dequeue();

								if (!current.Visited && (current.Value == i))
								{
									group.Add(current);
									current.Visited = true;

									foreach (var neighbor in current.Neighbors)
									{
										if (!neighbor.Visited)
										{
											queue.Enqueue(neighbor);
										}
									}
								}
							}

							int chainLength = group.Count;
							int pays = Variant.TokenPays(i, chainLength);

							if (pays > 0)
							{
								// Sorting by ID gives each chain a fixed order regardless of
								// search order.
								group.Sort((a, b) => a.ID.CompareTo(b.ID));
								AddWinner(group, pays, Variant.Types[i]);
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// Adds every entry currently recorded; the lists are cleared only by NewSpin.
		/// </summary>
		public void ResolveAndPay()
		{
			for (int i = 0; i < _chains.Count; i++)
			{
				int v = _payouts[i];
				int t = _payoutTypes[i];

				if (t == 7)
				{
					_freeSpins += v;
					_newFreeSpins += v;
					_totalFreeSpins += v;
				}
				else if (t == 6)
				{
					_nextBonusMultiplier += v;
				}
				else
				{
					_payout += v;
					_runningPayout += v;
				}
			}

			// If no new multiplier arrived, the pending one resets. Example: earning one
			// multiplier token sets next to 2, and the following spin plays at 2. That spin
			// resolves with next still 2, so next drops back to 1.
			if (_bonusMultiplier == _nextBonusMultiplier)
			{
				_nextBonusMultiplier = 1;
			}
		}

		public int CostPerSpin()
		{
			return Variant.Cost * _betMultiple;
		}

		/// <summary>
		/// Returns true when a sound played. The limit sound repeats only on a new press or after a
		/// successful change clears the flag, so holding the button plays it once.
		/// </summary>
		public bool ChangeBetMultiple(int x, int max, bool newPress)
		{
			bool changed = false;
			// The bet can change only with no free spins left and no pending bonus multiplier.
			if ((FreeSpins < 1) && (NextBonusMultiplier < 2))
			{
				int prev = _betMultiple;
				_betMultiple = Util.Clamp(_betMultiple + x, 1, max);
				if (_betMultiple != prev)
				{
					_betMultipleLimitHit = false;
					Audio.PlaySound("G_playerBetDing");
					changed = true;
				}
				else if (newPress || !_betMultipleLimitHit)
				{
					_betMultipleLimitHit = true;
					Audio.PlaySound("G_limitReached");
					changed = true;
				}
			}
			else if (newPress || !_betMultipleLimitHit)
			{
				_betMultipleLimitHit = true;
				Audio.PlaySound("G_limitReached");
				changed = true;
			}
			return changed;
		}

		/// <summary>
		/// Decrements without checking for zero.
		/// </summary>
		public void UseFreeSpin()
		{
			_freeSpins--;
		}
	}
}
