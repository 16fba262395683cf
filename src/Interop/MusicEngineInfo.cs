/*
 * Holds an immutable record describing a music engine.
 */
namespace JalveTor.WinUI.Interop;

public sealed record MusicEngineInfo(string Name, string Prefix, string Version, int Abi, bool SelftestPassed);
