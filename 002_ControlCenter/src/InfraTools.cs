#region Header

// ****************************************************************************
//
//		Filename: Common/InfraTools.cs	
//
//		Description: Contains functions used ok every screen
//
// ****************************************************************************
#endregion

using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.DirectoryServices;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Media.Imaging;
using System.Windows.Data;
using System.Xml;
using Microsoft.Win32;
using QlClr;
using onlyconnect;
using System.Windows.Threading;

namespace ControlCenter
{

public static class InfraTools
{
  /// <summary>
  /// Holds one dummy FrameworkElement per loaded string assembly, each carrying that assembly's
  /// ResourceDictionary. The list is null until LoadStringsFromAssembly first runs, and
  /// GetStringCore searches it in the order the assemblies were loaded.
  /// </summary>
  private static List<FrameworkElement> _stringDictionaries;
  /// <summary>
  /// Assembly sources that may still hold unloaded strings. Callers set it through StringSources,
  /// and GetString loads them one at a time when a lookup misses.
  /// </summary>
  private static List<PageCache.AssemblySource> _stringSources;

#region Web favicons

  /// <summary>
  /// Downloads the whole page, searches it for a "shortcut icon" link tag and turns the href into
  /// an absolute Uri. It returns null when the request fails, when the page has no such tag, or
  /// when the address cannot be parsed.
  /// </summary>
  private static Uri GetFavIconUrl(Uri uri)
  {
    try
    {
      // Get HTML from web page
      StringBuilder sb = new StringBuilder();
      byte[] buf = new byte[8192];
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
      using HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
      Stream resStream = resp.GetResponseStream();
      String tempString = null;
      int count;
      do
      {
        // Reads in 8 KB chunks until Read returns 0. Each chunk is decoded as ASCII on its own, so
        // only the ASCII characters of the markup, which the tag search relies on, come through
        // intact.
        count = resStream.Read(buf, 0, buf.Length);
        if (count != 0)
        {
          tempString = System.Text.Encoding.ASCII.GetString(buf, 0, count);
          sb.Append(tempString);
        }
      }
      while (count > 0);
      String text = sb.ToString();

      // Get HTML link to fav icon
      Regex pattern = new Regex("<link.*?rel\\s*=\\s*[\"']shortcut icon[\"'].*?href\\s*=\\s*[\"'](?<address>.*?)[\"']", RegexOptions.Compiled|RegexOptions.IgnoreCase);
      // The pattern needs rel to come before href inside the same tag, and it takes the first
      // match only.
      Match match = pattern.Match(text);
      if (match.Success)
      {
        String address = match.Groups["address"].Value;

        // Link provided as fully qualified URL address
        if (address.StartsWith("http://") || address.StartsWith("https://"))
          return new Uri(address);
        else // Link provided as only absolute path            
          return new UriBuilder(uri.Scheme, uri.Host, uri.Port, address).Uri;
      }
    }
    catch (Exception)
    {
    }

    return null;
  }

  public static System.Windows.Media.Imaging.BitmapImage GetFavIcon(String url)
  {
    try
    {
      BitmapImage img = null;

      // Parse fully specified URL
      Uri uri = new Uri(url);

      // Try website root directory, HTML link
      Uri link = GetFavIconUrl(uri);
      if (link != null)
      {
        img = GetImageFromUrl(link, false);
        if (img != null) return img;
      }

      // Try website root directory, website/favicon.ico
      img = GetImageFromUrl(new UriBuilder(uri.Scheme, uri.Host, uri.Port, "favicon.ico").Uri, false);
      // A missing or undecodable /favicon.ico gives null here, so the search moves on to the next
      // candidate.
      if (img != null) return img;

      // Try (website root dir /) domain root dir -> some secure websites don't have their fav icon there
      // for example www.login.yahoo.com
      Uri u2 = null;
      // Goes back to the plain-http home page of the same host only when the original page had no
      // link tag and was either served over https or was not the site root. A plain http root page
      // has already been fetched, so it is not tried again.
      if (link == null && (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) || !uri.AbsolutePath.Equals("/")))
      {
        u2 = new UriBuilder("http", uri.Host).Uri;
        link = GetFavIconUrl(u2);
      }

      // Try domain root -> for example www.login.yahoo.com has fav icon on login.yahoo.com
      string[] hostSplit = uri.Host.Split(new char[] { '.' });
      Uri u3 = null;
      if (link == null && hostSplit.Length > 2)
      {
        // url parts are in the reverse order
        int i = hostSplit.Length - 1;
        string domain = hostSplit[i - 1] + "." + hostSplit[i];
        u3 = new UriBuilder("http", domain).Uri;
        link = GetFavIconUrl(u3);
        if (link == null && !domain.StartsWith("www", StringComparison.OrdinalIgnoreCase))
        {
          // try with www prefix too.
          domain = "www." + domain;
          u3 = new UriBuilder("http", domain).Uri;
          link = GetFavIconUrl(u3);
        }
      }

      // A link found on the host root or the domain root is downloaded only once, here. The direct
      // /favicon.ico check earlier covered the original host only.
      if (link != null)
        img = GetImageFromUrl(link, false);

      // Try Google for site icon -> http://www.google.com/s2/favicons?domain=
      if (img == null && GetPolicy<int>(Constants.Policies.PbDisableGoogle, Constants.Defaults.PbDisableGoogle) == 0)
      {
        // Asks about the most general host that was tried: the shortened domain if there was one,
        // otherwise the original host. A non-zero PbDisableGoogle policy skips this request
        // entirely.
        String google = "http://google.com/s2/favicons?domain=" + (u3 ?? u2 ?? uri).Host;        
        img = GetImageFromUrl(new UriBuilder(google).Uri, true);
      }

      return img;
    }
    catch (Exception)
    {
      return null;
    }
  }

