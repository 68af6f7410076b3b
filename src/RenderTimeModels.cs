/*
 * TimeEstimate formats a range in seconds for display before and during a wait. TimingProfile
 * derives a key and a default range per operation, keeps up to nine recent durations per key in a
 * small text file, and turns them into a range. Estimate reads those samples and Record adds one
 * after an operation finishes. OriginalCapture accepts an image only if it matches its SHA-256 and
 * image type, and archives it under the project folder by hash.
 */
using System.Text.Json;

namespace CyteVan;

internal sealed record TimeEstimate(int Low, int High, int Samples)
{
    /// <summary>
    /// From 60 seconds up, the value is split into minutes and seconds: 125 gives "2", a minute
    /// separator, "5" and a seconds suffix. 120 gives "2" with a minutes-only suffix, and 45 gives
    /// "45" with the seconds suffix.
    /// </summary>
    internal static string Duration(int seconds) =>
        seconds >= 60
            ? seconds % 60 == 0
                ? $"{seconds / 60}{akx.bhk.lH()}"
                : $"{seconds / 60}{akx.bhk.lG()}{seconds % 60}{akx.bhk.lg()}"
            : $"{seconds}{akx.bhk.lg()}";
    /// <summary>
    /// The prefix differs when Samples is zero, which marks the default range rather than a
    /// measured one.
    /// </summary>
    internal string Preview => (Samples == 0 ? akx.bhk.lI() : akx.bhk.lh()) + akx.bhk.BZ() + Duration(Low) + akx.bhk.li() + Duration(High);
    internal string During(TimeSpan elapsed)
    {
        var total = (int)elapsed.TotalSeconds;
        // There are three states. At or past High the overrun text is shown; between Low and High
        // the time left to High is shown (Low 20, High 60, 30 s elapsed gives 30 s); before Low
        // the remaining range is shown.
        var status = total >= High ? akx.bhk.lK() : total >= Low ? akx.bhk.lj() + Duration(High - total) : akx.bhk.lJ() + Duration(Low - total) + akx.bhk.li() + Duration(High - total);
        return Duration(total) + akx.bhk.lk() + status;
    }
}

internal sealed record TimingProfile(string Key, int InitialLow, int InitialHigh)
{
    /// <summary>
    /// Depth selects 15–50 or 45–150 for two values, and 25–90 for any other value.
    /// </summary>
    internal static TimingProfile ForAnalysis(string depth) => new(
        akx.bhk.lN() + depth,
        depth == akx.bhk.ln() ? 15 : depth == akx.bhk.lO() ? 45 : 25,
        depth == akx.bhk.ln() ? 50 : depth == akx.bhk.lO() ? 150 : 90);
    /// <summary>
    /// Size sets a multiplier of 1 to 3, and the model text sets a baseline of 45 or 25. For
    /// baseline 45 and multiplier 3, low = 45 + 20 = 65 and high = 135 + 70 = 205. The key includes
    /// model and size, so each combination keeps its own samples.
    /// </summary>
    internal static TimingProfile ForImage(string model, string size)
    {
        var multiplier = size == akx.bhk.Jh() ? 3 : size == akx.bhk.JI() ? 2 : 1;
        var pro = model.Contains(akx.bhk.EJ(), StringComparison.OrdinalIgnoreCase);
        var baseline = pro ? 45 : 25;
        return new(akx.bhk.lo() + model + akx.bhk.fx() + size, baseline + 10 * (multiplier - 1),
            3 * baseline + 35 * (multiplier - 1));
    }
    string FileName(string root) => Path.Combine(root, akx.bhk.aU(), akx.bhk.lP(), Key + akx.bhk.lp());
    int[] Read(string path)
    {
        // Files over 1024 bytes are ignored. Unparsable lines become 0 and are dropped along with
        // values outside 1–600, and only the last nine are kept.
        if (!File.Exists(path) || new FileInfo(path).Length > 1024) return [];
        return File.ReadAllLines(path).Select(s => int.TryParse(s, out var value) ? value : 0)
            .Where(t => t is >= 1 and <= 600).TakeLast(9).ToArray();
    }
    internal TimeEstimate Estimate(string root)
    {
        int[] samples;
        try { samples = Read(FileName(root)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { samples = []; }
        if (samples.Length == 0) return new(InitialLow, InitialHigh, 0);
        Array.Sort(samples);
        // With nine sorted samples the indices are 8/4 = 2 and 27/4 = 6. If samples[2] is 40, low
        // is 30; if samples[6] is 80, high is 108. With one sample both indices are 0. High is
        // always at least low + 2.
        var low = Math.Max(1, (int)Math.Floor(samples[(samples.Length - 1) / 4] * 0.75));
        var high = (int)Math.Ceiling(samples[(3 * (samples.Length - 1) + 3) / 4] * 1.35);
        return new(low, Math.Max(low + 2, high), samples.Length);
    }
    internal void Record(string root, TimeSpan elapsed)
    {
        var path = FileName(root);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The lock file is opened with FileShare.None, so a concurrent Record for the same key
            // fails to open it and its sample is dropped silently by the catch.
            using var _ = new FileStream(path + akx.bhk.lQ(), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            // The duration is rounded up and clamped to 1–600, so it survives Read's filter on the
            // next read.
            var samples = Read(path).Append(RuntimeCompatibility.Clamp((int)Math.Ceiling(elapsed.TotalSeconds), 1, 600)).TakeLast(9);
            var temporary = path + akx.bhk.ax();
            File.WriteAllLines(temporary, samples.Select(t => t.ToString(
                System.Globalization.CultureInfo.InvariantCulture)));
            RuntimeCompatibility.ReplaceFile(temporary, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

internal sealed record OriginalCapture(string Hash, byte[] Image)
{
    /// <summary>
    /// The image must hash to the given value, and ImageExtension must return the same extension
    /// that ArchivePath uses for the file name.
    /// </summary>
    internal static OriginalCapture Verified(string hash, byte[] image) =>
        RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(image)) == hash &&
            GeminiSessionStore.ImageExtension(image) == akx.bhk.DD()
            ? new(hash, image)
            : throw new IOException(akx.bhk.lS());
    static string ArchivePath(string root, string project, string hash)
    {
        // The hash must be exactly 64 hex characters, the length of a hex SHA-256, so it can only
        // form a plain file name.
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
            throw new IOException(akx.bhk.ls());
        return Path.Combine(GeminiProjectStore.Folder(root, project), akx.bhk.lT(), hash + akx.bhk.DD());
    }
    internal static OriginalCapture Load(string root, string project, string hash) =>
        Verified(hash, File.ReadAllBytes(ArchivePath(root, project, hash)));
    internal void Archive(string root, string project)
    {
        var path = ArchivePath(root, project, Hash);
        // An existing archive is never overwritten; it is loaded instead, so a file with
        // mismatched contents throws.
        if (File.Exists(path)) { Load(root, project, Hash); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + akx.bhk.aw() + Guid.NewGuid().ToString(akx.bhk.aX()) + akx.bhk.ax();
        try
        {
            File.WriteAllBytes(temporary, Image);
            // If another writer creates the file between the check and the move, the move fails
            // and the existing file is verified instead. The finally block removes any leftover
            // temporary file.
            try { File.Move(temporary, path); }
            catch (IOException) when (File.Exists(path)) { Load(root, project, Hash); }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
