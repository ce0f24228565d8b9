// Stand-in for the game's own classes that the plug-in looks up by name and hooks with Harmony.
// Each body only keeps its own state; the hooked methods are kept out of line so that a caller
// compiled before patching still reaches the patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class Chat : MonoBehaviour
{
    public class NpcText
    {
        public GameObject m_go;
        public string m_topic;
        public string m_text;
    }

    public readonly List<NpcText> m_npcTexts = new List<NpcText>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.RemoveAll(delegate(NpcText npc) { return npc.m_go == talker; });
        NpcText added = new NpcText();
        added.m_go = talker;
        added.m_topic = topic;
        added.m_text = text;
        m_npcTexts.Add(added);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearNpcText(NpcText npc) { m_npcTexts.Remove(npc); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearAllNpcTexts() { m_npcTexts.Clear(); }
}

public class DreamTexts : MonoBehaviour
{
    public class DreamText
    {
        public string m_text;
    }

    private readonly System.Random m_random = new System.Random();

    public List<DreamText> m_texts = new List<DreamText>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public DreamText GetRandomDreamText() { return m_texts.Count == 0 ? null : m_texts[m_random.Next(m_texts.Count)]; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public readonly List<string> m_messages = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text) { m_messages.Add(text); }
}

public class TextViewer : MonoBehaviour
{
    public enum Style
    {
        Rune,
        Intro,
        Raven
    }

    private static TextViewer m_instance;

    public string m_textId;
    public bool m_showingIntro;

    private void Awake() { m_instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(Style style, string topic, string textId, bool autoHide)
    {
        m_textId = textId;
        if (style == Style.Intro) m_showingIntro = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { if (!m_showingIntro) m_textId = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideIntro() { m_showingIntro = false; m_textId = null; }

    public static bool IsShowingIntro() { return m_instance != null && m_instance.m_showingIntro; }
}

public class Menu : MonoBehaviour
{
    private static Menu m_instance;

    public bool m_visible;

    private void Awake() { m_instance = this; }

    public static bool IsVisible() { return m_instance != null && m_instance.m_visible; }
}

public class Hud : MonoBehaviour
{
    private static Hud m_instance;

    public bool m_userHidden;

    private void Awake() { m_instance = this; }

    public static bool IsUserHidden() { return m_instance != null && m_instance.m_userHidden; }
}

public class Raven : MonoBehaviour
{
    public bool m_isMunin;
}

public class AudioMan : MonoBehaviour
{
    private static AudioMan m_instance;

    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_guiMixer;

    public static AudioMan instance { get { return m_instance; } }

    /// <summary>Builds the mixer that the game's editor would assign, with its SFX and GUI groups.</summary>
    private void Awake()
    {
        m_instance = this;
        m_masterMixer = new AudioMixer("Master", "SFX", "GUI");
        m_guiMixer = m_masterMixer.FindMatchingGroups("GUI")[0];
    }
}