  /// <summary>
  /// GetImageFromUrl compares these with the response ContentType as exact, whole strings. A match
  /// sends the data through System.Drawing.Icon instead of Image.FromStream.
  /// </summary>
  static string[] _iconTypes =
  {
    // Possible content types of fav icon
    "image/vnd.microsoft.icon", "image/ico", "image/icon", "text/ico", "application/ico", "image/x-icon"
  };

  /// <summary>
  /// Downloads the resource and re-encodes it as PNG into a WPF BitmapImage. When
  /// checkForGoogleIcon is set, it returns null if the data matches the generic image that the
  /// favicon service returns, as identified by a policy hash. Any failure along the way gives null.
  /// </summary>
  private static BitmapImage GetImageFromUrl(Uri uri, bool checkForGoogleIcon)
  {
    try
    {
      // Get URL data
      WebRequest req = WebRequest.Create(uri.ToString());
      // ContentLength is -1 when the server sends no length. That skips both the zero-length check
      // and the read cap below.
      using WebResponse resp = req.GetResponse();

      // Validate size
      if (resp.ContentLength == 0) return null;

      // Count bytes received
      Stream resStream = resp.GetResponseStream();

      // Grow the buffer with the data actually received instead of the announced length
      MemoryStream received = new MemoryStream();
      byte[] chunk = new byte[8192];
      while (true)
      {
        int toRead = chunk.Length;
        // With a known length the loop stops once that many bytes have arrived. For example, a
        // 10000-byte response reads 8192 bytes and then 1808. Without a length it reads until the
        // stream ends.
        if (resp.ContentLength > 0)
          toRead = (int)Math.Min((long)chunk.Length, resp.ContentLength - received.Length);
        if (toRead <= 0) break;
        int count = resStream.Read(chunk, 0, toRead);
        if (count == 0) break;
        received.Write(chunk, 0, count);
      }
      // The buffer holds only the bytes actually received, which can be fewer than ContentLength
      // if the stream ends early.
      byte[] buffer = received.ToArray();

      // Clean up; the content type is read first, since a closed response no longer gives it
      string contentType = resp.ContentType;
      resp.Close();

      if (checkForGoogleIcon) // General icons - check default google icon
      {
        // A position-weighted sum: each byte is multiplied by its 1-based index. For bytes {2, 3},
        // the sum is 1*2 + 2*3 = 8.
        ulong chsum = 0;
        for (uint x = 0; x < buffer.Length; x++)
          chsum += (x + 1) * buffer[x];
        // Taking the remainder modulo int.MaxValue keeps the value in the non-negative int range,
        // so the cast below cannot wrap before it is compared with the PbGoogleDefaultIconHash
        // policy.
        chsum = chsum % 0x7FFFFFFF;
        if ((int)chsum == GetPolicy<int>(Constants.Policies.PbGoogleDefaultIconHash, Constants.Defaults.PbGoogleDefaultIconHash))
          return null;
      }

      // Load image from received memory data
      MemoryStream stream = new MemoryStream(buffer);
      System.Drawing.Image orig = null;

      // Special handing for icons that would have distorted quality if converted directly in PNG format
      if (((ICollection<string>)_iconTypes).Contains(contentType))
      {
        System.Drawing.Icon icon;

        // Icon may have multiple scales (16x16, 32x32). We want 32x32 if present.
        try { icon = new System.Drawing.Icon(stream, new System.Drawing.Size(32, 32)); }
        catch (Exception) { stream.Seek(0, SeekOrigin.Begin); icon = new System.Drawing.Icon(stream); }

        // The 32x32 size is requested first. If that constructor throws, the icon is rebuilt with
        // its default size. Both attempts read the same MemoryStream from its start.
        orig = icon.ToBitmap();
        icon.Dispose();
      }
      else orig = System.Drawing.Image.FromStream(stream);

      // Save to PNG in memory stream
      MemoryStream png = new MemoryStream();
      orig.Save(png, System.Drawing.Imaging.ImageFormat.Png);
      orig.Dispose();

      // Load PNG bitmap
      BitmapImage imgSource = new BitmapImage();
      imgSource.BeginInit();

      // Set stream offset to 0, otherwise it leads to error when decoding
      png.Seek(0, SeekOrigin.Begin);
      // The stream is rewound before it is assigned, because Save leaves its position at the end.
      // Decoding from there would find no data.
      imgSource.StreamSource = png;
      imgSource.EndInit();

      return imgSource;
    }
    catch (Exception)
    {
      return null;
    }
  }

#endregion

