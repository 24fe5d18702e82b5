/*
 * Activation kinds and an internal license status, each numbered from zero.
 */
namespace CefSharpScraper.Licensing
{
    public enum ActivationMode
    {
        Normal = 0,
        Extend = 1
    }
    internal enum LicenseStatus
    {
        OnTrial = 0,
        Licensed = 1
    }
}
