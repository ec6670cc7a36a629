/*
 * Once startup finishes, every unhandled exception in the app domain is reported to the user in an
 * error message box.
 */
using System;
using System.Windows;

namespace FolderShareClient
{
    public partial class App : Application
    {
        // 未处理异常时弹窗提示
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                // Any failure while showing the box is swallowed, so the handler itself cannot
                // throw.
                try { MessageBox.Show("程序发生异常：" + ex.ExceptionObject, "提示", MessageBoxButton.OK, MessageBoxImage.Error); }
                catch { }
            };
        }
    }
}
