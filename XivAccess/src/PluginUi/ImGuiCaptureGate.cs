using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using XivAccess.Diagnostics;

namespace XivAccess.PluginUi;

/// <summary>
/// The capture path detours ImGui's text rendering and widgets, and which code it is has to be
/// established before anything is changed rather than assumed.
///
/// <para><b>1. Which build is cimgui?</b> Identified by hash, not by the strings that happen to
/// agree between versions. The managed bindings and the hooking implementation are pinned the same
/// way, because which native function a managed call reaches depends on them too.
///
/// </para><para><b>2. Where is <c>ImFont::RenderText</c>?</b> Resolved from its three exported
/// wrappers, whose calls must agree on exactly one target. That target is what the rewrite detours
/// directly.
///
/// </para><para><b>3. Where do <c>igItemAdd</c> and <c>igCheckbox</c> lead?</b> Each wrapper must
/// transfer control to exactly one address; anything else refuses, because code hidden in a wrapper
/// would otherwise run unobserved.
///
/// </para><para>The reviewed manifest pins every resolved address as an RVA. Any anchor resolving to a
/// different function at runtime is a closed gate rather than a guess.
/// </para>
/// </summary>
internal sealed class ImGuiCaptureGate
{
    /// <summary>
    /// cimgui's exports whose single transfer of control leads to the real implementation.
    /// </summary>
    private const string ItemAddWrapper = "igItemAdd";
    private const string CheckboxWrapper = "igCheckbox";

    /// <summary>
    /// The bytes one of these exports can possibly occupy. Long enough for a prologue plus a rip-relative
    /// jump with room to spare, and short enough that a scan which never finds anything stops quickly
    /// rather than walking off into the next function.
    /// </summary>
    private const int ScanBytes = 512;

    private readonly Journal log;

    private ImGuiCaptureGate(Journal log) => this.log = log;

    /// <summary>
    /// Whether the detours may be installed. False is a closed gate: nothing is changed and a journal
    /// line says exactly why, in plain language.
    /// </summary>
    public bool MayInstall { get; private init; }

    /// <summary>Why <see cref="MayInstall"/> is what it is, in user-facing terms.</summary>
    public string Reason { get; private init; } = "the gate has not run";

    public nint RenderText { get; private init; }

    public nint ItemAdd { get; private init; }

    public nint Checkbox { get; private init; }

    /// <summary>
    /// Resolve and verify the anchors. It never throws: a failure to reason about the runtime closes the
    /// gate, because the alternative is to detour an address in good faith.
    /// </summary>
    public static ImGuiCaptureGate Evaluate(Journal log, string manifestPath)
    {
        // Everything that can throw is inside Run, including JSON parsing, file reads, hex parsing
        // of the RVAs and a null dictionary in the manifest. Any of them ends here, with
        // MayInstall false.
        try
        {
            return Run(log, manifestPath);
        }
        catch (Exception ex)
        {
            log.Line($"[imgui] capture gate failed closed: {ex.GetType().Name}: {ex.Message}");
            return new ImGuiCaptureGate(log)
            {
                MayInstall = false,
                Reason = $"the gate itself failed ({ex.GetType().Name}), so nothing may install",
            };
        }
    }

