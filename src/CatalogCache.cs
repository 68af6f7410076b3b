/*
 * Returns a catalog page from a per-URL disk copy if it is under thirty days old, and otherwise
 * downloads it and saves it. If the request fails, it returns the saved copy of any age.
 */
using System;
using System.IO;
namespace CyteVan;
internal static class CatalogCache
{
    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Jalnelia","RenderIA","catalog"); public static async System.Threading.Tasks.Task<string>GetPageAsync(System.Net.Http.HttpClient http,string url,System.Threading.CancellationToken token)
    {
        // The file name is the lowercased hex of RuntimeCompatibility.Sha256 over the URL's UTF-8
        // bytes.
        var file = Path.Combine(Folder,RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(System.Text.Encoding.UTF8.GetBytes(url))).ToLowerInvariant()+".htm");
        try{ if(File.Exists(file)&&DateTime.UtcNow-File.GetLastWriteTimeUtc(file)<TimeSpan.FromDays(30))return File.ReadAllText(file); }catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException){ }
        // Saving goes through a uniquely named temp file, and save errors are ignored so the
        // download is still returned; cancellation and other failures propagate.
        try{ var html=await http.GetStringAsync(url,token);try{Directory.CreateDirectory(Folder);string temp=file+".tmp."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(temp,html);RuntimeCompatibility.ReplaceFile(temp,file);}catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException){ } return html; }catch(System.Net.Http.HttpRequestException) when(File.Exists(file)){ return File.ReadAllText(file); }
    }
}
