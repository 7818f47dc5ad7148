// Stand-in for the game: InputGlyphText, a label whose template names an input (e.g. "[inventory1]") and shows its key.
using TMPro;
using UnityEngine;

public partial class InputGlyphText : MonoBehaviour
{
    /// <summary>The text with input tags such as "[inventory1]".</summary>
    public string template = "";
    public TMP_Text label;

    /// <summary>Shows the new template in the label (a plain text has no input tag to replace).</summary>
    public void SetTemplate(string newTemplate)
    {
        template = newTemplate ?? "";
        if (label) label.text = template;
    }
}
