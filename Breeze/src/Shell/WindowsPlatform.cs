/*
 * What the model asks of Windows: pages open in the default browser, links go on the clipboard.
 */
using Windows.ApplicationModel.DataTransfer;

namespace Breeze.Shell;

internal sealed class WindowsPlatform : IPlatform
{
    public void Open(Uri url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.ToString()) { UseShellExecute = true });

    public void Copy(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }
}
