/*
 * Intercepts LetMeTameYou's static AddTame(GameObject, settings) with a Harmony prefix. For
 * creatures that have a MonsterAI and a Character, have no Humanoid or AnimalAI, and whose AI type
 * is recognised as coming from a PassiveTree or PathOfValheiman source, it applies the taming,
 * food, group and procreation settings directly to the existing components and skips the original
 * method. Every other case returns true so the original AddTame runs unchanged. Plugin.Awake
 * resolves the target by reflection and installs the patch, and OnDestroy removes it. AdapterPatch
 * reads the settings object only through reflective helpers that fall back to defaults, and any
 * exception hands control back to the original method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DortaLia
{
    /// <summary>
    /// Both dependencies are soft, so the plugin loads without them; if LetMeTameYou's type or
    /// method is absent, Awake logs an error and installs nothing.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("meldurson.LetMeTameYou", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.pridevik.dortalia";
        public const string PluginName = "POV LMTY BeastAI Adapter";
        public const string PluginVersion = "0.3.3";

        /// <summary>
        /// Assigned in Awake before the patch is installed, so Prefix and its helpers can use it
        /// without a null check.
        /// </summary>
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(PluginGuid);

            // Returns null when LetMeTameYou is not loaded or has no matching overload, which is
            // the early-exit case below.
            MethodBase target = AdapterPatch.TargetMethod();
            if (target == null)
            {
                Log.LogError("Could not find LetMeTameYou.TameManager.AddTame. Adapter was not installed.");
                return;
            }

            // Only a prefix is installed; its bool result decides whether the original AddTame
            // body runs afterwards.
            _harmony.Patch(
                target,
                prefix: new HarmonyMethod(typeof(AdapterPatch), nameof(AdapterPatch.Prefix))
            );

            Log.LogInfo(PluginName + " " + PluginVersion +
                        " loaded. Generic compatibility + adaptive taming fallback enabled; no prefab allowlist.");
        }

        private void OnDestroy()
        {
            // Removes only patches registered under this plugin's Harmony id; the null-conditional
            // covers an Awake that never reached the Harmony constructor.
            _harmony?.UnpatchAll(PluginGuid);
        }
    }

    internal static class AdapterPatch
    {
        /// <summary>
        /// Used by GetMember so that public and non-public settings members are both readable.
        /// </summary>
        private static readonly BindingFlags AnyInstance =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly BindingFlags AnyStatic =
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Returns the first static AddTame whose two parameters start with a GameObject. The
        /// second parameter's type is not checked, because Prefix treats the settings purely as an
        /// object read by reflection.
        /// </summary>
        internal static MethodBase TargetMethod()
        {
            Type tameManager = AccessTools.TypeByName("LetMeTameYou.TameManager");
            if (tameManager == null)
                return null;

            foreach (MethodInfo m in tameManager.GetMethods(AnyStatic))
            {
                if (m.Name != "AddTame")
                    continue;

                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 2 && ps[0].ParameterType == typeof(GameObject))
                    return m;
            }

            return null;
        }

        /// <summary>
        /// Harmony passes the original arguments in __args. Returning true lets LMTY's AddTame run,
        /// and returning false skips it. Each guard below returns true, so only a creature that
        /// passes every check is handled here.
        /// </summary>
        public static bool Prefix(object[] __args)
        {
            try
            {
                // Malformed or missing arguments are left entirely to the original method.
                if (__args == null || __args.Length < 2)
                    return true;

                GameObject go = __args[0] as GameObject;
                object settings = __args[1];
                if (go == null || settings == null)
                    return true;

                string prefab = CleanPrefabName(go.name);
                Plugin.Log.LogInfo("[LMTY Trace] BEGIN prefab=" + prefab +
                    "; AI=" + GetBaseAIType(go) +
                    "; MonsterAI=" + (go.GetComponent<MonsterAI>() != null) +
                    "; AnimalAI=" + (go.GetComponent<AnimalAI>() != null) +
                    "; Character=" + (go.GetComponent<Character>() != null) +
                    "; Humanoid=" + (go.GetComponent<Humanoid>() != null) +
                    "; Tameable=" + (go.GetComponent<Tameable>() != null) +
                    "; Procreation=" + (go.GetComponent<Procreation>() != null));

                MonsterAI ai = go.GetComponent<MonsterAI>();
                Character character = go.GetComponent<Character>();
                Humanoid humanoid = go.GetComponent<Humanoid>();
                AnimalAI animal = go.GetComponent<AnimalAI>();
                Tameable tameable = go.GetComponent<Tameable>();
                Procreation proc = go.GetComponent<Procreation>();
                string aiType = GetBaseAIType(go);

                // Shape filter: a MonsterAI plus a Character is required, and any Humanoid or
                // AnimalAI excludes the creature.
                if (ai == null || character == null || humanoid != null || animal != null)
                    return true;

                string evidence;
                // Matching the shape is not enough; the AI type must also be identified as POV, so
                // other custom-AI mods with the same component layout are left alone.
                if (!IsHighConfidencePovAI(ai, out evidence))
                {
                    Plugin.Log.LogWarning(
                        "[Generic Compatibility] Suspicious LMTY target detected but auto-repair was skipped: " +
                        "prefab=" + prefab + "; AI=" + aiType +
                        "; reason=unknown/non-POV AI. This prevents the adapter from modifying unrelated custom-AI mods.");
                    return true;
                }

                Plugin.Log.LogWarning(
                    "[Generic Compatibility] AUTO-REPAIR triggered: prefab=" + prefab +
                    "; AI=" + aiType +
                    "; shape=MonsterAI+Character/no-Humanoid/no-AnimalAI; POV=" + evidence);

                string specialEgg;
                // A meaningful egg setting (see HasSpecialEggConfig) sends the creature back to
                // LMTY before any component is touched.
                if (HasSpecialEggConfig(settings, out specialEgg))
                {
                    Plugin.Log.LogWarning(
                        "[Generic Compatibility] prefab=" + prefab +
                        " has special egg config (" + specialEgg +
                        "). v0.3.x will not auto-repair this special reproduction path; original LMTY will handle it.");
                    return true;
                }

                // With removeTameable set, nothing is configured here and the original method
                // handles the creature.
                if (GetBool(settings, "removeTameable", false))
                    return true;

                // Character and Tameable are set before food, and Procreation is built before
                // ConfigureOffspring because that step writes into the Procreation component.
                ConfigureCharacter(go, character, settings);
                tameable = ConfigureTameable(go, tameable, settings);
                ConfigureFood(ai, settings);

                if (GetBool(settings, "procreation", true))
                {
                    proc = ConfigureProcreation(go, proc, settings);
                    ConfigureOffspring(go, proc, settings);
                }
                else
                {
                    if (proc != null)
                    {
                        // DestroyImmediate removes the component at once, so the GetComponent
                        // below reports it gone in this same call; a deferred Destroy would still
                        // be visible until the end of the frame.
                        UnityEngine.Object.DestroyImmediate(proc);
                        Plugin.Log.LogInfo("[BeastAI Adapter] procreation=false; removed Procreation.");
                    }
                }

                // Re-queried rather than reusing proc, because the else branch may have destroyed
                // the component.
                Procreation finalProc = go.GetComponent<Procreation>();
                Plugin.Log.LogInfo("[Generic Compatibility] SUCCESS: LMTY creature settings applied without replacing POV " + aiType + ". " +
                    "Tameable=" + (go.GetComponent<Tameable>() != null) + "; " +
                    "Procreation=" + (finalProc != null) + "; " +
                    "offspring=" + (finalProc != null && finalProc.m_offspring != null ? finalProc.m_offspring.name : "<none>"));

                // On success, do NOT run original LMTY TameManager.AddTame.
                return false;
            }
            catch (Exception ex)
            {
                // An exception from any step, including the throws in ConfigureOffspring, lands
                // here; settings already written to the GameObject before the throw stay in place
                // when the original runs.
                Plugin.Log.LogError("[BeastAI Adapter] Adapter failed. Falling back to original LMTY AddTame.\n" + ex);
                return true;
            }
        }

        /// <summary>
        /// specialGroup wins when non-empty. Otherwise a creature that is not hostileToSelf gets
        /// its cleaned prefab name as its group, so "Boar(Clone)" becomes group "Boar". A
        /// hostileToSelf creature gets an empty group.
        /// </summary>
        private static void ConfigureCharacter(GameObject go, Character character, object settings)
        {
            string specialGroup = GetString(settings, "specialGroup", "");
            bool hostileToSelf = GetBool(settings, "hostileToSelf", false);

            if (!string.IsNullOrEmpty(specialGroup))
            {
                character.m_group = specialGroup;
            }
            else if (!hostileToSelf)
            {
                character.m_group = CleanPrefabName(go.name);
            }
            else
            {
                character.m_group = "";
            }
        }

        /// <summary>
        /// Adds a Tameable when none exists and returns it, so the caller keeps a valid reference;
        /// defaults are 1800 s taming and 600 s fed duration.
        /// </summary>
        private static Tameable ConfigureTameable(GameObject go, Tameable tameable, object settings)
        {
            if (tameable == null)
            {
                tameable = go.AddComponent<Tameable>();
                Plugin.Log.LogInfo("[BeastAI Adapter] Added missing Tameable.");
            }

            tameable.m_commandable = GetBool(settings, "commandable", true);
            tameable.m_tamingTime = GetFloat(settings, "tamingTime", 1800f);
            tameable.m_fedDuration = GetFloat(settings, "fedDuration", 600f);

            return tameable;
        }

        /// <summary>
        /// The consume list is always replaced with a new empty list first. An empty consumeItems
        /// value or a missing ObjectDB therefore leaves the creature with no food and returns
        /// before the bridge component is added.
        /// </summary>
        private static void ConfigureFood(MonsterAI ai, object settings)
        {
            ai.m_consumeRange = GetFloat(settings, "consumeRange", 2.0f);
            ai.m_consumeSearchInterval = GetFloat(settings, "consumeSearchInterval", 10.0f);
            ai.m_consumeSearchRange = GetFloat(settings, "consumeSearchRange", 10.0f);
            ai.m_consumeItems = new List<ItemDrop>();

            string raw = GetString(settings, "consumeItems", "");
            if (string.IsNullOrWhiteSpace(raw))
            {
                Plugin.Log.LogWarning("[BeastAI Adapter] consumeItems is empty.");
                return;
            }

            if (ObjectDB.instance == null)
            {
                Plugin.Log.LogWarning("[BeastAI Adapter] ObjectDB.instance is null while applying food config.");
                return;
            }

            // Commas, colons and semicolons all separate names, so "RawMeat, Honey;Bread" yields
            // three trimmed names; empty pieces are dropped.
            char[] seps = new char[] { ',', ':', ';' };
            string[] parts = raw.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            List<string> resolved = new List<string>();
            List<string> missing = new List<string>();

            foreach (string part in parts)
            {
                string itemName = part.Trim();
                if (itemName.Length == 0)
                    continue;

                // A name counts as resolved only if ObjectDB has the prefab and that prefab
                // carries an ItemDrop; otherwise it is listed under missing and skipped.
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemName);
                ItemDrop item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;

                if (item != null)
                {
                    ai.m_consumeItems.Add(item);
                    resolved.Add(itemPrefab.name);
                }
                else
                {
                    missing.Add(itemName);
                }
            }

            Plugin.Log.LogInfo("[BeastAI Adapter] Food config: raw=\"" + raw +
                               "\"; resolved=[" + string.Join(", ", resolved.ToArray()) +
                               "]; missing=[" + string.Join(", ", missing.ToArray()) +
                               "]; count=" + ai.m_consumeItems.Count +
                               "; consumeRange=" + ai.m_consumeRange +
                               "; searchRange=" + ai.m_consumeSearchRange +
                               "; searchInterval=" + ai.m_consumeSearchInterval);

            // Reached only when ObjectDB was available, even if no names resolved.
            EnsureConsumeBridge(ai.gameObject);
        }

        /// <summary>
        /// Adds the bridge only when none is present, so repeated AddTame calls on the same object
        /// never stack copies.
        /// </summary>
        private static void EnsureConsumeBridge(GameObject go)
        {
            if (go == null)
                return;

            if (go.GetComponent<BeastAIConsumeBridge>() == null)
            {
                go.AddComponent<BeastAIConsumeBridge>();
                Plugin.Log.LogInfo("[BeastAI Adapter] Added BeastAIConsumeBridge to " + CleanPrefabName(go.name));
            }
        }

        /// <summary>
        /// Reuses an existing Procreation or adds one, then overwrites its limits; addedProc only
        /// feeds the log line.
        /// </summary>
        private static Procreation ConfigureProcreation(GameObject go, Procreation proc, object settings)
        {
            bool addedProc = false;
            if (proc == null)
            {
                proc = go.AddComponent<Procreation>();
                addedProc = true;
            }

            proc.m_maxCreatures = GetInt(settings, "maxCreatures", 5);
            float chance = GetFloat(settings, "pregnancyChance", 0.66f);

            // A percent value instead of 0-1 is normalized, e.g. 66 -> 0.66.
            if (chance > 1.0f)
                chance *= 0.01f;
            if (chance > 1.0f)
                chance = 0.66f;

            proc.m_pregnancyChance = chance;
            proc.m_pregnancyDuration = GetFloat(settings, "pregnancyDuration", 60f);

            // Raises the update interval to at least 20 s and never lowers a larger existing
            // value.
            if (proc.m_updateInterval < 20f)
                proc.m_updateInterval = 20f;

            float size = GetFloat(settings, "size", 1f);
            // Both ranges scale with size; size 2 gives a partner range of 8 and a total range of
            // 20.
            proc.m_partnerCheckRange = 4f * size;
            proc.m_totalCheckRange = 10f * size;

            // Nulls the private m_offspringPrefab and m_myPrefab fields after the new settings are
            // written; a field that does not exist is skipped.
            ClearProcreationCaches(proc);

            Plugin.Log.LogInfo(
                "[BeastAI Adapter] Procreation configured: added=" + addedProc +
                "; max=" + proc.m_maxCreatures +
                "; chance=" + proc.m_pregnancyChance +
                "; pregnancy=" + proc.m_pregnancyDuration + "s" +
                "; partnerRange=" + proc.m_partnerCheckRange +
                "; totalRange=" + proc.m_totalCheckRange);

            return proc;
        }

        /// <summary>
        /// Offspring is chosen in order: keep an existing one unless offspringOverwrite is set,
        /// then an explicit offspringPrefab, then LMTY's SpawnMini. Failures throw, which makes
        /// Prefix fall back to the original method.
        /// </summary>
        private static void ConfigureOffspring(GameObject go, Procreation proc, object settings)
        {
            bool overwrite = GetBool(settings, "offspringOverwrite", false);
            float growTime = GetFloat(settings, "growTime", 1800f);

            // The kept offspring still receives the configured growTime.
            if (proc.m_offspring != null && !overwrite)
            {
                ApplyGrowTime(proc.m_offspring, growTime);
                Plugin.Log.LogInfo("[Generic Compatibility] Keeping existing offspring: " + proc.m_offspring.name);
                return;
            }

            object configuredOffspring = GetMember(settings, "offspringPrefab");
            GameObject configuredPrefab = configuredOffspring as GameObject;
            // offspringPrefab may be a GameObject, whose name loses "(Clone)", or any other value,
            // whose trimmed ToString is used as a prefab name.
            string configuredName = configuredPrefab != null ? CleanPrefabName(configuredPrefab.name) : (configuredOffspring != null ? configuredOffspring.ToString().Trim() : "");

            if (!string.IsNullOrEmpty(configuredName))
            {
                // Only a name-only value needs a ZNetScene lookup; without a ZNetScene instance
                // the prefab stays null and the throw below fires.
                if (configuredPrefab == null && ZNetScene.instance != null)
                    configuredPrefab = ZNetScene.instance.GetPrefab(configuredName);

                if (configuredPrefab == null)
                    throw new InvalidOperationException("Configured offspringPrefab could not be resolved from ZNetScene: " + configuredName);

                proc.m_offspring = configuredPrefab;
                ApplyGrowTime(configuredPrefab, growTime);
                ClearProcreationCaches(proc);
                Plugin.Log.LogInfo("[Generic Compatibility] Explicit LMTY offspringPrefab assigned: " + configuredPrefab.name);
                return;
            }

            Type tm = AccessTools.TypeByName("LetMeTameYou.TameManager");
            // SpawnMini is looked up with the exact (GameObject, float) signature and invoked as a
            // static method with the creature and growTime.
            MethodInfo spawnMini = tm != null ? AccessTools.Method(tm, "SpawnMini", new Type[] { typeof(GameObject), typeof(float) }) : null;
            if (spawnMini == null)
                throw new MissingMethodException("LetMeTameYou.TameManager.SpawnMini(GameObject,float) not found.");

            GameObject mini = spawnMini.Invoke(null, new object[] { go, growTime }) as GameObject;
            if (mini == null)
                throw new InvalidOperationException("LMTY SpawnMini returned null.");

            proc.m_offspring = mini;
            ClearProcreationCaches(proc);
            Plugin.Log.LogInfo("[Generic Compatibility] LMTY offspring assigned: " + mini.name);
        }

        /// <summary>
        /// Sets growTime on the offspring's own Growup, or, for an EggGrow offspring, on the Growup
        /// of its grown prefab; anything else is left unchanged.
        /// </summary>
        private static void ApplyGrowTime(GameObject offspring, float growTime)
        {
            if (offspring == null)
                return;

            Growup growup = offspring.GetComponent<Growup>();
            if (growup != null)
            {
                growup.m_growTime = growTime;
                return;
            }

            EggGrow egg = offspring.GetComponent<EggGrow>();
            if (egg != null && egg.m_grownPrefab != null)
            {
                Growup grownGrowup = egg.m_grownPrefab.GetComponent<Growup>();
                if (grownGrowup != null)
                    grownGrowup.m_growTime = growTime;
            }
        }

        private static void ClearProcreationCaches(Procreation proc)
        {
            FieldInfo offField = AccessTools.Field(typeof(Procreation), "m_offspringPrefab");
            if (offField != null)
                offField.SetValue(proc, null);

            FieldInfo myField = AccessTools.Field(typeof(Procreation), "m_myPrefab");
            if (myField != null)
                myField.SetValue(proc, null);
        }

        /// <summary>
        /// Only a string or enum egg member counts. After trimming, empty, "None", "False" or "0"
        /// (case-insensitive) mean no special egg; any other text, such as an enum value "Custom",
        /// is returned as the description.
        /// </summary>
        private static bool HasSpecialEggConfig(object settings, out string description)
        {
            description = "";
            object egg = GetMember(settings, "egg");
            if (egg == null)
                return false;

            string text;
            if (egg is string)
                text = ((string)egg).Trim();
            else if (egg.GetType().IsEnum)
                text = egg.ToString().Trim();
            else
                return false;

            if (string.IsNullOrEmpty(text) || string.Equals(text, "None", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "False", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "0", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            description = text;
            return true;
        }

        /// <summary>
        /// Three tests are tried in order, with the first match winning: assignability to
        /// PassiveTree.BeastAI when that type is loaded, then the PassiveTree namespace prefix,
        /// then an assembly name containing PathOfValheiman.
        /// </summary>
        private static bool IsHighConfidencePovAI(MonsterAI ai, out string evidence)
        {
            evidence = "<none>";
            if (ai == null)
                return false;

            Type t = ai.GetType();
            Type beastAIType = AccessTools.TypeByName("PassiveTree.BeastAI");
            if (beastAIType != null)
            {
                if (t == beastAIType || beastAIType.IsAssignableFrom(t))
                {
                    evidence = "PassiveTree.BeastAI type match";
                    return true;
                }
            }

            // Still works when PassiveTree.BeastAI cannot be resolved by name, as long as the AI
            // type sits in that namespace.
            string fullName = t.FullName ?? t.Name ?? "";
            if (fullName.StartsWith("PassiveTree.", StringComparison.Ordinal))
            {
                evidence = "PassiveTree namespace";
                return true;
            }

            // The assembly test is a case-insensitive substring match, so any assembly whose name
            // contains the text qualifies.
            string asmName = t.Assembly != null ? t.Assembly.GetName().Name ?? "" : "";
            if (asmName.IndexOf("PathOfValheiman", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                evidence = "PathOfValheiman assembly";
                return true;
            }

            return false;
        }

        private static string GetBaseAIType(GameObject go)
        {
            BaseAI[] ais = go.GetComponents<BaseAI>();
            if (ais == null || ais.Length == 0)
                return "<none>";

            List<string> names = new List<string>();
            foreach (BaseAI ai in ais)
            {
                if (ai != null)
                    names.Add(ai.GetType().FullName ?? ai.GetType().Name);
            }
            return string.Join(",", names);
        }

        /// <summary>
        /// Removes one trailing "(Clone)", so "Troll(Clone)" becomes "Troll"; null or empty input
        /// gives "".
        /// </summary>
        private static string CleanPrefabName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "";

            const string suffix = "(Clone)";
            if (name.EndsWith(suffix, StringComparison.Ordinal))
                return name.Substring(0, name.Length - suffix.Length);

            return name;
        }

        /// <summary>
        /// A property is checked before a field of the same name. A missing member and a null value
        /// both return null, so callers fall back to their defaults in either case.
        /// </summary>
        private static object GetMember(object obj, string name)
        {
            if (obj == null)
                return null;

            Type t = obj.GetType();

            PropertyInfo prop = t.GetProperty(name, AnyInstance);
            if (prop != null)
                return prop.GetValue(obj, null);

            FieldInfo field = t.GetField(name, AnyInstance);
            if (field != null)
                return field.GetValue(obj);

            return null;
        }

        /// <summary>
        /// Conversion failures also use the fallback; for example, the string "yes" cannot be
        /// converted by Convert.ToBoolean and yields fallback.
        /// </summary>
        private static bool GetBool(object obj, string name, bool fallback)
        {
            object v = GetMember(obj, name);
            if (v == null)
                return fallback;

            try
            {
                return Convert.ToBoolean(v);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Convert.ToInt32 rounds fractional values to the nearest even integer (2.5 gives 2), and
        /// out-of-range values throw, which yields the fallback.
        /// </summary>
        private static int GetInt(object obj, string name, int fallback)
        {
            object v = GetMember(obj, name);
            if (v == null)
                return fallback;

            try
            {
                return Convert.ToInt32(v);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Strings are parsed by Convert.ToSingle using the current culture; unparsable text
        /// returns the fallback.
        /// </summary>
        private static float GetFloat(object obj, string name, float fallback)
        {
            object v = GetMember(obj, name);
            if (v == null)
                return fallback;

            try
            {
                return Convert.ToSingle(v);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Any non-null member is returned as its ToString text, so enums and numbers also come
        /// back as strings.
        /// </summary>
        private static string GetString(object obj, string name, string fallback)
        {
            object v = GetMember(obj, name);
            if (v == null)
                return fallback;

            return v.ToString() ?? fallback;
        }
    }
}
