/*
 * Runs the lightcut command line: it reads the command word and options, finds and initialises
 * ffmpeg, then hands the parsed Args, the FFmpeg instance and one shared cancellation token to a
 * handler for the command. Each handler maps its outcome to an exit code, and Main turns
 * exceptions into codes as well. Project-based commands load a project file, cut and join build a
 * project in memory, and all of them apply the same command-line export options before rendering.
 * The pending, resume and discard handlers work on the list of unfinished exports kept by
 * PendingRenders.
 */
using System.Globalization;
using LightCut.Core;

namespace LightCut.Cli;

internal static class Program
{
    /// <summary>
    /// Printed for help and shown again as a hint after every invalid-argument error. The exit
    /// codes listed at its end match the values the handlers below return.
    /// </summary>
    private const string Help = """
        lightcut — simple, stable video editing (command line)

        Usage:
          lightcut render <project.lcproj> [options]     Export a project (continues an interrupted export)
          lightcut cut <video> --from <time> --to <time> [-o out.mp4] [--exact]
                                                        Take a part out of a (large) video. Default: lossless at keyframes.
          lightcut join <video> <video>... -o out.mp4 [--transition crossfade] [--duration 1] [--exact]
                                                        Join videos (lossless when they have the same format and no transition)
          lightcut new <video>... -o project.lcproj     Create a project from videos (edit it in the app or as JSON)
          lightcut plan <project.lcproj>                 Show the plan and the ffmpeg commands (nothing is written)
          lightcut frame <project.lcproj> --clip <n> --time <t> -o frame.png
                                                        Save one finished frame (preview)
          lightcut info <video>                         Media information
          lightcut pending                              List unfinished exports (they can be resumed)
          lightcut resume [<n>|all]                     Resume unfinished export(s)
          lightcut discard <n>|all                      Delete the temporary files of unfinished export(s)
          lightcut detect-hw                            Test the hardware (GPU) encoders
          lightcut install-ffmpeg                       Download ffmpeg (Windows / Linux / macOS)

        Options for render / cut / join:
          -o, --out <file>          output file (extension chooses the format: .mp4 .mkv .mov .mp3 .m4a .wav)
          --hw <none|auto|qsv|vaapi|nvenc|amf|videotoolbox>   video encoder (default: none = CPU)
          --codec <h264|h265>       video codec (default h264)
          -q, --quality <best|high|balanced|small|smallest>
          --speed <fastest|fast|balanced|slow|slowest>
          --res <0|2160|1440|1080|720|480>    short side of the output (0 = same as the source)
          --fresh                   ignore finished pieces of an earlier run
          --keep-temp               keep the temporary pieces
          --screen-on               also keep the screen on while exporting
          --when-done <sleep|shutdown>
          --ffmpeg <path>           ffmpeg executable or folder
          --log <file>              write the log to this file

        Times: 90, 1:30, 01:02:03.5
        Exit codes: 0 ok · 1 failed · 2 invalid arguments · 3 ffmpeg not found · 130 cancelled (Ctrl+C)
        """;

