/*
 * Attached properties that load an Image's picture in the background from a local path or a secure
 * web address. Web images are cached on disk under a hashed file name for three days. Any failure
 * shows the bundled emblem instead. OnSourceChanged resolves the file, throws the result away if
 * the image's Source has changed in the meantime, and decodes it at a reduced width through Load.
 * GetCachedFileAsync shares one download task per URL.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BraviVio.Core.Logging;
using BraviVio.Core.Util;

namespace BraviVio.App.Controls;

/// <summary>
/// Lädt Bilder asynchron und liefert für die Hauptansicht die ~300-px-Vorschau statt der
/// vollen Auflösung (Speichernutzung und Ruckler beim Scrollen). Fallback ist das mitgelieferte Emblem.
/// </summary>
public static class RemoteImage
{
  /// <summary>
  /// One task per URL for the life of the process, so concurrent requests for the same image share
  /// a single download; only entries whose download throws are removed, which allows a retry.
  /// </summary>
  private static readonly ConcurrentDictionary<string,Task<string?>> Downloads=new();
  private static ImageSource? _fallback;

  public static readonly DependencyProperty SourceProperty=DependencyProperty.RegisterAttached(
    "Source",typeof(string),typeof(RemoteImage),new PropertyMetadata(null,OnSourceChanged));
  public static readonly DependencyProperty DecodeWidthProperty=DependencyProperty.RegisterAttached(
    "DecodeWidth",typeof(int),typeof(RemoteImage),new PropertyMetadata(300));

  public static string? GetSource(DependencyObject o)=>(string?)o.GetValue(SourceProperty);
  public static void SetSource(DependencyObject o,string? v)=>o.SetValue(SourceProperty,v);
  public static int GetDecodeWidth(DependencyObject o)=>(int)o.GetValue(DecodeWidthProperty);
  public static void SetDecodeWidth(DependencyObject o,int v)=>o.SetValue(DecodeWidthProperty,v);
  public static ImageSource Fallback=>_fallback??=(ImageSource)Application.Current.FindResource("Image.Emblem");

  /// <summary>
  /// All failures are caught inside, because exceptions from an async void handler would not reach
  /// the caller.
  /// </summary>
  private static async void OnSourceChanged(DependencyObject d,DependencyPropertyChangedEventArgs e)
  {
    if(d is not Image img) return;
    var url=e.NewValue as string;
    if(string.IsNullOrWhiteSpace(url)){img.Source=Fallback;return;}
    try
    {
      // An existing local path is used directly and never enters the download cache.
      string? file=File.Exists(url)?url:await GetCachedFileAsync(url);
      // Die ItemsControl recycelt Container – währenddessen veraltete Bilder verwerfen.
      if(GetSource(img)!=url)return;
      img.Source=file is null?Fallback:Load(file,GetDecodeWidth(img))??Fallback;
    }
    catch(Exception ex){Log.Debug($"Bild konnte nicht geladen werden ({url}): {ex.Message}");img.Source=Fallback;}
  }

  /// <summary>
  /// OnLoad reads the whole file during EndInit, so the file handle is not held afterwards.
  /// DecodePixelWidth decodes only at the requested width, and Freeze makes the bitmap usable from
  /// any thread. Returns null when the file cannot be read.
  /// </summary>
  public static ImageSource? Load(string file,int decodeWidth)
  {
    try
    {
      var bi=new BitmapImage();
      bi.BeginInit();
      bi.CacheOption=BitmapCacheOption.OnLoad;
      bi.CreateOptions=BitmapCreateOptions.IgnoreColorProfile;
      bi.DecodePixelWidth=decodeWidth;
      bi.UriSource=new Uri(file);
      bi.EndInit();
      bi.Freeze();
      return bi;
    }catch(Exception ex){Log.Debug($"Bilddatei unlesbar ({file}): {ex.Message}");return null;}
  }

  #region Hilfs- und Diensteigenschaften
  private static Task<string?> GetCachedFileAsync(string url)=>Downloads.GetOrAdd(url,async u=>
  {
    // Nur sichere Adressen: sonst gar nicht erst laden.
    if(!Http.IsSecure(u))return null;
    // Dateiname aus Hash der URL (eindeutig, ohne URL-Sonderzeichen)
    string ext=Path.GetExtension(new Uri(u).AbsolutePath);
    // The extension includes the dot, so anything over five characters, or no extension at all, is
    // stored as .img.
    if(ext.Length>5||ext.Length==0)ext=".img";
    // Keeps the first 24 hex characters of the SHA-1 hash, which is 96 bits.
    string hash=Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(u)))[..24];
    string file=Path.Combine(AppPaths.ImageCache,hash+ext);
    // A cached file newer than three days is used without any network request.
    if(File.Exists(file)&&File.GetLastWriteTimeUtc(file)>DateTime.UtcNow.AddDays(-3))return file;
    try
    {
      var data=await Http.Client.GetByteArrayAsync(u);
      // Größenlimit: nichts aus der Antwort unbesehen schreiben oder laden
      if(data.Length is<100 or>8_000_000)return File.Exists(file)?file:null;
      await File.WriteAllBytesAsync(file,data);
      return file;
    }
    catch(Exception ex)
    {
      Log.Debug($"Bild-Download fehlgeschlagen ({u}): {ex.Message}");
      // Removing the entry lets the next request for this URL try the download again.
      Downloads.TryRemove(u,out _);
      return File.Exists(file)?file:null;
    }
  });
  #endregion
}
