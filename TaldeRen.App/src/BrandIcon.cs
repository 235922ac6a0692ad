/*
 * Reads the embedded application icon, throwing if it is missing, and returns a cloned tray Icon
 * or a frozen, eagerly loaded window frame that outlives the disposed stream.
 */
using System.Drawing; using System.IO; using System.Windows.Media.Imaging;
namespace TaldeRen.App;
public static class BrandIcon { static Stream Open()=>typeof(BrandIcon).Assembly.GetManifestResourceStream("TaldeRen.App.Assets.Translavo.ico")??throw new InvalidOperationException("Application icon resource is missing."); public static Icon LoadTray(){using Stream s=Open();using Icon i=new(s);return(Icon)i.Clone();} public static BitmapFrame LoadWindow(){using Stream s=Open();BitmapFrame f=BitmapFrame.Create(s,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);f.Freeze();return f;} }
