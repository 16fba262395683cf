/*
 * Builds a plain-text status report in the main window's constructor. It runs every engine
 * self-test through MusicCoreInterop, writes one marked line per engine plus an overall verdict,
 * and shows the joined text in EngineStatus.
 */
using System;
using System.Collections.Generic;
using JalveTor.WinUI.Interop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace JalveTor.WinUI.Views;

/// <summary>
/// Main XAML window — reference HOST.
///
/// <para>
/// Runs the self-test of each of the seven native engines and lists the results.
/// </para>
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        // Must run first, because it creates the EngineStatus element that the last line writes
        // to.
        InitializeComponent();
        Title = "JalveTor (WinUI 3 reference)";

        // Runs synchronously during construction, so an exception from loading a native library
        // propagates out of this constructor.
        var rows = MusicCoreInterop.RunFleetSelfTest();

        var lines = new List<string>
        {
            "JalveTor reference HOST — music-okc engine boot",
            $"process: {Environment.CommandLine}",
            string.Empty,
            "── Native engines resolved from the process DLL search path ──",
        };
        foreach (var r in rows)
        {
            // Passing rows left-align the name in 26 characters, so auth-session (12 characters)
            // gets 14 trailing spaces. Failing rows show only the name and ABI.
            lines.Add(r.SelftestPassed
                ? $"✓ {r.Name,-26} {r.Version}   (prefix {r.Prefix}, ABI {r.Abi})"
                : $"✗ {r.Name}          (ABI {r.Abi})");
        }

        bool allOk = rows.TrueForAll(r => r.SelftestPassed);
        lines.Add(string.Empty);
        lines.Add($"overall: {(allOk ? "OK" : "FAIL")}  — same self-tests as the 0.1.0 CI fleet / i419-MS studio");

        EngineStatus.Text = string.Join("\n", lines);
    }
}
