/*
 * Checks the plug-in's start-up and its Harmony patches. The first test writes an old-style .cfg
 * under a temporary BepInEx root and runs the built example host in a child process with dotnet
 * exec. It reads the host's standard output for log lines. It then compares the keys in the
 * rewritten file with the ConfigEntry fields Plugin holds, found by reflection. CfgKeys parses the
 * file into "Section.Key" to value pairs, and RunExampleHost finds the newest host dll relative to
 * this source file. The second test matches patch methods declared with Harmony attributes against
 * those Harmony reports under Plugin.Guid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace LethalFazbear.Tests
{
    // The plug-in's start. The plug-in loads once per process, so the start with a user's old .cfg is seen
    // in a child process of the example host (the host's own start).
    public class StartTests
    {
        [Fact]
        public void StartingWithAnOldConfigBindsEverySettingDropsOldMapKeysAndRunsPatchesAndRunner()
        {
            TestHost.Load();
            // Process id plus tick count keeps concurrent runs from sharing a directory; the
            // finally block deletes it with everything in it.
            string dir = Path.Combine(Path.GetTempPath(), "lethalfazbear-start-" + Environment.ProcessId + "-" + Environment.TickCount64);
            string bep = Path.Combine(dir, "BepInEx"), cfg = Path.Combine(bep, "config", Plugin.Guid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // [Map] holds one unbound key (OldLightCount) and one bound key (MaxLights), so
            // exactly one removal is expected. OldModelKey is unbound but sits in another section,
            // so it is expected to stay. RoutePrice 99 must reach the registration log.
            File.WriteAllText(cfg, "[Map]\nOldLightCount = 12\nMaxLights = 60\n\n[Models]\nOldModelKey = x\n\n[Moon]\nRoutePrice = 99\n");
            try
            {
                // Ctrl+F12 in orbit is read by the runner's per-frame work (it logs a marker).
                string output = RunExampleHost(dir, "--root", bep, "ctrl", "F12");

                Assert.Contains("Removed 1 old [Map] settings from the config.", output);
                Assert.Contains("LethalFazbear " + Plugin.Version + " loaded.", output);
                Assert.Contains("Registered 87-Fazbear as level #6.", output);       // StartOfRound.Awake patch
                Assert.Contains("Fazbear registered: 87 Fazbear, route price 99", output);
                Assert.Contains("MARKER: me", output);                                // the runner's Update
                // No exception may appear anywhere in the child's output.
                Assert.DoesNotContain("exception:", output);

                // Every setting field holds its own entry, and each is in the file; of the unbound keys only the
                // [Map] one is gone, and the user's values stay.
                var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                    .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>))
                    .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
                // A null here is a ConfigEntry field that the start left unbound.
                Assert.DoesNotContain(null, entries);
                var expected = new HashSet<string>(entries.Select(e => e.Definition.ToString()));
                // Equal counts mean no two fields share a section and key.
                Assert.Equal(entries.Count, expected.Count);
                // The count is taken from this process's Plugin.Instance, so nothing there is
                // bound beyond these fields.
                Assert.Equal(Plugin.Instance.Config.Count, expected.Count);
                Assert.Contains("Map.MaxLights", expected);
                // The unbound key outside [Map] must survive the clean-up.
                expected.Add("Models.OldModelKey");
                string text = File.ReadAllText(cfg);
                // The file must hold exactly the bound keys plus OldModelKey, which shows
                // OldLightCount was dropped and nothing else.
                Assert.Equal(expected.OrderBy(k => k), CfgKeys(text).Keys.OrderBy(k => k));
                // The user's values are kept rather than reset to defaults.
                Assert.Equal("60", CfgKeys(text)["Map.MaxLights"]);
                Assert.Equal("99", CfgKeys(text)["Moon.RoutePrice"]);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void EveryHarmonyPatchOfThePlugInIsAppliedUnderItsOwnId()
        {
            TestHost.Load();
            // Gathers every prefix, postfix, transpiler and finalizer that Harmony lists with
            // owner Plugin.Guid, over all patched methods.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == Plugin.Guid).Select(p => p.PatchMethod).ToHashSet();
            // Only static methods declared on each type count, and only when they carry
            // HarmonyPatch together with a patch-kind attribute.
            var declared = typeof(Plugin).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(HarmonyPatch)) && (m.IsDefined(typeof(HarmonyPrefix)) || m.IsDefined(typeof(HarmonyPostfix))
                            || m.IsDefined(typeof(HarmonyTranspiler)) || m.IsDefined(typeof(HarmonyFinalizer)))).ToList();
            // The lower bound stops an empty scan from letting Assert.All pass with nothing
            // checked.
            Assert.True(declared.Count >= 10, "patch methods found: " + declared.Count);
            Assert.All(declared, m => Assert.True(applied.Contains(m), m.DeclaringType.Name + "." + m.Name + " is not applied"));
        }

        // ---- helpers

        static Dictionary<string, string> CfgKeys(string text)
        {
            // Lines are split on '\n' and trimmed, so "\r\n" files parse too. Blank and '#' lines
            // are skipped, and a bracketed line sets the section. A key before any section gets a
            // leading "."; a repeated key overwrites the earlier one. For example, "MaxLights =
            // 60" under [Map] gives "Map.MaxLights" → "60".
            var keys = new Dictionary<string, string>();
            string section = "";
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[")) { section = line.Trim('[', ']'); continue; }
                int eq = line.IndexOf('=');
                // eq > 0 skips lines without '=' or starting with it; only the first '=' splits,
                // so any later ones stay in the value.
                if (eq > 0) keys[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return keys;
        }

        /// <summary>
        /// CallerFilePath supplies this source file's compile-time path, so the host is found from
        /// the source tree rather than from the test output folder.
        /// </summary>
        static string SourceDir([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

        // The example host as the solution built it, run in a child process.
        static string RunExampleHost(string dir, params string[] args)
        {
            string bins = Path.GetFullPath(Path.Combine(SourceDir(), "..", "..", "example", "bin"));
            // When several configurations are built, the dll with the latest write time wins.
            string built = Directory.Exists(bins)
                ? Directory.GetFiles(bins, "LethalFazbear.Example.dll", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                : null;
            Assert.True(built != null, "the example host is not built (build the solution first): " + bins);
            // Uses the dotnet host named by DOTNET_HOST_PATH when set, else dotnet from PATH.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add("exec");
            psi.ArgumentList.Add(built);
            foreach (string a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // Standard error is drained asynchronously while standard output is read, so neither
            // pipe can fill and stall the child.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), "the example host did not finish");
            // A nonzero exit fails with both streams in the message.
            Assert.True(p.ExitCode == 0, "example host exit " + p.ExitCode + ": " + err.Result + output);
            return output;
        }
    }
}
