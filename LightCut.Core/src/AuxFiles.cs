using System.Security.Cryptography;
using System.Text;

namespace LightCut.Core;

/// <summary>
/// Content-addressed helper files (drawtext text payloads). A stable content name makes rebuilds
/// of an unchanged graph byte-identical, while any edit changes the name.
/// </summary>
public sealed class AuxFiles
{
    /// <summary>
    /// Same kind and content give the same path, so repeated texts collapse into one entry.
    /// </summary>
    private readonly Dictionary<string, string> _files;

    public AuxFiles(string folder)
    {
        Folder = folder;
        _files = new(StringComparer.Ordinal);
    }

    public string Folder { get; }
    public IReadOnlyDictionary<string, string> Files => _files;

    /// <summary>
    /// Nothing touches the disk until Flush.
    /// </summary>
    public string Write(string kind, string content)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        // Names use the first 16 hex digits (64 bits) of the SHA-256 of the UTF-8 text.
        var name = Convert.ToHexString(digest)[..16].ToLowerInvariant();
        var path = Path.Join(Folder, kind + "-" + name + ".txt");
        _files[path] = content;
        return path;
    }

    /// <summary>Writes everything out. Content-named, so unchanged files are left untouched.</summary>
    public void Flush()
    {
        foreach (var (path, content) in _files)
        {
            try
            {
                // Files with identical content are skipped and left unmodified.
                if (File.Exists(path) && File.ReadAllText(path) == content) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing without a BOM means the file holds exactly the bytes that were hashed.
                File.WriteAllText(path, content, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // The failing path is included in the message; the original error stays as the
                // inner exception.
                throw new IOException("Cannot write helper file " + path + ": " + ex.Message, ex);
            }
        }
    }
}
