using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LethalFazbear.Tests
{
    // Developer mode (BepInEx/config/lethalfazbear.dev) and clean mode (lethalfazbear.clean). Both are read
    // once, when the plug-in's DevMode type starts, so within this process they are fixed (off): each case runs the
    // example host in a child process on its own BepInEx folder.
    public class DevModeTests
    {
        static readonly Lazy<string> host = new Lazy<string>(() => FindHost());

        // The example host built from this source tree: the solution's own build when it carries this very plug-in
        // (dotnet test at the repo root), else one private build per test run in a temporary folder.
        static string FindHost([CallerFilePath] string here = "")
        {
            string repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", ".."));
            byte[] mine = File.ReadAllBytes(typeof(Plugin).Assembly.Location);
            string bin = Path.Combine(repo, "example", "bin");
            if (Directory.Exists(bin))
                foreach (var dll in Directory.GetFiles(bin, "LethalFazbear.Example.dll", SearchOption.AllDirectories))
                {
                    string lib = Path.Combine(Path.GetDirectoryName(dll), "LethalFazbear.dll");
                    if (File.Exists(lib) && File.ReadAllBytes(lib).AsSpan().SequenceEqual(mine)) return dll;
                }
            string tmp = Path.Combine(Path.GetTempPath(), "lethalfazbear-example-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(AppContext.BaseDirectory)))[..12]);
            bool restored = File.Exists(Path.Combine(tmp, "art", "obj", "LethalFazbear.Example", "project.assets.json"));
            var (code, text) = Run("dotnet", $"build \"{Path.Combine(repo, "example", "LethalFazbear.Example.csproj")}\" -nologo -v q -o \"{tmp}/out\" --artifacts-path \"{tmp}/art\"" + (restored ? " --no-restore" : ""), 600);
            Assert.True(code == 0, "example host build failed:\n" + text);
            return Path.Combine(tmp, "out", "LethalFazbear.Example.dll");
        }

        static (int code, string output) Run(string file, string args, int seconds)
        {
            var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(seconds * 1000)) { p.Kill(true); throw new TimeoutException(file + " " + args); }
            return (p.ExitCode, output + err.Result);
        }

        // A BepInEx folder holding the given config files, and the host's output for the steps.
        static string Host(string root, string steps, params (string rel, byte[] data)[] config)
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
            foreach (var (rel, data) in config)
            {
                string p = Path.Combine(root, "config", rel);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, data);
            }
            var (code, output) = Run("dotnet", $"\"{host.Value}\" --root \"{root}\" {steps}", 120);
            Assert.True(code == 0, output);
            Assert.DoesNotContain("exception:", output);
            return output;
        }

        // A short 16-bit mono WAV.
        static byte[] Wav()
        {
            var ms = new MemoryStream(); var w = new BinaryWriter(ms);
            int n = 800;
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(i * 0.3)));
            return ms.ToArray();
        }

        static readonly byte[] Empty = new byte[0];
        static string Root(string name) => Path.Combine(TestHost.Root, "..", "dev-" + name, "BepInEx");

        static Vector3 Marker(string line)
        {
            var m = Regex.Match(line, @"MARKER: me \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            return new Vector3(float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), float.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        // With the dev file the game skips to LAN mode and hosts on the dev save from the menu, lands on 87-Fazbear by
        // itself, logs the sounds, dumps the audio clip list, runs the animation gallery for the characters named in
        // lethalfazbear.anim (shots of each clip), and F5/F6/F7/F9/F10 teleport, F8 toggles invincibility, F11 wakes
        // the animatronics; with lethalfazbear.tour instead the screenshot tour runs its shots.
        [Fact]
        public void DevFileLandsRunsTheToursAndTheKeys()
        {
            string root = Root("on");
            var config = ModelFiles.Model("LethalFazbearModels/models/speps/pill/freddy")
                .Append(("lethalfazbear.dumpaudio", Empty)).Append(("lethalfazbear.anim", Encoding.ASCII.GetBytes("Freddy")))
                .Append(("LethalFazbearSounds/scream.wav", Wav())).ToArray();
            string output = Host(root, "--dev run 20 key F6 ctrl F12 key F5 ctrl F12 key F7 ctrl F12 key F9 ctrl F12 key F10 ctrl F12 key F8 key F8 key F11 state leave", config);
            Assert.Contains("[dev] hosting LAN game on save LCFazbearDev", output);
            Assert.True(File.Exists(Path.Combine(root, "..", "save", "LCFazbearDev")));
            Assert.False(File.Exists(Path.Combine(root, "..", "save", "LCSaveFile1")));
            Assert.Contains("[dev] landing on 87-Fazbear", output);
            Assert.Contains("moon: 87 Fazbear (landed)", output);
            Assert.Matches(@"\[dev\] sound scream: \w", output);
            Assert.Matches(@"\[dev\] dumped [1-9]\d* audio clips", output);
            string shots = Path.Combine(root, "fazbear_shots");
            Assert.True(File.Exists(Path.Combine(shots, "clips.txt")));
            Assert.Contains("[dev] anim gallery done", output);
            Assert.DoesNotContain("Bonnie: no animator", output);
            Assert.True(File.Exists(Path.Combine(shots, "a_Freddy_idle_15_front.png")));
            Assert.True(File.Exists(Path.Combine(shots, "a_Freddy_idle_55_side.png")));
            var marks = output.Split('\n').Where(l => l.Contains("MARKER: me")).Select(Marker).ToArray();
            // The spots, from F6's: F5 (26, 8), F7 (-5, 8.5), F9 (13, -3.5), F10 (0, -14) against F6 (0, 8).
            Assert.Equal(5, marks.Length);
            Assert.Equal(new[] { 26f, 5.02f, 17.36f, 22f }, marks.Skip(1).Select(m => (float)Math.Round(Vector3.Distance(marks[0], m), 2)));
            // The gallery made the player invincible; F8 toggles it off and on.
            Assert.Matches(@"Dev: Invincible: False[\s\S]*Dev: Invincible: True", output);
            Assert.Contains("Dev: Animatronics activated", output);

            root = Root("tour");
            output = Host(root, "--dev run 36", ("lethalfazbear.tour", Empty));
            Assert.Contains("[dev] landing on 87-Fazbear", output);
            foreach (string shot in new[] { "01_lot", "02_ship", "03_dining_stage" })
            {
                Assert.Contains("[dev] shot " + shot, output);
                Assert.True(File.Exists(Path.Combine(root, "fazbear_shots", shot + ".png")), shot);
            }
            // Before 12 AM the tour's "active" shots still show the band woken, as the tour forces the night.
            Assert.Matches(@"\[dev\] shot 20_active_00[\s\S]*\[dev\] Bonnie: state [1-9]", output);
        }

        // Without the dev file nothing of that happens but Ctrl+F12 / Ctrl+F11; the clean file keeps the player's own
        // sounds and the sound packs out.
        [Fact]
        public void CleanFileWithoutDevFileLoadsNoOwnSoundsAndNoShortcuts()
        {
            string root = Root("clean");
            string output = Host(root, "run 12 key F8 key F11 ctrl F12 ctrl F11",
                ("lethalfazbear.clean", Empty), ("lethalfazbear.dumpaudio", Empty), ("LethalFazbearSounds/scream.wav", Wav()),
                ("../plugins/Pack/LethalFazbearSounds/step.wav", Wav()));
            Assert.Contains("FNAF sounds: loaded 0 clips", output);
            Assert.DoesNotContain("[dev]", output);
            Assert.DoesNotContain("Invincible", output);
            Assert.DoesNotContain("Animatronics activated", output);
            Assert.Contains("(in orbit)", output);
            Assert.Contains("MARKER: me", output);
            Assert.Contains("No poster in view", output);
            Assert.False(Directory.Exists(Path.Combine(root, "fazbear_shots")));
        }
    }
}
