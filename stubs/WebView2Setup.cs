/*
 * Stand-in for the Microsoft WebView2 runtime installer, embedded as the `edge` resource. Run with
 * `/silent /install`, it registers the runtime for the current user the way the setup's WebView
 * check looks for it: the client key with a `pv` version string whose major part is above 0.
 */
using Microsoft.Win32;
class WebView2Setup {
  static void Main() {
    using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
      key.SetValue("pv", "1.0.0.0");
  }
}
