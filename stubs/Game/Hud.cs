// Stand-in for the game's screen text and input: the centre message line, the console's print, translations of $words, and the named buttons of ZInput.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2
    }

    private static MessageHud s_instance;

    public static MessageHud instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    // A message shows on the screen's line for it; here the screen is the standard output.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        if (amount > 1) shown += " x" + amount;
        System.Console.WriteLine(shown);
    }
}

public partial class Console
{
    private static readonly Console s_instance = new Console();

    public static Console instance => s_instance;

    public void Print(string text)
    {
        System.Console.WriteLine(text);
    }
}

public partial class Localization
{
    private static Localization s_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    // Replaces each $word with its translation; $KEY_<button> becomes the key the button is on; unknown words stay as written.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        StringBuilder result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c != '$')
            {
                result.Append(c);
                i++;
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string word = text.Substring(i + 1, end - i - 1);
            if (m_translations.TryGetValue(word, out string translated)) result.Append(translated);
            else if (word.StartsWith("KEY_") && ZInput.GetBoundKey(word.Substring(4), out KeyCode key)) result.Append(key.ToString());
            else result.Append('$').Append(word);
            i = end;
        }
        return result.ToString();
    }
}

public static partial class ZInput
{
    // The named buttons and the keys they are on.
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "AltPlace", KeyCode.LeftShift },
        { "Inventory", KeyCode.Tab },
        { "Remove", KeyCode.Mouse2 },
        { "Attack", KeyCode.Mouse0 },
        { "JoyButtonB", KeyCode.None },
    };

    // Buttons whose press this frame was already taken, so they read as not pressed until the next frame.
    private static readonly Dictionary<string, int> s_reset = new Dictionary<string, int>();

    internal static bool GetBoundKey(string button, out KeyCode key)
    {
        return s_buttons.TryGetValue(button, out key) && key != KeyCode.None;
    }

    public static bool GetButtonDown(string name)
    {
        if (!GetBoundKey(name, out KeyCode key)) return false;
        if (s_reset.TryGetValue(name, out int frame) && frame == Time.frameCount) return false;
        return Input.GetKeyDown(key);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static void ResetButtonStatus(string name)
    {
        s_reset[name] = Time.frameCount;
    }
}
