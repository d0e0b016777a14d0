/*
 * Shows a message box with the plugin's name, version, info, website and contact, read from a new
 * CockPlugin and shown through UiThread.Run.
 */
using Eto.Forms;

namespace PrisaRio
{
    /// <summary>「关于」窗口：插件名称、版本、网址与联系方式。</summary>
    internal static class AboutForm
    {
        public static void Show()
        {
            var p = new CockPlugin();
            string text = p.Name + " " + p.Version + "\n" + p.Info + "\n\n网址：" + p.Website + "\n联系：" + p.Contact;
            UiThread.Run(() => MessageBox.Show(text, "关于" + p.Name, MessageBoxType.Information));
        }
    }
}
