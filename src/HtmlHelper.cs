using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Drawing = System.Drawing;
using TheArtOfDev.HtmlRenderer;
using TheArtOfDev.HtmlRenderer.Core.Entities;
using TheArtOfDev.HtmlRenderer.WPF;
using Wpf = System.Windows.Media.Imaging;

/*
  The goal of this is to provide a way of setting up an easy interface to the
  STATIC PUBLIC datafields and functions that may be used by
  HTML (and CSS) code that is uploaded at runtime, everything that is
  from the uploaded HTML should NOT be trusted automatically because
  that would allow an attacker to control the entirety of the DMS, if
  they are able to edit the HTML without the administrators noticing that!
*/

namespace TorroNix
{
  static class HtmlHelper
  {
    private static List<Assembly> m_references = new List<Assembly>();

    static HtmlHelper()
    {
      // The executing assembly is always searched first; assemblies appended to References later
      // are searched after it, in insertion order.
      References.Add(Assembly.GetExecutingAssembly());
    }

    public static List<Assembly> References { get { return m_references; } }

    private static Type Evaluate(string str, ref string funcname)
    {
      // Everything before the last dot is the type name and the rest is the member name, with "()"
      // removed. For example, TorroNix.HtmlBridge.StyleSheet gives type TorroNix.HtmlBridge and
      // member StyleSheet. A path without a dot returns null.
      int pos = str.LastIndexOf('.');

      if(pos < 0)
        return null;
      
      string classpath = str.Substring(0, pos);
      funcname = str.Substring(pos + 1);
      funcname = funcname.Replace("()", string.Empty).Replace("()?", string.Empty);

      foreach (var asm in References)
      {
        // The lookup ignores case and does not throw; the first assembly that knows the type wins.
        var type = asm.GetType(classpath, false, true);
        
        if (type != null)
          return type;
      }

      return null;
    }

    private static object GetReflectedValue(string theSrc)
    {
      if (theSrc.StartsWith("dms.Method://", StringComparison.CurrentCultureIgnoreCase))
      {
        string typename = string.Empty; // default value

        string theArg = string.Empty;
        // The text after the last '?' becomes the single argument and is cut off before the path
        // is resolved.
        if (theSrc.Contains("?"))
        {
          theArg = theSrc.Substring(theSrc.LastIndexOf('?') + 1);
          theSrc = theSrc.Substring(0, theSrc.LastIndexOf('?'));
        }

        var _type = Evaluate(theSrc.Substring(13),ref typename);
        if (_type == null)
          return null;

        var mi = _type.GetMethod(typename);
        // Only static methods are called; GetMethod without binding flags sees public members
        // only.
        if (mi == null || !mi.IsStatic)
          return null;

        // Without an argument the method must take no parameters, and with one it must take
        // exactly one string parameter; any other shape returns null.
        if ((theArg.Length) == 0 && (mi.GetParameters().Length != 0) ||
            (theArg.Length) > 0 &&
            ((mi.GetParameters().Length != 1) ||
             (mi.GetParameters()[0].ParameterType != typeof(string))))
          return null;

        if (theArg.Length > 0)
        {
          return mi.Invoke(null, new string[] { theArg });
        }
        else
        {
          return mi.Invoke(null, null);
        }
      }

      // Support For Property Reflection
      if (theSrc.StartsWith("dms.Properties://", StringComparison.CurrentCultureIgnoreCase))
      {
        string typename = string.Empty; // default value

        var _type = Evaluate(theSrc.Substring(17),ref typename);
        if (_type == null)
          return null;

        var pinfo = _type.GetProperty(typename);
        if (pinfo == null)
          return null;
        return pinfo.GetValue(null, null);
      }

      return null;
    }

    public static void HtmlStylesheetLoad(object sender, HtmlStylesheetLoadEventArgs e)
    {
      var theValue = GetReflectedValue(e.Src);
      // Null or non-string results leave the event untouched.
      if (theValue != null)
      {
        if (theValue is string)
        {
          e.SetStyleSheet = theValue.ToString();
        }
      }
    }

    public static void HtmlImageLoad(object sender, RoutedEvenArgs<HtmlImageLoadEventArgs> args)
    {
      var e = args.Data;
      var theValue = GetReflectedValue(e.Src);
      if (theValue != null)
      {
        // Only System.Drawing images are passed on; other results never reach the callback.
        if (theValue is Drawing.Image)
        {
          e.Callback(ConvertImage((Drawing.Image)theValue));
        }
      }
    }

    public static Wpf.BitmapImage ConvertImage(Drawing.Image source)
    {
      using (MemoryStream memory = new MemoryStream())
      {
        source.Save(memory, Drawing.Imaging.ImageFormat.Png);

        Wpf.BitmapImage bitmapImage = new Wpf.BitmapImage();
        bitmapImage.BeginInit();
        // The PNG bytes are copied into a new stream because memory is disposed when the using
        // block ends, while the bitmap keeps its StreamSource.
        bitmapImage.StreamSource = new MemoryStream(memory.ToArray());
        bitmapImage.EndInit();
        return bitmapImage;
      }
    }
  }
}
