/*
 * A delegate type with no return value; the caller passes the destination buffer for an entry.
 */
using System;

namespace Peldelix.Bnk;

internal delegate void BnkRangeReader(BnkEntry entry, Memory<byte> destination);
