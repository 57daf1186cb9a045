using System.Collections.Generic;
using System.Globalization;

namespace Peldelix.Core
{
	/// <summary>
	/// Lua's one data structure: a 1 based array part and a string keyed hash part.
	/// Records are not plain <see cref="Dictionary{TKey,TValue}"/>s because the script indexes its own 1 based arrays the way <c>ipairs</c> walks them,
	/// and a Dictionary it filled out of order is indistinguishable from one it filled in order.
	/// </summary>
	public sealed class Engine_LuaTable
	{
		private readonly List<object> _array = new();
		private readonly Dictionary<string, object> _hash = new();

		public IReadOnlyList<object> Items => _array;
		public IReadOnlyDictionary<string, object> Fields => _hash;

		public bool Has(string key) => _hash.ContainsKey(key);

		public object Get(string key) => _hash.TryGetValue(key, out var value) ? value : null;

		/// <summary>
		/// Only a stored double counts; a numeric string returns the fallback.
		/// </summary>
		public double Number(string key, double fallback = 0) => Get(key) is double value ? value : fallback;
		public float Float(string key, float fallback = 0) => (float)Number(key, fallback);
		/// <summary>
		/// Math.Round rounds halves to even: 2.5 gives 2, 3.5 gives 4.
		/// </summary>
		public int Int(string key, int fallback = 0) => Get(key) is double value ? (int)System.Math.Round(value) : fallback;
		public bool Bool(string key, bool fallback = false) => Get(key) is bool value ? value : fallback;
		public string Text(string key) => Get(key) as string;
		public Engine_LuaTable Table(string key) => Get(key) as Engine_LuaTable;

		public void Set(object key, object value)
		{
			switch (key)
			{
				case null:
					return;
				case string text:
					_hash[text] = value;
					return;
				// Setting index 3 on an empty array part first pads indexes 1 and 2 with nil.
				case double number when IsArrayIndex(number, out int index):
					while (_array.Count < index)
						_array.Add(null);
					_array[index - 1] = value;
					return;
				default:
					// The number 1.5 and the string "1.5" therefore land in the same field.
					_hash[Describe(key)] = value;
					return;
			}
		}

		/// <remarks>An index past the end of the array reads nil the way Lua's does, rather than throwing.</remarks>
		public object Get(object key)
		{
			switch (key)
			{
				case string text:
					return Get(text);
				case double number when IsArrayIndex(number, out int index):
					return index <= _array.Count ? _array[index - 1] : null;
				default:
					return key != null ? Get(Describe(key)) : null;
			}
		}

		private static bool IsArrayIndex(double number, out int index)
		{
			index = (int)number;
			// A nonzero difference here is never below double.Epsilon, so only whole numbers pass:
			// 2.0 is index 2, 2.5 is not.
			return index >= 1 && System.Math.Abs(number - index) < double.Epsilon;
		}

		/// <remarks>Any key that is neither a string nor an array index is kept under its invariant text.</remarks>
		private static string Describe(object key) =>
			key as string ?? System.Convert.ToString(key, CultureInfo.InvariantCulture) ?? string.Empty;
	}
}
