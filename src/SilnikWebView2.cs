/*
 * Reports whether a WebView2 runtime is installed by requesting its available version string. Any
 * exception is logged and treated as the runtime being absent.
 */
using System;
using Microsoft.Web.WebView2.Core;

namespace JaltaRel.Connect
{
    internal static class SilnikWebView2
    {
        public static bool Jest()
        {
            try
            {
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null));
            }
            catch (Exception ex)
            {
                Dziennik.Zapisz("WebView2: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }
}