    private static ImGuiCaptureGate Run(Journal log, string manifestPath)
    {
        // Every refusal goes through this helper, so each closed gate is both logged and carried
        // in Reason.
        ImGuiCaptureGate Refuse(string why)
        {
            log.Line($"[imgui] capture refused: {why}");
            return new ImGuiCaptureGate(log) { MayInstall = false, Reason = why };
        }

        if (!File.Exists(manifestPath))
        {
            return Refuse($"no reviewed manifest at {manifestPath}, so nothing has been accepted");
        }

        Manifest? manifest;
        using (var stream = File.OpenRead(manifestPath))
        {
            manifest = JsonSerializer.Deserialize<Manifest>(stream, ManifestOptions);
        }
        if (manifest is null)
        {
            return Refuse("the reviewed manifest could not be read");
        }

        // The module the process actually loaded, not an assumption that it is called cimgui.dll next to
        // some particular Dalamud host path.
        var cimgui = GetModuleHandleW("cimgui");
        if (cimgui == 0)
        {
            return Refuse("cimgui is not loaded in this process");
        }
        var cimguiPath = ModulePath(cimgui);
        if (cimguiPath is null)
        {
            return Refuse("cimgui's path could not be read, so its identity cannot be established");
        }

        var cimguiHash = FileHash(cimguiPath);
        // The comparison ignores case because FileHash produces lowercase hex while the manifest
        // may hold either case.
        if (!string.Equals(cimguiHash, manifest.CimguiSha256, StringComparison.OrdinalIgnoreCase))
        {
            // The expected outcome after a Dalamud update: stop, do not guess.
            return Refuse("cimgui is not the reviewed build — this is what a Dalamud update looks like, " +
                          "and it is the gate doing its job. Re-run research/tools/imgui_anchor.py, " +
                          "review what changed, and bank it. " +
                          $"Expected {Short(manifest.CimguiSha256)}, found {Short(cimguiHash)}");
        }

        // The binary hash is necessary but not sufficient: the generated managed bindings decide which
        // native function each managed call reaches, so they are pinned too.
        var bindingsPath = ManagedAssemblyPath(typeof(Dalamud.Bindings.ImGui.ImGui));
        if (bindingsPath is null || !File.Exists(bindingsPath))
        {
            return Refuse("the Dalamud ImGui bindings could not be located, so their identity is unknown");
        }
        var bindingsHash = FileHash(bindingsPath);
        if (!string.Equals(bindingsHash, manifest.BindingsSha256, StringComparison.OrdinalIgnoreCase))
        {
            return Refuse("the Dalamud ImGui bindings are not the reviewed build; which generated " +
                          "function each managed call reaches is exactly what this file decides, so " +
                          $"capture must not install. Expected {Short(manifest.BindingsSha256)}, " +
                          $"found {Short(bindingsHash)}");
        }

        // The version string has to match exactly. The layout check then passes the managed sizes
        // of the shared structs, so cimgui can compare them against its own. The last argument is
        // the size of the index type.
        if (!string.Equals(Dalamud.Bindings.ImGui.ImGui.GetVersion(),
                manifest.ImGuiVersion, StringComparison.Ordinal) ||
            !Dalamud.Bindings.ImGui.ImGui.DebugCheckVersionAndDataLayout(manifest.ImGuiVersion,
                (nuint)Unsafe.SizeOf<Dalamud.Bindings.ImGui.ImGuiIO>(),
                (nuint)Unsafe.SizeOf<Dalamud.Bindings.ImGui.ImGuiStyle>(),
                (nuint)Unsafe.SizeOf<System.Numerics.Vector2>(),
                (nuint)Unsafe.SizeOf<System.Numerics.Vector4>(),
                (nuint)Unsafe.SizeOf<Dalamud.Bindings.ImGui.ImDrawVert>(),
                sizeof(ushort)))
        {
            return Refuse("cimgui's version or public data layout does not match the managed bindings");
        }

        // And the hooking implementation: the detours depend on how it redirects functions, so a
        // different hooking implementation under the same cimgui would be a build nobody reviewed.
        var implementations = manifest.HookImplementations ?? new Dictionary<string, string>();
        // Every required implementation must be pinned with a non-blank hash. Extra manifest
        // entries are ignored.
        foreach (var required in RequiredHookImplementations)
        {
            if (!implementations.TryGetValue(required, out var expectedHash) ||
                string.IsNullOrWhiteSpace(expectedHash))
            {
                return Refuse($"the reviewed manifest does not pin {required}, so the hooking behaviour is unreviewed");
            }
            // Dalamud itself is found through a type it defines. The other hooking implementations are
            // resolved next to the bindings, derived from assemblies that are loaded rather than from a
            // memorised directory.
            var assemblyPath = required.Equals("Dalamud.dll", StringComparison.OrdinalIgnoreCase)
                ? ManagedAssemblyPath(typeof(Dalamud.Hooking.Hook<>))
                : Path.Combine(Path.GetDirectoryName(bindingsPath) ?? string.Empty, required);
            if (assemblyPath is null || !File.Exists(assemblyPath))
            {
                return Refuse($"{required} could not be located, so the hook implementation is unknown");
            }
            var actualHash = FileHash(assemblyPath);
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                return Refuse($"{required} is not the reviewed build. The detours depend on its hooking " +
                              "behaviour, so a change there has to be looked at. " +
                              $"Expected {Short(expectedHash)}, found {Short(actualHash)}");
            }
        }

        // 2. ImFont::RenderText, established by its exported wrappers agreeing on one call target.
        var renderText = ResolveByAgreement(cimgui);
        if (renderText == 0)
        {
            return Refuse("ImFont::RenderText did not resolve uniquely from its three exported wrappers");
        }

