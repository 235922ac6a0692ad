using System.Windows;
using TaldeRen.Audio;
namespace TaldeRen.App { public class App : Application { public App(){UiLanguage.Install();} [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks","10.0.11.0")] public void InitializeComponent(){StartupUri=new System.Uri("MainWindow.xaml",System.UriKind.Relative);} [System.STAThread,System.Diagnostics.DebuggerNonUserCode,System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks","10.0.11.0")] public static void Main(){App app=new();app.InitializeComponent();app.Run();} } }
