// Stand-in for the Windows Home Server SDK's Microsoft.HomeServer.Extensibility, which only the
// Home Server Console has: the members that the settings tab implements or calls, and no more.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.HomeServer.Extensibility
{
    public interface IConsoleTab
    {
        String TabText { get; }
        Bitmap TabImage { get; }
        Control TabControl { get; }
        Guid SettingsGuid { get; }
        bool GetHelp();
    }

    public interface ISettingsTab : IConsoleTab
    {
        bool Commit();
    }

    public interface IConsoleServices
    {
        void EnableSettingsApply();
        void OpenUrl(String url);
    }
}