        // 3. The wrappers the detours run through. Each must have exactly one transfer out of it; if
        // one ever stopped being a plain thunk, the code it hid would run unobserved.
        var itemAdd = ResolveUniqueTransfer(cimgui, ItemAddWrapper);
        if (itemAdd == 0)
        {
            return Refuse($"ImGui::ItemAdd did not resolve to exactly one transfer out of {ItemAddWrapper}");
        }
        var checkbox = ResolveUniqueTransfer(cimgui, CheckboxWrapper);
        if (checkbox == 0)
        {
            return Refuse($"ImGui::Checkbox did not resolve to exactly one transfer out of {CheckboxWrapper}");
        }

        // What each anchor was resolved to has to be the address the reviewed bytes describe, so the
        // expected address is computed from the pinned RVA and compared against what was resolved.
        var renderTextExpected = cimgui + (nint)ParseRva(manifest.RenderTextRva);
        var itemAddExpected = cimgui + (nint)ParseRva(manifest.ItemAddRva);
        // Checkbox has no top-level RVA. Its expected address comes from the widget shape, and
        // only the tail-jump shape is accepted.
        if (!manifest.WidgetShapes.TryGetValue(CheckboxWrapper, out var checkboxShape) ||
            checkboxShape.Shape != "tail-jump")
        {
            return Refuse("the reviewed manifest has no tail-jump checkbox target");
        }
        var checkboxExpected = cimgui + (nint)ParseRva(checkboxShape.EffectiveTarget);
        // Resolution must both succeed and agree with the manifest. Either one alone is not
        // enough.
        if (renderText != renderTextExpected || itemAdd != itemAddExpected || checkbox != checkboxExpected)
        {
            return Refuse("an anchor resolved to an address the reviewed manifest does not name. The DLL " +
                          "hash matched, so the bytes are identical and this is a disagreement between " +
                          "our resolver and the offline checker — one of them is wrong and neither may " +
                          "be trusted until that is settled");
        }

