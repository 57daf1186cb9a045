using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Peldelix.Core;

namespace Peldelix.Mods {
    // Bringing a client onto the host's mod set: what to use as-is, download,
    // suspend or replace, what the player is asked, and the transfer that
    // fetches what is missing.
    public static class ModSync {
        // One session downloads at most this much from a host.
        public const long MaxSessionBytes = 64L << 20;

        // Files move in fixed chunks.
        public const int ChunkBytes = 64 * 1024;

        // How many chunks may be out before the sender waits for an ack.
        public const int WindowChunks = 8;

        /// <summary>
        /// The consent text spells these captions out, so a change here needs the same change
        /// there.
        /// </summary>
        public const string AcceptCaption = "Accept";
        public const string DeclineCaption = "Decline";

        // A message with this prefix carries this protocol's phase.
        public const string PhasePrefix = "modsync=";

        // One frame on the wire: a kind, a four byte little endian length of
        // what follows, and that body. `MaxPayload` is one chunk with its
        // index in front.
        public const int FrameHeader = 1 + 4;
        /// <summary>
        /// 65536 bytes of chunk plus a four byte index gives 65540.
        /// </summary>
        public const int MaxPayload = ChunkBytes + 4;

        public static Plan Resolve(ModFingerprint host, ModFingerprint own,
            IReadOnlyList<Item> installed, IReadOnlyList<Item> cached,
            long ceiling = MaxSessionBytes) {
            var plan = new Plan { HostDigest = host.Digest() };
            var blocked = new List<string>();

            // Checking continues after a block so the player sees every reason at once.
            if (host.ApiVersion != own.ApiVersion)
                blocked.Add($"the host runs mod API {host.ApiVersion}, you run mod API {own.ApiVersion}");
            if (!host.Complete)
                blocked.Add($"the host has {host.Total} mods enabled, more than one message can list");

            var ownByName = new Dictionary<string, ModFingerprint.Mod>(StringComparer.OrdinalIgnoreCase);
            // Names compare case-insensitively, and a later duplicate name replaces an earlier
            // one.
            foreach (var m in own.Mods) ownByName[m.Name] = m;
            var hostNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Mods the title manages outside this set are only checked, never
            // loaded or fetched.
            var external = Engine_TitleGame.Active.ExternalMods;

            foreach (var h in host.Mods) {
                hostNames.Add(h.Name);
                bool same = ownByName.TryGetValue(h.Name, out var o) && SameBytes(o.Sha256, h.Sha256);

                // External entries never enter Order; a mismatch only blocks.
                if (external != null && external.IsFingerprintEntry(h)) {
                    if (!same) blocked.Add(external.BlockedText(h, ownByName.ContainsKey(h.Name)));
                    continue;
                }
                // A mod with native code is never downloaded; it has to be
                // installed and enabled already.
                if (h.Native) {
                    if (same) {
                        var match = Find(installed, o);
                        // When the matching mod is not in the installed list, this falls back to
                        // this client's own fingerprint entry with an empty path.
                        plan.Order.Add(new Item(match?.Mod ?? o!, Source.Installed, match?.Path ?? string.Empty));
                    } else {
                        blocked.Add(ownByName.ContainsKey(h.Name)
                            ? $"{h.Label} is a hard mod and your build of it differs; install the host's version, enable it and relaunch"
                            : $"{h.Label} is a hard mod with native code; install it, enable it and relaunch to join");
                    }
                    continue;
                }

                // Matched by name and digest. The host's title is shown, and Native is cleared
                // because native mods were handled above.
                if (Find(installed, h) is { } inst) {
                    plan.Order.Add(new Item(
                        inst.Mod with { Title = h.Title, Native = false },
                        Source.Installed, inst.Path));
                    continue;
                }

                // A mod already downloaded on this machine is found by its
                // digest and not transferred again.
                if (FindCached(cached, h) is { } hit) {
                    plan.Order.Add(new Item(
                        hit.Mod with { Name = h.Name, Title = h.Title, Version = h.Version, Native = false },
                        Source.Cached, hit.Path));
                    continue;
                }

                // Carries the host's digest until Received replaces it with the verified one.
                plan.Order.Add(new Item(h with { Native = false }, Source.Download, string.Empty));
            }

            foreach (var m in own.Mods) {
                if (hostNames.Contains(m.Name)) continue;
                if (external != null && external.IsFingerprintEntry(m)) {
                    blocked.Add(external.OwnBlockedText(m));
                } else if (m.Native) {
                    blocked.Add($"your hard mod {m.Label} is compiled into your game and the host does not run it; disable it and relaunch to join");
                } else {
                    // Only a plain mod can be suspended. External and native extras block the join
                    // instead.
                    plan.Suspend.Add(m);
                }
            }

            // A mod of yours that the host also runs is replaced unless the
            // host's entry for it is your installed file with the same bytes.
            foreach (var m in own.Mods) {
                if (!hostNames.Contains(m.Name)) continue;
                bool kept = false;
                foreach (var item in plan.Order) {
                    if (string.Equals(item.Mod.Name, m.Name, StringComparison.OrdinalIgnoreCase)
                        && item.From == Source.Installed && SameBytes(item.Mod.Sha256, m.Sha256)) { kept = true; break; }
                }
                // Native mods are never listed as replaced. A shared mod used from the cache or
                // downloaded still counts as replaced.
                if (!kept && !m.Native) plan.Replaced.Add(m);
            }

            // Only Download items count, at the sizes the host declared.
            long download = plan.DownloadBytes;
            if (download > ceiling)
                blocked.Add($"the host's mods you lack total {Bytes(download)}, over the {Bytes(ceiling)} a session may download");

            // An empty string means nothing blocks. Every reason found is joined, not just the
            // first.
            plan.Blocked = string.Join("; ", blocked);
            return plan;
        }

