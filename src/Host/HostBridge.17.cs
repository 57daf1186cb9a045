#if TOOLS
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Peldelix.Host
{
	public static partial class HostBridge
	{
		/// <summary>One save card.</summary>
		public readonly partial struct SaveCard : IEquatable<SaveCard>
		{
			private bool PrintMembers(StringBuilder builder)
			{
				builder.Append("Index = ");
				builder.Append(Index.ToString());
				builder.Append(", Description = ");
				builder.Append(Description);
				return true;
			}

			public static bool operator !=(SaveCard left, SaveCard right) => !(left == right);

			public static bool operator ==(SaveCard left, SaveCard right) => left.Equals(right);

			public override int GetHashCode()
			{
				return EqualityComparer<int>.Default.GetHashCode(hif) * -1521134295
					+ EqualityComparer<string>.Default.GetHashCode(hig);
			}

			public override bool Equals(object? obj) => obj is SaveCard other && Equals(other);

			public bool Equals(SaveCard other)
			{
				return EqualityComparer<int>.Default.Equals(hif, other.hif)
					&& EqualityComparer<string>.Default.Equals(hig, other.hig);
			}

			public void Deconstruct(out int Index, out string Description)
			{
				Index = this.Index;
				Description = this.Description;
			}
		}

		public readonly record struct LoadingScreen(uint Manager, uint Screen, float Fade, bool Requested, bool Done);
		public readonly record struct LoadingArt(uint Type, uint Body, string Name);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int AssetIsOverrideDelegate(nint path, nuint length);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate uint AssetNameForHashDelegate(uint hash, nint buffer, uint capacity);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int AssetReaderDelegate(nint path, nint buffer, uint capacity, nint outSize);

		public struct GuestVoice
		{
			public uint Handle;
			public uint Generation;
			public uint SampleRate;
			public uint Channels;
			public uint Started;
			public uint Retired;
			public float Volume;
			public float PitchRatio;
			public uint QueuedBytes;
			public uint SubmittedSeq;
			public float PanLeft;
			public float PanRight;
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int ModTextDelegate(nint text, uint length, nint buffer, uint capacity);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate int ModVerdictFn(int kind, nint fields, nuint length, nint output, nuint capacity);

		public enum MoviePlayback
		{
			None = 0,
			Wanted = 1,
			EndedByGuest = 2,
		}

		public enum SyncStreamState
		{
			Idle = 0,
			Connecting = 1,
			Open = 2,
			ClosedByPeer = 3,
			ConnectFailed = 4,
			Overflowed = 5,
		}

		public enum TimeBaseMode
		{
			Off = 0,
			Paced = 1,
			Driven = 2,
		}
	}
}
#endif