  /// <summary>
  /// Find a child control of parent type.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="outerDepObj"></param>
  /// <param name="childName"></param>
  /// <returns></returns>
  public static T FindChildControl<T>(DependencyObject outerDepObj, String childName) where T : DependencyObject
  {
    // Depth-first search of the visual tree that returns the first match. A null or empty
    // childName accepts any element of type T. An element of type T whose name does not match is
    // still searched below, because the else branch recurses into it.
    T foundObject = null;
    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(outerDepObj); i++)
    {
      DependencyObject depObj = VisualTreeHelper.GetChild(outerDepObj, i);

      // A non-FrameworkElement of type T can match only when no name is requested, since only
      // FrameworkElement has a Name to compare.
      if (depObj is T && (String.IsNullOrEmpty(childName) ||
        (depObj is FrameworkElement && (depObj as FrameworkElement).Name.Equals(childName))))
        foundObject = depObj as T;
      else if (VisualTreeHelper.GetChildrenCount(depObj) > 0)
        foundObject = FindChildControl<T>(depObj, childName);

      if (foundObject != null) break;
    }
    return foundObject;
  }

  /// <summary>
  /// Find a parent of a given child of a specified type.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  /// <param name="child"></param>
  /// <returns></returns>
  public static T TryFindParent<T>(DependencyObject child) where T : DependencyObject
  {
    // Climbs one level at a time through GetParentObject, so logical, content and visual parents
    // are all followed. It returns null at the root.
    DependencyObject parent = GetParentObject(child);
    if (parent == null) return null;

    T parentOfType = parent as T;
    if (parentOfType != null)
    {
      return parentOfType;
    }
    else
    {
      return TryFindParent<T>(parent);
    }
  }

  /// <summary>
  /// Parent does not work with ContentElement
  /// </summary>
  public static DependencyObject GetParentObject(DependencyObject child)
  {
    // A ContentElement has no visual parent, so VisualTreeHelper cannot be used on it. This branch
    // asks ContentOperations first and then the logical Parent of a FrameworkContentElement.
    if (child == null) return null;

    ContentElement contentElement = child as ContentElement;

    if (contentElement != null)
    {
      DependencyObject parent = ContentOperations.GetParent(contentElement);
      if (parent != null) return parent;

      FrameworkContentElement frameworkContentElement = contentElement as FrameworkContentElement;
      return frameworkContentElement != null ? frameworkContentElement.Parent : null;
    }
    else
    {
      // For visuals the logical Parent is preferred. The visual parent is used when the element
      // has no logical parent, for example inside a template.
      FrameworkElement frameworkElement = child as FrameworkElement;
      if (frameworkElement != null)
      {
        DependencyObject parent = frameworkElement.Parent;
        if (parent != null) return parent;
      }
      return VisualTreeHelper.GetParent(child);
    }
  }

  /// <summary>
  /// Any exception from the biometric framework, including when it is unavailable, makes this
  /// report false.
  /// </summary>
  public static bool IsAreaSensorExtCall
  {
    get
    {
      try
      {
        return QlClr.BioFrame.GetBioFrame().IsAreaSensor;
      }
      catch (Exception)
      {
        return false;
      }
    }
  }

  /// <summary>
  /// Returns true if current user has a token that can be elevated and not already elevated
  /// </summary>
  public static bool IsElevationPossible
  {
    get
    {
      try
      {
        // Only a Limited token, meaning an administrator running with a filtered token, can be
        // elevated. Default, Full, non-Vista systems and any exception all give false.
        if (VistaTools.IsReallyVista())
        {
          TOKEN_ELEVATION_TYPE elevationType = VistaTools.GetElevationType();
          if (elevationType == TOKEN_ELEVATION_TYPE.TokenElevationTypeDefault)
          {
            // You think it's administrator, but it isn't
            return false;
          }
          if (elevationType == TOKEN_ELEVATION_TYPE.TokenElevationTypeFull)
          {
            // You are admin and already elevated. Shield has no use.
            return false;
          }
          if (elevationType == TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited)
          {
            return true;
          }
        }
      }
      catch (Exception)
      {
      }
      return false;
    }
  }

  /// <summary>
  /// Determine if the currerent user is elevated (E_CONSENT user)
  /// </summary>
  public static bool IsElevated
  {
    get
    {
      try
      {
        // Outside the systems VistaTools.IsVista accepts, or when the check throws, this reports
        // false rather than failing.
        if (VistaTools.IsVista())
        {
          return VistaTools.IsElevated();
        }
      }
      catch (Exception)
      {
      }
      return false;
    }
  }

  public static bool IsAdministrator
  {
    get
    {
      // Checks the Administrators role of the current token as it stands. IsPotentialAdministrator
      // counts a Limited token as an administrator without this check.
      WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
      WindowsPrincipal principle = new WindowsPrincipal(currentIdentity);
      return principle.IsInRole(WindowsBuiltInRole.Administrator);
    }
  }

  public static bool IsPotentialAdministrator
  {
    get
    {
      // Unlike IsElevationPossible, this has no try/catch, so exceptions from VistaTools reach the
      // caller. A Full or Limited token counts as an administrator, and a Default token falls back
      // to the real role check.
      if (VistaTools.IsReallyVista())
      {
        TOKEN_ELEVATION_TYPE elevationType = VistaTools.GetElevationType();
        if (elevationType == TOKEN_ELEVATION_TYPE.TokenElevationTypeDefault)
        {
          return IsAdministrator;
        }
        else if (elevationType == TOKEN_ELEVATION_TYPE.TokenElevationTypeFull)
        {
          return true;
        }
        else if (elevationType == TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited)
        {
          return true;
        }
        return false;
      }
      else return IsAdministrator;
    }
  }

  /// <summary>
  /// Load string assembly.
  /// </summary>
  /// <param name="assembly">Assembly with string resources.</param>
  public static void LoadStringsFromAssembly(Assembly assembly)
  {
    // Keep reference on resource dictionary, so the resources are not unloaded

    String strResourcePath = String.Format("/{0};component/Strings/Resources.xaml", assembly.GetName().Name);
    // Builds a relative pack component path inside the given assembly. LoadComponent throws if the
    // assembly has no Strings/Resources.xaml, and the catch below then leaves the list unchanged.
    Uri uri = new Uri(strResourcePath, UriKind.Relative);
    try
    {
      if (_stringDictionaries == null)
        _stringDictionaries = new List<FrameworkElement>();

      // Load string resources into dummy framework element, so they are all visible from every window
      // because we song resource fallback loookup.
      // I know this is evil, but there is no other way.
      // Why window does not inherit application level resourcess is one of biggest limitation of WPF.      
      FrameworkElement fel = new FrameworkElement();
      // The dictionary is held by an element that is never shown, so TryFindResource on it can
      // resolve names. The list keeps it referenced for the life of the process.
      fel.Resources = Application.LoadComponent(uri) as ResourceDictionary;
      // Each call appends one element, and nothing removes duplicates. Loading the same assembly
      // twice adds a second copy, and the earlier one wins in lookups.
      _stringDictionaries.Add(fel);
    }
    catch (Exception)
    {
      // We may not have resource assemblies without strings so just ignore
    }
  }

  /// <summary>
  /// Return localized text from the registry if available, otherwise return default string.
  /// A subkey named by the current locale overrides the values in the root key.
  /// </summary>
  /// <param name="name"></param>
  /// <param name="defaultString"></param>
  public static string GetMuiText(string name, string defaultString)
  {
    RegistryKey rootLocalMachine = Registry.LocalMachine;
    // The four-digit uppercase hex LCID. en-US (1033) gives "0409", and 0x0C0A gives "0C0A".
    // Subkey names are compared with it as exact, case-sensitive strings.
    string hexLCID = Thread.CurrentThread.CurrentUICulture.LCID.ToString("X4");

    string MUI_KEY = Constants.MUI_KEY;

    //Is there an override for this locale in groupp policy?
    using RegistryKey rootMuiKey = rootLocalMachine.OpenSubKey (MUI_KEY);

		// When the MUI key is missing, defaultString is returned unchanged. When it exists, the
		// locale subkey takes precedence and the root key is consulted only if no subkey name
		// matches.
		if (rootMuiKey != null)
		{
			string[] subkeyNames = rootMuiKey.GetSubKeyNames ();

			// If no group policy for this locale try without the subkey as that could
			// have the group policy "translations" in the root of the applications registry entries.

			// Loop through each key comparing to the current system locale.
			for (int i = 0; i < subkeyNames.Length; i++)
			{
				string currentKey = subkeyNames[i];
				// GetValue returns defaultString when the value is absent. The "as string" cast
				// gives null for a value stored as a non-string type such as a DWORD.
				if (currentKey == hexLCID)
					// Found the matching key. Overwrite the default value with any set via group policy.
                    using (RegistryKey localeKey = rootMuiKey.OpenSubKey(currentKey))
                        return localeKey.GetValue(name, defaultString) as string;
			}

			// Check the root level
            return rootMuiKey.GetValue(name, defaultString) as string;
		}
		else
			return defaultString;
  }

  /// <summary>
  /// Looks up textToFind among the element names of the skin's splash.xml. It translates the entry
  /// through lng\splash.xml next to the executable, then lets a registry MUI value override that.
  /// If either file fails to load or the name is not found, it returns defaultText.
  /// </summary>
  private static string GetSplashText(string textToFind, string defaultText)
  {
    try
    {
      XmlDocument xmlDocument = new XmlDocument();
      xmlDocument.Load(Skin.GetSkinPath() + "\\splash.xml");

      XmlDocument xmlDocument2 = new XmlDocument();
      string hexLCID = Thread.CurrentThread.CurrentUICulture.LCID.ToString("X4").ToLower();

      // First check in exe (not skin) path
      string locale_filename = System.Windows.Forms.Application.ExecutablePath;
      // Replaces the executable file name with lng\splash.xml in the same folder. For example,
      // C:\App\cc.exe becomes C:\App\lng\splash.xml.
      if (locale_filename.Contains("\\"))
        locale_filename = locale_filename.Substring(0, (locale_filename.LastIndexOf('\\'))) + "\\lng\\splash.xml";

      // File not existing - throws exception
      xmlDocument2.Load(locale_filename);

      // Each child element of the skin document's first node is a string id. Its name is used both
      // as the translation Id and as the MUI registry value name.
      foreach (XmlNode xmlNode in xmlDocument.FirstChild.ChildNodes)
      {
        try
        {
          // This path uses the lowercase LCID, so translation elements are expected as, for
          // example, L0c0a. When the current locale has no entry, the lookup falls back to L0409.
          XmlNode xmlTranslationNode = (xmlDocument2 != null) ?
            xmlDocument2.SelectSingleNode("translations/L" + hexLCID + "/String[@Id='" + xmlNode.Name + "']") : null;

          // Check if this locale is available.
          if (xmlTranslationNode == null)
          {
            // This locale not available, defaulting to 0409.
            xmlTranslationNode = xmlDocument2.SelectSingleNode("translations/L0409/String[@Id='" + xmlNode.Name + "']");
          }

          string translation = "";
          if (xmlTranslationNode != null)
          {
            // The registry value with the same name overrides the file's translation. Nodes
            // without a translation stay empty and end up as defaultText when matched.
            translation = GetMuiText(xmlNode.Name, xmlTranslationNode.InnerText);
          }

          // Translations are computed for every node visited, but only the node whose name equals
          // textToFind ends the loop.
          if (xmlNode.Name == textToFind)
          {
            if (translation.Length == 0) translation = defaultText;
            return translation;
          }
        }
        catch (Exception exc)
        {
          MessageBox.Show(exc.ToString(), "Splash.xml format error");
          return defaultText;
        }
      }
    }
    catch (Exception)
    {
    }
    return defaultText;
  }

  public static string GetApplicationName()
  {
    // Precedence is the registry APPNAME value first, then the splash.xml "AppName" entry, then
    // the "DefaultCaption" string. The fallbacks are evaluated on every call, so both files and
    // the string lookup run each time.
    return GetMuiText(Constants.APPNAME, GetSplashText("AppName", GetString("DefaultCaption")));
  }

  public static string ApplicationName
  {
    get { return GetApplicationName(); }
  }

  public static List<PageCache.AssemblySource> StringSources
  {
    get { return _stringSources; }
    set { _stringSources = value; }
  }

  public static String GetString(string name)
  {
    // First try to locate the string, because it may change any time
    // when the language of program changes
    // It is also better then requiring control to subscribe to language change event
    // Because most of string are static anyway
    String str = GetStringCore(name);
    // Strings are looked up on each call rather than cached. This lets a language change take
    // effect without notifying the controls that use them.
    if (str != null)
      return str;
    
    // Each unloaded source is loaded in turn and the lookup is retried after each one. It stops at
    // the first assembly that supplies the name, so later sources stay unloaded.
    if (StringSources != null)
    {
      // Check if string is available in unloaded assemblies
      for (int i = 0; i < StringSources.Count; i++)
      {
        PageCache.AssemblySource source = StringSources[i];
        // When every string is missing, the result is a readable "String \"X\" not found" text,
        // never null.
        if (!source.IsLoaded)
        {
          // Force load assembly and check again
          source.LoadStrings();
          String str2 = GetStringCore(name);
          if (str2 != null)
            return str2;
        }
      }
    }

    return String.Format("String \"{0}\" not found", name);
  }

  private static String GetStringCore(string name)
  {
    try
    {
      // Try to check for application-defined strings            
      if (name == "Caption")
            return GetApplicationName();

      // "Caption" is resolved dynamically above. Other names go to the dictionaries in load order,
      // and a name found in several assemblies returns the first one loaded.
      if (_stringDictionaries != null)
      {
        foreach (FrameworkElement el in _stringDictionaries) 
        {
          // A ResourceString entry, or the string it provided when the dictionary was loaded.
          // A resource of another type under the same key is treated as not found.
          object res = el.TryFindResource(name);
          ResourceString res_str = res as ResourceString;
          if (res_str != null)
          return (String)res_str;
          if (res is String)
          return (String)res;
        }
      }
    }
    catch (Exception)
    {
    }

    return null;
  }

  public static T loadResource<T>(String path)
  {
    T ret = default(T);
    StreamResourceInfo info = Application.GetResourceStream(new Uri(path, UriKind.Relative));
    // XAML resources are parsed with XamlReader and cast to T. Image content types give a
    // BitmapImage only when T is ImageSource or Image. Any other T, or any other content type,
    // returns default(T).
    if (info.ContentType == "application/xaml+xml")
    {
      ret = (T)XamlReader.Load(info.Stream);
    }
    // not xaml. we support bitmap for now only
    else if (info.ContentType.IndexOf("image") >= 0)
    {
      BitmapImage bmp = new BitmapImage();
      bmp.BeginInit();
      bmp.StreamSource = info.Stream;
      bmp.EndInit();

      // Image here is the WPF Image control, created with the bitmap as its Source.
      if (typeof(T) == typeof(ImageSource))
        ret = (T)(object)bmp;
      else if (typeof(T) == typeof(Image))
        ret = (T)(object)new Image() { Source = bmp };
    }
    info.Stream.Close();
    info.Stream.Dispose();
    return ret;
  }

  /// <summary>Opens the upgrade web page (the UpgradeWebPage policy, else its default) in the UI language.</summary>
  public static void OpenUpgradePage()
  {
    System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(UnmanagedUtils.InfraGetLangId());
    string url = GetPolicy<string>(Constants.UpgradeWebPage, Constants.UpgradeWebPageDefault);
    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url + string.Format("?lang={0}", System.Globalization.CultureInfo.CreateSpecificCulture(culture.Name).Name)) { UseShellExecute = true });
  }

  public static T GetUserPolicy<T>(String name, T defaultValue)
  {
    // Adds "Admin" or "User" to the policy name according to IsPotentialAdministrator. For
    // example, "Foo" becomes "FooAdmin" for a user who could elevate.
    if (IsPotentialAdministrator)
      return GetPolicy<T>(name + "Admin", defaultValue);
    else
      return GetPolicy<T>(name + "User", defaultValue);
  }

  public static int GetUserPolicy(String name)
  {
    QlClr.Settings cSettings = new QlClr.Settings();
    // Delegates to Settings with the same administrator test used by the generic overload above.
    int policy = cSettings.GetUserPolicy(name, InfraTools.IsPotentialAdministrator);
    return policy;
  }

  /// <summary>
  /// Get local user policy. If there is local user policy with this name, return that, 
  /// otherwise try group or domain policy (that will return default value if they are not found, too).        
  /// </summary>    
  public static T GetLocalPolicy<T>(String name, T defaultValue)
  {
    RegistryKey rk = Registry.CurrentUser;
    RegistryKey key = rk.OpenSubKey (@"Software\Protector Suite QL\1.0\settings");
    if (key != null)
    {
      Object val = key.GetValue(name);
      key.Close();
      // The stored value is unboxed straight to T, so T must match the registry type exactly. A
      // DWORD comes back as int, and a REG_SZ as string.
      if (val != null)
        return (T)val;
    }

    return InfraTools.GetPolicy<T>(name, defaultValue);
  }

  /// <summary>
  /// Set local user policy.
  /// </summary>
  public static void SetLocalPolicy<T>(String name, T value)
  {
    RegistryKey rk = Registry.CurrentUser;
    RegistryKey key = rk.OpenSubKey(@"Software\Protector Suite QL\1.0\settings", RegistryKeyPermissionCheck.ReadWriteSubTree);
    if (key != null)
    {
      // Values are written only when the per-user settings key already exists. The key is never
      // created, so on a system without it the call does nothing.
      key.SetValue(name, value);
      key.Close();
    }
  }

  /// <summary>
  /// Resolves a setting in order: the machine policy key, then the user policy key, then the
  /// machine-wide settings key, then defaultValue. The first non-null value wins and is unboxed
  /// directly to T.
  /// </summary>
  public static T GetPolicy<T>(String name, T defaultValue)
  {
    RegistryKey rk = Registry.LocalMachine;

    // General HKLM registry active Directory policy - used by all domain users
    RegistryKey key = rk.OpenSubKey(@"Software\policies\BRALAZO\fingerprint");
    if (key != null)
    {
      Object val = key.GetValue(name);
      key.Close();
      if (val != null)
        return (T)val;
    }

    // General HKCU registry active Directory policy
    RegistryKey rku = Registry.CurrentUser;
    key = rku.OpenSubKey(@"Software\policies\BRALAZO\fingerprint");
    if (key != null)
    {
      Object val = key.GetValue(name);
      key.Close();
      if (val != null)
        return (T)val;
    }

    // Default user settings - effective only if there are no policy settings available
    key = rk.OpenSubKey(@"Software\Protector Suite QL\1.0\settings");
    if (key != null)
    {
      // Passing defaultValue here means that, once the settings key exists, a missing value
      // returns the default through this branch rather than through the final return.
      Object val = key.GetValue(name, defaultValue, RegistryValueOptions.None);
      key.Close();
      if (val != null)
        return (T)val;
    }

    return defaultValue;
  }

  /// <summary>
  /// Check if name of policy is overriden by policy
  /// </summary>      
  public static bool IsOverridenByPolicy(String name)
  {
    // Checks only the two policy keys, not the settings key. A true result means GetPolicy will
    // return an enforced value that local settings cannot change.
    RegistryKey rk = Registry.LocalMachine;

    // General HKLM registry active Directory policy
    RegistryKey key = rk.OpenSubKey(@"Software\policies\BRALAZO\fingerprint");
    if (key != null)
    {
      Object val = key.GetValue(name);
      key.Close();
      if (val != null)
        return true;
    }

    // General HKCU registry Active directory policy
    RegistryKey rku = Registry.CurrentUser;
    key = rku.OpenSubKey(@"Software\policies\BRALAZO\fingerprint");
    if (key != null)
    {
      Object val = key.GetValue(name);
      key.Close();
      if (val != null)
        return true;
    }

    // Default user settings - effective only if there are no policy settings available
    return false;
  }

  /// <summary>
  /// Walk exception chain and check if any of the exception has requested error code
  /// </summary>    
  public static bool HasCode(Exception e, uint code)
  {
    // Walk exception chain and check all exceptions
    for (Exception e2 = e; e2 != null; e2 = e2.InnerException)
    {
      foreach (System.Collections.DictionaryEntry entry in e2.Data)
      {
        // Value.Equals(code) compares boxed values by type as well. An ERRCODE stored as int never
        // matches a uint code even when the numbers are equal.
        if (entry.Key.Equals("ERRCODE") && entry.Value.Equals(code))
          return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Wraps html in the Windows CF_HTML clipboard format: a header with byte offsets, then the HTML
  /// head, the fragment markers, the content and a closing footer. All offsets are counted in UTF-8
  /// bytes so they match the encoded data.
  /// </summary>
  public static string HtmlClipboardData(string html)
  {
    StringBuilder sb = new StringBuilder();
    Encoding utf8encoding = Encoding.UTF8;

    /* see this page for details on the Windows HTML clipboard format
       * http://msdn.microsoft.com/library/en-us/winui/winui/windowsuserinterface/dataexchange/clipboard/htmlclipboardformat.asp
       * Version: Keyword and values for Version can be 0.9 or 1.0. For Version 1.0, the byte count offsets are fixed at 105. When 
       * writing the HTML Clipboard Format, enter a 9-digit number in this field.
       *    
       * StartHTML
       Each of these items are followed by a (:) colon and a byte count (using as few digits as possible), and CR/LF after each. 

       There are two sets of header keyword pairs. The StartHTML and EndHTML keyword pair mark where the HTML begins and 
       ends within the clipboard data. This information is used in the paste operation to quickly get to the beginning and ending 
       regions of the data being pasted.

       StartFragment
       EndFragment

       A second pair of keywords StartFragment and EndFragment mark where the information text actually starts and ends. 
       CF_HTML format allows applications to copy arbitrary content, that may or may not be fragment of HTML. The 
       first pair of markers help the application expedite and pick up beginning of content - say for display, the second set 
       delineates what was actually copied to the clipboard. */

    String Version = "\r\nVersion: 1.0\r\n" +
                     "StartHTML: {0:000000}\r\n" +
                     "EndHTML: {1:000000}\r\n" +
                     "StartFragment: {2:000000}\r\n" +
                     "EndFragment: {3:000000}\r\n";

    String Header = "\r\n<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">\r\n" +
              "<html>\r\n" +
              "<head>\r\n" +
              "<meta http-equiv=Content-Type content=\"text/html; charset={0}\">\r\n" +
              "</head>\r\n" +
              "<body>\r\n" +
              "<!--StartFragment-->\r\n";

    Header = String.Format(Header, utf8encoding.WebName);

    String Footer = "\r\n<!--EndFragment-->\r\n</body>\r\n</html>\r\n";

    int versionOffset = utf8encoding.GetByteCount(Version);
    // Each of the four {n:000000} placeholders is 10 characters long but is replaced by 6 digits,
    // so the formatted header is 4 * 4 = 16 bytes shorter than the template.
    versionOffset -= 16; // remove offset placeholders.

    int headerByteCount = utf8encoding.GetByteCount(Header);

    int htmlByteCount = utf8encoding.GetByteCount(html);
    int footerByteCount = utf8encoding.GetByteCount(Footer);

    // HTML starts right after the formatted header. For example, with a 40-byte header, a 200-byte
    // Header part, 10 bytes of html and a 40-byte footer, the offsets are StartHTML 40,
    // StartFragment 240, EndFragment 250 and EndHTML 290.
    int startHTML = versionOffset;
    int startFragment = startHTML + headerByteCount;
    int endFragment = startFragment + htmlByteCount;
    int endHTML = endFragment + footerByteCount;

    sb.AppendFormat(Version, startHTML, endHTML, startFragment, endFragment);
    sb.Append(Header);
    sb.Append(html);
    sb.Append(Footer);
    return sb.ToString();
  }

  public static void ShowError(Window parent, Exception e)
  {
    // Walk the exception list and search for error between exceptions list    
    bool fCancel = false;
    bool fTimeout = false;
    bool canceled = false;
    // Scans the whole exception chain. Break only leaves the Data loop of the current exception,
    // so codes further down the chain still set their flags.
    for (Exception e2 = e; e2 != null; e2 = e2.InnerException)
    {
      foreach (System.Collections.DictionaryEntry entry in e2.Data)
      {
        // ERRCODE values must be boxed as uint for these comparisons to match.
        if (entry.Key.Equals("ERRCODE") && entry.Value.Equals((uint)DPFPDD_ERROR.DPFPDD_E_CANCELED))
        {
          fCancel = true;
          break;
        }
        if (entry.Key.Equals("ERRCODE") && entry.Value.Equals((uint)DPFPDD_ERROR.DPFPDD_E_TIMEOUT))
        {
          fTimeout = true;
          break;
        }
        if (entry.Key.Equals("ERRCODE") && entry.Value.Equals((uint)DPFPDD_ERROR.DPFPDD_E_CAPTURE_CANCELED))
        {
          canceled = true;
          break;
        }
      }
    }

    // Canceled - do not show any error
    if (!fCancel || canceled)
    {
      // A plain cancel code suppresses all output, unless a capture-canceled code also appears in
      // the chain. A timeout shows a short message box, and every other case shows the full
      // ErrorDialog.
      if (fTimeout)
      {
        // Timeout - show only user message
        MessageBox.Show(parent == null ? (Application.Current.MainWindow.IsVisible ? Application.Current.MainWindow : null) : (parent.IsVisible ? parent : null),
          GetString("BioTimeout"),
          GetString("Caption"),
          MessageBoxButton.OK,
          MessageBoxImage.Asterisk);
      }
      else
      {
        // show error dialog
        ErrorDialog errorDialog = new ErrorDialog(e);
        // The owner is the given parent, or the main window when parent is null, but only while
        // that window is visible. Otherwise the dialog has no owner.
        errorDialog.Owner = parent == null ? (Application.Current.MainWindow.IsVisible ? Application.Current.MainWindow : null) : (parent.IsVisible ? parent : null);
        errorDialog.ShowDialog();
      }
    }
  }

  /// <summary>
  /// Get english or current thread locale lc which matches one defined in locale.xml
  /// </summary>    
  public static string GetAvailableLocale(string filename)
  {
    // Looks for lng\<LCID>\filename in the executable's folder, then lng\0409\filename, then the
    // bare filename. For example, with LCID 0x0407 it tries lng\0407\x.xml first.
    string hexLCID = Thread.CurrentThread.CurrentUICulture.LCID.ToString("X4");

    // lng folder is now located where program executable is located.
    string lang_bar_file = "lng\\" + hexLCID + "\\" + filename;
    string locale_filename = string.Empty;
    locale_filename = System.Windows.Forms.Application.ExecutablePath;
    if (locale_filename.Contains("\\"))
    {
      locale_filename = locale_filename.Substring(0, (locale_filename.LastIndexOf('\\') + 1));
      lang_bar_file = locale_filename + lang_bar_file;
    }
    else
      locale_filename = string.Empty;

    // When the executable path has no backslash, both candidates are relative to the current
    // directory.
    if (! File.Exists (lang_bar_file))
    {
      lang_bar_file = locale_filename + "lng\\0409\\" + filename;
      if (! File.Exists (lang_bar_file))
        lang_bar_file = filename;
    }
    return lang_bar_file;
  }

  /// <summary>
  /// Check if skin notifies that we should use transparency
  /// </summary>    
  public static bool IsTransparent
  {
    get
    {
      // Only the presence of the "IsTransparentWindow" resource matters. Its value is never read.
      return Application.Current.TryFindResource("IsTransparentWindow") != null;
    }
  }

  /// <summary>
  /// Add minimize, close and drag logic for param window
  /// </summary>    
  public static void PrepareForDragging(Window param)
  {
    // Template elements that can be used to drag the window
    String[] strElements = { "DragMe", "DragMe2", "DragMe3" };
    // Shared by the press and move handlers of all three drag elements. It holds the
    // window-relative point where the latest left press began.
    Point startPoint = new Point(0, 0);

    // ApplyTemplate builds the template first, so Template.FindName can find the named parts. A
    // part that is absent is simply skipped.
    param.ApplyTemplate();

    object control = param.Template.FindName("MinimizeMe", param);
    if (control != null)
    {
      Button button = control as Button;
      button.Click += (sender, args) =>
      {
        param.WindowState = WindowState.Minimized;
      };
    }


    object control2 = param.Template.FindName("CloseMe", param);
    if (control2 != null)
    {
      Button button = control2 as Button;
      button.Click += (sender, args) =>
      {
        param.Close();
      };
    }

    foreach (String strElement in strElements)
    {
      object ctrl = param.Template.FindName(strElement, param);
      if (ctrl != null)
      {
        (ctrl as FrameworkElement).PreviewMouseLeftButtonDown += (sender, e) => { startPoint = e.GetPosition(null); };
        (ctrl as FrameworkElement).MouseMove += delegate(object s, MouseEventArgs e)
          {
            // The position is taken relative to the window, so startPoint and mousePos share the
            // same origin.
            Point mousePos = e.GetPosition(null);
            Vector diff = startPoint - mousePos;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
              // A maximized window is restored only after the pointer has moved more than 2
              // pixels. A simple click on the title area therefore does not unmaximize it.
              if ((Math.Abs(diff.X) > 2 || Math.Abs(diff.Y) > 2)
                  && param.WindowState == WindowState.Maximized)
              {
                double prevWidth = param.Width;
                double prevHeight = param.Height;

                param.WindowState = WindowState.Normal;

                double newWidth = param.RestoreBounds.Width;
                double newHeight = param.RestoreBounds.Height;

                // Places the restored window so the pointer keeps the same fraction of its width
                // and height. For example, with Width 1000, RestoreBounds.Width 400 and X 500,
                // Left becomes 500 * 0.6 = 300, so the pointer sits at 200 of 400, still halfway.
                param.Left = mousePos.X * (1 - (newWidth / prevWidth));
                param.Top = mousePos.Y * (1 - (newHeight / prevHeight));
              }

              // Runs only while the left button is pressed, which DragMove requires.
              param.DragMove();
            }
          };
      }
    }
  }

  public static string LimitString(string str, int length, bool appendElipsis)
  {
    if (str.Length < length)
      return str;

    // Keeps length - 3 characters, so with the ellipsis the result is exactly length characters.
    // For example, "abcdefghij" with length 8 becomes "abcde...". A string as long as length is
    // shortened too, since only shorter ones are returned unchanged.
    return str.Substring(0, Math.Min(length - 3, str.Length)) + (appendElipsis ? "..." : "");
  }

  public static bool IsByteArrayEqual(Byte[] arr1, Byte[] arr2)
  {
    // The same reference, including both being null, counts as equal. Exactly one null counts as
    // not equal.
    if (arr1 == arr2) return true;
    if (arr1 == null || arr2 == null) return false;
    if (!(arr1.Length == arr2.Length)) return false;
    for (int i = 0; i < arr1.Length; i++)
      if (arr1[i] != arr2[i]) return false;
    return true;
  }

  /// <summary>
  /// Sums ActualHeight over all rows except ignoreIndex. Passing -1 includes every row.
  /// ActualHeight is 0 until layout has run.
  /// </summary>
  public static double GetFixedGridHeight(Grid grid, int ignoreIndex)
  {
    double height = 0;
    for (int i = 0; i < grid.RowDefinitions.Count; i++)
      if (i != ignoreIndex)
        height += grid.RowDefinitions[i].ActualHeight;
    return height;
  }

  public static bool VerifyUser(UserId userId)
  {
    bool ret = false;
    try
    {
      // The delegate sets the captured ret, so the result reflects verification only if it has run
      // by the time WaitFor returns. An exception goes to ShowError and leaves false. A verified
      // User is disposed right away, because only success matters here.
      WaitWindow.WaitFor((sender, e) =>
      {
        User user = userId.Verify();
        if (user != null)
        {
          user.Dispose();
          ret = true;
        }
      }, null);
    }
    catch (Exception e)
    {
      ShowError(null, e);
    }
    return ret;
  }
  /// <summary>
  /// Walks up the logical Parent, and uses TemplatedParent when there is none. The visual tree is
  /// not consulted, unlike TryFindParent. It returns null when no ancestor of type T is found.
  /// </summary>
  public static T FindParentElement<T>(FrameworkElement fe) where T: FrameworkElement
  {
    while (fe != null)
    {
      if (fe is T)
        return (T)fe;
      fe = (fe.Parent ?? fe.TemplatedParent) as FrameworkElement;
    }
    return default(T);
  }

}

/// <summary>
/// Returns Visibility names as strings, which the binding then turns into Visibility. With no
/// parameter, true shows and false collapses. "hide" uses Hidden instead of Collapsed, "inverse"
/// flips the input, and "inverse-hide" does both.
/// </summary>
[ValueConversion(typeof(Boolean),typeof(String))]
public class VisibleCollapsedConverter : IValueConverter
{
    public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
    {
      String hideName = "Collapsed";
        if ((String)parameter == "hide" || (String)parameter == "inverse-hide")
            hideName = "Hidden";
        if ((String)parameter == "inverse" || (String)parameter == "inverse-hide")
            return ((Boolean)value == false) ? "Visible" : hideName;
        else
            return ((Boolean)value == true) ? "Visible" : hideName;
    }

    /// <summary>
    /// Binding back is not supported, so these converters suit only one-way bindings.
    /// </summary>
    public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
    {
        return null;
    }
}

[ValueConversion(typeof(string), typeof(Visibility))]
public class StringCollapsedConverter : IValueConverter
{
    /// <summary>
    /// A null or empty string collapses the target, and any other string makes it Visible. The
    /// value must be a string or null, otherwise the cast throws.
    /// </summary>
    public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null)
            return Visibility.Collapsed;
        return (((string)value).Length == 0) ? Visibility.Collapsed : Visibility.Visible;
    }

    public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
    {
        return null;
    }
}

