/*
 * Small helpers shared across the add-in so call sites do not depend on which runtime APIs the
 * host offers: upper-case hex and SHA-256 of bytes, clamping, finite checks, replacing a file with
 * a finished temporary one in a single move, and a few shared constants.
 */
using System.IO;
using System.Security.Cryptography;

namespace CyteVan;

internal static class RuntimeCompatibility
{
    public const string EmptyString = "";
    public const string JsonMediaType = "application/json";

    // Two upper-case digits per byte; callers that want lower case fold it themselves.
    public static string Hex(byte[] bytes) => Convert.ToHexString(bytes);

    public static byte[] Sha256(byte[] data) => SHA256.HashData(data);

    // Never throws: when max < min the result is min. NaN passes through.
    public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    public static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

    public static bool IsFinite(double value) => double.IsFinite(value);

    // Moves the temporary file over the destination in one rename, so readers see either the old
    // file or the new one. Short retries ride out brief locks (scanners, indexers); when the move
    // finally fails the temporary file is removed and the error is rethrown.
    public static void ReplaceFile(string temporary, string destination)
    {
        try
        {
            for (var attempt = 1; ; attempt++)
                try { File.Move(temporary, destination, true); return; }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException)
                                           && attempt < 5 && File.Exists(temporary)) { Thread.Sleep(50 * attempt); }
        }
        catch
        {
            try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
}
