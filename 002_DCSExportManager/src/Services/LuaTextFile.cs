using System.IO;
using System.Text;

namespace DCSExportManager.Services;

/// <summary>
/// A game file held as its exact bytes: one char per byte (Latin-1), split into lines that keep
/// their own endings. Saving writes back byte for byte what was read, apart from the lines changed,
/// whatever the file's encoding and line endings.
/// </summary>
public class LuaTextFile
{
    private static readonly Encoding Raw = Encoding.Latin1;

    /// <summary>Each line with its ending ("\r\n", "\n", "\r", or none for a last line without one).</summary>
    public List<string> Lines { get; } = new();

    public static LuaTextFile Load(string path)
    {
        var text = Raw.GetString(File.ReadAllBytes(path));
        var file = new LuaTextFile();
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '\n' && text[i] != '\r') continue;
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            file.Lines.Add(text[start..(i + 1)]);
            start = i + 1;
        }
        if (start < text.Length) file.Lines.Add(text[start..]);
        return file;
    }

    public void Save(string path) => File.WriteAllBytes(path, Raw.GetBytes(string.Concat(Lines)));

    public static string Ending(string line) =>
        line.EndsWith("\r\n") ? "\r\n" : line.EndsWith('\n') ? "\n" : line.EndsWith('\r') ? "\r" : "";

    public static string Body(string line) => line[..^Ending(line).Length];

    /// <summary>Text of ours in the file's one-char-per-byte form, written as UTF-8.</summary>
    public static string FromUtf8(string s) => Raw.GetString(Encoding.UTF8.GetBytes(s));
}
