// Stand-in for the game: InputGlyphText, a label whose template names an input (e.g. "[inventory1]") and shows its key.
using TMPro;
using UnityEngine;

public partial class InputGlyphText : MonoBehaviour
{
    /// <summary>The text with input tags such as "[inventory1]"; the label shows it with each tag replaced by its key.</summary>
    public string template = "";
    public TMP_Text label;

    void Awake()
    {
        if (!label) label = GetComponent<TMP_Text>();
    }

    void Start() => Refresh();

    public void SetTemplate(string newTemplate)
    {
        template = newTemplate ?? "";
        Refresh();
    }

    /// <summary>Writes the template into the label, each "[action]" tag replaced by the key bound to that action.</summary>
    public void Refresh()
    {
        if (!label) return;
        string text = template ?? "";
        foreach (InputKey key in System.Enum.GetValues(typeof(InputKey)))
        {
            string tag = "[" + key.ToString().ToLowerInvariant() + "]";
            if (text.IndexOf(tag, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            KeyCode code = InputManager.instance ? InputManager.instance.KeyFor(key) : InputManager.DefaultBindings()[key];
            text = System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(tag), KeyName(code),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        label.text = text;
    }

    static string KeyName(KeyCode code)
    {
        if (code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9) return ((int)(code - KeyCode.Alpha0)).ToString();
        if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9) return ((int)(code - KeyCode.Keypad0)).ToString();
        return code.ToString();
    }
}