[ValueConversion(typeof(string), typeof(bool))]
public class StringConverter : IValueConverter
{
    /// <summary>
    /// Maps a non-empty string to true, and null or empty to false.
    /// </summary>
    public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null)
            return false;
        return ((string)value).Length != 0;
    }

    public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
    {
        return null;
    }
}

[ValueConversion(typeof(Boolean), typeof(Visibility))]
public class VisibilityConverter : IValueConverter
{
  public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
  {
    bool boolValue;
    // Accepts either a Visibility, where only Visible counts as true, or a boolean. Any other
    // value type throws on the cast.
    if (value is Visibility)
      boolValue = (Visibility)value == Visibility.Visible;
    else
      boolValue = (bool)value;

    // Argument is semicolon-delimited list of colon-separated key-value pairs (ex. InvertSource:True;HidePolicy:IgnoreBox;HideState:Hidden)
    // Do not want to pour C# syntax here, so simple delimited list is acceptable
    StringDictionary args = ParseParameter((String)parameter);

    Visibility hideState = Visibility.Collapsed;
    String o = args["HideState"];
    // Values are compared case-sensitively, so only "Hidden" and "True" take effect. Keys are
    // matched case-insensitively, because StringDictionary ignores key case.
    if (o != null && o == "Hidden")
      hideState = Visibility.Hidden;

    bool invertSource = false;
    o = args["InvertSource"];
    if (o != null && o == "True")
      invertSource = true;

    // XOR with the invert flag flips the input. For example, true with InvertSource:True becomes
    // false, which gives the hide state.
    boolValue = boolValue ^ invertSource;

    String hidePolicy = args["HidePolicy"];
    String showPolicy = args["ShowPolicy"];

    // Policies can only hide, never force something to show. A non-zero HidePolicy hides it. A
    // ShowPolicy that is zero, including when it is absent and defaults to 0, also hides it.
    if ((hidePolicy != null && InfraTools.GetPolicy<int>(hidePolicy, 0) != 0) ||
          (showPolicy != null && InfraTools.GetPolicy<int>(showPolicy, 0) == 0))
      boolValue = false;

    return boolValue ? Visibility.Visible : hideState;
  }

  public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
  {
    return null;
  }

  /// <summary>
  /// Splits on ';' and then on the first ':' of each item, so "A:b:c" gives key "A" with value
  /// "b:c". An item without a colon is stored with an empty value. A repeated key makes Add throw.
  /// </summary>
  public StringDictionary ParseParameter(String argument)
  {
    StringDictionary ret = new StringDictionary();
    if (argument == null) return ret;
    String[] items = argument.Split(new char[] { ';' });
    foreach (String item in items)
    {
      if (!item.Contains(":")) ret.Add(item, "");
      else
      {
        int ind = item.IndexOf(':');
        ret.Add(item.Substring(0, ind), item.Substring(ind + 1));
      }
    }
    return ret;
  }
}

}
