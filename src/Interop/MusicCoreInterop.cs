/*
 * Declares Cdecl P/Invoke entry points into seven native engine libraries, each offering version,
 * ABI version, self-test and free functions beside its own calls. Calls that return nint hand back
 * native UTF-8 string pointers, and TakeString copies one into a managed string before passing the
 * pointer to the freer it is given, such as smrss_free for an smrss_ result. The queue and
 * wishlist engines also hand out context handles that their other calls take. RunFleetSelfTest
 * calls the version, ABI and self-test functions of all seven libraries and packs each result into
 * a MusicEngineInfo.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JalveTor.WinUI.Interop;

/// <summary>
/// P/Invoke bindings for the seven music engines.
///
/// <para>
/// Symbols are resolved from the DLLs on the process load path. We bind
/// with explicit names rather than a generated binding layer.
/// </para>
/// </summary>
public static class MusicCoreInterop
{
    /// <summary>
    /// The runtime looks up each library name the first time any function bound to it is called. If
    /// the library cannot be loaded, that call throws DllNotFoundException, and a missing symbol
    /// throws EntryPointNotFoundException.
    /// </summary>
    private const string DLL_RSS    = "ixrevik-scorpiomusic-feed-rss-parser.dll";
    private const string DLL_Q      = "ixrevik-scorpiomusic-queue-playback-state.dll";
    private const string DLL_CACHE  = "ixrevik-scorpiomusic-offline-cache-model.dll";
    private const string DLL_AUTH   = "ixrevik-scorpiomusic-auth-session.dll";
    private const string DLL_WORLD  = "ixrevik-scorpiomusic-world-catalogue-client.dll";
    private const string DLL_SRCH   = "ixrevik-scorpiomusic-search-client.dll";
    private const string DLL_WISH   = "ixrevik-scorpiomusic-wishlist-client.dll";

    // ── 1. RSS/Atom parser ──────────────────────────────────────────────────
    [DllImport(DLL_RSS, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smrss_version();

    /// <summary>
    /// Returns the ABI number as a plain int, which RunFleetSelfTest copies into MusicEngineInfo
    /// unchanged.
    /// </summary>
    [DllImport(DLL_RSS, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smrss_abi_version();

    /// <summary>
    /// RunFleetSelfTest treats a return of 0 as a pass and any other value as a failure.
    /// </summary>
    [DllImport(DLL_RSS, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smrss_selftest();

    /// <summary>
    /// Releases a string pointer returned by an smrss_ call and can be passed to TakeString as the
    /// freer, for example TakeString(smrss_build_user_feed_url(b, u, s), smrss_free).
    /// </summary>
    [DllImport(DLL_RSS, CallingConvention = CallingConvention.Cdecl)]
    public static extern void smrss_free(nint ptr);

    /// <summary>
    /// The byte array goes across as a pointer to its data with xmlLen as its size, so xmlLen must
    /// not exceed the array length. feedUrl, like every LPUTF8Str parameter here, is marshalled as
    /// a null-terminated UTF-8 string.
    /// </summary>
    [DllImport(DLL_RSS, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smrss_parse_feed_json(byte[] xml, nuint xmlLen,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string feedUrl);

    /// <summary>
    /// Returns a native string pointer that goes back through smrss_free, most simply by way of
    /// TakeString.
    /// </summary>
    [DllImport(DLL_RSS, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smrss_build_user_feed_url(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string baseUrl,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string userId,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string slug);

    /// <summary>
    /// Returns an int rather than a string pointer, so there is nothing to free.
    /// </summary>
    [DllImport(DLL_RSS, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smrss_validate_feed_url(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string url);

    // ── 2. queue-playback-state ─────────────────────────────────────────────
    [DllImport(DLL_Q, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smq_version();

    [DllImport(DLL_Q, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smq_abi_version();

    /// <summary>
    /// Uses the same pass rule as the other engines, where RunFleetSelfTest counts only 0 as
    /// passing.
    /// </summary>
    [DllImport(DLL_Q, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smq_selftest();

    [DllImport(DLL_Q, CallingConvention = CallingConvention.Cdecl)]
    public static extern void smq_free(nint ptr);

    /// <summary>
    /// Returns a context handle that the smq_ functions with a ctx parameter take. smq_destroy is
    /// the matching call for it, so the handle should not be used after that.
    /// </summary>
    [DllImport(DLL_Q, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smq_create();

    [DllImport(DLL_Q, CallingConvention = CallingConvention.Cdecl)]
    public static extern void smq_destroy(nint ctx);

    /// <summary>
    /// Needs a handle from smq_create. The int result is returned as is and is not checked anywhere
    /// in this class.
    /// </summary>
    [DllImport(DLL_Q, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smq_set_tracks_json(nint ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string tracksJson,
        int startIndex, ulong seed);

    [DllImport(DLL_Q, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smq_next(nint ctx);

    /// <summary>
    /// Unlike smq_next, this call also takes a double alongside the context.
    /// </summary>
    [DllImport(DLL_Q, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smq_previous(nint ctx, double currentTimeSec);

    [DllImport(DLL_Q, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smq_jump(nint ctx, int index);

    /// <summary>
    /// The returned string is released with smq_free, not smq_destroy, which takes the context
    /// itself.
    /// </summary>
    [DllImport(DLL_Q, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smq_state_json(nint ctx);

    // ── 3. offline-cache-model ──────────────────────────────────────────────
    [DllImport(DLL_CACHE, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smcache_version();

    [DllImport(DLL_CACHE, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smcache_abi_version();

    [DllImport(DLL_CACHE, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smcache_selftest();

    [DllImport(DLL_CACHE, CallingConvention = CallingConvention.Cdecl)]
    public static extern void smcache_free(nint ptr);

    /// <summary>
    /// Takes the status code as an int and returns an int, so no native memory changes hands.
    /// </summary>
    [DllImport(DLL_CACHE, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smcache_validate_http_status(int statusCode);

    // ── 4. auth-session ─────────────────────────────────────────────────────
    [DllImport(DLL_AUTH, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smauth_version();

    [DllImport(DLL_AUTH, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smauth_abi_version();

    [DllImport(DLL_AUTH, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smauth_selftest();

    [DllImport(DLL_AUTH, CallingConvention = CallingConvention.Cdecl)]
    public static extern void smauth_free(nint ptr);

    /// <summary>
    /// The email and password are copied into UTF-8 buffers for the call. The returned pointer goes
    /// back through smauth_free.
    /// </summary>
    [DllImport(DLL_AUTH, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smauth_build_login_request_json(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string authBase,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string email,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string password);

    [DllImport(DLL_AUTH, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smauth_build_cookie_value(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string jwt);

    /// <summary>
    /// The caller supplies the time as a 64-bit value instead of the native side taking it from
    /// this declaration.
    /// </summary>
    [DllImport(DLL_AUTH, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smauth_session_policy_json(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string jwt,
        long nowEpoch,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string distBase,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string hubBase);

    // ── 5. world-catalogue-client ───────────────────────────────────────────
    [DllImport(DLL_WORLD, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smwld_version();

    [DllImport(DLL_WORLD, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smwld_abi_version();

    [DllImport(DLL_WORLD, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smwld_selftest();

    [DllImport(DLL_WORLD, CallingConvention = CallingConvention.Cdecl)]
    public static extern void smwld_free(nint ptr);

    /// <summary>
    /// limit crosses as a 32-bit int and genresCsv as one UTF-8 string. The URL pointer is released
    /// with smwld_free.
    /// </summary>
    [DllImport(DLL_WORLD, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smwld_build_shelves_url(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string hubBase,
        int limit,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string genresCsv);

    /// <summary>
    /// Takes raw response bytes plus an explicit length, like
    /// smsrch_normalize_unified_results_json, and returns a new native string for smwld_free.
    /// </summary>
    [DllImport(DLL_WORLD, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smwld_normalize_shelves_json(byte[] rawJson, nuint len);

    // ── 6. search-client ────────────────────────────────────────────────────
    [DllImport(DLL_SRCH, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smsrch_version();

    [DllImport(DLL_SRCH, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smsrch_abi_version();

    [DllImport(DLL_SRCH, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smsrch_selftest();

    [DllImport(DLL_SRCH, CallingConvention = CallingConvention.Cdecl)]
    public static extern void smsrch_free(nint ptr);

    /// <summary>
    /// The returned URL pointer is released with smsrch_free.
    /// </summary>
    [DllImport(DLL_SRCH, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smsrch_build_search_url(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string hubBase,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string query);

    [DllImport(DLL_SRCH, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smsrch_normalize_unified_results_json(byte[] rawJson, nuint len);

    // ── 7. wishlist-client ──────────────────────────────────────────────────
    [DllImport(DLL_WISH, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smwsh_version();

    [DllImport(DLL_WISH, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smwsh_abi_version();

    [DllImport(DLL_WISH, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smwsh_selftest();

    [DllImport(DLL_WISH, CallingConvention = CallingConvention.Cdecl)]
    public static extern void smwsh_free(nint ptr);

    /// <summary>
    /// Returns a context handle that smwsh_load_mine_json and smwsh_export_json take, with
    /// smwsh_destroy as its matching call.
    /// </summary>
    [DllImport(DLL_WISH, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smwsh_create();

    [DllImport(DLL_WISH, CallingConvention = CallingConvention.Cdecl)]
    public static extern void smwsh_destroy(nint ctx);

    [DllImport(DLL_WISH, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smwsh_build_mine_url(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string hubBase);

    /// <summary>
    /// Loads bytes into an existing context and returns an int, so unlike the build calls it hands
    /// back no string to free.
    /// </summary>
    [DllImport(DLL_WISH, CallingConvention = CallingConvention.Cdecl)]
    public static extern int smwsh_load_mine_json(nint ctx,
        byte[] json, nuint len);

    /// <summary>
    /// The exported JSON is a native string released with smwsh_free, while the context stays
    /// usable until smwsh_destroy.
    /// </summary>
    [DllImport(DLL_WISH, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint smwsh_export_json(nint ctx);

    /// <summary>
    /// Copies a UTF-8 native string into a managed string then calls <paramref name="freer"/>.
    /// </summary>
    public static string? TakeString(nint ptr, Action<nint> freer)
    {
        // A null pointer returns null without calling freer, so freer is never passed nint.Zero.
        if (ptr == nint.Zero) return null;
        // PtrToStringUTF8 copies up to the first zero byte into a managed string before the
        // finally block frees the native buffer. The finally also frees the buffer if the copy
        // throws.
        try { return Marshal.PtrToStringUTF8(ptr); }
        finally { freer(ptr); }
    }

    /// <summary>Runs every engine self-test, returning one entry per engine.</summary>
    public static List<MusicEngineInfo> RunFleetSelfTest()
    {
        // Engines are queried in list order, with version, ABI and self-test for each. A null
        // version pointer becomes "?", and version pointers are copied but not handed to a freer.
        // Nothing here catches exceptions, so a library that fails to load stops the whole call.
        return new List<MusicEngineInfo>
        {
            new("feed-rss-parser",   "smrss_",   Marshal.PtrToStringUTF8(smrss_version())   ?? "?", smrss_abi_version(),   smrss_selftest()   == 0),
            new("queue-playback-state","smq_",  Marshal.PtrToStringUTF8(smq_version())     ?? "?", smq_abi_version(),     smq_selftest()     == 0),
            new("offline-cache-model","smcache_",Marshal.PtrToStringUTF8(smcache_version()) ?? "?", smcache_abi_version(), smcache_selftest() == 0),
            new("auth-session",       "smauth_", Marshal.PtrToStringUTF8(smauth_version())  ?? "?", smauth_abi_version(),  smauth_selftest()  == 0),
            new("world-catalogue-client","smwld_",Marshal.PtrToStringUTF8(smwld_version()) ?? "?", smwld_abi_version(),  smwld_selftest()    == 0),
            new("search-client",      "smsrch_", Marshal.PtrToStringUTF8(smsrch_version()) ?? "?", smsrch_abi_version(),  smsrch_selftest()  == 0),
            new("wishlist-client",    "smwsh_",  Marshal.PtrToStringUTF8(smwsh_version()) ?? "?", smwsh_abi_version(),  smwsh_selftest()   == 0)
        };
    }
}
