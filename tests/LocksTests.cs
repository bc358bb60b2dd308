using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using TALRONOR.Locks;
using Xunit;

namespace TALRONOR.Tests
{
    // Otro mod cargado, cuyos ajustes fija talronor.locks (entrada de las pruebas).
    [BepInPlugin("tests.target", "Target", "1.0.0")]
    public sealed class TargetPlugin : BaseUnityPlugin
    {
        public static TargetPlugin Instance;
        public ConfigEntry<int> Range;
        public ConfigEntry<bool> Flag;

        void Awake()
        {
            Instance = this;
            // The 0–100 range is checked later: pinning must keep AcceptableValues on the
            // description.
            Range = Config.Bind("Pickup", "Range", 10, new ConfigDescription("Alcance", new AcceptableValueRange<int>(0, 100)));
            Flag = Config.Bind("Plant", "Flag", true, "Marca");
        }

        public static TargetPlugin Load()
        {
            // Reading Loaded.Instance runs the chainloader, which calls Awake and sets Instance.
            _ = Loaded.Instance;
            return Instance;
        }
    }

    public sealed class LocksTests : IDisposable
    {
        readonly Loaded L = Loaded.Instance;
        readonly TargetPlugin T = TargetPlugin.Load();

        /// <summary>
        /// Clears every pin, so the next test sees the plugin's own values and descriptions.
        /// </summary>
        public void Dispose()
        {
            LocksPlugin.Enabled.Value = true;
            LocksPlugin.Rules.Value = LocksPlugin.DefaultRules;
        }

        /// <summary>
        /// Matched by type name and read by reflection, so the tests do not need the
        /// ConfigurationManager attribute type at compile time.
        /// </summary>
        static bool ReadOnlyTag(ConfigEntryBase e) =>
            e.Description.Tags.Any(t => t.GetType().Name == "ConfigurationManagerAttributes" && Equals(t.GetType().GetField("ReadOnly").GetValue(t), true));

        [Fact]
        public void PinSetsValueLogsAndMarksReadOnly()
        {
            int mark = L.Mark;
            // Rule form is guid|Section|Key=value. The section may be written with or without
            // brackets (the next test omits them).
            LocksPlugin.Rules.Value = "tests.target|[Pickup]|Range=5";
            Assert.Equal(5, T.Range.Value);
            Assert.Contains(L.LogsSince(mark, LogLevel.Info), l => l.Contains("tests.target [Pickup] Range = 5 (antes "));
            Assert.EndsWith("\n[Fijado por el servidor (TELDEBEX Locks)]", T.Range.Description.Description);
            Assert.True(ReadOnlyTag(T.Range));
            Assert.NotNull(T.Range.Description.AcceptableValues);
        }

        [Fact]
        public void PinnedValueComesBackAfterWriteAndReload()
        {
            LocksPlugin.Rules.Value = "tests.target|Pickup|Range=5";
            // A write to a pinned entry is set back to the pinned value.
            T.Range.Value = 50;
            Assert.Equal(5, T.Range.Value);

            string path = T.Config.ConfigFilePath;
            string text = File.ReadAllText(path);
            Assert.Contains("Range = 5", text);
            // Editing the file on disk and reloading still leaves the pinned value in place.
            File.WriteAllText(path, text.Replace("Range = 5", "Range = 70"));
            T.Config.Reload();
            Assert.Equal(5, T.Range.Value);
        }

        [Fact]
        public void RemovedRuleOrDisabledGivesDescriptionBack()
        {
            ConfigDescription original = T.Flag.Description;
            LocksPlugin.Rules.Value = "tests.target|Plant|Flag=false";
            Assert.False(T.Flag.Value);
            // A pin swaps in a new description object. Clearing the rules must give back the very
            // same instance.
            Assert.NotSame(original, T.Flag.Description);
            LocksPlugin.Rules.Value = "";
            Assert.Same(original, T.Flag.Description);

            LocksPlugin.Rules.Value = "tests.target|Plant|Flag=false";
            // Disabling the plugin also restores the description and makes the entry writable
            // again.
            LocksPlugin.Enabled.Value = false;
            Assert.Same(original, T.Flag.Description);
            T.Flag.Value = true;
            Assert.True(T.Flag.Value);
        }

        [Fact]
        public void BadRulesWarnOnceEachAndOthersStillApply()
        {
            int mark = L.Mark;
            // Rules are separated by ';'. Four are bad, each for a different reason, and each must
            // warn exactly once. "quizas" is not a bool, so Flag keeps true while Range still gets
            // 7.
            LocksPlugin.Rules.Value = "sin formato;tests.absent|A|B=1;tests.target|Nope|X=1;tests.target|Plant|Flag=quizas;tests.target|Pickup|Range=7";
            Assert.Equal(7, T.Range.Value);
            Assert.True(T.Flag.Value);
            var warnings = L.LogsSince(mark, LogLevel.Warning);
            Assert.Equal(4, warnings.Count);
            Assert.Contains(warnings, w => w.Contains("regla mal escrita") && w.Contains("sin formato"));
            Assert.Contains(warnings, w => w.Contains("no está cargado el mod tests.absent"));
            Assert.Contains(warnings, w => w.Contains("tests.target no tiene el ajuste [Nope] X"));
            Assert.Contains(warnings, w => w.Contains("regla no válida") && w.Contains("Flag"));
        }
    }
}
