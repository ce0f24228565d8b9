/*
 * Resolves game types and members by name at runtime and attaches Harmony hooks to game methods,
 * so that dialogue, dream, message and text-viewer events start or stop voice playback.
 * ReflectionSafe performs name lookups that return null instead of throwing. ReflectionGame caches
 * what it finds in static fields and uses it to query menu, HUD and text-viewer state and audio
 * mixer routes. PatchManager.Apply selects matching overloads and attaches GameHooks methods as
 * prefixes or postfixes, recording each group that fails. Each hook reads the intercepted call's
 * arguments or result, resolves text to a voice key through VoiceBank and calls VoicePlayer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace ValheimRussianVoiceover
{
    /// <summary>
    /// Each member here returns null or false when a type or member is absent, so callers only need
    /// null checks. Field, Property and Method walk from the given type up through BaseType, with
    /// DeclaredOnly set at each level. The nearest declaration therefore wins, and private members
    /// declared on base classes are also reached; a single flattened query with NonPublic does not
    /// return those.
    /// </summary>
    internal static class ReflectionSafe
    {
        /// <summary>
        /// Both flag sets include public and non-public members, so private game fields and methods
        /// are reachable.
        /// </summary>
        private const BindingFlags InstanceFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const BindingFlags StaticFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// The name must be the full type name including any namespace, and the match is
        /// case-sensitive, so "Chat" only matches a type in the global namespace. The first
        /// assembly in GetAssemblies order that defines the name wins. Null or empty input returns
        /// null without scanning.
        /// </summary>
        internal static Type TypeByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    // throwOnError is false, so a missing type yields null. An exception raised by
                    // an assembly anyway is swallowed, and the scan moves on to the next assembly.
                    Type type = assemblies[i].GetType(name, false, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// For example, if a private field is declared on the base class of type, the first pass
        /// finds nothing and the second pass returns it. A null type skips the loop and returns
        /// null.
        /// </summary>
        internal static FieldInfo Field(Type type, string name, bool isStatic)
        {
            // DeclaredOnly stops each query from also seeing inherited members, so the loop alone
            // decides the level-by-level search order.
            BindingFlags flags = (isStatic ? StaticFlags : InstanceFlags) | BindingFlags.DeclaredOnly;
            for (Type current = type; current != null; current = current.BaseType)
            {
                try
                {
                    FieldInfo field = current.GetField(name, flags);
                    if (field != null)
                    {
                        return field;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Indexers are rejected, because callers read values with no index arguments. When a level
        /// only has an indexer by that name, or its lookup throws (for example on an ambiguous
        /// match), the search continues with the base type.
        /// </summary>
        internal static PropertyInfo Property(Type type, string name, bool isStatic)
        {
            BindingFlags flags = (isStatic ? StaticFlags : InstanceFlags) | BindingFlags.DeclaredOnly;
            for (Type current = type; current != null; current = current.BaseType)
            {
                try
                {
                    PropertyInfo property = current.GetProperty(name, flags);
                    if (property != null && property.GetIndexParameters().Length == 0)
                    {
                        return property;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Only parameterless methods qualify, and the return type is not checked. GetMethods is
        /// enumerated and filtered by hand, so overloads of the same name cannot cause an
        /// ambiguous-match failure. The first parameterless match at the nearest level is returned.
        /// </summary>
        internal static MethodInfo Method(Type type, string name, bool isStatic)
        {
            BindingFlags flags = (isStatic ? StaticFlags : InstanceFlags) | BindingFlags.DeclaredOnly;
            for (Type current = type; current != null; current = current.BaseType)
            {
                try
                {
                    MethodInfo[] methods = current.GetMethods(flags);
                    foreach (MethodInfo method in methods)
                    {
                        if (method.Name == name && method.GetParameters().Length == 0)
                        {
                            return method;
                        }
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Checks instance members only, and uses this to recognise a type by its shape. Patch uses
        /// it to accept parameter or return types that expose m_go or m_text.
        /// </summary>
        internal static bool HasMember(Type type, string name)
        {
            return Field(type, name, false) != null || Property(type, name, false) != null;
        }

        /// <summary>
        /// A field takes precedence over a readable property with the same name. The method returns
        /// null when instance is null or neither member exists. Exceptions thrown by GetValue or a
        /// getter are not caught here; ReadMember wraps this call for that reason.
        /// </summary>
        internal static object Read(object instance, string name)
        {
            if (instance == null)
            {
                return null;
            }
            Type type = instance.GetType();
            FieldInfo field = Field(type, name, false);
            if (field != null)
            {
                return field.GetValue(instance);
            }
            PropertyInfo property = Property(type, name, false);
            if (property != null && property.CanRead)
            {
                return property.GetValue(instance, null);
            }
            return null;
        }

        /// <summary>
        /// Follows the same field-then-property order as Read, but for static members, using a null
        /// target for the read.
        /// </summary>
        internal static object StaticValue(Type type, string name)
        {
            if (type == null)
            {
                return null;
            }
            FieldInfo field = Field(type, name, true);
            if (field != null)
            {
                return field.GetValue(null);
            }
            PropertyInfo property = Property(type, name, true);
            if (property != null && property.CanRead)
            {
                return property.GetValue(null, null);
            }
            return null;
        }

        /// <summary>
        /// The four conventional names are tried in order. A value is accepted only if it is an
        /// instance of type, so a static member of another type with one of these names is skipped.
        /// A lookup or getter that throws moves on to the next name, and null means no name yielded
        /// an instance.
        /// </summary>
        internal static object Singleton(Type type)
        {
            if (type == null)
            {
                return null;
            }
            string[] names = new string[] { "instance", "Instance", "m_instance", "s_instance" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    object value = StaticValue(type, names[i]);
                    if (value != null && type.IsInstanceOfType(value))
                    {
                        return value;
                    }
                }
                catch
                {
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Each query resolves its type and member lazily on first use and keeps them in the static
    /// fields below. A field that stays null is looked up again on the next call, so members that
    /// appear later are still found. Every public query catches exceptions and reports false or
    /// null, so a missing or changed game member reads as "not shown" or "no route".
    /// </summary>
    internal static class ReflectionGame
    {
        private static Type _menuType;
        private static MethodInfo _menuVisible;
        private static Type _audioManType;
        /// <summary>
        /// These fields are resolved against _audioManType, which AudioManInstance assigns before
        /// any of them is looked up.
        /// </summary>
        private static FieldInfo _masterMixer, _guiMixer, _ambientMixer;
        private static Type _zsfxType;
        /// <summary>
        /// Declared as MemberInfo because ZSFX.Instances may resolve to either a static property or
        /// a static field.
        /// </summary>
        private static MemberInfo _zsfxInstances;
        private static Type _utilsType;
        private static MethodInfo _mainCamera;
        private static Type _hudType;
        private static MethodInfo _hudIsUserHidden;
        private static FieldInfo _hudHidden;
        private static PropertyInfo _hudHiddenProperty;
        private static Type _textViewerType;
        private static MethodInfo _isShowingIntro;

        /// <summary>
        /// Invokes the static parameterless Menu.IsVisible. A missing type or method, a non-bool
        /// return or an exception all give false.
        /// </summary>
        internal static bool MenuVisible()
        {
            try
            {
                if (_menuType == null) _menuType = ReflectionSafe.TypeByName("Menu");
                if (_menuType == null) return false;
                if (_menuVisible == null) _menuVisible = ReflectionSafe.Method(_menuType, "IsVisible", true);
                if (_menuVisible == null) return false;
                object value = _menuVisible.Invoke(null, null);
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Three sources are tried in order: the static IsUserHidden method; if it is absent or
        /// returns a non-bool, the m_userHidden field on the Hud singleton; and only when no such
        /// field exists, a property with that name. For example, if IsUserHidden returns null, the
        /// method falls through to the field.
        /// </summary>
        internal static bool HudUserHidden()
        {
            try
            {
                if (_hudType == null) _hudType = ReflectionSafe.TypeByName("Hud");
                if (_hudType == null) return false;
                if (_hudIsUserHidden == null) _hudIsUserHidden = ReflectionSafe.Method(_hudType, "IsUserHidden", true);
                if (_hudIsUserHidden != null)
                {
                    object hidden = _hudIsUserHidden.Invoke(null, null);
                    if (hidden is bool) return (bool)hidden;
                }

                // The singleton is looked up on every call rather than cached, so each call reads
                // the current instance. No instance means "not hidden".
                object instance = ReflectionSafe.Singleton(_hudType);
                if (instance == null) return false;
                if (_hudHidden == null) _hudHidden = ReflectionSafe.Field(_hudType, "m_userHidden", false);
                if (_hudHidden != null)
                {
                    object value = _hudHidden.GetValue(instance);
                    return value is bool && (bool)value;
                }
                // Reached only when no field named m_userHidden was found.
                if (_hudHiddenProperty == null) _hudHiddenProperty = ReflectionSafe.Property(_hudType, "m_userHidden", false);
                if (_hudHiddenProperty != null && _hudHiddenProperty.CanRead)
                {
                    object value = _hudHiddenProperty.GetValue(instance, null);
                    return value is bool && (bool)value;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Invokes the static TextViewer.IsShowingIntro. HidePostfix uses the result to decide
        /// whether closing the viewer should stop 2D playback.
        /// </summary>
        internal static bool TextViewerShowingIntro()
        {
            try
            {
                if (_textViewerType == null) _textViewerType = ReflectionSafe.TypeByName("TextViewer");
                if (_textViewerType == null) return false;
                if (_isShowingIntro == null) _isShowingIntro = ReflectionSafe.Method(_textViewerType, "IsShowingIntro", true);
                if (_isShowingIntro == null) return false;
                object value = _isShowingIntro.Invoke(null, null);
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Assigns _audioManType as a side effect, so callers must call this before resolving
        /// fields on _audioManType. If the type is missing, Singleton receives null and returns
        /// null.
        /// </summary>
        private static object AudioManInstance()
        {
            if (_audioManType == null)
                _audioManType = ReflectionSafe.TypeByName("AudioMan");
            return ReflectionSafe.Singleton(_audioManType);
        }

        /// <summary>
        /// If the m_masterMixer field holds something other than an AudioMixer, the as cast yields
        /// null.
        /// </summary>
        internal static UnityEngine.Audio.AudioMixer MasterMixer()
        {
            try
            {
                object instance = AudioManInstance();
                if (instance == null)
                {
                    return null;
                }
                if (_masterMixer == null)
                    _masterMixer = ReflectionSafe.Field(_audioManType, "m_masterMixer", false);
                return _masterMixer != null ? _masterMixer.GetValue(instance) as UnityEngine.Audio.AudioMixer : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the m_guiMixer field the same way MasterMixer reads its field, and yields null
        /// unless the value is an AudioMixerGroup.
        /// </summary>
        internal static UnityEngine.Audio.AudioMixerGroup GuiMixerGroup()
        {
            try
            {
                object instance = AudioManInstance();
                if (instance == null)
                {
                    return null;
                }
                if (_guiMixer == null)
                    _guiMixer = ReflectionSafe.Field(_audioManType, "m_guiMixer", false);
                return _guiMixer != null ? _guiMixer.GetValue(instance) as UnityEngine.Audio.AudioMixerGroup : null;
            }
            catch
            {
                return null;
            }
        }

        // Copy the mixer route used by nearby world sound effects without linking
        // against the game at compile time.
        internal static UnityEngine.Audio.AudioMixerGroup FallbackSfxGroup()
        {
            // Prefers a group named exactly "SFX" taken from live ZSFX sources; otherwise it uses
            // the first non-null group seen. For example, groups seen in the order Ambient, SFX
            // give SFX, while Ambient, Music give Ambient. With no usable sources, the method
            // falls back to AudioMan's m_ambientMixer.
            try
            {
                if (_zsfxType == null)
                    _zsfxType = ReflectionSafe.TypeByName("ZSFX");
                if (_zsfxType != null)
                {
                    // A static property named Instances is preferred over a field of the same
                    // name. If neither exists, the member stays null, raw stays null, and control
                    // falls through to the AudioMan route.
                    if (_zsfxInstances == null)
                    {
                        PropertyInfo p = ReflectionSafe.Property(_zsfxType, "Instances", true);
                        if (p != null)
                            _zsfxInstances = p;
                        else
                        {
                            FieldInfo f = ReflectionSafe.Field(_zsfxType, "Instances", true);
                            if (f != null) _zsfxInstances = f;
                        }
                    }

                    object raw = null;
                    PropertyInfo prop = _zsfxInstances as PropertyInfo;
                    FieldInfo field = _zsfxInstances as FieldInfo;
                    if (prop != null) raw = prop.GetValue(null, null);
                    else if (field != null) raw = field.GetValue(null);

                    IEnumerable sources = raw as IEnumerable;
                    UnityEngine.Audio.AudioMixerGroup fallback = null;
                    if (sources != null)
                    {
                        foreach (object item in sources)
                        {
                            // Unity's overloaded == treats destroyed components as null, so
                            // destroyed or non-Component items are skipped.
                            UnityEngine.Component component = item as UnityEngine.Component;
                            if (component == null)
                                continue;
                            UnityEngine.AudioSource source = component.GetComponent<UnityEngine.AudioSource>();
                            if (source == null || source.outputAudioMixerGroup == null)
                                continue;
                            // The name comparison is exact and case-sensitive, and returns as soon
                            // as one match is found.
                            if (source.outputAudioMixerGroup.name == "SFX")
                                return source.outputAudioMixerGroup;
                            if (fallback == null)
                                fallback = source.outputAudioMixerGroup;
                        }
                    }
                    if (fallback != null)
                        return fallback;
                }

                // Reached when the ZSFX type is missing, Instances is missing or not enumerable,
                // or no source had an output group.
                object instance = AudioManInstance();
                if (instance == null)
                    return null;
                if (_ambientMixer == null)
                    _ambientMixer = ReflectionSafe.Field(_audioManType, "m_ambientMixer", false);
                return _ambientMixer != null ? _ambientMixer.GetValue(instance) as UnityEngine.Audio.AudioMixerGroup : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the static Utils.GetMainCamera first. If the type or method is missing, the call
        /// returns null or a non-Camera, or anything throws, the method falls back to Camera.main,
        /// which can itself be null.
        /// </summary>
        internal static UnityEngine.Camera MainCamera()
        {
            try
            {
                if (_utilsType == null)
                    _utilsType = ReflectionSafe.TypeByName("Utils");
                if (_utilsType != null)
                {
                    if (_mainCamera == null)
                        _mainCamera = ReflectionSafe.Method(_utilsType, "GetMainCamera", true);
                    if (_mainCamera != null)
                    {
                        UnityEngine.Camera camera = _mainCamera.Invoke(null, null) as UnityEngine.Camera;
                        if (camera != null)
                        {
                            return camera;
                        }
                    }
                }
            }
            catch
            {
            }
            return UnityEngine.Camera.main;
        }
    }

    /// <summary>
    /// The hook MethodInfo fields are resolved by name from GameHooks when the class initialises.
    /// FailedGroups holds the group names from the most recent Apply call.
    /// </summary>
    internal static class PatchManager
    {
        private static readonly List<string> FailedGroups = new List<string>();
        private static readonly MethodInfo NpcPostfix = HarmonyLib.AccessTools.Method(typeof(GameHooks), "NpcTextPostfix");
        private static readonly MethodInfo ClearNpcPrefix = HarmonyLib.AccessTools.Method(typeof(GameHooks), "ClearNpcPrefix");
        private static readonly MethodInfo ClearAllPrefix = HarmonyLib.AccessTools.Method(typeof(GameHooks), "ClearAllPrefix");
        private static readonly MethodInfo DreamPostfix = HarmonyLib.AccessTools.Method(typeof(GameHooks), "DreamPostfix");
        private static readonly MethodInfo MessagePostfix = HarmonyLib.AccessTools.Method(typeof(GameHooks), "MessagePostfix");
        private static readonly MethodInfo TextPostfix = HarmonyLib.AccessTools.Method(typeof(GameHooks), "TextPostfix");
        private static readonly MethodInfo HidePostfix = HarmonyLib.AccessTools.Method(typeof(GameHooks), "HidePostfix");
        private static readonly MethodInfo HideIntroPostfix = HarmonyLib.AccessTools.Method(typeof(GameHooks), "HideIntroPostfix");

        /// <summary>
        /// TargetKind selects which overloads of a method name are patched. Any accepts all of
        /// them. NoArgs requires no parameters, and StringArg requires at least one string
        /// parameter. NpcSet requires GameObject, Vector3 and string parameters. ClearNpc requires
        /// exactly one parameter whose type exposes m_go. DreamResult requires a non-void return
        /// type exposing m_text.
        /// </summary>
        private enum TargetKind
        {
            Any,
            NoArgs,
            StringArg,
            NpcSet,
            ClearNpc,
            DreamResult
        }

        /// <summary>
        /// Each group is attempted independently, so one failure does not stop the others. The
        /// return value counts successful groups, from 0 to 8. For example, if the TextViewer type
        /// is not found, three groups fail, Apply returns 5, and the summary lists those three.
        /// </summary>
        internal static int Apply(HarmonyLib.Harmony harmony)
        {
            LogRuntimeIdentity();
            // Clearing first means FailedGroupSummary reflects only this run.
            FailedGroups.Clear();
            int groups = 0;
            if (PatchGroup(harmony, "Chat.SetNpcText", "Chat", "SetNpcText", NpcPostfix, false, TargetKind.NpcSet)) groups++;
            // Both Clear hooks are prefixes, so they run before the original method acts on the
            // NPC text. All other hooks are postfixes, which see the call's arguments or result
            // after the original has run.
            if (PatchGroup(harmony, "Chat.ClearNpcText", "Chat", "ClearNpcText", ClearNpcPrefix, true, TargetKind.ClearNpc)) groups++;
            if (PatchGroup(harmony, "Chat.ClearAllNpcTexts", "Chat", "ClearAllNpcTexts", ClearAllPrefix, true, TargetKind.NoArgs)) groups++;
            if (PatchGroup(harmony, "DreamTexts.GetRandomDreamText", "DreamTexts", "GetRandomDreamText", DreamPostfix, false, TargetKind.DreamResult)) groups++;
            if (PatchGroup(harmony, "MessageHud.ShowMessage", "MessageHud", "ShowMessage", MessagePostfix, false, TargetKind.StringArg)) groups++;
            if (PatchGroup(harmony, "TextViewer.ShowText", "TextViewer", "ShowText", TextPostfix, false, TargetKind.StringArg)) groups++;
            if (PatchGroup(harmony, "TextViewer.Hide", "TextViewer", "Hide", HidePostfix, false, TargetKind.NoArgs)) groups++;
            if (PatchGroup(harmony, "TextViewer.HideIntro", "TextViewer", "HideIntro", HideIntroPostfix, false, TargetKind.NoArgs)) groups++;
            return groups;
        }

        /// <summary>
        /// Wraps Patch and records groupName when it reports failure.
        /// </summary>
        private static bool PatchGroup(HarmonyLib.Harmony harmony, string groupName, string typeName, string methodName, MethodInfo hook, bool prefix, TargetKind kind)
        {
            bool patched = Patch(harmony, typeName, methodName, hook, prefix, kind);
            if (!patched)
                FailedGroups.Add(groupName);
            return patched;
        }

        /// <summary>
        /// Gives "none" when the list is empty; otherwise the failed names are joined with commas
        /// in Apply order.
        /// </summary>
        internal static string FailedGroupSummary()
        {
            return FailedGroups.Count == 0 ? "none" : string.Join(", ", FailedGroups.ToArray());
        }

        /// <summary>
        /// Logs the name and module version id of the assembly that declares Chat, which identifies
        /// the exact build being patched. It logs nothing when Chat is not found, and reports
        /// lookup errors at debug level only.
        /// </summary>
        private static void LogRuntimeIdentity()
        {
            try
            {
                Type chat = ReflectionSafe.TypeByName("Chat");
                if (chat == null)
                    return;
                Assembly assembly = chat.Assembly;
                Guid id = assembly.ManifestModule.ModuleVersionId;
                VoiceoverPlugin.Log.LogInfo("[compat] Valheim dialogue assembly: " + assembly.GetName().Name + ", MVID " + id + ".");
            }
            catch (Exception ex)
            {
                VoiceoverPlugin.Log.LogDebug("[compat] Runtime identity unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Collects every method returned by GetMethods with the given flags whose name matches
        /// exactly. The TargetKind filters below then narrow the list, and every remaining overload
        /// is patched with the same hook.
        /// </summary>
        private static bool Patch(HarmonyLib.Harmony harmony, string typeName, string methodName, MethodInfo hook, bool prefix, TargetKind kind)
        {
            Type type = ReflectionSafe.TypeByName(typeName);
            if (type == null)
            {
                VoiceoverPlugin.Log.LogError("[patch] type not found: " + typeName + ". Game update may have renamed it.");
                return false;
            }
            MethodInfo[] all = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            List<MethodInfo> candidates = new List<MethodInfo>();
            for (int i = 0; i < all.Length; i++)
            {
                MethodInfo method = all[i];
                if (!string.Equals(method.Name, methodName, StringComparison.Ordinal))
                    continue;
                ParameterInfo[] p = method.GetParameters();
                if (kind == TargetKind.NoArgs && p.Length != 0)
                    continue;
                if (kind == TargetKind.StringArg && !HasType(p, typeof(string)))
                    continue;
                if (kind == TargetKind.NpcSet && (!HasType(p, typeof(UnityEngine.GameObject)) || !HasType(p, typeof(UnityEngine.Vector3)) || !HasType(p, typeof(string))))
                    continue;
                if (kind == TargetKind.ClearNpc)
                {
                    if (p.Length != 1)
                        continue;
                    Type valueType = p[0].ParameterType;
                    if (!ReflectionSafe.HasMember(valueType, "m_go"))
                        continue;
                }
                // Rejects void returns before inspecting the return type, because DreamPostfix
                // reads m_text from the result.
                if (kind == TargetKind.DreamResult && (method.ReturnType == typeof(void) || !ReflectionSafe.HasMember(method.ReturnType, "m_text")))
                    continue;
                candidates.Add(method);
            }
            if (candidates.Count == 0)
            {
                VoiceoverPlugin.Log.LogError("[patch] method not found/compatible: " + typeName + "." + methodName + ".");
                return false;
            }
            // Candidates are patched in order, and the first exception ends the group with false.
            // Candidates patched before that stay patched; later ones are not attempted.
            for (int i = 0; i < candidates.Count; i++)
            {
                try
                {
                    HarmonyLib.HarmonyMethod hm = new HarmonyLib.HarmonyMethod(hook);
                    if (prefix)
                        harmony.Patch(candidates[i], prefix: hm);
                    else
                        harmony.Patch(candidates[i], postfix: hm);
                    VoiceoverPlugin.Log.LogInfo("[patch] " + Signature(candidates[i]));
                }
                catch (Exception ex)
                {
                    VoiceoverPlugin.Log.LogError("[patch] failed " + Signature(candidates[i]) + ": " + ex.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares parameter types for exact equality. Derived types do not match, and neither do
        /// by-reference parameters such as ref string, whose ParameterType is String&amp;.
        /// </summary>
        private static bool HasType(ParameterInfo[] p, Type t)
        {
            for (int i = 0; i < p.Length; i++)
                if (p[i].ParameterType == t)
                    return true;
            return false;
        }

        /// <summary>
        /// Builds a log label from Type.Name values. For example, Foo(string text, float x) on Bar
        /// becomes "Bar.Foo(String text, Single x)"; a null DeclaringType prints "?".
        /// </summary>
        private static string Signature(MethodInfo m)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(m.DeclaringType != null ? m.DeclaringType.Name : "?").Append('.').Append(m.Name).Append('(');
            ParameterInfo[] p = m.GetParameters();
            for (int i = 0; i < p.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(p[i].ParameterType.Name).Append(' ').Append(p[i].Name);
            }
            return sb.Append(')').ToString();
        }
    }

    /// <summary>
    /// Harmony supplies __originalMethod, __args and __result to these methods by parameter name.
    /// Arguments are matched by parameter name first and by type second, so overloads with
    /// different parameter orders still work. Most hooks catch their own exceptions and log them,
    /// so a failure does not escape into the patched game method.
    /// </summary>
    internal static class GameHooks
    {
        /// <summary>
        /// Does nothing while the HUD is hidden by the user. The speaker is the talker argument or
        /// the first GameObject, and the offset is the named or first Vector3, or zero if there is
        /// none. The text is resolved to a voice key, adjusted for the speaker, and played
        /// positionally.
        /// </summary>
        public static void NpcTextPostfix(System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            try
            {
                if (ReflectionGame.HudUserHidden())
                    return;
                UnityEngine.GameObject talker = FindArg<UnityEngine.GameObject>(__originalMethod, __args, "talker");
                UnityEngine.Vector3 offset = FindVector(__originalMethod, __args, "offset");
                // The range is taken from the cullDistance parameter or the first float-typed
                // parameter, and is 20 when neither exists.
                float range = FindFloat(__originalMethod, __args, "cullDistance", 20f);
                string text;
                // On success, text holds the key produced by VoiceBank rather than the raw game
                // string; with no resolvable string, nothing plays.
                if (!ResolveFromStringArgs(__originalMethod, __args, "text", "Chat.SetNpcText", out text))
                    return;
                text = VoiceBank.ForSpeaker(text, talker);
                VoicePlayer.PlayAt(talker, text, range, offset);
            }
            catch (Exception ex)
            {
                VoiceoverPlugin.Log.LogError("NPC voice hook failed: " + ex);
            }
        }

        /// <summary>
        /// The single argument is expected to expose m_go, as Patch checked. That GameObject is
        /// read before the original runs, and its voice is stopped; if m_go cannot be read as a
        /// GameObject, null is passed to Stop.
        /// </summary>
        public static void ClearNpcPrefix(System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            try
            {
                if (__args == null || __args.Length == 0 || __args[0] == null)
                    return;
                UnityEngine.GameObject talker = ReadMember(__args[0], "m_go") as UnityEngine.GameObject;
                VoicePlayer.Stop(talker);
            }
            catch (Exception ex)
            {
                VoiceoverPlugin.Log.LogDebug("ClearNpc hook: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops every voice before the game clears all NPC texts; this hook has no try/catch of
        /// its own.
        /// </summary>
        public static void ClearAllPrefix()
        {
            VoicePlayer.StopAll();
        }

        /// <summary>
        /// __result is the object the dream method returned. Its m_text is read as a string, which
        /// is null when it is missing or not a string, then resolved and played as 2D audio with
        /// the flag set to true.
        /// </summary>
        public static void DreamPostfix(object __result)
        {
            try
            {
                if (__result == null)
                    return;
                string text = ReadMember(__result, "m_text") as string;
                string key;
                if (VoiceBank.TryResolve(text, "DreamTexts.GetRandomDreamText", out key))
                    VoicePlayer.Play2D(key, true);
            }
            catch (Exception ex)
            {
                VoiceoverPlugin.Log.LogError("Dream voice hook failed: " + ex);
            }
        }

        /// <summary>
        /// Does nothing unless the VoiceMessages setting is enabled; otherwise it plays the first
        /// resolvable string argument as 2D audio.
        /// </summary>
        public static void MessagePostfix(System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            try
            {
                if (!VoiceoverPlugin.VoiceMessages.Value)
                    return;
                string key;
                if (ResolveFromStringArgs(__originalMethod, __args, "text", "MessageHud.ShowMessage", out key))
                    VoicePlayer.Play2D(key, false);
            }
            catch (Exception ex)
            {
                VoiceoverPlugin.Log.LogError("Message voice hook failed: " + ex);
            }
        }

        /// <summary>
        /// Prefers the parameter named textId, then falls back to any other string argument.
        /// </summary>
        public static void TextPostfix(System.Reflection.MethodBase __originalMethod, object[] __args)
        {
            try
            {
                string key;
                if (ResolveFromStringArgs(__originalMethod, __args, "textId", "TextViewer.ShowText", out key))
                    VoicePlayer.Play2D(key, false);
            }
            catch (Exception ex)
            {
                VoiceoverPlugin.Log.LogError("TextViewer voice hook failed: " + ex);
            }
        }

        /// <summary>
        /// Stops 2D playback when the viewer hides, except while the intro is still showing;
        /// HideIntroPostfix stops it unconditionally.
        /// </summary>
        public static void HidePostfix()
        {
            if (!ReflectionGame.TextViewerShowingIntro())
                VoicePlayer.Stop2D();
        }

        public static void HideIntroPostfix()
        {
            VoicePlayer.Stop2D();
        }

        /// <summary>
        /// Returns the preferred named argument when it is a T. Otherwise it returns the first
        /// argument of type T in positional order, or null if there is none.
        /// </summary>
        private static T FindArg<T>(System.Reflection.MethodBase m, object[] args, string preferred) where T : class
        {
            object named = FindNamed(m, args, preferred);
            T result = named as T;
            if (result != null)
                return result;
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    result = args[i] as T;
                    if (result != null)
                        return result;
                }
            }
            return null;
        }

        /// <summary>
        /// The preferred named string is tried first. The remaining string arguments are then tried
        /// from last to first, skipping the one already tried by reference. For example, with
        /// arguments ("Hi", "greet") and no preferred match, "greet" is tried before "Hi". The
        /// first string VoiceBank resolves wins.
        /// </summary>
        private static bool ResolveFromStringArgs(System.Reflection.MethodBase m, object[] args, string preferred, string source, out string key)
        {
            key = null;
            object named = FindNamed(m, args, preferred);
            if (named is string && VoiceBank.TryResolve((string)named, source, out key))
                return true;
            if (args == null)
                return false;
            for (int i = args.Length - 1; i >= 0; i--)
            {
                string text = args[i] as string;
                if (text == null || ReferenceEquals(text, named))
                    continue;
                if (VoiceBank.TryResolve(text, source, out key))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Vector3 arguments arrive boxed, so the is checks unbox them. Vector3.zero is returned
        /// when none is found.
        /// </summary>
        private static UnityEngine.Vector3 FindVector(System.Reflection.MethodBase m, object[] args, string preferred)
        {
            object named = FindNamed(m, args, preferred);
            if (named is UnityEngine.Vector3)
                return (UnityEngine.Vector3)named;
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                    if (args[i] is UnityEngine.Vector3)
                        return (UnityEngine.Vector3)args[i];
            }
            return UnityEngine.Vector3.zero;
        }

        /// <summary>
        /// The positional scan takes an argument only when the declared parameter type is float, so
        /// a float passed through an object-typed parameter is ignored. The fallback is used when
        /// nothing matches.
        /// </summary>
        private static float FindFloat(System.Reflection.MethodBase m, object[] args, string preferred, float fallback)
        {
            object named = FindNamed(m, args, preferred);
            if (named is float)
                return (float)named;
            ParameterInfo[] p = m != null ? m.GetParameters() : null;
            if (args != null && p != null)
                for (int i = 0; i < p.Length && i < args.Length; i++)
                    if (p[i].ParameterType == typeof(float) && args[i] is float)
                        return (float)args[i];
            return fallback;
        }

        /// <summary>
        /// Parameter names are compared case-insensitively. A null method, null args or a name with
        /// no match all give null, which callers cannot tell apart from an argument whose value is
        /// null.
        /// </summary>
        private static object FindNamed(System.Reflection.MethodBase m, object[] args, string name)
        {
            if (m == null || args == null)
                return null;
            ParameterInfo[] p = m.GetParameters();
            for (int i = 0; i < p.Length && i < args.Length; i++)
                if (string.Equals(p[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return args[i];
            return null;
        }

        /// <summary>
        /// Swallows exceptions from ReflectionSafe.Read, such as a throwing getter, and returns
        /// null instead, so hooks only need null checks.
        /// </summary>
        private static object ReadMember(object obj, string name)
        {
            try { return ReflectionSafe.Read(obj, name); } catch { return null; }
        }
    }
}
