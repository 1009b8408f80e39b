/*
 * Sets up a BepInEx plugin that binds on/off settings and patches every static ReadSkeletonData
 * method on SkeletonDataAsset that returns SkeletonData. After each read, the patch edits the
 * loaded skeleton with EyelidRig and FlatLids. PactArt is patched afterwards on the same Harmony
 * instance, so its failure leaves the skeleton hooks in place. Awake must run before any hook
 * fires, because the postfix reads the config entries bound here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Spine;
using Spine.Unity;

namespace LwfEyeDrops
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class EyeDropsPlugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "valrotra.lwfeyedrops";
        internal const string PluginName = "LWF Eye Drops";
        internal const string PluginVersion = "1.1.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Momoko;
        internal static ConfigEntry<bool> MiningGoblin;
        internal static ConfigEntry<bool> BlacksmithSalamander;
        internal static ConfigEntry<bool> CoinToss;
        internal static ConfigEntry<bool> FakeEmployeeId;

        /// <summary>
        /// Holds name/hash keys already handled. Only the first read of each skeleton logs through
        /// Log; repeat reads log through Quiet.
        /// </summary>
        static readonly HashSet<string> Logged = new HashSet<string>();
        static readonly ManualLogSource Quiet = new ManualLogSource(PluginName);
        Harmony _harmony;

        void Awake()
        {
            Log = Logger;

            try
            {
                Enabled = Config.Bind("1. General", "Enabled", true, "");
                Momoko = Config.Bind("2. Characters", "Momoko", true, "");
                MiningGoblin = Config.Bind("2. Characters", "Mining Goblin", true, "");
                BlacksmithSalamander = Config.Bind("2. Characters", "Blacksmith Salamander", true, "");
                CoinToss = Config.Bind("3. Pacts", "Coin Toss", true, "");
                FakeEmployeeId = Config.Bind("3. Pacts", "Fake Employee ID", true, "");

                var postfix = new HarmonyMethod(typeof(EyeDropsPlugin), nameof(AfterRead));
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                var patched = 0;
                foreach (var reader in typeof(SkeletonDataAsset).GetMethods(flags))
                {
                    if (reader.Name == "ReadSkeletonData" && reader.ReturnType == typeof(SkeletonData))
                    {
                        // The Harmony instance is created on the first match, so none exists if no
                        // reader matches.
                        _harmony = _harmony ?? new Harmony(PluginGuid);
                        _harmony.Patch(reader, postfix: postfix);
                        patched++;
                    }
                }
                // With zero matches, this throws into the catch, which turns the component off.
                // Enabled is already bound by then.
                if (patched == 0) throw new MissingMethodException("SkeletonDataAsset.ReadSkeletonData");

                Log.LogInfo("[boot] " + PluginName + " " + PluginVersion +
                    " (game " + UnityEngine.Application.version + ") patches=" + patched);
            }
            catch (Exception e)
            {
                Log.LogWarning("[boot] " + PluginName + " " + PluginVersion +
                    " disabled (the game version may have changed): " + e);
                enabled = false;
            }

            // Enabled is null only if a Config.Bind call threw. A missing reader still lets
            // PactArt be tried.
            if (Enabled == null) return;

            try
            {
                _harmony = _harmony ?? new Harmony(PluginGuid);
                PactArt.Patch(_harmony);
                Log.LogInfo("[boot] pact art patched");
            }
            catch (Exception e)
            {
                Log.LogWarning("[boot] pact art disabled (the game version may have changed): " + e);
            }
        }

        /// <summary>
        /// UnpatchSelf removes every patch made under this instance's id, including the PactArt
        /// ones.
        /// </summary>
        void OnDestroy() { if (_harmony != null) _harmony.UnpatchSelf(); }

        /// <summary>
        /// Harmony postfix. __result is the SkeletonData returned by the patched reader, and it is
        /// edited in place. A null result or the Enabled setting being off leaves it untouched.
        /// </summary>
        static void AfterRead(SkeletonData __result)
        {
            var data = __result;
            if (data == null || !Enabled.Value) return;

            // For example, two reads of a skeleton with the same name and hash give one logged
            // pass and one quiet pass.
            var log = Logged.Add(data.Name + "/" + data.Hash) ? Log : Quiet;
            try
            {
                if (Momoko.Value) EyelidRig.Apply(data, log);
                // FlatLids runs whether or not Momoko is on, and takes the two character toggles
                // as flags.
                FlatLids.Apply(data, log, MiningGoblin.Value, BlacksmithSalamander.Value);
            }
            catch (Exception e) { log.LogWarning("Skipped " + data.Name + ": " + e); }
        }
    }
}
