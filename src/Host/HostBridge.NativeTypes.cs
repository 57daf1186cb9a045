using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Peldelix.Host
{
	public static partial class HostBridge
	{
		public readonly record struct LoadingScreen(uint Manager, uint Screen, float Fade, bool Requested, bool Done);
		public readonly record struct LoadingArt(uint Type, uint Body, string Name);

		/// <summary>
		/// Native code calls these with the C calling convention; a mismatch corrupts the stack on
		/// 32-bit x86.
		/// </summary>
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

		/// <summary>
		/// The guest's raw state number is cast straight to this enum, so the values must match the
		/// guest's.
		/// </summary>
		public enum MoviePlayback
		{
			None = 0,
			Wanted = 1,
			EndedByGuest = 2,
		}

		/// <summary>
		/// This is cast unchecked from the guest's state number, so renumbering a member misreads
		/// the stream state.
		/// </summary>
		public enum SyncStreamState
		{
			Idle = 0,
			Connecting = 1,
			Open = 2,
			ClosedByPeer = 3,
			ConnectFailed = 4,
			Overflowed = 5,
		}

		/// <summary>
		/// These values are sent to the guest as ints and read back the same way. Negative codes
		/// are kept for queries.
		/// </summary>
		public enum TimeBaseMode
		{
			Off = 0,
			Paced = 1,
			Driven = 2,
		}
	}
}
