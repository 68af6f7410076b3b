/*
 * Streams a response body into a temporary file and returns it rewound to the start. The caller
 * owns the stream, and disposing it deletes the file.
 */
using System.Net.Http;
using System.IO;

namespace CyteVan;

static class FloorDownload
{
    internal static async Task<FileStream> OpenAsync(HttpClient client, Uri url,
        CancellationToken token)
    {
        // Completing at the headers lets the body stream to disk instead of being buffered in
        // memory.
        using var response = await client.GetAsync(url,
            HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.None, 80 * 1024, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
        try
        {
            await response.Content.CopyToAsync(file, token);
            file.Position = 0;
            return file;
        }
        catch
        {
            // On failure or cancellation, disposing the stream deletes the partial file.
            file.Dispose();
            throw;
        }
    }
}
