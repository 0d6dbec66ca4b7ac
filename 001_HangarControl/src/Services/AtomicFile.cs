using System.IO;

namespace HangarControl.Services
{
    /// <summary>
    /// Writes a file so that readers see either the old content or the new, never a half-written
    /// file: the text goes to a temporary file beside it, which then replaces the target.
    /// </summary>
    public static class AtomicFile
    {
        public static void WriteAllText(string path, string contents)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var temp = path + ".tmp";
            File.WriteAllText(temp, contents);
            File.Move(temp, path, overwrite: true);
        }
    }
}
