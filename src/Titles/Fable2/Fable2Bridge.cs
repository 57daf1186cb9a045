/*
 * Managed wrappers over the Fable II exports of the native peldelix_hostbridge library, which let
 * guest-side code read game and UI state from the host and send a few settings back. Each public
 * method first checks HostBridge.TryGetAbiVersion, and most also check HostBridge.IsGuestUp; when
 * a check fails the method returns a fixed fallback (zero, false, null, an empty collection or a
 * set constant) without calling native code. Several wrappers also catch
 * EntryPointNotFoundException, so an export missing from the loaded library gives the same
 * fallback. Replies come back in preallocated word, float or byte buffers held in static fields
 * and reused on every call, and the wrappers decode them into tuples, models or parsed rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The Fable II side of the guest bridge: managed wrappers over the host bridge's C exports.
/// </summary>
public static partial class Fable2Bridge
{
    /// <summary>
    /// ThreadStatic gives every thread its own copy of this field and the ones marked like it, and
    /// each copy starts out null on every thread, so any lazy allocation happens once per thread.
    /// </summary>
    [ThreadStatic] static uint[] _topBoxFrontWords;
    [ThreadStatic] static uint[] _targetedQueryWords;
    [ThreadStatic] static uint[] _playerTwoQueryWords;
    [ThreadStatic] static byte[] _playerTwoHudText;
    [ThreadStatic] static byte[] _consentText;
    [ThreadStatic] static uint[] _minimapWords;
    /// <summary>
    /// Fields without ThreadStatic are single process-wide instances that all threads share.
    /// </summary>
    static uint[] _coopSessionWords;
    static uint[] _coopWords;
    /// <summary>
    /// Allocated once at type initialization; readonly fixes the array reference but not its
    /// contents, which later calls can overwrite.
    /// </summary>
    static readonly uint[] _dyeStateWords = new uint[480];
    const int DyeStateWords = 3;
    static readonly byte[] _estateIntent = new byte[128];
    static float[] _exitRequestAt;
    static uint[] _frontEndModelWords;
    static uint[] _furnitureWords;
    /// <summary>
    /// Reused by every GetProperties call for the UTF-8 table text; a reply must be shorter than
    /// these 32768 bytes to be parsed.
    /// </summary>
    static readonly byte[] _properties = new byte[32768];
    static uint[] _queryCardWords;
    static byte[] _shopFrontText;
    static uint[] _shopFrontWords;
    static byte[] _topBoxLiteral;
    [ThreadStatic] static uint[] _questWords;
    [ThreadStatic] static uint[] _pubGameValues;
    [ThreadStatic] static byte[] _pubGameName;
    [ThreadStatic] static byte[] _pubGameVariation;

    /// <summary>
    /// The static constructor runs before any member of this class is first used, so the native
    /// libraries are installed before the first call into peldelix_hostbridge resolves.
    /// </summary>
    static Fable2Bridge()
    {
        Engine_NativeLibraries.Install();
    }

    /// <summary>
    /// DllImport without a CallingConvention uses the platform default, which on 32-bit Windows is
    /// stdcall; the imports that name Cdecl state it explicitly.
    /// </summary>
    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetLoadingScreenLayout")]
    private static extern int PeldelixHostGetLoadingScreenLayout(uint[] outWords);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetLoadingScreenText")]
    static extern int PeldelixHostGetLoadingScreenText(uint[] outWords, byte[] text, uint capacity);

    /// <summary>
    /// The export returns the state word directly and writes the generation through the out
    /// parameter.
    /// </summary>
    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetNewGameState", CallingConvention = CallingConvention.Cdecl)]
    static extern ulong PeldelixHostGetNewGameState(out uint generation);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetGoldenCockInteraction", CallingConvention = CallingConvention.Cdecl)]
    static extern uint PeldelixHostGetGoldenCockInteraction();

    /// <summary>
    /// modelHash and entity come back through out parameters, and valueCount tells the export how
    /// many floats it may write into values.
    /// </summary>
    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetUiPreviewObject")]
    static extern uint PeldelixHostGetUiPreviewObject(out uint modelHash, out uint entity, [Out] float[] values, uint valueCount);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetMenuOwner")]
    static extern int PeldelixHostGetMenuOwner();

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetExpressionWheelPlayer")]
    static extern int PeldelixHostGetExpressionWheelPlayer();

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostTakeExitRefused")]
    static extern int PeldelixHostTakeExitRefused();

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetPlayerTwoPrompts")]
    static extern int PeldelixHostGetPlayerTwoPrompts(uint[] outThings, int capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetPlayerOneHiddenPrompts")]
    static extern int PeldelixHostGetPlayerOneHiddenPrompts(uint[] outThings, int capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetPlayerTwoHold")]
    static extern int PeldelixHostGetPlayerTwoHold(out float fraction, out int pressed);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetProperties")]
    static extern uint PeldelixHostGetProperties(int player, [Out] byte[] text, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostTakePropertyNotice")]
    static extern int PeldelixHostTakePropertyNotice(out int kind, out ulong uid);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetPartnership")]
    static extern int PeldelixHostGetPartnership(out int kind);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetItemCount")]
    static extern int PeldelixHostGetItemCount(int player, uint definition);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostTakeEstateIntent")]
    static extern uint PeldelixHostTakeEstateIntent(byte[] outBuffer, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostSetPartnership")]
    static extern int PeldelixHostSetPartnership(int kind);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetOpinionOfUid")]
    static extern int PeldelixHostGetOpinionOfUid(ulong uid, int player, [Out] float[] axes);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetExitWaiting")]
    static extern int PeldelixHostGetExitWaiting();

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetExitRequest")]
    static extern uint PeldelixHostGetExitRequest(float[] outXyz);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetCoopRole")]
    static extern uint PeldelixHostGetCoopRole();

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetCoopShares")]
    static extern int PeldelixHostGetCoopShares(out float gold, out float experience);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetCoopHeroSaveName")]
    static extern uint PeldelixHostGetCoopHeroSaveName(byte[] outText, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetSaveCardNames")]
    static extern uint PeldelixHostGetSaveCardNames(byte[] outText, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetCoopSession")]
    static extern uint PeldelixHostGetCoopSession(uint[] outWords, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetCoopHeroSave")]
    static extern uint PeldelixHostGetCoopHeroSave([Out] float[] outValues, uint valueCount);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetHeroLooks")]
    static extern uint PeldelixHostGetHeroLooks(out uint face, out float fat, out float height, out float tan);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetHeroWeapons")]
    static extern uint PeldelixHostGetHeroWeapons(out uint melee, out uint ranged);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetPendingWeapons")]
    static extern uint PeldelixHostGetPendingWeapons(out uint melee, out uint ranged);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetCoopHeldUids")]
    static extern uint PeldelixHostGetCoopHeldUids(uint player, out ulong melee, out ulong ranged);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetCoopFigures")]
    static extern uint PeldelixHostGetCoopFigures([Out] uint[] outWords, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetCoopScreen")]
    static extern uint PeldelixHostGetCoopScreen([Out] uint[] outWords, uint capacity, [Out] byte[] text, uint textCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetClothingMannequin")]
    static extern uint PeldelixHostGetClothingMannequin();

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetHeroStateApplied")]
    static extern uint PeldelixHostGetHeroStateApplied(uint player);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetTopBoxFront")]
    static extern uint PeldelixHostGetTopBoxFront([Out] uint[] words, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetTargetedQuery")]
    static extern uint PeldelixHostGetTargetedQuery([Out] uint[] words, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetPlayerTwoTargetedQuery")]
    static extern uint PeldelixHostGetPlayerTwoTargetedQuery([Out] uint[] words, uint capacity);

    /// <summary>
    /// target is passed by ref, so the export reads the caller's value and may also overwrite it.
    /// </summary>
    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetPlayerTwoHud")]
    static extern uint PeldelixHostGetPlayerTwoHud(ref uint target, [Out] byte[] text, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetDyeStates")]
    static extern uint PeldelixHostGetDyeStates([Out] uint[] outWords, uint wordCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetFamily")]
    static extern uint PeldelixHostGetFamily([Out] byte[] outNames, uint stride, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetFamilyDetails")]
    static extern uint PeldelixHostGetFamilyDetails(uint index, [Out] byte[] outFields, uint stride, uint count);

    /// <summary>
    /// This export and the other void Set and Request exports return nothing, so a wrapper for them
    /// has no success value to check.
    /// </summary>
    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostSetShopPrice")]
    static extern void PeldelixHostSetShopPrice(uint ticket, uint sell);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetShopPrice")]
    static extern uint PeldelixHostGetShopPrice(out uint outTicket, out int outPrice, out uint outRecord);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetLogbookOrbView")]
    static extern int PeldelixHostGetLogbookOrbView(int[] stats, uint statsCapacity, byte[] name, uint nameCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetQuestLog")]
    static extern uint PeldelixHostGetQuestLog(uint[] outWords, uint wordCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetQuestTrailOverride")]
    static extern uint PeldelixHostGetQuestTrailOverride();

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetFastTravelRegions")]
    static extern uint PeldelixHostGetFastTravelRegions([Out] uint[] outWords, uint wordCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetSales")]
    static extern uint PeldelixHostGetSales(uint[] outWords, uint wordCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostPauseTabsAvailable")]
    static extern uint PeldelixHostPauseTabsAvailable();

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetAbilitiesMode")]
    static extern int PeldelixHostGetAbilitiesMode();

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetFrontEndModel")]
    static extern uint PeldelixHostGetFrontEndModel(uint[] outWords);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetMinimapLive")]
    static extern uint PeldelixHostGetMinimapLive(uint[] outWords, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostSetWorldMapRegion")]
    static extern void PeldelixHostSetWorldMapRegion(uint index);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetQuestTasks")]
    static extern uint PeldelixHostGetQuestTasks(uint recordId, byte[] packed, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetQuestTaskStates")]
    static extern uint PeldelixHostGetQuestTaskStates(uint recordId, byte[] completed, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetFurniture")]
    static extern uint PeldelixHostGetFurniture(uint[] words, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetQueryCard")]
    static extern uint PeldelixHostGetQueryCard(uint[] words, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetCoopState")]
    static extern uint PeldelixHostGetCoopState(uint[] words, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetShopFront")]
    static extern uint PeldelixHostGetShopFront(uint[] words, uint capacity, byte[] text, uint textCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostSetQuestTravel")]
    static extern void PeldelixHostSetQuestTravel(uint @record);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetQuestTravel")]
    static extern uint PeldelixHostGetQuestTravel(out uint outRecord, byte[] distance, uint distanceCapacity,
        byte[] travel, uint travelCapacity, byte[] region, uint regionCapacity,
        byte[] prompt, uint promptCapacity, byte[] days, uint daysCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetRealEstate")]
    static extern uint PeldelixHostGetRealEstate(uint[] words, uint wordCapacity, byte[] occupant, uint occupantCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostRequestPropertyEstate")]
    static extern void PeldelixHostRequestPropertyEstate(ulong uid);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetPropertyEstate")]
    static extern uint PeldelixHostGetPropertyEstate(ulong uid, uint[] words, uint wordCapacity, byte[] occupant, uint occupantCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetOptions")]
    static extern int PeldelixHostGetOptions(uint[] words, uint wordCapacity, out float outBreadcrumb);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetOptionsPage")]
    static extern uint PeldelixHostGetOptionsPage(uint page, out int outCursor, int[] indices, float[] values, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetCrimeScreen")]
    static extern int PeldelixHostGetCrimeScreen(out int outFine, out uint outFlags, byte[] charge, uint chargeCapacity,
        byte[] service, uint serviceCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetCompletedQuests")]
    static extern uint PeldelixHostGetCompletedQuests(uint index, out uint outRecord, out int outMoney, out int outRenown,
        byte[] outConclusion, uint conclusionCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostConsentTake")]
    static extern int PeldelixHostConsentTake(out uint ticket, out int kind, out int asker, out int detail,
        [Out] byte[] text, uint capacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostConsentGive")]
    static extern void PeldelixHostConsentGive(uint ticket, int yes);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetHeroDerived")]
    static extern int PeldelixHostGetHeroDerived(uint[] words, uint wordCapacity, float[] values, uint valueCapacity,
        byte[] titleTag, uint titleCapacity, byte[] dogName, uint dogCapacity,
        int[] stats, uint statsCapacity, uint[] trickIds, uint trickCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetHeroInventoryItems")]
    static extern uint PeldelixHostGetHeroInventoryItems(uint[] outWords, uint wordCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetEntityWornDyes")]
    static extern uint PeldelixHostGetEntityWornDyes(uint entity, [Out] uint[] outWords, uint wordCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetEntityScars")]
    static extern uint PeldelixHostGetEntityScars(uint entity, [Out] uint[] outWords, uint wordCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetEntityGender")]
    static extern uint PeldelixHostGetEntityGender(uint entity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetPlayerInventory")]
    static extern uint PeldelixHostGetPlayerInventory(int player, uint[] outWords, uint wordCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetItemAugments")]
    static extern uint PeldelixHostGetItemAugments(uint recordId, uint[] outWords, uint wordCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetPubGame", CallingConvention = CallingConvention.Cdecl)]
    static extern int PeldelixHostGetPubGame([Out] uint[] values, [Out] byte[] name, uint nameCapacity,
        [Out] byte[] variation, uint variationCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetPubGameProfile", CallingConvention = CallingConvention.Cdecl)]
    static extern int PeldelixHostGetPubGameProfile([Out] uint[] values, [Out] byte[] name, uint nameCapacity,
        [Out] byte[] language, uint languageCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostClaimPubGames", CallingConvention = CallingConvention.Cdecl)]
    static extern int PeldelixHostClaimPubGames(int claimed);

    /// <summary>
    /// LPUTF8Str marshals the managed string as a null-terminated UTF-8 buffer for the duration of
    /// the call.
    /// </summary>
    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostPostPubGameCommand", CallingConvention = CallingConvention.Cdecl)]
    static extern int PeldelixHostPostPubGameCommand(uint kind, [MarshalAs(UnmanagedType.LPUTF8Str)] string text,
        double n0, double n1, double n2, long i0, long i1);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostTakePubGameEvents", CallingConvention = CallingConvention.Cdecl)]
    static extern uint PeldelixHostTakePubGameEvents();

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetTopBoxBody")]
    static extern uint PeldelixHostGetTopBoxBody([Out] uint[] outWords, uint capacity, [Out] byte[] outText, uint textCapacity);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetItemDyeLayers")]
    static extern uint PeldelixHostGetItemDyeLayers(uint item, [Out] uint[] outWords, uint wordCapacity, out uint generation);

    /// <summary>
    /// Returns (0, 0) without calling native code when the ABI version is missing or the guest is
    /// not up; otherwise the generation comes from the out parameter and the state word from the
    /// return value, in that order in the tuple.
    /// </summary>
    public static (uint generation, ulong state) GetNewGameState()
    {
        if (HostBridge.TryGetAbiVersion() == null || !HostBridge.IsGuestUp) return (0u, 0UL);
        var post = PeldelixHostGetNewGameState(out var generation);
        return (generation, post);
    }

    public static uint GetGoldenCockInteraction()
    {
        if (HostBridge.TryGetAbiVersion() == null || !HostBridge.IsGuestUp) return 0;
        return PeldelixHostGetGoldenCockInteraction();
    }

    /// <summary>
    /// generation is set to 0 first, so every early return, including the one for a missing export,
    /// hands the caller 0.
    /// </summary>
    public static HostBridge.GuestTextureComposite[] GetItemDyeLayers(uint item, out uint generation)
    {
        generation = 0;
        // An item of 0 never reaches native code and yields an empty array.
        if (item == 0 || HostBridge.TryGetAbiVersion() == null || !HostBridge.IsGuestUp)
            return Array.Empty<HostBridge.GuestTextureComposite>();
        // Writes into HostBridge's shared texture-layer buffer, so the export's capacity is that
        // buffer's length, and DecodeTextureLayers reads only the first len words it reports.
        var words = HostBridge._textureLayerWords;
        uint len;
        try { len = PeldelixHostGetItemDyeLayers(item, words, (uint)words.Length, out generation); }
        catch (EntryPointNotFoundException) { return Array.Empty<HostBridge.GuestTextureComposite>(); }
        return HostBridge.DecodeTextureLayers(words, len);
    }

    /// <summary>The offered pause tabs as index bits — 508 when the guest predates the export.</summary>
    public static uint PauseTabsAvailable()
    {
        // There is no EntryPointNotFoundException catch here, unlike GetItemDyeLayers. 508 is
        // binary 111111100, so the fallback has indices 2 through 8 set and 0 and 1 clear.
        return HostBridge.TryGetAbiVersion().HasValue ? PeldelixHostPauseTabsAvailable() : 508u;
    }

    public static bool AbilitiesAssignmentOpen()
    {
        // True only when the export reports mode 1; any other mode, or a missing ABI version,
        // gives false.
        return HostBridge.TryGetAbiVersion() != null && PeldelixHostGetAbilitiesMode() == 1;
    }

    /// <summary>
    /// The export fills eleven words, and a return of 0 means no model, giving null.
    /// </summary>
    public static Engine_UiModel.FrontEndModel? GetFrontEndModel()
    {
        if (HostBridge.TryGetAbiVersion() == null) return null;
        // Allocated once on first use and then reused, so every call overwrites the previous
        // words.
        _frontEndModelWords = _frontEndModelWords ?? new uint[11];
        if (PeldelixHostGetFrontEndModel(_frontEndModelWords) == 0) return null;
        var words = _frontEndModelWords;
        // Words 0, 4, 5 and 8 become booleans (nonzero is true) and the rest pass through as raw
        // values; because the values are copied into the model, the next call overwriting the
        // buffer leaves a returned model unchanged.
        return new Engine_UiModel.FrontEndModel(
            words[0] != 0, words[1], words[2],
            words[3], words[4] != 0, words[5] != 0,
            words[6], words[7], words[8] != 0, words[9], words[10]);
    }

    public static int GetMenuOwner()
    {
        // Falls back to 1 without an ABI version, while GetExpressionWheelPlayer and
        // TakeExitRefused fall back to 0.
        return HostBridge.TryGetAbiVersion() != null ? PeldelixHostGetMenuOwner() : 1;
    }

    public static int GetExpressionWheelPlayer()
    {
        return HostBridge.TryGetAbiVersion() != null ? PeldelixHostGetExpressionWheelPlayer() : 0;
    }

    public static int TakeExitRefused()
    {
        return HostBridge.TryGetAbiVersion() != null ? PeldelixHostTakeExitRefused() : 0;
    }

    public static bool ExitWaiting()
    {
        // The && chain short-circuits, so the export is called only when the ABI version exists
        // and the guest is up.
        return HostBridge.TryGetAbiVersion() != null && HostBridge.IsGuestUp && PeldelixHostGetExitWaiting() != 0;
    }

    /// <summary>
    /// The first tuple item is the export's return value and the next three are the floats it wrote
    /// into the three-slot buffer, for example (1, 10.5, 0, -3) when it returns 1 and writes 10.5,
    /// 0 and -3.
    /// </summary>
    public static (uint, float, float, float) ExitRequest()
    {
        if (HostBridge.TryGetAbiVersion() == null || !HostBridge.IsGuestUp) return (0u, 0f, 0f, 0f);
        var at = _exitRequestAt ??= new float[3];
        return (PeldelixHostGetExitRequest(at), at[0], at[1], at[2]);
    }

    /// <summary>
    /// The caller's array is both the destination and, through its Length, the capacity; the result
    /// is the export's return value, or 0 when the guard fails.
    /// </summary>
    public static int GetPlayerTwoPrompts(uint[] into)
    {
        return HostBridge.TryGetAbiVersion() != null && HostBridge.IsGuestUp
            ? PeldelixHostGetPlayerTwoPrompts(into, into.Length)
            : 0;
    }

    public static int GetPlayerOneHiddenPrompts(uint[] into)
    {
        return (HostBridge.TryGetAbiVersion() != null && HostBridge.IsGuestUp)
            ? PeldelixHostGetPlayerOneHiddenPrompts(into, into.Length)
            : 0;
    }

    /// <summary>
    /// pressed comes back as an int and becomes true for any nonzero value; a missing export gives
    /// the same (0, false) as a failed guard.
    /// </summary>
    public static (float, bool) GetPlayerTwoHold()
    {
        if (HostBridge.TryGetAbiVersion() == null || !HostBridge.IsGuestUp) return (0f, false);
        try
        {
            PeldelixHostGetPlayerTwoHold(out var fraction, out var pressed);
            return (fraction, pressed != 0);
        }
        catch (EntryPointNotFoundException) { return (0f, false); }
    }

    /// <summary>
    /// The result is a fresh list on every call, so it is empty on each fallback rather than null.
    /// </summary>
    public static List<HostBridge.Property> GetProperties(int player)
    {
        var rows = new List<HostBridge.Property>();
        if (HostBridge.TryGetAbiVersion() == null || !HostBridge.IsGuestUp) return rows;
        uint length;
        try { length = PeldelixHostGetProperties(player, _properties, (uint)_properties.Length); }
        catch (EntryPointNotFoundException) { return rows; }
        // A length of 0 means no rows. A length equal to or greater than the buffer size is also
        // discarded, because the text may have been cut off.
        if (length == 0u || length >= (uint)_properties.Length) return rows;
        // The reply is newline-separated rows of tab-separated cells. A trailing newline gives an
        // empty last line, which has one cell and is skipped by the count check.
        foreach (var line in Encoding.UTF8.GetString(_properties, 0, (int)length).Split('\n'))
        {
            var cells = line.Split('\t');
            // Columns in order: uid in hex, name taken as-is, definition, opinion, price,
            // patronage as an invariant-culture float, and state. A row with fewer than seven
            // cells, or with any of these failing to parse, is dropped silently. For example,
            // "1A2B\tMill\t42\t5\t1000\t0.5\t1" gives uid 0x1A2B = 6699, definition 42, opinion 5,
            // price 1000, patronage 0.5 and state 1.
            if (cells.Length >= 7
                && ulong.TryParse(cells[0], NumberStyles.HexNumber, null, out var uid)
                && uint.TryParse(cells[2], out var definition)
                && int.TryParse(cells[3], out var opinion)
                && int.TryParse(cells[4], out var price)
                && float.TryParse(cells[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var patronage)
                && int.TryParse(cells[6], out var state))
            {
                // The eighth column is optional; when it is absent or does not parse, valueEach is
                // 0, so the example row above gets 0.
                var valueEach = cells.Length >= 8 && int.TryParse(cells[7], out var v) ? v : 0;
                rows.Add(new HostBridge.Property(uid, cells[1], definition, opinion, price, patronage, state, valueEach));
            }
        }
        return rows;
    }

    /// <summary>
    /// Checks only the ABI version, not IsGuestUp. A zero return from the export gives null;
    /// otherwise kind and uid are returned together.
    /// </summary>
    public static (int, ulong)? TakePropertyNotice()
    {
        if (HostBridge.TryGetAbiVersion() == null) return null;
        try
        {
            return PeldelixHostTakePropertyNotice(out var kind, out var uid) != 0 ? (kind, uid) : ((int, ulong)?)null;
        }
        catch (EntryPointNotFoundException) { return null; }
    }

    public static int? GetPartnership()
    {
        if (HostBridge.TryGetAbiVersion() == null || !HostBridge.IsGuestUp) return null;
        // A zero return from the export gives null, and any other return gives the kind the export
        // wrote.
        try { return PeldelixHostGetPartnership(out var kind) != 0 ? kind : (int?)null; }
        catch (EntryPointNotFoundException) { return null; }
    }

    /// <summary>
    /// Checks only the ABI version. A return of 0 bytes gives null; otherwise the first n bytes of
    /// the shared 128-byte buffer are decoded as UTF-8, so a 5-byte reply gives a string built from
    /// those 5 bytes.
    /// </summary>
    public static string TakeEstateIntent()
    {
        if (HostBridge.TryGetAbiVersion() == null) return null;
        try
        {
            var n = PeldelixHostTakeEstateIntent(_estateIntent, (uint)_estateIntent.Length);
            return n == 0 ? null : Encoding.UTF8.GetString(_estateIntent, 0, (int)n);
        }
        catch (EntryPointNotFoundException) { return null; }
    }
}
