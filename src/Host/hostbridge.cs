/*
 * Declares, through P/Invoke, the managed side of every call into the native host bridge library,
 * and holds the static buffers, capacities and flags that the code around these calls reuses from
 * frame to frame. Data flows one way in most imports. A caller passes a managed array plus a
 * capacity, the library fills a prefix of it, and a returned count or status says how much is
 * valid. Fields marked [ThreadStatic] give each thread its own scratch buffer. Plain static
 * fields, including the readonly preallocated arrays, are shared by every thread. Several nullable
 * and bool fields cache what the library reported once, so an answer is stored rather than asked
 * for again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Peldelix.Ui;

namespace Peldelix.Host;

/// <summary>
/// Managed declarations of the native host bridge library's exports, together with
/// the buffers and caches the readers reuse between calls.
/// </summary>
public static partial class HostBridge
{
    /// <summary>
    /// This is a bare name with no prefix or extension; runtime probing adds the platform's form,
    /// such as peldelix_hostbridge.dll or libpeldelix_hostbridge.so. The library loads on the first
    /// call into any import here. A missing library surfaces as DllNotFoundException at that call,
    /// not at startup.
    /// </summary>
    internal const string Library = "peldelix_hostbridge";

    /// <summary>
    /// The interface version this launcher executable was built against.
    /// </summary>
    public const int ExpectedAbiVersion = 248;

    /// <summary>Largest status message the bridge writes for us.</summary>
    private const int MessageCapacity = 512;

    /// <summary>
    /// The value the library reports, cached on first ask.
    /// </summary>
    private static int? _rawAbiVersion;

    /// <summary>
    /// A plain static bool shared by all threads. It starts false, so every reader sees false until
    /// something assigns it.
    /// </summary>
    private static bool _guestUp;

    /// <summary>
    /// Set once the library reports that it understands the guest-is-up query,
    /// cleared when it reports that it does not, and left unset while the answer
    /// cannot be read at all.
    /// </summary>
    private static bool? _hasGuestUpProbe;

    /// <summary>
    /// Animation leaf size at the time the index-based reads were accepted.
    /// </summary>
    private const int AnimLeafWords = 12;

    private static uint[]? _postOpWords;

    /// <summary>
    /// Set once the library reports the light zone as missing, so the export is not
    /// probed on every pose frame.
    /// </summary>
    private static bool _lightZoneMissing;

    /// <summary>
    /// Set once the library reports the caster flags as missing, so the export is
    /// not probed on every frame.
    /// </summary>
    private static bool _casterFlagsMissing;

    private static bool _ownLightZoneMissing;

    private static bool _poseGateMissing;

    /// <summary>Words per cloth piece.</summary>
    public const int ClothPieceWords = 8;

    /// <summary>Floats per cloth vertex.</summary>
    public const int ClothVertexFloats = 12;

    /// <summary>
    /// All 32 bits set: the same value as uint.MaxValue, and -1 when reinterpreted as an int.
    /// </summary>
    private const uint ClothNotStated = 0xFFFFFFFFU;

    /// <summary>
    /// Nullable, so it has a third state, null, which holds from startup until a true or false is
    /// stored.
    /// </summary>
    private static bool? _clothStated;

    /// <summary>
    /// Set once a library without the view sphere has answered, so the export is not
    /// probed on every frame.
    /// </summary>
    private static bool _viewSphereMissing;

    private static byte[]? _partHidesText;

    /// <summary>Words per texture layer on the wire.</summary>
    private const int TextureLayerWords = 7;

    /// <summary>The mask blend kind the library reports for a replace mask.</summary>
    private const uint ColourMaskKind = 3U;

    /// <summary>The material filter's <c>mask_mode</c> value for a replace mask.</summary>
    private const int ColourMaskMode = 4;

    /// <summary>Words per bone morph on the wire.</summary>
    private const int BoneMorphWords = 7;

    /// <summary>
    /// At AttachmentNameBytes each, 512 names take 512 × 64 = 32,768 bytes. At AttachmentWords
    /// each, 512 leaves take 512 × 4 = 2,048 words.
    /// </summary>
    private const int MaxAttachments = 512;

    /// <summary>Words per attachment leaf.</summary>
    private const int AttachmentWords = 4;

    /// <summary>Bytes reserved per attachment name, including the terminator.</summary>
    private const int AttachmentNameBytes = 64;

    /// <summary>
    /// Null until first allocated. It is shared rather than per thread, so it is one buffer for the
    /// whole process. Index i here lines up with the name at index i of _attachmentNames.
    /// </summary>
    private static uint[]? _attachmentWords;

    /// <summary>Names behind <see cref="_attachmentWords"/>, same index.</summary>
    private static byte[]? _attachmentNames;

    /// <summary>Words per grip leaf on the wire.</summary>
    private const int AttachmentGripWords = 18;

    /// <summary>
    /// Grip leaves are AttachmentGripWords wide, so n grips occupy 18 × n words. For example, 10
    /// grips take words 0 through 179.
    /// </summary>
    private static uint[]? _gripWords;

    /// <summary>
    /// Whether this library carries the grip transforms at all.
    /// </summary>
    private static bool _gripExportMissing;

    /// <summary>
    /// Leaves in this buffer are AnimLeafWords wide. Leaf k therefore starts at word 12 × k, so
    /// leaf 3 starts at word 36.
    /// </summary>
    private static uint[]? _animWords;

    /// <summary>
    /// Words per stated-effect record.
    /// </summary>
    private const int StatedFxWords = 10;

    /// <summary>
    /// Holds stated-effect records at StatedFxWords each. Record k begins at word 10 × k, so a
    /// buffer of 50 records is 500 words.
    /// </summary>
    private static uint[]? _statedFxWords;

    /// <summary>
    /// Static and shared, so once set it covers every thread for the rest of the process. It is not
    /// reset per thread or per call.
    /// </summary>
    private static bool _reportedVoiceMarshalFault;

    /// <summary>
    /// [ThreadStatic] gives each thread its own copy of the field, and each copy starts null on
    /// every thread. A buffer allocated on one thread is never seen by another, so two threads
    /// reading at once cannot overwrite each other's words here.
    /// </summary>
    [ThreadStatic]
    private static uint[]? _uiAttributeWords;

    /// <summary>
    /// Besides naming an entity bound, it sizes CollectedKeysBuffer below at two words per entity.
    /// </summary>
    private const int MaxEntities = 32768;

    private const int EntityStride = 29;

    private const uint MaxUnknownVtables = 32U;

    /// <summary>
    /// A shared, non-thread-static buffer. Its contents are only meaningful to one reader at a
    /// time, which is what _entityWalkGate exists to serialise.
    /// </summary>
    private static uint[]? _entityWords;

    private static HostStatedWords _statedWords;

    /// <summary>
    /// A single process-wide latch. Once set to true, a repeated truncation is not reported again
    /// from any thread.
    /// </summary>
    private static bool _reportedTruncation;

    /// <summary>
    /// A dedicated private readonly object, useful only as a lock target. No code outside this
    /// class can lock the same instance, and it cannot be replaced after startup.
    /// </summary>
    private static readonly object _entityWalkGate = new();

    private static uint[]? _unknownPairs;

    /// <summary>
    /// Public so callers can size their own bone arrays. It is an int, while the maxBones
    /// parameters of the pose imports are uint, so passing it there needs a cast.
    /// </summary>
    public const int MaxBones = 256;

    private static float[]? _poseTransforms;

    /// <summary>
    /// The parents array pairs index for index with _poseTransforms. PeldelixHostGetEntityPose
    /// fills both under one maxBones, so each array must hold at least that many bones.
    /// </summary>
    private static int[]? _poseParents;

    private static int[]? _boneParents;

    /// <summary>
    /// A name table holding all MaxBones names at this stride is 256 × 64 = 16,384 bytes. Name i
    /// starts at byte 64 × i, so name 10 starts at byte 640.
    /// </summary>
    private const uint BoneNameStride = 64U;

    private static byte[]? _boneNames;

    /// <summary>
    /// PeldelixHostGetEntityLocomotion takes this count as wordCount. An array shorter than 7 words
    /// would let the library write past its end.
    /// </summary>
    private const int LocomotionWords = 7;

    /// <summary>
    /// The byte capacity handed to PeldelixHostGetEntityLocomotion for the name. Any terminator the
    /// library writes counts against these 128 bytes.
    /// </summary>
    private const int LocomotionNameCapacity = 128;

    private static uint[]? _locomotionWords;

    private static byte[]? _locomotionName;

    private const uint MaxComponents = 128U;

    /// <summary>
    /// Filled by PeldelixHostGetEntityComponents, whose maxPairs parameter is a uint like
    /// MaxComponents. The constant therefore passes without a cast.
    /// </summary>
    private static uint[]? _componentPairs;

    /// <summary>
    /// A cached pause snapshot. _pauseStateFrame beside it records a frame number alongside the
    /// cache.
    /// </summary>
    private static Engine_UiModel.PauseState? _pauseState;

    /// <summary>
    /// A ulong, so it can hold frame counts far beyond what a uint allows without wrapping.
    /// </summary>
    private static ulong _pauseStateFrame;

    public const uint AllPauseTabs = 508U;

    /// <summary>
    /// The [] collection expression produces an array with no elements. Being static readonly, the
    /// field can never be pointed at another array.
    /// </summary>
    private static readonly string[] MapMarkerTokens = [];

    /// <summary>
    /// A full buffer of 4,096 ulong UIDs is 4,096 × 8 = 32,768 bytes.
    /// </summary>
    private const uint MaxDeadEntities = 4096U;

    /// <summary>
    /// 64-bit entries that match the ulong[] parameter of PeldelixHostGetDeadEntities and the ulong
    /// return of PeldelixHostGetEntityUid. A uint index from the entity list cannot stand in for
    /// these.
    /// </summary>
    private static ulong[]? _deadUids;

    /// <summary>
    /// Each ...Missing flag is a plain shared bool. It starts false, so the matching export is
    /// tried until the flag is set.
    /// </summary>
    private static bool _spotFrustumsMissing;

    private static bool _localLightsMissing;

    /// <summary>
    /// Public, so callers that walk the local-light floats use the same stride. Light k starts at
    /// element 16 × k of that array.
    /// </summary>
    public const int ClassicLocalLightStride = 16;

    private static bool _shadowSpheresMissing;

    /// <summary>
    /// Shadow sphere k starts at element 8 × k. Reading 5 spheres therefore needs 40 elements.
    /// </summary>
    public const int ClassicShadowSphereStride = 8;

    private static bool _fxMeshesMissing;

    /// <summary>
    /// One fx mesh record is 24 floats. A capacity of 240 floats holds 10 meshes.
    /// </summary>
    public const int FxMeshFloats = 24;

    private static bool _quadsMissing;

    private static uint[]? _displacementParts;

    private static bool _displacementPartsMissing;

    private static uint[]? _interiorParts;

    private static bool _interiorMissing;

    /// <summary>
    /// A uint, like the maxHashes parameter of PeldelixHostGetEntityMorphParts. The separate
    /// outBuilt count comes back through an out parameter, not through the array.
    /// </summary>
    private const uint MaxMorphParts = 64U;

    private static uint[]? _morphParts;

    private static uint[]? _meshParts;

    /// <summary>
    /// Per-thread camera scratch. PeldelixHostGetCamera and PeldelixHostGetCameraPair take no
    /// capacity, so any array handed to them must already be as long as the library writes.
    /// </summary>
    [ThreadStatic]
    private static float[]? _cameraScratch;

    private static uint[]? _animStatWords;

    private static float[]? _cameraPairValues;

    private static float[]? _playerCameraValues;

    /// <summary>
    /// Allocated once, shared, and exactly 3 floats long. PeldelixHostGetPlayerTwoHoldPrompt
    /// receives no length for the at argument, so nothing tells the library how short this array
    /// is.
    /// </summary>
    private static readonly float[] _holdPromptAt = new float[3];

    /// <summary>
    /// 512 bytes for the hold-prompt title. The capacity argument of the same import is the only
    /// bound the library gets on this buffer.
    /// </summary>
    private static readonly byte[] _holdPromptTitle = new byte[512];

    /// <summary>
    /// 16,384 bytes, allocated once and shared by every thread. Two concurrent reads of prompt
    /// titles would write into the same bytes.
    /// </summary>
    private static readonly byte[] _promptTitles = new byte[16384];

    private const int SpriteWords = 8;

    private const int MaxSprites = 256;

    /// <summary>
    /// SpriteWords × MaxSprites = 8 × 256 = 2,048 words. Sprite k's words start at 8 × k, so the
    /// last sprite, 255, starts at word 2,040.
    /// </summary>
    private static readonly uint[] _spriteWords = new uint[SpriteWords * MaxSprites];

    /// <summary>
    /// Six floats per sprite, so 6 × 256 = 1,536 floats. Sprite k's values start at element 6 × k.
    /// </summary>
    private static readonly float[] _spriteValues = new float[6 * MaxSprites];

    /// <summary>
    /// 65,536 bytes of sprite text shared by all sprites. Unlike the words and values, this is a
    /// pool, not a fixed slot per sprite.
    /// </summary>
    private static readonly byte[] _spriteText = new byte[65536];

    /// <summary>
    /// A single List shared across threads. It is not [ThreadStatic], so every thread that touches
    /// it sees the same items.
    /// </summary>
    private static readonly List<WorldSprite> _sprites = new();

    /// <summary>
    /// Built once with UTF-8, the same encoding that the LPUTF8Str parameters of these imports use.
    /// </summary>
    private static readonly ByteStrings SpriteTexts = new(System.Text.Encoding.UTF8);

    [ThreadStatic]
    private static uint[]? _screenWords;

    /// <summary>
    /// A per-thread companion to _screenWords. Each thread keeps its own pair, so a comparison
    /// between the two never mixes data from different threads.
    /// </summary>
    [ThreadStatic]
    private static uint[]? _screenWordsSeen;

    /// <summary>
    /// Per thread and null on each thread until assigned. A value cached on one thread is never
    /// returned on another.
    /// </summary>
    [ThreadStatic]
    private static Engine_UiModel.InGameScreens? _screenCache;

    /// <summary>
    /// MaxEntities × 2 = 32,768 × 2 = 65,536 uints, or 256 KiB, allocated once at type
    /// initialisation. Pair k occupies words 2k and 2k + 1.
    /// </summary>
    private static readonly uint[] CollectedKeysBuffer = new uint[MaxEntities * 2];

    /// <summary>
    /// 4,096 bytes allocated once and shared.
    /// </summary>
    private static readonly byte[] PlayerStateBuffer = new byte[4096];

    /// <summary>
    /// 2,048 bytes allocated once. PeldelixNetCoopReceive takes a capacity, so a message longer
    /// than this cannot be written past the end as long as that capacity is passed.
    /// </summary>
    private static readonly byte[] CoopInbox = new byte[2048];

    /// <summary>
    /// An int rather than a bool. That choice allows Interlocked operations, which have no bool
    /// overload.
    /// </summary>
    private static int _timeBaseFrozenState;

    /// <summary>
    /// Public and ulong, so it compares directly with other ulong microsecond counts such as
    /// _lastQuiescentSampleUsec without a cast.
    /// </summary>
    public const ulong MaxInFlightSampleDeferUsec = 40000UL;

    /// <summary>
    /// Starts at 0 until a sample time is stored. Any difference taken against it before then is
    /// measured from zero.
    /// </summary>
    private static ulong _lastQuiescentSampleUsec;

    private static bool _guestFrameExportMissing;

    /// <summary>
    /// A uint. In the default unchecked context, arithmetic past 4,294,967,295 wraps to zero
    /// instead of throwing.
    /// </summary>
    private static uint _guestFrameBase;

    private static uint _syntheticTick;

    /// <summary>
    /// A double counts whole microseconds exactly up to 2^53, which is far beyond any run length.
    /// </summary>
    private static double _syntheticTickUsec;

    private static bool _syntheticHalf;

    /// <summary>
    /// Public, so readers of the active-fx words use the same width. A buffer of MaxActiveFx
    /// records at this stride is 27 × 4,096 = 110,592 words.
    /// </summary>
    public const int ActiveFxStride = 27;

    private const uint MaxActiveFx = 4096U;

    private static uint[]? _activeFx;

    /// <summary>
    /// 32 × 3 = 96 floats: 32 points of three floats each. Point k starts at element 3k, and
    /// passing 32 as maxPoints to PeldelixHostGetFxSpline fills it exactly.
    /// </summary>
    private static readonly float[] _fxSpline = new float[32 * 3];

    /// <summary>
    /// A shared list of Godot Vector3 arrays. Each slot is its own array and can differ in length
    /// from the others.
    /// </summary>
    private static readonly List<Godot.Vector3[]> _rowSlots = new();

    /// <summary>
    /// A uint, matching the maxEntries parameters of PeldelixHostGetThemeStack and
    /// PeldelixHostGetThemeBlends.
    /// </summary>
    private const uint ThemeStackMax = 16U;

    [ThreadStatic]
    private static uint[]? _themeStackWords;

    /// <summary>
    /// PeldelixHostGetLevelChange and PeldelixHostGetCurrentLevel take the world, level and
    /// entrance arrays under one shared capacity. Each of the three must therefore be at least that
    /// long.
    /// </summary>
    private static byte[]? _levelWorld;

    private static byte[]? _levelLevel;

    private static byte[]? _levelEntrance;

    /// <summary>
    /// The current-level trio, kept apart from the _level* trio. Reading the current level does not
    /// overwrite the level-change strings.
    /// </summary>
    private static byte[]? _currentWorld;

    private static byte[]? _currentLevel;

    private static byte[]? _currentEntrance;

    private static bool _deactivatedLayersMissing;

    /// <summary>
    /// Paired with _menuKinds. PeldelixHostTakeMenuChunks fills text and kinds from the same call,
    /// with separate capacities and a maxRecords limit.
    /// </summary>
    private static byte[]? _menuText;

    private static byte[]? _menuKinds;

    /// <summary>
    /// The GUI native-call buffers follow the same shape as the menu chunk pair and feed
    /// PeldelixHostTakeGuiNativeCalls.
    /// </summary>
    private static byte[]? _guiText;

    private static byte[]? _guiKinds;

    /// <summary>
    /// The hash array and text byte array are filled together by PeldelixHostGetHudTexts, each with
    /// its own capacity.
    /// </summary>
    private static uint[]? _hudTextHashes;

    private static byte[]? _hudTextBytes;

    /// <summary>
    /// Shared across threads. It holds the last aim state so a repeated value can be told apart
    /// from a change.
    /// </summary>
    private static bool _lastHostAimActive;

    /// <summary>
    /// Where this is passed as count to PeldelixHostGetMouseLook, the array must hold at least 19
    /// doubles, 152 bytes.
    /// </summary>
    private const int MouseLookValues = 19;

    /// <summary>
    /// Per thread. If a scratch array is passed to PeldelixHostGetMouseLook with MouseLookValues as
    /// count, it must be at least that long.
    /// </summary>
    [ThreadStatic]
    private static double[]? _mouseLookScratch;

    /// <summary>
    /// The ids, users and sequences arrays are parallel. PeldelixHostGetAchievementUnlocks fills
    /// all three under one maxUnlocks, so each needs that many elements.
    /// </summary>
    [ThreadStatic]
    private static uint[]? _unlockIds;

    [ThreadStatic]
    private static uint[]? _unlockUsers;

    /// <summary>
    /// ulong sequences pair with the ulong afterSequence argument. A caller can pass the last
    /// sequence it saw to ask only for newer unlocks.
    /// </summary>
    [ThreadStatic]
    private static ulong[]? _unlockSequences;

    /// <summary>
    /// Per-thread target for PeldelixHostPeek. Its count parameter is the only bound the library
    /// has on the array.
    /// </summary>
    [ThreadStatic]
    private static uint[]? _peekScratch;

    /// <summary>
    /// A name table of IntrospectCapacity entries at this stride is 96 × 128 = 12,288 bytes. Entry
    /// i's name starts at byte 96 × i.
    /// </summary>
    private const uint IntrospectStride = 96U;

    private const uint IntrospectCapacity = 128U;

    /// <summary>
    /// Starts false and is shared, so every thread treats the watchdog as unusable until it is set.
    /// </summary>
    private static bool _watchdogUsable;

    /// <summary>
    /// Holding the delegate in a static field keeps it reachable for the process's lifetime. Any
    /// unmanaged function pointer obtained from it stays valid only while the delegate is
    /// reachable.
    /// </summary>
    private static AssetReaderDelegate? _assetReader;

    private static AssetNameForHashDelegate? _assetNameResolver;

    /// <summary>
    /// The Func fields beside the delegate-typed ones are ordinary managed callbacks. Only delegate
    /// instances converted to function pointers cross into native code.
    /// </summary>
    private static Func<uint, string>? _assetNameSource;

    private static Func<string, byte[]>? _assetSource;

    private static Func<string, long>? _assetSize;

    private static Func<string, Memory<byte>, int>? _assetReadInto;

    private static AssetIsOverrideDelegate? _assetIsOverride;

    private static Func<string, bool>? _assetModOwnedSource;

    private static Func<string, bool>? _assetOverrideSource;

    /// <summary>
    /// Same reachability rule as _assetReader. PeldelixHostSetModTextLookup takes a raw nint, not a
    /// delegate, so nothing in that call keeps a delegate alive.
    /// </summary>
    private static ModTextDelegate? _modTextLookup;

    private static Func<string, string>? _modTextSource;

    [ThreadStatic]
    private static float[]? _expressionMeterValues;

    /// <summary>
    /// Per-thread UTF-8 scratch. Byte-array imports such as PeldelixHostGetModValue take an
    /// explicit length, so only the first keyLength bytes of a longer scratch matter.
    /// </summary>
    [ThreadStatic]
    private static byte[]? _utf8Scratch;

    /// <summary>
    /// Shared buffers for draining mod events. The char array is the decoded counterpart of the
    /// byte buffer.
    /// </summary>
    private static byte[]? _modEventBuffer;

    private static char[]? _modEventChars;

    private static byte[]? _modErrorBuffer;

    /// <summary>
    /// Per thread, together with _heroVitalValues. PeldelixHostGetHeroVitals fills words and floats
    /// in one call with separate capacities.
    /// </summary>
    [ThreadStatic]
    private static uint[]? _heroVitalWords;

    [ThreadStatic]
    private static float[]? _heroVitalValues;

    [ThreadStatic]
    private static uint[]? _spellWheelWords;

    /// <summary>
    /// PeldelixHostGetRenderFence receives outArms with no capacity. The array must already be as
    /// long as the library writes.
    /// </summary>
    private static uint[]? _fenceArms;

    /// <summary>
    /// Per-thread scratch. PeldelixHostGetFrontEnd and PeldelixHostGetFrontEndInit also take no
    /// capacity for their word arrays.
    /// </summary>
    [ThreadStatic]
    private static uint[]? _frontEndScratch;

    /// <summary>
    /// Per thread, paired with _presentationNames. Both are filled by PeldelixHostGetPresentations,
    /// each under its own capacity.
    /// </summary>
    [ThreadStatic]
    private static uint[]? _presentationWords;

    [ThreadStatic]
    private static byte[]? _presentationNames;

    /// <summary>
    /// The Classic... header, record and stride constants are public so readers outside this class
    /// index the same float layouts.
    /// </summary>
    public const int ClassicParticleHeader = 340;

    public const int ClassicTrailHeader = 288;

    private static bool _classicTrailsMissing;

    /// <summary>
    /// One decal is 27 words, so decal k starts at word 27k. A capacity of 270 words holds 10
    /// decals.
    /// </summary>
    public const int DecalWords = 27;

    private static bool _decalsMissing;

    public const int ClassicWeatherHeader = 80;

    private static bool _classicWeatherMissing;

    public const int ClassicParticleRecord = 12;

    public const int ClassicMistStride = 36;

    public const int ClassicLightStride = 20;

    public const int ClassicSceneLightStride = 36;

    private static bool _classicThemeMissing;

    private static bool _classicThemeTexturesMissing;

    private static bool _lightHalosMissing;

    public const uint FrontEndMainMenuList = 1010U;

    /// <summary>
    /// Per-thread hash and value arrays are parallel. The meter imports fill both under a single
    /// capacity, so each must hold that many entries.
    /// </summary>
    [ThreadStatic]
    private static uint[]? _hudMeterHashes;

    [ThreadStatic]
    private static float[]? _hudMeterValues;

    [ThreadStatic]
    private static uint[]? _hudScriptIds;

    /// <summary>
    /// Shared, unlike the per-thread meter arrays beside it. It is the modes array of
    /// PeldelixHostGetHudPulserStates, which shares one capacity with its hashes and phases.
    /// </summary>
    private static uint[]? _hudPulserModes;

    /// <summary>
    /// Per thread and keyed by a uint hash. Each entry keeps the raw bytes and the decoded string
    /// together under one key.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<uint, (byte[] Bytes, string Text)>? _hudTextDecoded;

    /// <summary>
    /// Has the same argument list as PeldelixHostSetControllerState plus a trailing receiptToken.
    /// PeldelixHostGetControllerReadReceipt returns a ulong of the same type for a user index.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostSetControllerStateTracked")]
    private static extern void PeldelixHostSetControllerStateTracked(uint userIndex, int connected, uint buttons, uint leftTrigger, uint rightTrigger, int thumbLx, int thumbLy, int thumbRx, int thumbRy, ulong receiptToken);

    [DllImport(Library, EntryPoint = "PeldelixHostGetControllerReadReceipt")]
    private static extern ulong PeldelixHostGetControllerReadReceipt(uint userIndex);

    /// <summary>
    /// The DllImport default convention is Winapi: StdCall on 32-bit Windows x86 and the platform
    /// default elsewhere. The explicit Cdecl here and on the sim-clock and time-base imports only
    /// differs in effect on x86.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetSaveRoot", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint PeldelixHostGetSaveRoot(byte[] output, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostAudioSampleRate")]
    private static extern uint PeldelixHostAudioSampleRate();

    [DllImport(Library, EntryPoint = "PeldelixHostAudioSamplesPerFrame")]
    private static extern uint PeldelixHostAudioSamplesPerFrame();

    [DllImport(Library, EntryPoint = "PeldelixHostAudioFrontGain")]
    private static extern float PeldelixHostAudioFrontGain(uint channels);

    [DllImport(Library, EntryPoint = "PeldelixHostAudioOutputConfigure")]
    private static extern void PeldelixHostAudioOutputConfigure(uint speakerPairs, uint mixRate);

    [DllImport(Library, EntryPoint = "PeldelixHostAudioOutputDetach")]
    private static extern void PeldelixHostAudioOutputDetach();

    /// <summary>
    /// out parameters of blittable types are passed by reference. The library writes straight into
    /// the caller's variables, and all three must be written before use.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostAudioOutputStats")]
    private static extern void PeldelixHostAudioOutputStats(out ulong outFramesPulled, out ulong outUnderrunSteps, out uint outChannels);

    [DllImport(Library, EntryPoint = "PeldelixHostAudioStats")]
    private static extern void PeldelixHostAudioStats(out uint outQueuedFrames, out ulong outPushed, out ulong outPopped, out ulong outDropped, out int outDriverInstalled);

    /// <summary>
    /// With [Out], the marshaller copies elements back after the call even when GuestVoice is not
    /// blittable. For a non-blittable element type, the default In-only marshalling would drop what
    /// the library writes.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetVoices")]
    private static extern uint PeldelixHostGetVoices([Out] GuestVoice[] outVoices, uint capacity);

    /// <summary>
    /// The handle and generation pair identifies the voice. The returned uint and the capacity
    /// bound how much of outPcm holds data.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostTakeVoicePcm")]
    private static extern uint PeldelixHostTakeVoicePcm(uint handle, uint generation, [Out] byte[] outPcm, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostVoiceCaptureActive")]
    private static extern int PeldelixHostVoiceCaptureActive();

    [DllImport(Library, EntryPoint = "PeldelixHostSetVoicePlaybackOwned")]
    private static extern void PeldelixHostSetVoicePlaybackOwned(int owned);

    [DllImport(Library, EntryPoint = "PeldelixHostFrontEndGuiIsUp")]
    private static extern int PeldelixHostFrontEndGuiIsUp();

    /// <summary>
    /// outSize is reported separately from the return value and from capacity, so a caller can
    /// learn the full size even when capacity is smaller.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetRequestedVideo")]
    private static extern int PeldelixHostGetRequestedVideo(byte[] outBuffer, uint capacity, out uint outSize, out uint outGeneration);

    [DllImport(Library, EntryPoint = "PeldelixHostFinishMovie")]
    private static extern uint PeldelixHostFinishMovie();

    /// <summary>
    /// ids and volumes are parallel arrays under one capacity. The single sound value comes back
    /// through out.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetMovieSound")]
    private static extern uint PeldelixHostGetMovieSound(out uint sound, [Out] uint[] ids, [Out] float[] volumes, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostMovieState")]
    private static extern uint PeldelixHostMovieState();

    /// <summary>
    /// The static sprite arrays above fit MaxSprites records exactly: 2,048 words, 1,536 floats and
    /// 65,536 text bytes. Each buffer has its own capacity argument, and maxIcons limits the record
    /// count.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetWorldSprites")]
    private static extern uint PeldelixHostGetWorldSprites([Out] uint[] words, uint wordCapacity, [Out] float[] values, uint valueCapacity, [Out] byte[] text, uint textCapacity, uint maxIcons);

    /// <summary>
    /// types and entities share maxIcons, so both arrays must hold that many entries.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetWorldIcons")]
    private static extern uint PeldelixHostGetWorldIcons(out uint flags, [Out] uint[] types, [Out] uint[] entities, uint maxIcons);

    [DllImport(Library, EntryPoint = "PeldelixHostGetMovieRect")]
    private static extern int PeldelixHostGetMovieRect(out float x0, out float y0, out float x1, out float y1);

    /// <summary>
    /// Takes no capacity, so the outValues array must already be long enough for everything the
    /// library writes. PeldelixHostGetCameraPair and PeldelixHostGetPlayerCamera have the same
    /// shape.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetCamera")]
    private static extern int PeldelixHostGetCamera(float[] outValues);

    [DllImport(Library, EntryPoint = "PeldelixHostGetCameraPair")]
    private static extern int PeldelixHostGetCameraPair(float[] outValues);

    [DllImport(Library, EntryPoint = "PeldelixHostPostMouseLook")]
    private static extern void PeldelixHostPostMouseLook(float yawDegrees, float pitchDegrees);

    [DllImport(Library, EntryPoint = "PeldelixHostSetMouseLookDevice")]
    private static extern void PeldelixHostSetMouseLookDevice(int mouse);

    [DllImport(Library, EntryPoint = "PeldelixHostSetHostAim")]
    private static extern void PeldelixHostSetHostAim(int active, float fwdX, float fwdY, float fwdZ);

    [DllImport(Library, EntryPoint = "PeldelixHostPostMouseWheel")]
    private static extern void PeldelixHostPostMouseWheel(int notches);

    [DllImport(Library, EntryPoint = "PeldelixHostGetMouseLook")]
    private static extern uint PeldelixHostGetMouseLook(double[] outValues, uint count);

    [DllImport(Library, EntryPoint = "PeldelixHostGetPlayerCamera")]
    private static extern int PeldelixHostGetPlayerCamera(int player, float[] outValues);

    [DllImport(Library, EntryPoint = "PeldelixHostGetPlayerTwoHoldPrompt")]
    private static extern int PeldelixHostGetPlayerTwoHoldPrompt([Out] float[] at, [Out] byte[] title, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetPromptTitles")]
    private static extern uint PeldelixHostGetPromptTitles([Out] byte[] text, uint capacity);

    /// <summary>
    /// LPUTF8Str converts the key to a temporary null-terminated UTF-8 buffer that is valid only
    /// for the duration of the call. A null string marshals as a null pointer.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetPlayerValue")]
    private static extern int PeldelixHostGetPlayerValue(int player, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, out float value);

    [DllImport(Library, EntryPoint = "PeldelixHostGetPlayerText")]
    private static extern int PeldelixHostGetPlayerText(int player, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [Out] byte[] text, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetClassicSceneLights")]
    private static extern uint PeldelixHostGetClassicSceneLights([Out] float[] values, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityUid")]
    private static extern ulong PeldelixHostGetEntityUid(uint entity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetAnimWalkStats")]
    private static extern uint PeldelixHostGetAnimWalkStats(uint[] outWords, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetUiAttributes")]
    private static extern uint PeldelixHostGetUiAttributes(uint presentation, uint[] ids, uint idCount, uint[] outWords, uint outCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetFrontEndState")]
    private static extern uint PeldelixHostGetFrontEndState();

    [DllImport(Library, EntryPoint = "PeldelixHostIsInGame")]
    private static extern uint PeldelixHostIsInGame();

    [DllImport(Library, EntryPoint = "PeldelixHostGetCoopPlayerEntities")]
    private static extern uint PeldelixHostGetCoopPlayerEntities(out uint one, out uint two);

    /// <summary>
    /// The text travels as a temporary null-terminated UTF-8 copy. The int result is left to the
    /// caller to read, because an int return involves no bool marshalling.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixNetCoopSend")]
    private static extern int PeldelixNetCoopSend([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [DllImport(Library, EntryPoint = "PeldelixNetCoopReceive")]
    private static extern uint PeldelixNetCoopReceive(byte[] outText, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixNetSyncConnect")]
    private static extern int PeldelixNetSyncConnect();

    [DllImport(Library, EntryPoint = "PeldelixNetSyncState")]
    private static extern int PeldelixNetSyncState();

    /// <summary>
    /// Only the first length bytes of data are meant to be sent. A reused buffer longer than the
    /// message can be passed with the true message length.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixNetSyncSend")]
    private static extern int PeldelixNetSyncSend(byte[] data, uint length);

    [DllImport(Library, EntryPoint = "PeldelixNetSyncReceive")]
    private static extern uint PeldelixNetSyncReceive(byte[] outBytes, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixNetSyncClose")]
    private static extern void PeldelixNetSyncClose();

    [DllImport(Library, EntryPoint = "PeldelixHostGetSimTick")]
    private static extern uint PeldelixHostGetSimTick();

    /// <summary>
    /// Returns both a double time and a uint tick through out parameters in one call, so the two
    /// values come from the same call.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetSimClock", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint PeldelixHostGetSimClock(out double seconds, out uint tick);

    [DllImport(Library, EntryPoint = "PeldelixHostGetStatedFx")]
    private static extern uint PeldelixHostGetStatedFx(uint[] words, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetStatedFxCount")]
    private static extern uint PeldelixHostGetStatedFxCount();

    /// <summary>
    /// Three ulong counters come back through out alongside the int result of switching mode.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostSetTimeBaseMode", CallingConvention = CallingConvention.Cdecl)]
    private static extern int PeldelixHostSetTimeBaseMode(int mode, out ulong capped, out ulong granted, out ulong watchdog);

    [DllImport(Library, EntryPoint = "PeldelixHostAdvanceTimeBase", CallingConvention = CallingConvention.Cdecl)]
    private static extern void PeldelixHostAdvanceTimeBase(uint steps);

    [DllImport(Library, EntryPoint = "PeldelixHostSetTimeBaseFrozen", CallingConvention = CallingConvention.Cdecl)]
    private static extern void PeldelixHostSetTimeBaseFrozen(uint frozen);

    [DllImport(Library, EntryPoint = "PeldelixHostGetGuestFrame")]
    private static extern uint PeldelixHostGetGuestFrame();

    [DllImport(Library, EntryPoint = "PeldelixHostGetActiveFx")]
    private static extern uint PeldelixHostGetActiveFx(uint[] outWords, uint maxEffects);

    [DllImport(Library, EntryPoint = "PeldelixHostGetFxSpline")]
    private static extern uint PeldelixHostGetFxSpline(uint handle, float[] outPoints, uint maxPoints);

    [DllImport(Library, EntryPoint = "PeldelixHostGetSaveCards")]
    private static extern uint PeldelixHostGetSaveCards(out uint cursor, out uint baseSlot, [Out] byte[] text, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetHudMeters")]
    private static extern uint PeldelixHostGetHudMeters([Out] uint[] hashes, [Out] float[] values, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetExpressionMeter")]
    private static extern uint PeldelixHostGetExpressionMeter([Out] float[] values, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetDrunkPlayers")]
    private static extern uint PeldelixHostGetDrunkPlayers();

    [DllImport(Library, EntryPoint = "PeldelixHostGetHudPulsers")]
    private static extern uint PeldelixHostGetHudPulsers([Out] uint[] hashes, [Out] float[] phases, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetHudPulserStates")]
    private static extern uint PeldelixHostGetHudPulserStates([Out] uint[] hashes, [Out] float[] phases, [Out] uint[] modes, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetHudTexts")]
    private static extern uint PeldelixHostGetHudTexts([Out] uint[] hashes, uint capacity, [Out] byte[] text, uint textCapacity);

    /// <summary>
    /// PeldelixHostGetSpellAssign has no capacity, unlike PeldelixHostGetSpellWheel and
    /// PeldelixHostGetSpellBlade next to it. The array must already fit what the library writes.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetSpellAssign")]
    private static extern int PeldelixHostGetSpellAssign([Out] uint[] outWords);

    [DllImport(Library, EntryPoint = "PeldelixHostGetSpellWheel")]
    private static extern int PeldelixHostGetSpellWheel(uint player, [Out] uint[] outWords, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetSpellBlade")]
    private static extern int PeldelixHostGetSpellBlade([Out] uint[] outWords, uint capacity);

    /// <summary>
    /// Every scalar field of the row comes back through out. The name and parent strings land in
    /// caller arrays bounded by their own capacities.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetMenuRow")]
    private static extern uint PeldelixHostGetMenuRow(uint index, [Out] byte[] name, uint nameCapacity, [Out] byte[] parent, uint parentCapacity, out uint id, out int eventType, out ulong generation, out int rating);

    /// <summary>
    /// The name is marshalled as temporary null-terminated UTF-8, with kind and bits passed by
    /// value.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostSetGuiPredicate")]
    private static extern void PeldelixHostSetGuiPredicate([MarshalAs(UnmanagedType.LPUTF8Str)] string name, uint kind, uint bits);

    /// <summary>
    /// The text and kinds buffers have separate capacities, plus a maxRecords limit.
    /// PeldelixHostMenuChunkCounters reports recorded, pending and dropped totals for the same
    /// queue.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostTakeMenuChunks")]
    private static extern uint PeldelixHostTakeMenuChunks(byte[] outUtf8, uint utf8Capacity, byte[] outKinds, uint kindsCapacity, uint maxRecords);

    [DllImport(Library, EntryPoint = "PeldelixHostGetWornItems")]
    private static extern uint PeldelixHostGetWornItems(uint[] outWords, uint wordCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetInventoryScreenMode")]
    private static extern uint PeldelixHostGetInventoryScreenMode();

    [DllImport(Library, EntryPoint = "PeldelixHostMenuChunkCounters")]
    private static extern void PeldelixHostMenuChunkCounters(out ulong outRecorded, out uint outPending, out ulong outDropped);

    [DllImport(Library, EntryPoint = "PeldelixHostMenuPopulating")]
    private static extern int PeldelixHostMenuPopulating();

    [DllImport(Library, EntryPoint = "PeldelixHostTakeGuiNativeCalls")]
    private static extern uint PeldelixHostTakeGuiNativeCalls(byte[] outUtf8, uint utf8Capacity, byte[] outKinds, uint kindsCapacity, uint maxRecords);

    [DllImport(Library, EntryPoint = "PeldelixHostGuiNativeCounters")]
    private static extern void PeldelixHostGuiNativeCounters(out ulong outIntercepted, out uint outPending, out uint outNamed);

    [DllImport(Library, EntryPoint = "PeldelixHostGetMenuRowLabel")]
    private static extern uint PeldelixHostGetMenuRowLabel(uint index, [Out] byte[] outLabel, uint labelCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetMenuScreenId")]
    private static extern uint PeldelixHostGetMenuScreenId();

    /// <summary>
    /// addr is a 32-bit guest address. count is the only bound on outWords, so it must not exceed
    /// the array length.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostPeek")]
    private static extern uint PeldelixHostPeek(uint addr, [Out] uint[] outWords, uint count);

    /// <summary>
    /// Seven parallel arrays share one capacity. outNames holds nameStride × capacity bytes, with
    /// thread i's name starting at byte nameStride × i.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetGuestThreads")]
    private static extern uint PeldelixHostGetGuestThreads([Out] uint[] outTids, [Out] uint[] outFlags, [Out] int[] outPriority, [Out] uint[] outCpu, [Out] uint[] outR1, [Out] uint[] outLr, [Out] byte[] outNames, uint nameStride, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGuestBacktrace")]
    private static extern uint PeldelixHostGuestBacktrace(uint tid, [Out] uint[] outFrames, uint capacity);

    /// <summary>
    /// total comes back through out separately from the returned count. It can therefore report
    /// more objects than capacity allowed in the arrays.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetKernelObjects")]
    private static extern uint PeldelixHostGetKernelObjects([Out] uint[] outHandles, [Out] uint[] outTypes, [Out] byte[] outNames, uint nameStride, uint capacity, out uint total);

    [DllImport(Library, EntryPoint = "PeldelixHostGetPerfCounters")]
    private static extern uint PeldelixHostGetPerfCounters([Out] long[] outValues, [Out] byte[] outNames, uint nameStride, uint capacity);

    /// <summary>
    /// first and total allow paging: a caller can ask again starting where the previous page ended
    /// until total is reached.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetKernelExports")]
    private static extern uint PeldelixHostGetKernelExports(uint first, uint onlyUnimplemented, [Out] uint[] outOrdinals, [Out] uint[] outFlags, [Out] byte[] outNames, uint nameStride, uint capacity, out uint total);

    [DllImport(Library, EntryPoint = "PeldelixHostGetCvarCount")]
    private static extern int PeldelixHostGetCvarCount();

    /// <summary>
    /// Four byte buffers each carry their own capacity, so a long value or category can be cut
    /// short without affecting the name.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetCvarInfo")]
    private static extern uint PeldelixHostGetCvarInfo(uint index, [Out] byte[] outName, uint nameCapacity, [Out] byte[] outValue, uint valueCapacity, [Out] byte[] outDefault, uint defaultCapacity, [Out] byte[] outCategory, uint categoryCapacity, out uint type, out uint lifecycle, out uint flags);

    /// <summary>
    /// Both strings are converted to temporary null-terminated UTF-8 for the call only.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostSetCvar")]
    private static extern uint PeldelixHostSetCvar([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>
    /// With no MarshalAs and no CharSet, guestPath uses default Ansi string marshalling: the ANSI
    /// code page on Windows and UTF-8 elsewhere. The LPUTF8Str parameters beside it are UTF-8 on
    /// every platform.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostVfsResolve")]
    private static extern uint PeldelixHostVfsResolve(string guestPath, [Out] byte[] outAbsolute, uint absoluteCapacity, [Out] byte[] outLink, uint linkCapacity, out ulong size, out uint attributes);

    [DllImport(Library, EntryPoint = "PeldelixHostGetGuestSockets")]
    private static extern uint PeldelixHostGetGuestSockets([Out] uint[] outHandles, [Out] uint[] outPorts, [Out] ulong[] outNative, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetGuestArenaInfo")]
    private static extern uint PeldelixHostGetGuestArenaInfo([Out] byte[] outName, uint nameCapacity, out ulong membase);

    [DllImport(Library, EntryPoint = "PeldelixHostFrameMark")]
    private static extern void PeldelixHostFrameMark();

    [DllImport(Library, EntryPoint = "PeldelixHostGetPerfSnapshots")]
    private static extern uint PeldelixHostGetPerfSnapshots([Out] long[] outValues, [Out] byte[] outNames, uint nameStride, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostTraceMessage")]
    private static extern void PeldelixHostTraceMessage([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [DllImport(Library, EntryPoint = "PeldelixHostTraceStartup")]
    private static extern int PeldelixHostTraceStartup();

    /// <summary>
    /// The returned ulong is the value PeldelixHostTraceZoneEnd takes, so a zone opened here is
    /// closed by passing that same value back.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostTraceZoneBegin")]
    private static extern ulong PeldelixHostTraceZoneBegin([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Library, EntryPoint = "PeldelixHostTraceZoneEnd")]
    private static extern void PeldelixHostTraceZoneEnd(ulong zone);

    [DllImport(Library, EntryPoint = "PeldelixHostTracePlot")]
    private static extern void PeldelixHostTracePlot([MarshalAs(UnmanagedType.LPUTF8Str)] string name, double value);

    /// <summary>
    /// names holds nameStride × count bytes, and cpuUs and gpuUs hold count values each. All three
    /// are indexed by the same pass number.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostTraceGpuPasses")]
    private static extern void PeldelixHostTraceGpuPasses(byte[] names, uint nameStride, long[] cpuUs, long[] gpuUs, uint count);

    [DllImport(Library, EntryPoint = "PeldelixHostFrameAlive")]
    private static extern void PeldelixHostFrameAlive(ulong frame);

    /// <summary>
    /// The returned index and the parameter of PeldelixHostSetFramePhase are both uint, so a
    /// registered value can be passed straight back.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostRegisterFramePhase")]
    private static extern uint PeldelixHostRegisterFramePhase([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Library, EntryPoint = "PeldelixHostSetFramePhase")]
    private static extern void PeldelixHostSetFramePhase(uint index);

    [DllImport(Library, EntryPoint = "PeldelixHostSetHostLogPath")]
    private static extern void PeldelixHostSetHostLogPath([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    /// <summary>
    /// The path lands in a caller buffer bounded by pathCapacity. The stall time and stall flag
    /// come back through out.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostHangReport")]
    private static extern uint PeldelixHostHangReport([Out] byte[] outPath, uint pathCapacity, out double lastStallSeconds, out int stalled);

    [DllImport(Library, EntryPoint = "PeldelixHostHeapLookup")]
    private static extern uint PeldelixHostHeapLookup(uint addr, out uint heapBase, out uint heapSize, out uint pageSize, out uint protect);

    [DllImport(Library, EntryPoint = "PeldelixHostPoke")]
    private static extern uint PeldelixHostPoke(uint addr, uint value);

    [DllImport(Library, EntryPoint = "PeldelixHostInstallWeaponAugmentHook")]
    private static extern uint PeldelixHostInstallWeaponAugmentHook();

    /// <summary>
    /// Returns an int slot. PeldelixHostProbeClear, PeldelixHostProbeSnapshotArm,
    /// PeldelixHostProbeSnapshotRead and PeldelixHostProbeRead all take an int slot.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostProbeSet")]
    private static extern int PeldelixHostProbeSet(uint addr);

    [DllImport(Library, EntryPoint = "PeldelixHostProbeClear")]
    private static extern uint PeldelixHostProbeClear(int slot);

    [DllImport(Library, EntryPoint = "PeldelixHostProbeSnapshotArm")]
    private static extern uint PeldelixHostProbeSnapshotArm(int slot);

    [DllImport(Library, EntryPoint = "PeldelixHostProbeSnapshotRead")]
    private static extern uint PeldelixHostProbeSnapshotRead(int slot, [Out] float[] outValues, uint capacity);

    /// <summary>
    /// outArgs is bounded by argsCapacity. The address, hit count and last link value come back
    /// through out.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostProbeRead")]
    private static extern uint PeldelixHostProbeRead(int slot, out uint addr, out ulong hits, out uint lastLr, [Out] ulong[] outArgs, uint argsCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetDebugCallResult")]
    private static extern uint PeldelixHostGetDebugCallResult(out ulong seq, out uint addr, out ulong r3, [Out] byte[] outNote, uint noteCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetHudScriptMeters")]
    private static extern uint PeldelixHostGetHudScriptMeters([Out] uint[] hashes, [Out] float[] ratios, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetHudScriptTexts")]
    private static extern uint PeldelixHostGetHudScriptTexts([Out] uint[] hashes, [Out] uint[] textIds, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetTimeOfDay")]
    private static extern uint PeldelixHostGetTimeOfDay(out float fraction, out int dayCount, out int frozen, out int moonPhase);

    [DllImport(Library, EntryPoint = "PeldelixHostGetWeather")]
    private static extern uint PeldelixHostGetWeather(out float snowSize, out float snowFallSpeed, out float rainSize, out float rainDensity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetThemeStack")]
    private static extern uint PeldelixHostGetThemeStack(uint[] outWords, uint maxEntries);

    [DllImport(Library, EntryPoint = "PeldelixHostGetThemeBlends")]
    private static extern uint PeldelixHostGetThemeBlends(uint[] outWords, uint maxEntries);

    [DllImport(Library, EntryPoint = "PeldelixHostGetRenderFence")]
    private static extern int PeldelixHostGetRenderFence(out uint manager, out double submitted, out double deadline, out uint busy, uint[] outArms);

    [DllImport(Library, EntryPoint = "PeldelixHostGetInitMarkers")]
    private static extern void PeldelixHostGetInitMarkers(uint[] outWords);

    /// <summary>
    /// maxEntities bounds outWords, and maxUnknownVtables bounds outUnknownVtables. The two unknown
    /// counts come back through out.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetEntities")]
    private static extern uint PeldelixHostGetEntities(uint[] outWords, uint maxEntities, out uint outUnknown, uint[] outUnknownVtables, uint maxUnknownVtables, out uint outUnknownVtableCount);

    /// <summary>
    /// outTransforms and outParents share maxBones. outSpace and outTorn are extra out values
    /// returned alongside the count.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityPose")]
    private static extern uint PeldelixHostGetEntityPose(uint entity, float[] outTransforms, int[] outParents, uint maxBones, out uint outSpace, out uint outTorn);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityRestPose")]
    private static extern uint PeldelixHostGetEntityRestPose(uint entity, float[] outTransforms, int[] outParents, uint maxBones);

    /// <summary>
    /// Each bone name gets stride bytes. With BoneNameStride and MaxBones, outNames must be 64 ×
    /// 256 = 16,384 bytes.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityBoneNames")]
    private static extern uint PeldelixHostGetEntityBoneNames(uint entity, byte[] outNames, uint stride, uint maxBones);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityBoneParents")]
    private static extern uint PeldelixHostGetEntityBoneParents(uint entity, int[] outParents, uint maxBones);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityComponents")]
    private static extern uint PeldelixHostGetEntityComponents(uint entity, uint[] outPairs, uint maxPairs);

    /// <summary>
    /// outBuilt is a second count returned through out, apart from the returned number of hashes
    /// written.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityMorphParts")]
    private static extern uint PeldelixHostGetEntityMorphParts(uint entity, uint[] outHashes, uint maxHashes, out uint outBuilt);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityMeshParts")]
    private static extern uint PeldelixHostGetEntityMeshParts(uint entity, uint[] outHashes, uint maxHashes, out uint outTotal);

    [DllImport(Library, EntryPoint = "PeldelixHostGetDeadEntities")]
    private static extern uint PeldelixHostGetDeadEntities(ulong[] outUids, uint maxUids);

    [DllImport(Library, EntryPoint = "PeldelixHostGetSubtitles")]
    private static extern int PeldelixHostGetSubtitles();

    [DllImport(Library, EntryPoint = "PeldelixHostGetPauseState")]
    private static extern int PeldelixHostGetPauseState(out uint screenId, out uint modalId, out uint modalMode, out uint currentTab);

    [DllImport(Library, EntryPoint = "PeldelixHostPauseTabSelect")]
    private static extern int PeldelixHostPauseTabSelect(uint tab);

    [DllImport(Library, EntryPoint = "PeldelixHostGetMapMarkers")]
    private static extern uint PeldelixHostGetMapMarkers(uint[] outHashes, float[] outValues, uint cap);

    [DllImport(Library, EntryPoint = "PeldelixHostGetDisplayBox")]
    private static extern uint PeldelixHostGetDisplayBox(out uint vtable);

    [DllImport(Library, EntryPoint = "PeldelixHostGetMenuBox")]
    private static extern uint PeldelixHostGetMenuBox(out uint selected, out uint flags, out uint enabledMask);

    /// <summary>
    /// void, with no capacity for outWords. The array must already fit everything the library
    /// writes.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetSceneStreams")]
    private static extern void PeldelixHostGetSceneStreams(uint[] outWords);

    [DllImport(Library, EntryPoint = "PeldelixHostGetClassicFrame")]
    private static extern uint PeldelixHostGetClassicFrame(float[] outValues, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetClassicLights")]
    private static extern uint PeldelixHostGetClassicLights(float[] outValues, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetClassicMists")]
    private static extern uint PeldelixHostGetClassicMists(float[] outValues, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetClassicParticles")]
    private static extern uint PeldelixHostGetClassicParticles(float[] outValues, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostSetGuestRender")]
    private static extern void PeldelixHostSetGuestRender(int on);

    [DllImport(Library, EntryPoint = "PeldelixHostGetClassicTrails")]
    private static extern uint PeldelixHostGetClassicTrails([Out] float[] outValues, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetDecals")]
    private static extern uint PeldelixHostGetDecals([Out] uint[] outWords, uint capacity, out uint outSerial);

    [DllImport(Library, EntryPoint = "PeldelixHostGetClassicWeather")]
    private static extern uint PeldelixHostGetClassicWeather([Out] float[] outValues, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetClassicTheme")]
    private static extern uint PeldelixHostGetClassicTheme([Out] float[] outValues, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetClassicThemeTextures")]
    private static extern uint PeldelixHostGetClassicThemeTextures([Out] uint[] outWords, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetLightHalos")]
    private static extern uint PeldelixHostGetLightHalos([Out] float[] outValues, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostPostFrontEndAction")]
    private static extern uint PeldelixHostPostFrontEndAction([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Library, EntryPoint = "PeldelixHostGetLanguages")]
    private static extern uint PeldelixHostGetLanguages(out uint current, byte[] names, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetCurrentCulture")]
    private static extern uint PeldelixHostGetCurrentCulture(byte[] code, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetLoadingScreenArt")]
    private static extern uint PeldelixHostGetLoadingScreenArt(out uint type, out uint body, byte[] name, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostWorldIsReady")]
    private static extern uint PeldelixHostWorldIsReady();

    [DllImport(Library, EntryPoint = "PeldelixHostGetSaveState")]
    private static extern uint PeldelixHostGetSaveState(out uint signedIn, out int count, out uint limit);

    [DllImport(Library, EntryPoint = "PeldelixHostRefreshSaveState")]
    private static extern void PeldelixHostRefreshSaveState();

    [DllImport(Library, EntryPoint = "PeldelixHostGuestTickPump")]
    private static extern void PeldelixHostGuestTickPump(out ulong ticks, out ulong drained, out uint queued);

    [DllImport(Library, EntryPoint = "PeldelixHostSetWorldBuildPending")]
    private static extern void PeldelixHostSetWorldBuildPending(uint pending);

    [DllImport(Library, EntryPoint = "PeldelixHostDescribeGameFlowQueue")]
    private static extern uint PeldelixHostDescribeGameFlowQueue(byte[] outText, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostWorldIsActive")]
    private static extern uint PeldelixHostWorldIsActive();

    /// <summary>
    /// One capacity covers all three string arrays. The state, travel type and full-load flag come
    /// back through out.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetLevelChange")]
    private static extern uint PeldelixHostGetLevelChange(byte[] world, byte[] level, byte[] entrance, uint capacity, out uint outState, out uint outTravelType, out uint outFullLoad);

    [DllImport(Library, EntryPoint = "PeldelixHostGetCurrentLevel")]
    private static extern uint PeldelixHostGetCurrentLevel(byte[] world, byte[] level, byte[] entrance, uint capacity, out uint outKey);

    [DllImport(Library, EntryPoint = "PeldelixHostGetStartLevel")]
    private static extern int PeldelixHostGetStartLevel(byte[] world, byte[] level, byte[] entrance, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetStartScenario")]
    private static extern int PeldelixHostGetStartScenario(byte[] scenario, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetActiveScenario")]
    private static extern int PeldelixHostGetActiveScenario(byte[] scenario, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetActiveLayers")]
    private static extern uint PeldelixHostGetActiveLayers(uint[] outHashes, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetDeactivatedLayers")]
    private static extern uint PeldelixHostGetDeactivatedLayers(uint[] outHashes, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetLoadingScreen")]
    private static extern int PeldelixHostGetLoadingScreen(out uint manager, out uint screen, out float fade, out uint requested, out uint done);

    [DllImport(Library, EntryPoint = "PeldelixHostGetFrontEnd")]
    private static extern int PeldelixHostGetFrontEnd(uint[] outWords);

    [DllImport(Library, EntryPoint = "PeldelixHostGetFrontEndInit")]
    private static extern int PeldelixHostGetFrontEndInit(uint[] outWords);

    [DllImport(Library, EntryPoint = "PeldelixHostGetPresentations")]
    private static extern uint PeldelixHostGetPresentations(uint[] outWords, uint wordCapacity, byte[] outNames, uint nameCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetScreenFade")]
    private static extern uint PeldelixHostGetScreenFade(float[] outRgba, out float outProgress, out uint outLocked);

    /// <summary>
    /// Each string output has its own capacity, and the star count and level key come back through
    /// out. Each buffer can be sized separately.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetWorldMapRegion")]
    private static extern uint PeldelixHostGetWorldMapRegion(out uint outIndex, byte[] name, uint nameCapacity, byte[] distance, uint distanceCapacity, byte[] travel, uint travelCapacity, byte[] counts, uint countsCapacity, byte[] merchants, uint merchantsCapacity, out int outStars, byte[] levelName, uint levelCapacity, out uint outLevelKey, byte[] scenario, uint scenarioCapacity);

    /// <summary>
    /// Both strings are marshalled as temporary UTF-8 copies. eventType and id are signed ints,
    /// unlike the uint screen.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostSetHighlightedRow")]
    private static extern void PeldelixHostSetHighlightedRow(uint screen, int eventType, int id, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string label);

    [DllImport(Library, EntryPoint = "PeldelixHostSetListFoldDepth")]
    private static extern void PeldelixHostSetListFoldDepth(uint screen, uint depth);

    [DllImport(Library, EntryPoint = "PeldelixHostUiDataGeneration")]
    private static extern uint PeldelixHostUiDataGeneration();

    [DllImport(Library, EntryPoint = "PeldelixHostSetPlayerValue")]
    private static extern int PeldelixHostSetPlayerValue(int player, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, float value);

    /// <summary>
    /// Takes a raw nint rather than a delegate type, so the marshaller does nothing to keep any
    /// managed callback alive. That is why the delegate fields above hold the callbacks.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostSetAssetReader")]
    private static extern void PeldelixHostSetAssetReader(nint reader);

    [DllImport(Library, EntryPoint = "PeldelixHostSetModTextLookup")]
    private static extern void PeldelixHostSetModTextLookup(nint lookup);

    [DllImport(Library, EntryPoint = "PeldelixHostSetAssetOverrideQuery")]
    private static extern void PeldelixHostSetAssetOverrideQuery(nint query);

    [DllImport(Library, EntryPoint = "PeldelixHostSetAssetNameResolver")]
    private static extern void PeldelixHostSetAssetNameResolver(nint resolver);

    [DllImport(Library, EntryPoint = "PeldelixHostGetOptionsSliders")]
    private static extern int PeldelixHostGetOptionsSliders(out float outGamma, out float outSfx, out float outMusic, out float outSpeech, out uint outSpeaker);

    /// <summary>
    /// The key is raw bytes with an explicit keyLength instead of a marshalled string. No
    /// terminator is needed, and only the first keyLength bytes are read.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetModValue")]
    private static extern int PeldelixHostGetModValue(byte[] key, uint keyLength, out float value);

    [DllImport(Library, EntryPoint = "PeldelixHostSetModSetting")]
    private static extern void PeldelixHostSetModSetting(byte[] key, uint keyLength, float value);

    [DllImport(Library, EntryPoint = "PeldelixHostDrainModEvents")]
    private static extern uint PeldelixHostDrainModEvents(byte[] outBuffer, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostSetModEventMask")]
    private static extern void PeldelixHostSetModEventMask(ulong mask);

    [DllImport(Library, EntryPoint = "PeldelixHostSetModEventMaskHigh")]
    private static extern void PeldelixHostSetModEventMaskHigh(ulong mask);

    /// <summary>
    /// The action bytes are bounded by actionLength like the mod-value key. player and pressed are
    /// plain ints.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostPostModInput")]
    private static extern void PeldelixHostPostModInput(byte[] action, uint actionLength, int player, int pressed);

    [DllImport(Library, EntryPoint = "PeldelixHostPostModCommand")]
    private static extern void PeldelixHostPostModCommand(byte[] line, uint lineLength);

    [DllImport(Library, EntryPoint = "PeldelixHostDrainModErrors")]
    private static extern uint PeldelixHostDrainModErrors(byte[] outBuffer, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostPlayerStateOutgoing")]
    private static extern uint PeldelixHostPlayerStateOutgoing(byte[] outBuffer, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetCollectedKeys")]
    private static extern uint PeldelixHostGetCollectedKeys(uint[] outPairs, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostTakeToldStatements")]
    private static extern uint PeldelixHostTakeToldStatements(uint[] outWords, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostFrontEndPresentation")]
    private static extern uint PeldelixHostFrontEndPresentation();

    [DllImport(Library, EntryPoint = "PeldelixHostTakeToldTexts")]
    private static extern uint PeldelixHostTakeToldTexts(uint[] outWords, uint wordCapacity, ushort[] units, uint unitCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostToldHeadlessFile")]
    private static extern uint PeldelixHostToldHeadlessFile(uint presentation, uint serial, [Out] byte[] output, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostToldHeadlessElement")]
    private static extern int PeldelixHostToldHeadlessElement(uint presentation, uint serial, uint id, out uint parentId, out uint nameHash);

    [DllImport(Library, EntryPoint = "PeldelixHostPlayerStateReceive")]
    private static extern int PeldelixHostPlayerStateReceive(byte[] message, uint length);

    [DllImport(Library, EntryPoint = "PeldelixHostPlayerStateDescribe")]
    private static extern uint PeldelixHostPlayerStateDescribe(byte[] outBuffer, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostPlayerOwned")]
    private static extern uint PeldelixHostPlayerOwned();

    [DllImport(Library, EntryPoint = "PeldelixHostModHandleAddress")]
    private static extern uint PeldelixHostModHandleAddress(uint handle);

    /// <summary>
    /// A delegate parameter marshals as an unmanaged function pointer. That pointer is valid only
    /// while the delegate object stays reachable.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostSetModVerdictHandler")]
    private static extern void PeldelixHostSetModVerdictHandler(ModVerdictFn handler);

    [DllImport(Library, EntryPoint = "PeldelixHostSetModVerdictMask")]
    private static extern void PeldelixHostSetModVerdictMask(ulong mask);

    /// <summary>
    /// Lengths here are nuint, pointer-sized like size_t, unlike the 32-bit uint capacities in most
    /// other imports.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostModVerdictRead")]
    private static extern int PeldelixHostModVerdictRead(byte[] line, nuint lineLength, [Out] byte[] output, nuint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostSetModVerdictMaskHigh")]
    private static extern void PeldelixHostSetModVerdictMaskHigh(ulong mask);

    [DllImport(Library, EntryPoint = "PeldelixHostGetHeroVitals")]
    private static extern uint PeldelixHostGetHeroVitals(uint[] outWords, uint wordCapacity, float[] outValues, uint valueCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGuestBuild")]
    private static extern int PeldelixHostGuestBuild();

    /// <summary>
    /// PeldelixHostGuestAddress and PeldelixHostGuestAddressToTu1 both map one uint address to
    /// another. They take and return the same type in opposite directions.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGuestAddress")]
    private static extern uint PeldelixHostGuestAddress(uint tu1Address);

    [DllImport(Library, EntryPoint = "PeldelixHostGuestAddressToTu1")]
    private static extern uint PeldelixHostGuestAddressToTu1(uint liveAddress);

    [DllImport(Library, EntryPoint = "PeldelixHostGetGameLoopPacer")]
    private static extern uint PeldelixHostGetGameLoopPacer(uint[] outWords, uint wordCapacity, double[] outValues, uint valueCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetRequestedVideoName")]
    private static extern uint PeldelixHostGetRequestedVideoName(byte[] outBuffer, uint capacity, out uint outGeneration);

    [DllImport(Library, EntryPoint = "PeldelixHostGetVideoPlanes")]
    private static extern int PeldelixHostGetVideoPlanes(byte[] outY, uint yCapacity, byte[] outCr, uint crCapacity, byte[] outCb, uint cbCapacity, uint[] outDesc);

    [DllImport(Library, EntryPoint = "PeldelixHostGetVideoFrame")]
    private static extern int PeldelixHostGetVideoFrame(byte[] outRgba, uint capacity, out uint outWidth, out uint outHeight);

    [DllImport(Library, EntryPoint = "PeldelixHostSetControllerState")]
    private static extern void PeldelixHostSetControllerState(uint userIndex, int connected, uint buttons, uint leftTrigger, uint rightTrigger, int thumbLx, int thumbLy, int thumbRx, int thumbRy);

    [DllImport(Library, EntryPoint = "PeldelixHostGetVibration")]
    private static extern int PeldelixHostGetVibration(uint userIndex, out uint outLeft, out uint outRight);

    /// <summary>
    /// The int it returns is what _rawAbiVersion caches, and what ExpectedAbiVersion is compared
    /// against.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostBridgeAbiVersion")]
    private static extern int PeldelixHostBridgeAbiVersion();

    [DllImport(Library, EntryPoint = "PeldelixHostProbeGuestMemory")]
    private static extern int PeldelixHostProbeGuestMemory(byte[] message, nuint capacity);

    /// <summary>
    /// The message buffer and nuint capacity bound any status text the library writes back.
    /// MessageCapacity sizes such a buffer at 512 bytes.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostStart")]
    private static extern int PeldelixHostStart([MarshalAs(UnmanagedType.LPUTF8Str)] string gameDirectory, [MarshalAs(UnmanagedType.LPUTF8Str)] string arguments, byte[] message, nuint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostIsRunning")]
    private static extern int PeldelixHostIsRunning();

    [DllImport(Library, EntryPoint = "PeldelixHostExitCode")]
    private static extern int PeldelixHostExitCode();

    [DllImport(Library, EntryPoint = "PeldelixHostStatus")]
    private static extern int PeldelixHostStatus(byte[] message, nuint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostJoin")]
    private static extern int PeldelixHostJoin(byte[] message, nuint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostSetAppRoot")]
    private static extern void PeldelixHostSetAppRoot([MarshalAs(UnmanagedType.LPUTF8Str)] string root);

    [DllImport(Library, EntryPoint = "PeldelixHostSetConfigPath")]
    private static extern void PeldelixHostSetConfigPath([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport(Library, EntryPoint = "PeldelixHostSetLogDirectory")]
    private static extern void PeldelixHostSetLogDirectory([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport(Library, EntryPoint = "PeldelixHostNoteEngineError")]
    private static extern void PeldelixHostNoteEngineError([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [DllImport(Library, EntryPoint = "PeldelixHostNoteEngineState")]
    private static extern void PeldelixHostNoteEngineState([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    [DllImport(Library, EntryPoint = "PeldelixHostInitialize")]
    private static extern int PeldelixHostInitialize([MarshalAs(UnmanagedType.LPUTF8Str)] string gameDirectory, [MarshalAs(UnmanagedType.LPUTF8Str)] string arguments, byte[] message, nuint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostStep")]
    private static extern int PeldelixHostStep();

    [DllImport(Library, EntryPoint = "PeldelixHostHostedStatus")]
    private static extern int PeldelixHostHostedStatus(byte[] message, nuint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetAchievementUnlocks")]
    private static extern uint PeldelixHostGetAchievementUnlocks(ulong afterSequence, [Out] uint[] ids, [Out] uint[] users, [Out] ulong[] sequences, uint maxUnlocks);

    [DllImport(Library, EntryPoint = "PeldelixHostGetTitleXdbf")]
    private static extern uint PeldelixHostGetTitleXdbf([Out] byte[] bytes, uint capacity);

    /// <summary>
    /// ids and unlockFiletimes are parallel arrays read for count entries each.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostSetAchievementUnlocks")]
    private static extern void PeldelixHostSetAchievementUnlocks(uint[] ids, ulong[] unlockFiletimes, uint count);

    [DllImport(Library, EntryPoint = "PeldelixHostGetAchievementsUiRequests")]
    private static extern uint PeldelixHostGetAchievementsUiRequests();

    [DllImport(Library, EntryPoint = "PeldelixHostShutdown")]
    private static extern int PeldelixHostShutdown(byte[] message, nuint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityLocomotion")]
    private static extern uint PeldelixHostGetEntityLocomotion(uint entity, uint[] outWords, uint wordCount, byte[] outName, uint nameCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityAnimState")]
    private static extern uint PeldelixHostGetEntityAnimState(uint entity, [Out] uint[] outWords, uint wordCapacity, out uint outFlags);

    [DllImport(Library, EntryPoint = "PeldelixHostGetBoneMorphHeight")]
    private static extern uint PeldelixHostGetBoneMorphHeight(uint entity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityTextureLayers")]
    private static extern uint PeldelixHostGetEntityTextureLayers(uint entity, [Out] uint[] outWords, uint wordCapacity, out uint generation, out ulong statements);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityPartMorphs")]
    private static extern uint PeldelixHostGetEntityPartMorphs(uint entity, [Out] uint[] outWords, uint wordCapacity, out uint generation, out ulong statements);

    [DllImport(Library, EntryPoint = "PeldelixHostGetBoneMorph")]
    private static extern uint PeldelixHostGetBoneMorph(uint entity, [Out] uint[] outWords, uint wordCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetAnimPostOps")]
    private static extern uint PeldelixHostGetAnimPostOps(uint entity, [Out] uint[] outWords, uint wordCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityPartHides")]
    private static extern uint PeldelixHostGetEntityPartHides(uint entity, [Out] byte[] outText, uint textCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityDrawRange")]
    private static extern int PeldelixHostGetEntityDrawRange(uint entity, out float distance, out float fadeFactor);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityClothDistance")]
    private static extern int PeldelixHostGetEntityClothDistance(uint entity, out float distance);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityLightZone")]
    private static extern uint PeldelixHostGetEntityLightZone(uint entity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityOwnLightZone")]
    private static extern uint PeldelixHostGetEntityOwnLightZone(uint entity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityPoseGate")]
    private static extern uint PeldelixHostGetEntityPoseGate(uint entity);

    /// <summary>
    /// Each piece is ClothPieceWords wide, so outWords needs 8 × maxPieces words. For example, 4
    /// pieces take 32 words.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityClothPieces")]
    private static extern uint PeldelixHostGetEntityClothPieces(uint entity, [Out] uint[] outWords, uint maxPieces);

    /// <summary>
    /// Each vertex is ClothVertexFloats wide, so outFloats needs 12 × maxVertices floats. For
    /// example, 100 vertices take 1,200 floats. The frame time comes back as a double.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetClothPieceVertices")]
    private static extern uint PeldelixHostGetClothPieceVertices(uint key, uint index, [Out] float[] outFloats, uint maxVertices, out double outFrame);

    /// <summary>
    /// No capacity is passed, so the sphere array must already be as long as the library writes.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityViewSphere")]
    private static extern uint PeldelixHostGetEntityViewSphere(uint entity, [Out] float[] sphere);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityCasterFlags")]
    private static extern uint PeldelixHostGetEntityCasterFlags(uint entity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityInteriorMeshes")]
    private static extern uint PeldelixHostGetEntityInteriorMeshes(uint entity, [Out] uint[] outHashes, uint maxHashes);

    [DllImport(Library, EntryPoint = "PeldelixHostGetDisplacementQuads")]
    private static extern uint PeldelixHostGetDisplacementQuads([Out] float[] outFloats, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetFxMeshes")]
    private static extern uint PeldelixHostGetFxMeshes([Out] float[] outFloats, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetSpotFrustums")]
    private static extern uint PeldelixHostGetSpotFrustums([Out] float[] outFloats, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetClassicLocalLights")]
    private static extern uint PeldelixHostGetClassicLocalLights([Out] float[] outFloats, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetClassicShadowSpheres")]
    private static extern uint PeldelixHostGetClassicShadowSpheres([Out] float[] outFloats, uint capacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityDisplacementParts")]
    private static extern uint PeldelixHostGetEntityDisplacementParts(uint entity, [Out] uint[] outHashes, uint maxHashes);

    [DllImport(Library, EntryPoint = "PeldelixHostGetEntityWornItems")]
    private static extern uint PeldelixHostGetEntityWornItems(uint entity, [Out] uint[] outWords, uint wordCapacity);

    [DllImport(Library, EntryPoint = "PeldelixHostGetAnimMask")]
    private static extern uint PeldelixHostGetAnimMask(uint node, [Out] byte[] outBytes, uint capacity, out uint outSkeletonId);

    [DllImport(Library, EntryPoint = "PeldelixHostGetAttachmentGrips")]
    private static extern uint PeldelixHostGetAttachmentGrips([Out] uint[] outWords, uint maxRecords);

    /// <summary>
    /// outNames has no capacity argument. It must be large enough for maxRecords names, which at
    /// AttachmentNameBytes each is 64 × maxRecords bytes.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetAttachments")]
    private static extern uint PeldelixHostGetAttachments([Out] uint[] outWords, uint maxRecords, [Out] byte[] outNames);

    /// <summary>
    /// The word array has no capacity argument. The per-thread _screenWords buffers must already be
    /// long enough before they are passed.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostGetInGameScreen")]
    private static extern int PeldelixHostGetInGameScreen(uint[] outWords);

    /// <summary>
    /// Returns an int. What the result means is cached through _guestUp and _hasGuestUpProbe.
    /// </summary>
    [DllImport(Library, EntryPoint = "PeldelixHostIsGuestUp")]
    private static extern int PeldelixHostIsGuestUp();
}
