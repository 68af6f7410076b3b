/*
 * Holds logo overlay settings together with the logo image bytes, and places the logo inside a
 * rendered image. LogoSettings checks its own ranges and works out the overlay rectangle.
 * LogoSnapshot pairs the settings with the image, checks the bytes against a size limit, the
 * expected image type and the stored SHA-256 hash, and loads or saves both in one folder. FromPng
 * and LoadFolder validate the snapshots they build from data, and SaveFolder validates before it
 * writes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace CyteVan;
public sealed record LogoSettings(bool Enabled=false,string?File=null,string?Sha256=null,string Corner="br",double WidthPercent=14,double MarginPercent=2,double Opacity=1){
 /// <summary>
 /// The corner must be one of four accepted values. Width must be 5–30 percent, margin 0–10 percent
 /// and opacity 0.2–1, all finite. A file name needs a hash, and both must match their patterns. An
 /// enabled logo needs a file.
 /// </summary>
 public void Validate(){if(!(Corner==akx.bhk.Nv()||Corner==akx.bhk.NW()||Corner==akx.bhk.Nw()||Corner==akx.bhk.NX())||!RuntimeCompatibility.IsFinite(WidthPercent)||WidthPercent<5||WidthPercent>30||!RuntimeCompatibility.IsFinite(MarginPercent)||MarginPercent<0||MarginPercent>10||!RuntimeCompatibility.IsFinite(Opacity)||Opacity<.2||Opacity>1)throw new ArgumentException(akx.bhk.Nx());if(File!=null)if(!Regex.IsMatch(File,akx.bhk.NY())||Sha256==null||!Regex.IsMatch(Sha256,akx.bhk.gq()))throw new IOException(akx.bhk.Ny());if(Enabled&&File==null)throw new ArgumentException(akx.bhk.NZ());}
 /// <summary>
 /// The margin comes from the shorter side, the width from the image width, and the height from the
 /// logo's aspect ratio. The height is capped at a quarter of the image height by shrinking both
 /// sides. For example, a 1000x800 image with a 100x400 logo gives m=16, w=140 and h=560, which is
 /// capped to w=50 and h=200.
 /// </summary>
 public(double X,double Y,double Width,double Height) Layout(int width,int height,int logoWidth,int logoHeight){Validate();if(Math.Min(Math.Min(width,height),Math.Min(logoWidth,logoHeight))<=0)throw new ArgumentException(akx.bhk.Nz());var m=Math.Min(width,height)*MarginPercent/100;var w=width*WidthPercent/100;var h=w*logoHeight/logoWidth;if(h>height*.25){w*=height*.25/h;h=height*.25;}return(Corner.EndsWith(akx.bhk.nA())?width-m-w:m,Corner.StartsWith(akx.bhk.na())?height-m-h:m,w,h);}
}
public sealed record LogoSnapshot(LogoSettings Settings,byte[]? Image){
 public static LogoSnapshot Empty=>new(new(false,null,null,akx.bhk.Nv()),null);
 /// <summary>The folder inside a session folder that holds the logo the result was saved with.</summary>
 public const string DefaultFolderName="logo";
 /// <summary>
 /// Without a file there must be no image. With a file, the bytes must be present, at most 5 MiB,
 /// of the type whose extension FromPng appends, and hash to the stored value.
 /// </summary>
 public void Validate(){Settings.Validate();if(Settings.File==null){if(Image!=null)throw new IOException(akx.bhk.nF());return;}if(Image==null||Image.Length>5*1024*1024||GeminiSessionStore.ImageExtension(Image)!=akx.bhk.DD()||RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(Image))!=Settings.Sha256)throw new IOException(akx.bhk.nf());}
 public static string ProfileFolder(string root)=>Path.Combine(root,akx.bhk.nG());
 /// <summary>
 /// A missing settings file yields Empty, and JSON null becomes disabled defaults. The image size
 /// is checked before reading, so an oversized file is never loaded.
 /// </summary>
 public static LogoSnapshot LoadFolder(string folder){var p=Path.Combine(folder,akx.bhk.ng());if(!File.Exists(p))return Empty;var s=JsonSerializer.Deserialize<LogoSettings>(File.ReadAllText(p));s??=new(false,null,null,akx.bhk.Nv());s.Validate();byte[]? img=null;if(s.File!=null){var image=Path.Combine(folder,s.File);if(new FileInfo(image).Length>5*1024*1024)throw new IOException(akx.bhk.nH());img=File.ReadAllBytes(image);}var r=new LogoSnapshot(s,img);r.Validate();return r;}
 /// <summary>
 /// The image is written before the settings. The settings then replace the old file through a
 /// temporary file, so they are updated only after their image exists.
 /// </summary>
 public void SaveFolder(string folder){Validate();Directory.CreateDirectory(folder);if(Settings.File!=null)File.WriteAllBytes(Path.Combine(folder,Settings.File),Image!);var path=Path.Combine(folder,akx.bhk.ng());var tmp=path+akx.bhk.ax();File.WriteAllText(tmp,JsonSerializer.Serialize(Settings));RuntimeCompatibility.ReplaceFile(tmp,path);}
 /// <summary>
 /// A fresh GUID-based name and the computed hash are stored, then Validate rejects bad ranges,
 /// oversized images or the wrong image type.
 /// </summary>
 public static LogoSnapshot FromPng(byte[] image,LogoSettings settings){var r=new LogoSnapshot(settings with{File=Guid.NewGuid().ToString(akx.bhk.aX())+akx.bhk.DD(),Sha256=RuntimeCompatibility.Hex(RuntimeCompatibility.Sha256(image))},image);r.Validate();return r;}
}