        static Item? Find(IReadOnlyList<Item> installed, ModFingerprint.Mod wanted) {
            foreach (var m in installed)
                if (string.Equals(m.Mod.Name, wanted.Name, StringComparison.OrdinalIgnoreCase)
                    && SameBytes(m.Mod.Sha256, wanted.Sha256)) return m;
            return null;
        }

        static Item? FindCached(IReadOnlyList<Item> cached, ModFingerprint.Mod wanted) {
            foreach (var m in cached)
                if (SameBytes(m.Mod.Sha256, wanted.Sha256) && m.Mod.Sha256.Length == 64) return m;
            return null;
        }

        // Digests compare on their common prefix, so a shortened one matches
        // the full digest it was cut from.
        public static bool SameBytes(string left, string right) {
            int n = Math.Min(left.Length, right.Length);
            // An empty digest on either side never matches, so a missing digest can never pass as
            // equal to anything.
            return n != 0 && string.Compare(left, 0, right, 0, n, StringComparison.OrdinalIgnoreCase) == 0;
        }

        // ------------------------------------------------------------------
        // What the player reads.

        public static string ConsentText(Plan plan, string hostName) {
            // An empty host name falls back to generic wording.
            string host = hostName.Length == 0 ? "The host" : hostName;
            string theirs = hostName.Length == 0 ? "the host's" : hostName + "'s";
            var sb = new StringBuilder();
            sb.Append(plan.Order.Count == 0
                ? $"{host} runs no mods. To play together, your mods are suspended for this session."
                : $"{host} runs {plan.Order.Count} mod{(plan.Order.Count == 1 ? "" : "s")}. To play together, your game uses {theirs} mods, in {theirs} order, for this session.");

            if (plan.DownloadCount > 0) {
                sb.Append($"\n\nDownload from {theirs} machine ({Bytes(plan.DownloadBytes)} of {Bytes(MaxSessionBytes)} allowed):");
                foreach (var d in plan.Downloads) sb.Append($"\n  • {d.Mod.Label} ({Bytes(d.Mod.Size)})");
            }

            var kept = new List<string>();
            foreach (var item in plan.Order)
                if (item.From != Source.Download)
                    kept.Add(item.Mod.Label + (item.From == Source.Cached ? " (received before)" : ""));
            if (kept.Count > 0) {
                sb.Append("\n\nAlready on this machine, used as-is:");
                foreach (var k in kept) sb.Append("\n  • ").Append(k);
            }

            if (plan.Replaced.Count > 0) {
                sb.Append("\n\nYours, replaced by the host's version for this session:");
                foreach (var m in plan.Replaced) sb.Append("\n  • ").Append(m.Label);
            }
            if (plan.Suspend.Count > 0) {
                sb.Append("\n\nYours, suspended for this session:");
                foreach (var m in plan.Suspend) sb.Append("\n  • ").Append(m.Label);
            }

            if (plan.DownloadCount > 0)
                sb.Append($"\n\nMods contain scripts that run inside your game. These come from {theirs} machine, not from a store, and are kept only for playing with {host}.");
            sb.Append("\n\nYour own mod list and settings are not changed and come back when the session ends.");
            sb.Append("\n\nAccept to continue, or Decline to leave the session.");
            return sb.ToString();
        }