    private static async Task<int> Main(string[] argv)
    {
        // Sets the default culture for threads that don't set their own, so numbers and times are
        // formatted and parsed the same way whatever the user's locale is.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        if (argv.Length == 0 || argv[0] is "-h" or "--help" or "help")
        {
            Console.WriteLine(Help);
            // With no arguments at all this still counts as a usage error (2). Only an explicit
            // help request returns 0.
            return argv.Length == 0 ? 2 : 0;
        }

        string cmd = argv[0].ToLowerInvariant();
        // The command word is removed here, so Positional holds only the arguments after it.
        var a = new Args(argv.Skip(1).ToArray());
        // The log is set up before anything else so that every later step, including failures, can
        // be logged. An optional --log file is passed in.
        Log.Init("lightcut " + cmd, a.Get("--log"));

        using var cts = new CancellationTokenSource();
        // A first Ctrl+C sets e.Cancel so the process stays alive, and it signals the token so the
        // export can stop cleanly. A second Ctrl+C returns without setting e.Cancel, so the
        // default handling ends the process at once.
        Console.CancelKeyPress += (_, e) =>
        {
            if (cts.IsCancellationRequested)
                return;
            e.Cancel = true;
            Console.Error.WriteLine("\nStopping… (finished pieces are kept; run the same command again to continue)");
            cts.Cancel();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("Unhandled: " + e.ExceptionObject);

        try
        {
            // Handled before ffmpeg is located because it is the command that provides ffmpeg.
            // Progress overwrites one console line, padded to 70 characters.
            if (cmd == "install-ffmpeg")
            {
                var result = await FFmpegInstaller.InstallAsync(new Progress<(double Fraction, string Text)>(p => Console.Write($"\r{p.Text,-70}")), cts.Token);
                Console.WriteLine("\nInstalled: " + result.FFmpegPath);
                return 0;
            }

            // Every remaining command, including pending and discard, runs only after ffmpeg has
            // been found and initialised. A missing ffmpeg gives exit code 3.
            var ff = FFmpeg.Locate(a.Get("--ffmpeg"));
            if (ff is null)
            {
                Console.Error.WriteLine("ffmpeg was not found. " + FFmpegInstaller.ManualInstructions + "  (or: lightcut install-ffmpeg)");
                return 3;
            }
            await ff.InitAsync(cts.Token);
            Log.Info("ffmpeg: " + ff.FFmpegPath + " — " + ff.Version);

            return cmd switch
            {
                "info" => await InfoAsync(ff, a, cts.Token),
                "detect-hw" => await DetectAsync(ff, cts.Token),
                "new" => await NewAsync(ff, a, cts.Token),
                "plan" => await PlanAsync(ff, a, cts.Token),
                "render" => await RenderProjectAsync(ff, a, cts.Token),
                "cut" => await CutAsync(ff, a, cts.Token),
                "join" => await JoinAsync(ff, a, cts.Token),
                "frame" => await FrameAsync(ff, a, cts.Token),
                "pending" => Pending(),
                "resume" => await ResumeAsync(ff, a, cts.Token),
                "discard" => Discard(a),
                _ => Bad("Unknown command: " + cmd),
            };
        }
        catch (OperationCanceledException)
        {
            // 130 follows the shell convention for a process stopped by SIGINT (128 + 2).
            return 130;
        }
        catch (ArgumentException ex)
        {
            // Argument errors thrown anywhere in a handler end up here and give exit code 2 with
            // the help hint.
            return Bad(ex.Message);
        }
        catch (Exception ex)
        {
            // Expected failure types print only their message. Anything else prints the full
            // exception so it can be diagnosed.
            Console.Error.WriteLine("Error: " + (ex is ConversionException or InvalidDataException or IOException ? ex.Message : ex.ToString()));
            Log.Error(ex.ToString());
            return 1;
        }
        finally
        {
            // Runs on every path out of Main, including returns and handled exceptions.
            Log.Exited();
        }
    }

    private static int Bad(string msg)
    {
        Console.Error.WriteLine(msg);
        Console.Error.WriteLine("See: lightcut --help");
        return 2;
    }

    /// <summary>
    /// Probes each positional path in turn. With no paths it prints nothing and still returns 0.
    /// </summary>
    private static async Task<int> InfoAsync(FFmpeg ff, Args a, CancellationToken ct)
    {
        foreach (var file in a.Positional)
        {
            var info = await MediaInfo.ProbeAsync(ff, file, ct);
            Console.WriteLine(info.Details());
        }
        return 0;
    }

    private static async Task<int> DetectAsync(FFmpeg ff, CancellationToken ct)
    {
        var found = await ff.DetectHardwareAsync(ct);
        if (found.Count == 0)
            Console.WriteLine("No working hardware encoder — exports use the CPU.");
        foreach (var (hw, codecs) in found)
            Console.WriteLine($"{FFmpeg.HwName(hw)}: {string.Join(", ", codecs)}   (--hw {hw.ToString().ToLowerInvariant()})");
        return 0;
    }

    /// <summary>
    /// Builds clips in the order the files were given. A missing file is reported as an argument
    /// error (exit 2), and probing uses the absolute path, so relative paths are resolved against
    /// the current directory.
    /// </summary>
    private static async Task<List<Clip>> ClipsFromFilesAsync(FFmpeg ff, IEnumerable<string> files, CancellationToken ct)
    {
        var clips = new List<Clip>();
        foreach (var p in files)
        {
            if (!File.Exists(p))
                throw new ArgumentException("File not found: " + p);
            var info = await MediaInfo.ProbeAsync(ff, Path.GetFullPath(p), ct);
            clips.Add(Clip.FromMedia(info));
        }
        return clips;
    }

    private static async Task<int> NewAsync(FFmpeg ff, Args a, CancellationToken ct)
    {
        var output = a.Get("-o", "--out") ?? throw new ArgumentException("-o project.lcproj is required");
        var p = new Project
        {
            Clips = await ClipsFromFilesAsync(ff, a.Positional, ct),
        };
        if (p.Clips.Count == 0)
            throw new ArgumentException("Give at least one video");
        // Path.ChangeExtension with null removes the extension. For example "-o trip.lcproj" in
        // /home/u gives "/home/u/trip (edited).mp4".
        p.Export.OutputPath = Path.ChangeExtension(Path.GetFullPath(output), null) + " (edited).mp4";
        // Because Command is "new", ApplyExportOptions skips -o here, and the project-file name
        // does not overwrite the output path set above.
        ApplyExportOptions(p, a);
        // Saved to the path as given on the command line, so a relative path is relative to the
        // current directory.
        p.Save(output);
        Console.WriteLine($"Project saved: {output} ({p.Clips.Count} clips, {Format.Duration(TimeSpan.FromSeconds(p.Duration))})");
        return 0;
    }

    private static Project LoadProject(Args a)
    {
        // The first positional argument is the project path. Checking that it exists first turns a
        // missing file into exit code 2 instead of an IO error.
        var file = a.Positional.FirstOrDefault() ?? throw new ArgumentException("Give a project file (.lcproj)");
        if (!File.Exists(file))
            throw new ArgumentException("Project not found: " + file);
        var p = Project.Load(file);
        ApplyExportOptions(p, a);
        return p;
    }

    /// <summary>
    /// Only options that were actually given overwrite the project's export settings, so values
    /// loaded from a project file stay unless overridden. -o also sets the format from its
    /// extension, and any extension not listed gives Mp4. For example "clip.MKV" gives Mkv.
    /// </summary>
    private static void ApplyExportOptions(Project p, Args a)
    {
        var x = p.Export;
        if (a.Get("-o", "--out") is { } outFile && !a.Command.Equals("new"))
        {
            x.OutputPath = Path.GetFullPath(outFile);
            x.Format = Path.GetExtension(outFile).ToLowerInvariant() switch
            {
                ".mkv" => OutputFormat.Mkv,
                ".mov" => OutputFormat.Mov,
                ".mp3" => OutputFormat.Mp3,
                ".m4a" => OutputFormat.M4a,
                ".wav" => OutputFormat.Wav,
                _ => OutputFormat.Mp4,
            };
        }
        if (a.Get("--hw") is { } hw) x.HwAccel = Enum<HwAccel>(hw);
        if (a.Get("--codec") is { } codec)
            x.VideoCodec = codec.ToLowerInvariant() is "h265" or "hevc" or "x265" ? VideoCodec.Hevc : VideoCodec.H264;
        if (a.Get("-q", "--quality") is { } q) x.Quality = Enum<Quality>(q);
        if (a.Get("--speed") is { } speed) x.Speed = Enum<EncoderSpeed>(speed);
        if (a.Get("--res") is { } res) x.Resolution = int.Parse(res, CultureInfo.InvariantCulture);
        if (a.Has("--keep-temp")) x.KeepTempFiles = true;
        // --exact replaces the default keyframe-based lossless path with a full re-encode.
        if (a.Has("--exact")) x.Mode = ExportMode.ReEncode;
        if (a.Get("--segment-minutes") is { } seg) x.SegmentMinutes = int.Parse(seg, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Case-insensitive parse of an option value. On failure the message lists the allowed names in
    /// lowercase.
    /// </summary>
    private static T Enum<T>(string s) where T : struct, Enum
    {
        if (!System.Enum.TryParse<T>(s, ignoreCase: true, out var v))
            throw new ArgumentException($"Invalid value '{s}' (one of: {string.Join(", ", System.Enum.GetNames<T>()).ToLowerInvariant()})");
        return v;
    }

    private static async Task<int> PlanAsync(FFmpeg ff, Args a, CancellationToken ct)
    {
        var p = LoadProject(a);
        // The hardware encoder is resolved before planning because the planned ffmpeg arguments
        // depend on which encoder is actually usable.
        var hw = await ff.ResolveHardwareAsync(p.Export.HwAccel, p.Export.VideoCodec, ct);
        var plan = await RenderPlanner.PlanAsync(p, ff, hw, ct);
        Console.WriteLine(plan.Summary());
        Console.WriteLine("Output:   " + plan.OutputPath);
        Console.WriteLine("Work dir: " + plan.WorkDir);
        Console.WriteLine($"Disk:     ~{Format.Size(plan.EstimatedTempBytes)} temporary, ~{Format.Size(plan.EstimatedOutputBytes)} result");
        foreach (var w in plan.Warnings.Distinct())
            Console.WriteLine("Note: " + w);
        // The final step is printed after the segments. Indexes are shown 1-based.
        foreach (var s in plan.Segments.Append(plan.Final))
        {
            Console.WriteLine();
            Console.WriteLine($"[{s.Index + 1}] {s.Description}  ({s.Frames} frames, {s.Samples} samples, key {s.Key})");
            Console.WriteLine("    " + FFmpeg.CommandLine(ff.FFmpegPath, s.Args));
        }
        return 0;
    }

    private static async Task<int> RenderProjectAsync(FFmpeg ff, Args a, CancellationToken ct)
        => await RenderAsync(ff, LoadProject(a), a, ct);

    private static async Task<int> RenderAsync(FFmpeg ff, Project p, Args a, CancellationToken ct)
    {
        // --fresh and --screen-on are read here, not in ApplyExportOptions, because they control
        // this run rather than the saved project.
        var renderer = new Renderer(ff) { Fresh = a.Has("--fresh"), KeepScreenOn = a.Has("--screen-on") };
        // The render is started without awaiting it, so the loop below can poll renderer.Job while
        // it runs.
        var task = renderer.RunAsync(p, ct);
        bool tty = !Console.IsOutputRedirected;
        string last = "";
        while (!task.IsCompleted)
        {
            // Wakes up when the render finishes or after one second, whichever comes first. The
            // progress line is therefore refreshed about once a second.
            await Task.WhenAny(task, Task.Delay(1000));
            var j = renderer.Job;
            // The remaining time is added only when an ETA exists and is positive.
            string line = $"{Format.Percent(j.Fraction),6}  {j.Phase}" + (j.Eta is { } eta && eta > TimeSpan.Zero ? "  · " + Format.Eta(eta) + " left" : "");
            // On a terminal the line is overwritten in place, padded to 100 characters to clear
            // older text. When output is redirected, a line is written only if it changed and the
            // clock is on a ten-second mark, which keeps log files short.
            if (tty)
                Console.Write($"\r{line,-100}");
            else if (line != last && (DateTime.Now.Second % 10) == 0)
                Console.WriteLine(line);
            last = line;
        }
        try
        {
            // Awaiting the finished task here passes on its exception. Cancellation gives 130, and
            // any other exception goes on to Main's handlers.
            await task;
        }
        catch (OperationCanceledException)
        {
            if (tty)
                Console.WriteLine();
            return 130;
        }
        if (tty)
            Console.WriteLine();
        var job = renderer.Job;
        foreach (var w in job.Warnings.Distinct())
            Console.WriteLine("Note: " + w);
        // Failure is read from the job status, not from an exception, and the log path is printed
        // so the user can inspect it.
        if (job.Status != RenderStatus.Done)
        {
            Console.Error.WriteLine("Export failed: " + job.Error);
            Console.Error.WriteLine("Log: " + Log.CurrentFile);
            return 1;
        }
        // Started and Finished are expected to be set once the status is Done.
        Console.WriteLine($"Done: {job.OutputPath} ({Format.Size(job.OutputSize)}, {Format.Eta(job.Finished!.Value - job.Started!.Value)})"
            + (job.ReusedPieces > 0 ? $" — {job.ReusedPieces} pieces re-used" : ""));
        // The power action runs only after a successful export.
        if (a.Get("--when-done") is { } when)
            PowerActions.Run(Enum<WhenDone>(when));
        return 0;
    }

    // ----- cut / join -----

    private static async Task<int> CutAsync(FFmpeg ff, Args a, CancellationToken ct)
    {
        var src = a.Positional.FirstOrDefault() ?? throw new ArgumentException("Give a video");
        // Uses the same existence check and probing as the other commands and takes the single
        // resulting clip.
        var clip = (await ClipsFromFilesAsync(ff, [src], ct))[0];
        if (a.Get("--from") is { } from)
            clip.In = ParseTime(from);
        if (a.Get("--to") is { } to)
            clip.Out = Math.Min(ParseTime(to), clip.SourceDuration);
        if (clip.Out <= clip.In)
            throw new ArgumentException("--to must be after --from");

        var p = new Project { Clips = [clip] };
        string ext = Path.GetExtension(src).ToLowerInvariant() == ".mkv" ? ".mkv" : ".mp4";
        // The output is written next to the source and named after the time range. Colons are
        // replaced by dots because Windows does not allow them in file names.
        p.Export.OutputPath = Path.Join(Path.GetDirectoryName(Path.GetFullPath(src)),
            $"{Path.GetFileNameWithoutExtension(src)} ({Format.Duration(TimeSpan.FromSeconds(clip.In)).Replace(':', '.')}-{Format.Duration(TimeSpan.FromSeconds(clip.Out)).Replace(':', '.')}){ext}");
        p.Export.Format = ext == ".mkv" ? OutputFormat.Mkv : OutputFormat.Mp4;
        // Applied after the default name and format, so -o and the other options can override
        // them.
        ApplyExportOptions(p, a);
        // In Auto mode the user is told why the lossless path can't be used before the render
        // starts.
        if (p.Export.Mode == ExportMode.Auto && RenderPlanner.WhyNotLossless(p) is { } why)
            Console.WriteLine("Re-encoding: " + why);
        return await RenderAsync(ff, p, a, ct);
    }

    private static async Task<int> JoinAsync(FFmpeg ff, Args a, CancellationToken ct)
    {
        if (a.Positional.Count < 2)
            throw new ArgumentException("Give at least two videos");
        var p = new Project
        {
            Clips = await ClipsFromFilesAsync(ff, a.Positional, ct),
        };
        // Set raw here, but ApplyExportOptions below replaces it with the full path and takes the
        // format from its extension.
        p.Export.OutputPath = a.Get("-o", "--out") ?? throw new ArgumentException("-o out.mp4 is required");
        if (a.Get("--transition") is { } tr)
        {
            var kind = Enum<TransitionKind>(tr);
            var dur = a.Get("--duration") is { } d ? double.Parse(d, CultureInfo.InvariantCulture) : 1;
            // Every clip except the last gets the transition to the next one. For example, three
            // clips get two crossfades, each 1 second long unless --duration is given.
            foreach (var c in p.Clips.Take(p.Clips.Count - 1))
                c.TransitionToNext = new Transition { Kind = kind, Duration = dur };
        }
        ApplyExportOptions(p, a);
        if (p.Export.Mode == ExportMode.Auto && RenderPlanner.WhyNotLossless(p) is { } why)
            Console.WriteLine("Re-encoding: " + why);
        return await RenderAsync(ff, p, a, ct);
    }

    // ----- frame -----

    private static async Task<int> FrameAsync(FFmpeg ff, Args a, CancellationToken ct)
    {
        var p = LoadProject(a);
        // --clip is 1-based on the command line and converted to a 0-based index here. It defaults
        // to the first clip, time 0 and frame.png.
        int clip = int.Parse(a.Get("--clip") ?? "1", CultureInfo.InvariantCulture) - 1;
        double time = ParseTime(a.Get("--time") ?? "0");
        var outFile = a.Get("-o", "--out") ?? "frame.png";
        if (clip < 0 || clip >= p.Clips.Count)
            throw new ArgumentException("--clip out of range");
        await new Preview(ff).SaveSnapshotAsync(p, clip, time, outFile, ct);
        Console.WriteLine("Saved " + outFile);
        return 0;
    }

    // ----- pending -----

    private static int Pending()
    {
        var entries = PendingRenders.List();
        if (entries.Count == 0)
        {
            Console.WriteLine("No unfinished exports.");
            return 0;
        }
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // The numbers printed here, starting at 1, are the ones resume and discard accept.
            Console.WriteLine($"{i + 1}. {e.OutputPath}  ({e.DonePieces} pieces done, {e.Updated:g}){(e.LastError.Length > 0 ? " — " + e.LastError : "")}");
        }
        return 0;
    }

    private static async Task<int> ResumeAsync(FFmpeg ff, Args a, CancellationToken ct)
    {
        var entries = PendingRenders.List();
        if (entries.Count == 0)
        {
            Console.WriteLine("No unfinished exports.");
            return 0;
        }
        var pick = a.Positional.FirstOrDefault() ?? "1";
        // "all" selects every entry, and a number selects one entry counting from 1. With no
        // argument the first entry is resumed.
        var selected = pick == "all" ? entries : [entries[int.Parse(pick, CultureInfo.InvariantCulture) - 1]];
        int rc = 0;
        foreach (var e in selected)
        {
            Console.WriteLine("Resuming " + e.OutputPath);
            // The project is reloaded from the copy kept in the export's work directory. Export
            // options from this command line are not applied to it.
            var project = Project.Load(Path.Join(e.WorkDir, RenderManifest.ProjectFileName));
            int code = await RenderAsync(ff, project, a, ct);
            if (code != 0)
                rc = code;
        }
        return rc;
    }

    private static int Discard(Args a)
    {
        var entries = PendingRenders.List();
        // Unlike resume, discard needs an explicit choice, so temporary files are never deleted by
        // default.
        var pick = a.Positional.FirstOrDefault() ?? throw new ArgumentException("Give a number or 'all'");
        var selected = pick == "all" ? entries : [entries[int.Parse(pick, CultureInfo.InvariantCulture) - 1]];
        foreach (var e in selected)
        {
            PendingRenders.Discard(e.WorkDir);
            Console.WriteLine("Discarded " + e.OutputPath);
        }
        return 0;
    }

    /// <summary>Seconds, m:s or h:m:s with an optional '.' or ',' fraction, as TimeText reads them.</summary>
    public static double ParseTime(string s) =>
        TimeText.Parse(s) ?? throw new ArgumentException("Invalid time: " + s.Trim());

    /// <summary>
    /// Splits the arguments after the command word into options and positional values. An option
    /// takes the next argument as its value unless it is a known flag or the last argument. If an
    /// option is repeated, the last value wins.
    /// </summary>
    private sealed class Args
    {
        public string Command { get; }
        public List<string> Positional { get; } = [];
        private readonly Dictionary<string, string?> _opts = [];
        /// <summary>
        /// Flags never take a value, so in "--fresh a.lcproj" the path stays positional.
        /// </summary>
        private static readonly HashSet<string> Flags = ["--fresh", "--keep-temp", "--exact", "--screen-on"];

        public Args(string[] args)
        {
            // Read from the process command line rather than the constructor's array: element 0
            // there is the program, so element 1 is the command word.
            Command = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault()?.ToLowerInvariant() ?? "";
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                // Arguments that parse as numbers, such as "-5", and a lone "-" stay positional
                // instead of being taken as options.
                if (arg.StartsWith('-') && arg.Length > 1 && !double.TryParse(arg, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    if (Flags.Contains(arg) || i + 1 >= args.Length)
                        _opts[arg] = null;
                    else
                        _opts[arg] = args[++i];
                }
                else
                {
                    Positional.Add(arg);
                }
            }
        }

        /// <summary>
        /// True even when the option had no value, for example a trailing "--log".
        /// </summary>
        public bool Has(string name) => _opts.ContainsKey(name);
        /// <summary>
        /// Tries the names in order and returns the first one that has a value. For example,
        /// Get("-o", "--out") finds a value given as either spelling.
        /// </summary>
        public string? Get(params string[] names) => names.Select(n => _opts.GetValueOrDefault(n)).FirstOrDefault(v => v is not null);
    }
}
