using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // Runs the built host (example/) as its own process, as a player would: a fresh domain, a script on standard
    // input and a temporary GAME_DATA_DIR; returns what it printed and the PlayerPrefs it saved.
    public sealed class HostRun
    {
        // A save made by this build: PlayerBuildProgressInitializer keeps its progress.
        public const string SameBuild = "\"game.player_build_progress_reset_guid\":\"headless-build-0001\"";

        public string Output { get; private set; }
        public Dictionary<string, JsonElement> Prefs { get; private set; }
        public string DataDir { get; }

        public HostRun(string dataDir = null)
        {
            // Passing an earlier run's DataDir continues from its saved prefs, as J12 and J18 do.
            DataDir = dataDir ?? Directory.CreateTempSubdirectory("game-test-").FullName;
        }

        public HostRun Seed(string json)
        {
            // Overwrites any saved prefs, so call it before Run.
            File.WriteAllText(Path.Combine(DataDir, "playerprefs.json"), json);
            return this;
        }

        public HostRun Run(string scene, params string[] script)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll") + " " + scene)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = DataDir
            };
            start.Environment["GAME_DATA_DIR"] = DataDir;
            using Process process = Process.Start(start);
            process.StandardInput.Write(string.Join("\n", script) + "\n");
            // Closing the input marks the end of the script for the host.
            process.StandardInput.Close();
            string error = process.StandardError.ReadToEndAsync().Result;
            // Standard error is appended after standard output, so asserts on Output see both.
            Output = process.StandardOutput.ReadToEnd() + error;
            process.WaitForExit();
            string prefs = Path.Combine(DataDir, "playerprefs.json");
            // With no prefs file, Prefs is empty and every Pref lookup returns null.
            Prefs = File.Exists(prefs) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(prefs)) : new Dictionary<string, JsonElement>();
            return this;
        }

        /// <summary>
        /// JsonElement.ToString gives numbers as digits and strings without quotes, so 100 and
        /// "100" both read "100".
        /// </summary>
        public string Pref(string key) => Prefs.TryGetValue(key, out JsonElement value) ? value.ToString() : null;

        // The text of the last `screen` block printed.
        public string LastScreen
        {
            get
            {
                int start = Output.LastIndexOf("--- screen:", StringComparison.Ordinal);
                // The text runs from the last screen marker to the end of the output, past its
                // "--- end ---". It is empty if no screen was printed.
                return start < 0 ? "" : Output.Substring(start);
            }
        }
    }

    // In-process tests share the stand-in's static state: they run one at a time, with PlayerPrefs in a temporary folder.
    [CollectionDefinition("engine", DisableParallelization = true)]
    public sealed class EngineCollection
    {
        static EngineCollection()
        {
            // GAME_DATA_DIR is set once per process. FreshPrefs constructs an instance so this
            // runs before any PlayerPrefs call.
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", Directory.CreateTempSubdirectory("game-test-").FullName);
        }

        public static void FreshPrefs()
        {
            _ = new EngineCollection();
            PlayerPrefs.DeleteAll();
        }
    }
}
