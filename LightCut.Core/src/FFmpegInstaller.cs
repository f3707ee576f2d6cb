/*
 * Downloads the archives chosen by Urls into a fresh temp work folder, unpacks each into its own
 * subfolder, then searches the whole work folder for ffmpeg and ffprobe and copies both into
 * InstallFolder. The copy is checked by locating and initializing it before the paths are
 * returned. Download progress fills 0 to 0.9, split evenly over the archives, and the last report
 * is 1.0. The work folder is deleted afterwards whether the install succeeded or threw.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace LightCut.Core;

/// <summary>
/// Downloads a ready-built ffmpeg for this platform and puts ffmpeg and ffprobe into
/// <see cref="InstallFolder"/>, where <see cref="FFmpeg.Locate"/> looks first. The download addresses
/// can be replaced with the environment variable LIGHTCUT_FFMPEG_URL (one or more addresses,
/// separated by spaces).
/// </summary>
public static class FFmpegInstaller
{
    public const string UrlVariable = "LIGHTCUT_FFMPEG_URL";

    public sealed record InstallResult(string FFmpegPath, string FFprobePath);

    /// <summary>The program's own copy of ffmpeg.</summary>
    public static string InstallFolder => Path.Join(AppPaths.DataFolder, "ffmpeg");

    /// <summary>
    /// False only when the variable is unset and this system and architecture have no build, such
    /// as Windows on Arm64.
    /// </summary>
    public static bool IsSupported => Urls().Length > 0;

    public static string ManualInstructions =>
        OperatingSystem.IsWindows() ? "Download ffmpeg from ffmpeg.org (a “release essentials” build), unpack it and choose its bin\\ffmpeg.exe here."
        : OperatingSystem.IsMacOS() ? "Install ffmpeg with Homebrew (brew install ffmpeg), or choose an ffmpeg program whose ffprobe sits beside it."
        : "Install ffmpeg with your package manager (for example: sudo apt install ffmpeg), or choose an ffmpeg program whose ffprobe sits beside it.";

    /// <summary>The archives to fetch: the setting when given, else this platform's builds.</summary>
    private static string[] Urls()
    {
        var setting = Environment.GetEnvironmentVariable(UrlVariable);
        // A value made only of spaces is ignored, so the platform's builds are used instead.
        if (!string.IsNullOrWhiteSpace(setting))
            return setting.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var arch = RuntimeInformation.OSArchitecture;
        if (OperatingSystem.IsWindows() && arch == Architecture.X64)
            return ["https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip"];
        if (OperatingSystem.IsLinux() && arch == Architecture.X64)
            return ["https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-linux64-gpl.tar.xz"];
        if (OperatingSystem.IsLinux() && arch == Architecture.Arm64)
            return ["https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-linuxarm64-gpl.tar.xz"];
        // Two archives here, one for each program, because the search after unpacking needs both.
        if (OperatingSystem.IsMacOS())
            return ["https://evermeet.cx/ffmpeg/getrelease/zip", "https://evermeet.cx/ffmpeg/getrelease/ffprobe/zip"];
        return [];
    }

    public static async Task<InstallResult> InstallAsync(IProgress<(double, string)>? progress, CancellationToken ct)
    {
        var urls = Urls();
        if (urls.Length == 0) throw new PlatformNotSupportedException("There is no ffmpeg download for this system. " + ManualInstructions);
        // Eight hex characters of a new GUID give each call its own folder, so files from another
        // run are not mixed in.
        var work = Path.Join(Path.GetTempPath(), "lightcut-ffmpeg-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            for (int i = 0; i < urls.Length; i++)
            {
                var url = urls[i];
                Log.Info("Downloading ffmpeg: " + url);
                // Reading only the headers first lets the body be streamed to disk in pieces,
                // which the progress reports depend on.
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                // The name matters because ExtractAsync picks the unpacker from its extension. The
                // encoded FileNameStar comes first, then FileName, then the last segment of the
                // URL path.
                var name = response.Content.Headers.ContentDisposition?.FileNameStar?.Trim('"')
                           ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
                if (string.IsNullOrEmpty(name)) name = Path.GetFileName(new Uri(url).AbsolutePath);
                // The index prefix keeps two archives with the same name from overwriting each
                // other.
                var archive = Path.Join(work, $"{i}-{name}");
                long? length = response.Content.Headers.ContentLength;
                await using (var src = await response.Content.ReadAsStreamAsync(ct))
                await using (var dst = File.Create(archive))
                {
                    var buffer = new byte[81920];
                    long got = 0;
                    int n;
                    while ((n = await src.ReadAsync(buffer, ct)) > 0)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                        got += n;
                        // Example: two archives, the second one half read, gives (1 + 0.5) / 2 ×
                        // 0.9 = 0.675. Without a Content-Length, part stays 0, so the fraction
                        // holds still while only the byte count in the text grows.
                        double part = length > 0 ? (double)got / length.Value : 0;
                        progress?.Report(((i + part) / urls.Length * 0.9, $"Downloading ffmpeg… {Format.Size(got)}" + (length > 0 ? " of " + Format.Size(length.Value) : "")));
                    }
                }
                // Marks this archive as fully done, (i + 1) / n × 0.9, before unpacking it.
                progress?.Report(((i + 1.0) / urls.Length * 0.9, "Unpacking ffmpeg…"));
                await ExtractAsync(archive, Path.Join(work, $"x{i}"), ct);
            }

            Directory.CreateDirectory(InstallFolder);
            string? ffmpeg = null, ffprobe = null;
            foreach (var exe in new[] { "ffmpeg", "ffprobe" })
            {
                // The search is recursive and takes the first match, so the folder layout inside
                // the archive does not matter. A download holding neither name ends the install
                // with an exception.
                var found = Directory.EnumerateFiles(work, FFmpeg.Exe(exe), SearchOption.AllDirectories).FirstOrDefault()
                            ?? throw new InvalidDataException($"The download holds no {FFmpeg.Exe(exe)}.");
                var target = Path.Join(InstallFolder, FFmpeg.Exe(exe));
                // Overwriting replaces an earlier install in place.
                File.Copy(found, target, overwrite: true);
                // Sets rwxr-xr-x so the copied programs can be started, whatever mode the unpacked
                // files had.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                        | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                if (exe == "ffmpeg") ffmpeg = target; else ffprobe = target;
            }

            // The copy must start, or it is no use.
            var ff = FFmpeg.Locate(InstallFolder) ?? throw new InvalidDataException("ffmpeg was not installed.");
            // Throws when the copy does not run. The copied files then stay in InstallFolder, but
            // the caller gets the exception instead of a result.
            await ff.InitAsync(ct);
            progress?.Report((1.0, "ffmpeg is installed: " + ff.ShortVersion));
            Log.Info("ffmpeg installed: " + ff.FFmpegPath + " — " + ff.Version);
            // Both paths are set here, because the loop above throws unless it finds both
            // programs.
            return new InstallResult(ffmpeg!, ffprobe!);
        }
        finally
        {
            // Errors while deleting are swallowed, so cleanup cannot hide the install's own result
            // or exception.
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    private static async Task ExtractAsync(string archive, string folder, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        // Extensions are matched case-insensitively, and any name that is not a tar form is
        // unpacked as a zip.
        var lower = archive.ToLowerInvariant();
        if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz"))
        {
            await using var gz = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
            await TarFile.ExtractToDirectoryAsync(gz, folder, overwriteFiles: true, ct);
        }
        else if (lower.EndsWith(".tar"))
            await TarFile.ExtractToDirectoryAsync(archive, folder, overwriteFiles: true, ct);
        else if (lower.EndsWith(".tar.xz"))
        {
            // .NET reads no xz; the system's tar does on Linux and macOS.
            var r = await FFmpeg.RunAsync("tar", ["-xJf", archive, "-C", folder], ct);
            // A failing tar call is turned into an error that carries what tar wrote to standard
            // error.
            if (r.ExitCode != 0) throw new InvalidDataException("The download could not be unpacked: " + r.Error.Trim());
        }
        else
            ZipFile.ExtractToDirectory(archive, folder, overwriteFiles: true);
    }
}