        log.Line($"[imgui] capture gate passes: cimgui {Short(cimguiHash)}, bindings {Short(bindingsHash)}, " +
                 $"RenderText at {manifest.RenderTextRva}, ItemAdd at {manifest.ItemAddRva}");
        // The addresses are set only on this path. On every refusal they stay at 0.
        return new ImGuiCaptureGate(log)
        {
            MayInstall = true,
            Reason = "every fact matches the reviewed manifest",
            RenderText = renderText,
            ItemAdd = itemAdd,
            Checkbox = checkbox,
        };
    }

    /// <summary>
    /// The call targets of the three exported wrappers are intersected; the address is accepted only if
    /// exactly one target is common to all of them.
    /// </summary>
    private static nint ResolveByAgreement(nint module)
    {
        HashSet<nint>? agreed = null;
        foreach (var name in RenderTextWrappers)
        {
            // All three wrappers are required. A missing export means there is no agreement, not
            // agreement among the rest.
            if (!NativeLibrary.TryGetExport(module, name, out var export))
            {
                return 0;
            }
            var targets = Transfers(export, calls: true, jumps: false);
            if (agreed is null)
            {
                // The first wrapper's set becomes the running intersection. Transfers returns a
                // new set on each call, so mutating it affects nothing else.
                agreed = targets;
            }
            else
            {
                agreed.IntersectWith(targets);
            }
            // If the intersection becomes empty, no later wrapper can restore a common target, so
            // this stops early.
            if (agreed.Count == 0)
            {
                return 0;
            }
        }
        // Two or more common targets are as unusable as none, because picking one would be a
        // guess.
        return agreed is { Count: 1 } ? agreed.First() : 0;
    }

    /// <summary>
    /// Resolve one wrapper to the single address it transfers control to, by call or by jump.
    /// </summary>
    private static nint ResolveUniqueTransfer(nint module, string export)
    {
        if (!NativeLibrary.TryGetExport(module, export, out var start))
        {
            return 0;
        }
        var targets = Transfers(start, calls: true, jumps: true);
        // Zero targets or several both return 0, which the caller treats as a refusal.
        return targets.Count == 1 ? targets.First() : 0;
    }

    /// <summary>
    /// Every address the function transfers control to through <c>call rel32</c> and, if asked,
    /// <c>jmp rel32</c>.
    /// <para>
    /// Bounded by the function's own terminating <c>ret</c>/<c>int3</c>, so that the scan does not walk
    /// into the next function's calls.
    /// </para>
    /// </summary>
    private static unsafe HashSet<nint> Transfers(nint start, bool calls, bool jumps)
    {
        var targets = new HashSet<nint>();
        var code = (byte*)start;
        var length = ScanBytes;
        // The scan stops at the first 0xC3 or 0xCC byte. When neither appears within ScanBytes,
        // the whole window is scanned.
        for (var index = 0; index < ScanBytes; index++)
        {
            if (code[index] is 0xC3 or 0xCC) // ret / int3
            {
                length = index;
                break;
            }
        }
        // The condition keeps all four rel32 bytes inside the bounded length. With length 10 the
        // last opcode checked is at index 5, whose operand is bytes 6 to 9. Every 0xE8 or 0xE9
        // byte is counted, including one that sits inside another instruction, so an extra target
        // makes the set larger and the caller refuses rather than picks.
        for (var index = 0; index + 4 < length; index++)
        {
            var opcode = code[index];
            if ((opcode == 0xE8 && calls) || (opcode == 0xE9 && jumps))
            {
                var relative = *(int*)(code + index + 1);
                // A rel32 is relative to the end of the five-byte instruction. An E8 at offset
                // 0x10 with operand 0x100 gives start + 0x10 + 5 + 0x100 = start + 0x115. The
                // operand is signed, so backward calls give addresses below start.
                targets.Add(start + index + 5 + relative);
            }
        }
        return targets;
    }

    private static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        // The lowercase hex form is what gets compared with the manifest and logged.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// A 64-character SHA-256 hex string becomes its first 16 characters plus "...". Strings
    /// shorter than 16 are returned whole.
    /// </summary>
    private static string Short(string hash) =>
        hash.Length < 16 ? hash : hash[..16] + "...";

    /// <summary>
    /// The "0x" prefix is optional and the value is always read as hex, so "0x1A2B0" and "1A2B0"
    /// both give 0x1A2B0. Anything that is not hex, or does not fit in 32 bits, throws, and
    /// Evaluate closes the gate.
    /// </summary>
    private static uint ParseRva(string value) =>
        value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToUInt32(value[2..], 16)
            : Convert.ToUInt32(value, 16);

    /// <summary>
    /// The file a managed type's assembly was actually loaded from, or null when it has none.
    /// </summary>
    private static string? ManagedAssemblyPath(Type typeInAssembly)
    {
        // Assemblies loaded from memory have an empty Location, and that is treated as having no
        // identity.
        var location = typeInAssembly.Assembly.Location; // "" when there is no file-backed location
        return string.IsNullOrEmpty(location) ? null : location;
    }

    /// <summary>The loaded module's actual path, not an assumption.</summary>
    private static string? ModulePath(nint module)
    {
        // The buffer capacity reuses ScanBytes, so a path longer than that is truncated. A
        // truncated path then fails to open or hash, which closes the gate.
        var buffer = new StringBuilder(ScanBytes);
        // GetModuleFileNameW returns 0 on failure, and this maps that to null.
        return GetModuleFileNameW(module, buffer, (uint)buffer.Capacity) == 0 ? null : buffer.ToString();
    }

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string moduleName);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetModuleFileNameW(nint module, StringBuilder filename, uint size);

    /// <summary>
    /// The three exports must all call one common target. Two of them would leave more room for a
    /// helper they happen to share.
    /// </summary>
    private static readonly string[] RenderTextWrappers =
    [
        "ImFont_RenderText",
        "ImDrawList_AddText_FontPtr",
        "ImDrawList_AddText_Vec2",
    ];

    private static readonly string[] RequiredHookImplementations =
    [
        "Dalamud.dll",
        "goatcorp.Reloaded.Hooks.dll",
    ];

    private static readonly JsonSerializerOptions ManifestOptions = new();

    // PascalCase names with explicit property names, because the manifest file itself is written in
    // snake_case.
    private sealed record Manifest(
        [property: JsonPropertyName("imgui_version")] string ImGuiVersion,
        [property: JsonPropertyName("cimgui_sha256")] string CimguiSha256,
        [property: JsonPropertyName("bindings_sha256")] string BindingsSha256,
        [property: JsonPropertyName("hook_impl_sha256")] Dictionary<string, string> HookImplementations,
        [property: JsonPropertyName("render_text_rva")] string RenderTextRva,
        [property: JsonPropertyName("item_add_rva")] string ItemAddRva,
        [property: JsonPropertyName("widget_shapes")] Dictionary<string, WidgetShape> WidgetShapes);

    private sealed record WidgetShape(
        [property: JsonPropertyName("shape")] string Shape,
        [property: JsonPropertyName("effective_target")] string EffectiveTarget);
}
