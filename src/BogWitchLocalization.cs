/*
 * Adds Russian text for the Bog Witch's random lines through Jotunn's localization manager, found
 * by reflection at run time so the mod needs no compile-time reference to Jotunn. It gets the
 * manager singleton and its localization object, builds the key-to-text table, finds a matching
 * AddTranslation overload, and calls it. Any failure only logs a warning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ValheimRussianVoiceover
{
  internal static class BogWitchLocalization
  {
    internal static void TryRegister()
    {
      try
      {
        // Passing false makes GetType return null instead of throwing when the Jotunn assembly is
        // not loaded.
        Type managerType = Type.GetType("Jotunn.Managers.LocalizationManager, Jotunn", false);
        if (managerType == null)
        {
          VoiceoverPlugin.Log.LogWarning("Jotunn LocalizationManager was not found; Bog Witch Russian voice still works, but custom Russian text was not registered.");
          return;
        }

        PropertyInfo instanceProperty = managerType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
        object manager = instanceProperty != null ? instanceProperty.GetValue(null, null) : null;
        MethodInfo getLocalization = managerType.GetMethod("GetLocalization", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        // A missing Instance property, null singleton or missing parameterless GetLocalization all
        // leave this null, which the next check turns into an exception for the catch below.
        object localization = manager != null && getLocalization != null ? getLocalization.Invoke(manager, null) : null;
        if (localization == null)
          throw new InvalidOperationException("GetLocalization returned null");

        // Keys are compared case-insensitively, so keys differing only in case overwrite each
        // other.
        Dictionary<string, string> translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        translations["npc_bogwitch_random_buy1"] = "Хм!";
        translations["npc_bogwitch_random_buy2"] = "Мхм... крх... тьфу.";
        translations["npc_bogwitch_random_buy3"] = "Кхе-кхе!";
        translations["npc_bogwitch_random_goodbye1"] = "Хмк.";
        translations["npc_bogwitch_random_goodbye2"] = "Хмк-хмк.";
        translations["npc_bogwitch_random_goodbye3"] = "Мг... кр-р!";
        translations["npc_bogwitch_random_greet1"] = "Кх!";
        translations["npc_bogwitch_random_greet2"] = "Кхм.";
        translations["npc_bogwitch_random_greet3"] = "Кр-рхм.";
        translations["npc_bogwitch_random_sell1"] = "М-м... хр-р...";
        translations["npc_bogwitch_random_sell2"] = "Лхм.";
        translations["npc_bogwitch_random_sell3"] = "Кхнг.";
        translations["npc_bogwitch_random_starttrade1"] = "Мг... хм?";
        translations["npc_bogwitch_random_starttrade2"] = "Пхе... мгг.";
        translations["npc_bogwitch_random_starttrade3"] = "Кх! Мг... мг.";
        translations["npc_bogwitch_random_talk1"] = "Хм-м...";
        translations["npc_bogwitch_random_talk2"] = "М-мхм...";
        translations["npc_bogwitch_random_talk3"] = "Нгх...";

        MethodInfo[] methods = localization.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance);
        MethodInfo addTranslation = null;
        // Takes the first public AddTranslation with two parameters whose second type accepts a
        // Dictionary<string,string>, such as the dictionary type itself or an interface it
        // implements; the first parameter's type is not checked.
        for (int i = 0; i < methods.Length; i++)
        {
          if (methods[i].Name != "AddTranslation") continue;
          ParameterInfo[] parameters = methods[i].GetParameters();
          if (parameters.Length == 2 && parameters[1].ParameterType.IsAssignableFrom(typeof(Dictionary<string, string>)))
          {
            addTranslation = methods[i];
            break;
          }
        }

        if (addTranslation == null)
          throw new MissingMethodException("CustomLocalization.AddTranslation(language, Dictionary<string,string>)");

        addTranslation.Invoke(localization, new object[] { "Russian", translations });
        // The count matches the 18 entries set above.
        VoiceoverPlugin.Log.LogInfo("Registered 18 Russian Bog Witch text lines through Jotunn.");
      }
      catch (Exception ex)
      {
        // Errors are logged and swallowed so plugin startup continues.
        VoiceoverPlugin.Log.LogWarning("Bog Witch Russian text registration failed: " + ex.Message);
      }
    }
  }
}
