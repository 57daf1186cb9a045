using System;
using System.IO;
using Godot;

namespace Peldelix.Core
{
	/// <summary>
	/// Content-keyed, self-verifying cache files. <c>user://cache/</c> is user state, not content we ship, so a hit has to prove itself before the caller trusts it.
	/// Keyed by what produced the work rather than where it lands, so one extraction serves every level that shares it and a renamed level neither misses nor serves a stale one.
	/// Any key that feeds a file we read, however it decodes through parallel work, is something the caller writes out in the same order every run.
	/// </summary>
	public static class Engine_KeyedFileCache
	{
		private const int DigestLength = 32;

		public static byte[] Key(int format, Type maker, System.Collections.Generic.IEnumerable<byte[]> inputs)
		{
			using var hash = Engine_Hash.CreateIncrementalSha256();

			void AddNumber(long value)
			{
				Span<byte> field = stackalloc byte[8];
				System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(field, value);
				hash.AppendData(field);
			}

			// Fixed eight-byte little-endian fields keep the key independent of machine byte
			// order; bumping the format alone changes every key.
			AddNumber(format);

			// A rebuild that changes the producer's assembly gives it a new module id, so files
			// keyed by the old build stop matching.
			hash.AppendData(maker.Assembly.ManifestModule.ModuleVersionId.ToByteArray());

			foreach (byte[] data in inputs)
			{
				// Each input is prefixed by its length, so ["ab","c"] and ["a","bc"] hash
				// differently; -1 sets null apart from empty.
				AddNumber(data != null ? data.Length : -1);
				hash.AppendData(data);
			}

			return hash.GetHashAndReset();
		}

		/// <returns>false on a miss, a key mismatch, a damaged file, or an IO fault.</returns>
		public static bool TryRead(string path, byte[] key, out byte[] bytes)
		{
			bytes = Array.Empty<byte>();
			try
			{
				if (!File.Exists(path))
					return false;
				var raw = File.ReadAllBytes(path);
				// The file is laid out as key, digest, payload: with a 32 byte key the payload
				// starts at byte 64.
				int body = key.Length + DigestLength;
				if (raw.Length < body || !raw.AsSpan(0, key.Length).SequenceEqual(key) ||
					!raw.AsSpan(key.Length, DigestLength).SequenceEqual(Engine_Hash.Sha256(raw.AsSpan(body))))
					return false;
				Span<byte> data = raw.AsSpan(body);
				bytes = data.ToArray();
				return true;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				return false;
			}
		}

		/// <summary>
		/// A write that races another writer hands it a longer file than the one this key describes, and a reader cannot tell the two apart. Rename, so whoever lands last lands whole.
		/// </summary>
		public static void Write(string path, byte[] key, byte[] bytes)
		{
			// A unique scratch name per call keeps concurrent writers out of each other's
			// temporary file.
			string scratch = $"{path}.{Guid.NewGuid():N}.tmp";
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				using (var file = File.Create(scratch))
				{
					file.Write(key);
					file.Write(Engine_Hash.Sha256(bytes));
					file.Write(bytes);
				}
				File.Move(scratch, path, overwrite: true);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				// A failed write leaves no scratch file and raises nothing; the next read simply
				// misses.
				try { File.Delete(scratch); }
				catch (Exception cleanup) when (cleanup is IOException || cleanup is UnauthorizedAccessException) { }
			}
		}
	}
}
