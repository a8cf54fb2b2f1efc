using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Firefly2.Serial;

/// <summary>
/// Installs the bundled Arduino sketches (shipped with the package under
/// <c>Arduino Sketches/</c>) into the user's Arduino sketchbook at load
/// time. Sketches the user has modified are never overwritten; unmodified
/// ones are refreshed to the newly shipped version via a manifest of known
/// pristine hashes.
/// </summary>
public static class ArduinoSketchInstaller
{
    // The bundled folder is named "Arduino Sketches"; the installer copies
    // its contents into a sketchbook named "Arduino".
    private const string BundledFolderName = "Arduino Sketches";
    private const string PristineManifestName = "pristine-hashes.txt";
    /// <summary>
    /// Best-effort install; failures are swallowed so a permission or I/O
    /// error can never break plugin loading.
    /// </summary>
    public static void EnsureInstalled(Assembly pluginAssembly)
    {
        try
        {
            // Looks next to this library's own assembly first and falls back to the plugin
            // assembly's folder. Location is empty for assemblies loaded from memory, so either
            // lookup can yield null.
            var directory = DirectoryOf(typeof(ArduinoSketchInstaller).Assembly)
                            ?? DirectoryOf(pluginAssembly);
            if (directory is null) return;
            var source = Path.Combine(directory, BundledFolderName);
            if (!Directory.Exists(source)) return;
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrEmpty(documents)) return;
            // The sketchbook is always "Documents/Arduino". Sketch folders keep their bundled
            // names, so "Arduino Sketches/Foo/Foo.ino" lands at "Arduino/Foo/Foo.ino".
            InstallSketches(source, Path.Combine(documents, "Arduino"));
        }
        catch
        {
        }
    }
    private static string? DirectoryOf(Assembly assembly)
    {
        try
        {
            var location = assembly?.Location;
            return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Copies new sketches into the sketchbook, and refreshes existing ones
    /// only when their content still matches a manifest-listed pristine
    /// hash (i.e. the user has not edited the installed copy).
    /// </summary>
    internal static void InstallSketches(string source, string sketchbook)
    {
        // An absent or unreadable manifest yields an empty set. Then existing files are never
        // overwritten and only missing ones are copied.
        var pristine = LoadPristineHashes(Path.Combine(source, PristineManifestName));
        foreach (var sketchDir in Directory.GetDirectories(source))
        {
            var destinationDir = Path.Combine(sketchbook, Path.GetFileName(sketchDir));
            foreach (var file in Directory.GetFiles(sketchDir))
            {
                var destination = Path.Combine(destinationDir, Path.GetFileName(file));
                if (!File.Exists(destination))
                {
                    // Created lazily, so a sketch folder whose files all exist already is not
                    // touched.
                    Directory.CreateDirectory(destinationDir);
                    File.Copy(file, destination);
                    continue;
                }
                var currentHash = HashOf(destination);
                // The installed copy already matches the shipped one, so there is nothing to
                // refresh.
                if (currentHash == HashOf(file)) continue;
                // Overwrite only when the installed file is byte-identical to some earlier
                // pristine release. A hash not in the manifest is treated as a user edit and left
                // alone.
                if (pristine.Contains(currentHash))
                {
                    File.Copy(file, destination, overwrite: true);
                }
            }
        }
    }
    private static HashSet<string> LoadPristineHashes(string manifestPath)
    {
        // Case-insensitive because HashOf yields uppercase hex, while manifest entries may be
        // written in lowercase.
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(manifestPath)) return hashes;
            foreach (var line in File.ReadAllLines(manifestPath))
            {
                var entry = line.Trim();
                if (entry.Length == 0 || entry.StartsWith("#", StringComparison.Ordinal)) continue;
                // Only the first whitespace-separated token counts, so a line may carry a file
                // name or note after the hash. Tokens that are not 64 characters long, the length
                // of a SHA-256 hex string, are skipped.
                var hash = entry.Split(new[] { ' ', '\t' }, 2)[0];
                if (hash.Length == 64) hashes.Add(hash);
            }
        }
        catch
        {
        }
        return hashes;
    }
    private static string HashOf(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(stream));
    }
}
