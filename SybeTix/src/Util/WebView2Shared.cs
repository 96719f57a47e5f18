using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace SybeTix.Util;

// -----------------------------------------------------------------------------
//  WebView2Shared
//
//  The one place that turns "the installed WebView2 runtime" into a
//  CoreWebView2Environment, using a shared user-data folder.
// -----------------------------------------------------------------------------
public static class WebView2Shared
{
    /// <summary>
    /// Every environment shares this folder, so cookies and storage persist across panels and
    /// sessions.
    /// </summary>
    public static string UserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObdaVel", "WebView2");

    /// <summary>
    /// A null browser folder selects the installed Evergreen runtime rather than a fixed-version
    /// copy.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateEnvironmentAsync() =>
        CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, userDataFolder: UserDataFolder);
}