        public static string ProgressText(string hostName, ModFingerprint.Mod mod, int index, int count, long done, long total) =>
            $"Receiving {mod.Label} from {(hostName.Length == 0 ? "the host" : hostName)}… {Bytes(done)} / {Bytes(total)} (mod {index + 1} of {count})";

        /// <summary>
        /// 1023 shows as "1023 B", 1536 as "1.5 KB", and 3145728 as "3 MB".
        /// </summary>
        public static string Bytes(long bytes) => bytes switch {
            < 1024 => bytes.ToString(CultureInfo.InvariantCulture) + " B",
            < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB",
            _ => (bytes / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB",
        };

        // ------------------------------------------------------------------
        // The outcome, written by whichever side is deciding.

        public enum Phase {
            None, Asking, Declined, Blocked, Fetching, Applying, Ready, Failed,
        }

        public static string EncodePhase(Phase phase, string detail = "") {
            var clean = new StringBuilder(detail.Length);
            // Control characters become spaces so the detail stays on one line. Colons are kept,
            // since decoding splits at the first one only.
            foreach (char c in detail) clean.Append(char.IsControl(c) ? ' ' : c);
            return PhasePrefix + phase.ToString().ToLowerInvariant() + ":" + clean;
        }

        public static bool TryDecodePhase(string message, out Phase phase, out string detail) {
            phase = Phase.None;
            detail = string.Empty;
            if (!message.StartsWith(PhasePrefix, StringComparison.Ordinal)) return false;
            string body = message[PhasePrefix.Length..];
            int colon = body.IndexOf(':');
            string name = colon < 0 ? body : body[..colon];
            detail = colon < 0 ? string.Empty : body[(colon + 1)..];
            // Names match case-insensitively. None is refused, so an empty or unnamed phase never
            // decodes.
            return Enum.TryParse(name, true, out phase) && phase != Phase.None;
        }

        // Whether the host is waiting on this client.
        public static bool HostWaits(Phase phase) =>
            phase == Phase.Asking || phase is Phase.Fetching or Phase.Applying or Phase.Ready;

        // ------------------------------------------------------------------
        // The transfer itself.
        //
        // One file is framed as: HEAD (`HeadText`), then CHUNK frames the client
        // acknowledges in order. The client keeps the bytes only when the whole
        // file's digest matches.

        public enum Kind : byte {
            // C->H: ask for a file
            Get = 1,
            // H->C: the file's size, digest and chunk geometry
            Head = 2,
            // H->C: a chunk index, then the chunk's bytes
            Chunk = 3,
            // C->H: how many chunks were received in order
            Ack = 4,
            // H->C: the host will not send this file
            Refuse = 5,
        }

        public static byte[] EncodeFrame(Kind kind, ReadOnlySpan<byte> payload) {
            // A larger payload throws here rather than producing a frame the reader would reject.
            if (payload.Length > MaxPayload) throw new ArgumentException($"a frame carries at most {MaxPayload} bytes, not {payload.Length}");
            byte[] bytes = new byte[FrameHeader + payload.Length];
            bytes[0] = (byte)kind;
            BitConverter.TryWriteBytes(bytes.AsSpan(1, 4), (uint)payload.Length);
            payload.CopyTo(bytes.AsSpan(FrameHeader));
            return bytes;
        }

        public static byte[] EncodeFrame(Kind kind, string text) => EncodeFrame(kind, Encoding.UTF8.GetBytes(text));

        public static byte[] EncodeChunk(uint index, ReadOnlySpan<byte> bytes) {
            byte[] body = new byte[4 + bytes.Length];
            BitConverter.TryWriteBytes(body.AsSpan(0, 4), index);
            bytes.CopyTo(body.AsSpan(4));
            return EncodeFrame(Kind.Chunk, body);
        }

        public static byte[] EncodeAck(uint received) {
            var body = new byte[4];
            BitConverter.TryWriteBytes(body, received);
            return EncodeFrame(Kind.Ack, body);
        }

        // Incremental frame parsing: reads arrive in arbitrary pieces and a frame
        // may straddle any of them.
        public sealed class FrameReader {
            readonly List<byte> _buffer = new();
            public string Error { get; private set; } = string.Empty;

            public void Feed(ReadOnlySpan<byte> bytes) {
                if (Error.Length > 0) return;
                _buffer.AddRange(bytes.ToArray());
            }

            // Null when no complete frame is buffered, or once Error is set.
            public (Kind Kind, byte[] Payload)? Next() {
                if (Error.Length > 0 || _buffer.Count < FrameHeader) return null;
                byte kind = _buffer[0];
                uint length = BitConverter.ToUInt32(new[] {
                    _buffer[1], _buffer[2], _buffer[3], _buffer[4] });
                // The header is checked before waiting for the body, so a bad kind or a length
                // over MaxPayload fails at once instead of being buffered. The error sticks: Feed
                // drops further bytes and Next keeps returning null.
                if (!Enum.IsDefined(typeof(Kind), kind) || length > MaxPayload) {
                    Error = $"a frame of kind {kind} with {length} bytes does not read";
                    return null;
                }
                // The cast stays in int range because length was bounded by MaxPayload above.
                if (_buffer.Count < FrameHeader + (int)length) return null;
                var payload = _buffer.GetRange(FrameHeader, (int)length).ToArray();
                // The bytes left after the consumed frame begin the next one.
                _buffer.RemoveRange(0, FrameHeader + (int)length);
                return ((Kind)kind, payload);
            }
        }

        public sealed record Item(ModFingerprint.Mod Mod, Source From, string Path);

        public enum Source { Installed, Cached, Download }

        /// <summary>
        /// The outcome of Resolve. The lists are filled even when Blocked is not empty.
        /// </summary>
        public sealed class Plan {
            // In the host's order.
            public List<Item> Order { get; } = new();
            // Mods of this client's that the host does not run.
            public List<ModFingerprint.Mod> Suspend { get; } = new();
            public List<ModFingerprint.Mod> Replaced { get; } = new();
            public string Blocked = string.Empty;
            public string HostDigest = string.Empty;

            public bool Ok => Blocked.Length == 0;
            public IEnumerable<Item> Downloads {
                get { foreach (var m in Order) if (m.From == Source.Download) yield return m; }
            }
            public long DownloadBytes { get { long n = 0; foreach (var m in Downloads) n += m.Mod.Size; return n; } }
            public int DownloadCount { get { int n = 0; foreach (var _ in Downloads) n++; return n; } }
            /// <summary>
            /// True when nothing is downloaded, suspended or replaced. Order may still list mods
            /// used as they are.
            /// </summary>
            public bool Trivial => Suspend.Count == 0 && Replaced.Count == 0 && DownloadCount == 0;

            // Marks the download for `name` as received, under the digest it
            // was verified with and at the path it was stored.
            public void Received(string name, string sha256, string path) {
                for (int i = 0; i < Order.Count; i++) {
                    var m = Order[i];
                    if (m.From != Source.Download || !string.Equals(m.Mod.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    // Becoming Cached takes the entry out of Downloads, so DownloadBytes and
                    // DownloadCount shrink. Only the first matching download changes, and an
                    // unknown name changes nothing.
                    Order[i] = new Item(m.Mod with { Sha256 = sha256.ToLowerInvariant() }, Source.Cached, path);
                    return;
                }
            }

            // The session's file list.
            public List<ModSession.Entry> ToSession(string cacheDir) {
                var list = new List<ModSession.Entry>(Order.Count);
                foreach (var item in Order) {
                    // A download not yet received is expected at the cache path of the host's
                    // digest.
                    string path = item.From == Source.Download
                        ? ModSyncCache.PathFor(cacheDir, item.Mod.Sha256)
                        : item.Path;
                    list.Add(new ModSession.Entry(item.Mod.Name, path, item.Mod.Title, item.Mod.Version, item.Mod.Sha256));
                }
                return list;
            }
        }

        public sealed class Assembler {
            readonly byte[] _bytes;
            public string Name { get; }
            public string Sha256 { get; }
            public long Size { get; }
            public int ChunkSize { get; }
            public int ChunkCount { get; }
            public int Received { get; private set; }
            public long BytesReceived { get; private set; }

            public Assembler(string name, string sha256, long size, int chunkSize, int chunkCount) {
                // Bounding size keeps the buffer at most 64 MiB and every offset in int range.
                // Chunk size and count are taken as given; ParseHead is what checks that they fit
                // the size.
                if (size < 0 || size > MaxSessionBytes) throw new ArgumentOutOfRangeException(nameof(size));
                Name = name; Sha256 = sha256.ToLowerInvariant(); Size = size;
                ChunkSize = chunkSize; ChunkCount = chunkCount;
                _bytes = new byte[size];
            }

            /// <summary>
            /// A file of zero bytes has no chunks and is complete at once.
            /// </summary>
            public bool Complete => Received == ChunkCount;

            // Chunks arrive in order, so a repeat of one already taken is a
            // resend and an index ahead of `Received` is refused.
            public bool Take(uint index, ReadOnlySpan<byte> chunk) {
                // A chunk below Received is a resend and is accepted without being copied again.
                // One past Received returns false.
                if (index != Received) return index < (uint)Received;
                long offset = (long)index * ChunkSize;
                // Only the last chunk may be short. For a 150000 byte file in 65536 byte chunks,
                // the lengths are 65536, 65536 and 18928.
                long expected = Math.Min(ChunkSize, Size - offset);
                if (chunk.Length != expected) return false;
                chunk.CopyTo(_bytes.AsSpan((int)offset, chunk.Length));
                Received++;
                BytesReceived += chunk.Length;
                return true;
            }

            // The file's bytes when they match the host's digest, and absent
            // otherwise.
            public byte[] Verify(string shortSha) {
                if (!Complete) return null;
                string got = Convert.ToHexString(Engine_Hash.Sha256(_bytes)).ToLowerInvariant();
                // The whole file must hash to the digest from the head, and that digest must also
                // agree with shortSha on their common prefix. A head naming another file than the
                // plan asked for is refused.
                return got == Sha256 && SameBytes(got, shortSha) ? _bytes : null;
            }
        }

        // Sends a file in order behind a window of unacknowledged chunks.
        //
        // Head, then the full file through `WindowChunks` at a time as
        // `Acked` moves past them.
        public sealed class Feeder {
            readonly byte[] _bytes;
            public string Name { get; }
            public string Sha256 { get; }
            public int ChunkCount { get; }
            public int Sent { get; private set; }
            public uint Acked { get; private set; }

            public Feeder(string name, string sha256, byte[] bytes) {
                Name = name; Sha256 = sha256; _bytes = bytes;
                ChunkCount = ModSync.ChunkCount(bytes.Length);
            }

            public byte[] Head() => EncodeFrame(Kind.Head, HeadText(Name, Sha256, _bytes.Length));

            // An acknowledgement is of a prefix, so a later one covers an
            // earlier that was lost and one that goes backwards says nothing.
            public void Ack(uint received) => Acked = Math.Max(Acked, Math.Min(received, (uint)ChunkCount));

            /// <summary>
            /// An empty file has no chunks and is done before anything is sent.
            /// </summary>
            public bool Done => Acked >= ChunkCount;

            // The chunks the window now admits, as frames ready to send. Empty
            // while the window is full or once every chunk has been offered.
            public List<byte[]> Next() {
                var frames = new List<byte[]>();
                // Acked plus the window bounds what goes out. With Acked at 0, chunks 0 to 7 are
                // sent; after Ack(3), chunks 8 to 10 follow.
                while (Sent < ChunkCount && Sent < Acked + WindowChunks) {
                    long offset = (long)Sent * ChunkBytes;
                    // The last chunk is the remainder, shorter than ChunkBytes unless the size
                    // divides evenly.
                    int length = (int)Math.Min(ChunkBytes, _bytes.Length - offset);
                    frames.Add(EncodeChunk((uint)Sent, _bytes.AsSpan((int)offset, length)));
                    Sent++;
                }
                return frames;
            }
        }
        public static string HeadText(string name, string sha256, long size) =>
            string.Join('\t', name, sha256, size.ToString(CultureInfo.InvariantCulture),
                ChunkBytes.ToString(CultureInfo.InvariantCulture), ChunkCount(size).ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Rounds up: 65536 bytes make 1 chunk, 65537 make 2, and 0 make 0.
        /// </summary>
        public static int ChunkCount(long size) => (int)((size + ChunkBytes - 1) / ChunkBytes);

        public static (string Name, string Sha256, long Size, int ChunkSize, int ChunkCount)? ParseHead(string text) {
            string[] p = text.Split('\t');
            // A head needs exactly five tab separated fields, a non-empty name and a 64 character
            // digest, so a name containing a tab never parses. Its count must be exactly the
            // chunks the size needs, and for size 0 only a count of 0 passes.
            if (p.Length != 5 || p[0].Length == 0 || p[1].Length != 64
                || !long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long size) || size < 0 || size > MaxSessionBytes
                || !int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int chunk) || chunk <= 0 || chunk > ChunkBytes
                || !int.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
                || count < 0 || (long)count * chunk < size || (count > 0 && (long)(count - 1) * chunk >= size)) return null;
            // Lowercased like every other digest here, so comparisons and cache paths agree.
            return (p[0], p[1].ToLowerInvariant(), size, chunk, count);
        }
    }

    // The files a past session received, kept so that the same mod set is a
    // launch rather than a download when it recurs.
    //
    // Keyed by the archive's own digest rather than by name.
    public static class ModSyncCache {
        public const string Folder = "mods-sync";

        // The title's mod file extension.
        public static string Extension => Engine_Title.Active.ModExtension;

        // How much the cache keeps; the least recently written files are
        // evicted first.
        public const long KeepBytes = 256L << 20;

        public static string PathFor(string cacheDir, string sha256) =>
            Path.Combine(cacheDir, sha256.ToLowerInvariant() + Extension);

        // Keyed by digest so a file already here is never stored or named twice.
        public static List<ModSync.Item> List(string cacheDir) {
            var found = new List<ModSync.Item>();
            if (string.IsNullOrEmpty(cacheDir) || !Directory.Exists(cacheDir)) return found;
            foreach (string file in Directory.GetFiles(cacheDir, "*" + Extension)) {
                string sha = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                // Only files named by a full 64 character digest are entries.
                if (sha.Length != 64) continue;
                if (!F2ModPackage.TryReadMetadata(file, out var meta, out _)) continue;
                // A size that cannot be read is recorded as 0 rather than dropping the file.
                long size = 0; try { size = new FileInfo(file).Length; } catch (Exception) { }
                string title = ModText.ForMod(file, meta.Title);
                // Name and title are both the archive's title. Resolve replaces them with the
                // host's when it uses the entry.
                found.Add(new ModSync.Item(
                    new ModFingerprint.Mod(title, title, meta.Version, sha, size, false),
                    ModSync.Source.Cached, file));
            }
            return found;
        }

        // Writes go to a partial file and are renamed once written, so an
        // interrupted write is a missing file and never a truncated one.
        public static bool Store(string cacheDir, string sha256, byte[] bytes, out string error) {
            error = string.Empty;
            try {
                Directory.CreateDirectory(cacheDir);
                string path = PathFor(cacheDir, sha256);
                string part = path + ".part";
                File.WriteAllBytes(part, bytes);
                // Overwriting is allowed, so an existing file of the same digest is replaced.
                File.Move(part, path, true);
                return true;
            } catch (Exception e) {
                error = e.Message; return false;
            }
        }

        // Evicts least recently written until the total is at `keepBytes`,
        // never touching a digest in `inUse`.
        public static int Evict(string cacheDir, long keepBytes, IReadOnlySet<string> inUse) {
            if (string.IsNullOrEmpty(cacheDir) || !Directory.Exists(cacheDir)) return 0;
            var files = new List<FileInfo>();
            long total = 0;
            // Every file with the extension counts toward the total, including ones List skips.
            foreach (string file in Directory.GetFiles(cacheDir, "*" + Extension)) {
                var info = new FileInfo(file);
                files.Add(info);
                total += info.Length;
            }

            // Oldest write time first.
            files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            int removed = 0;
            foreach (var info in files) {
                if (total <= keepBytes) break;
                string sha = Path.GetFileNameWithoutExtension(info.Name).ToLowerInvariant();
                // A file in use is skipped but still counts toward the total, so the cache can
                // stay above keepBytes. inUse must hold lowercase digests to match.
                if (inUse.Contains(sha)) continue;
                // A file that cannot be deleted stays counted, and the loop moves on.
                try { long length = info.Length; info.Delete(); total -= length; removed++; } catch (Exception) { }
            }
            return removed;
        }
    }
}
