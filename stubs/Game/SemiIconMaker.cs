// Stand-in for the game's SemiIconMaker: where baked item icons are stored (relative to the streaming assets folder).
using System.IO;
using System.Text;

public partial class SemiIconMaker
{
    /// <summary>The file of a baked icon: SemiIcons/FOLDER/KEY.png, with characters a file name cannot hold replaced.</summary>
    public static string BakedIconPath(string folder, string key)
    {
        return Path.Combine("SemiIcons", Safe(folder), Safe(key) + ".png");
    }

    static string Safe(string text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new StringBuilder();
        foreach (char c in text ?? "") safe.Append(System.Array.IndexOf(invalid, c) >= 0 || c == '|' ? '_' : c);
        return safe.ToString();
    }
}
