/*
 * Activates a license by posting an activation code and this machine's SystemID to the activation
 * server and parsing the XML reply into an ActivationResult. A normal activation then writes a
 * hidden License.xml and sets Authenticator.Status to Licensed. TryToActivate is the only
 * non-private method. Each private helper wraps its own failure in an exception with a message for
 * the user. TryToActivate turns any of those exceptions into a null return plus text in the shared
 * static ErrorMsg, which callers read after a null result.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;

namespace CefSharpScraper.Licensing
{
    /// <summary>
    /// Shape of the server's XML reply. Its public fields and implicit parameterless constructor
    /// let XmlSerializer fill it directly.
    /// </summary>
    public class ActivationResult
    {
        public bool Succeeded;
        public string ErrorMsg;
        public string ProductId;
        public ActivationMode Mode;
    }

    internal static class Activator
    {
        /// <summary>
        /// Holds the message of the most recent failed activation. A later successful call does not
        /// clear it.
        /// </summary>
        internal static string ErrorMsg = "";

        /// <summary>
        /// Returns the granted mode, or null on any failure. Only Normal writes the license file
        /// and changes Status; Extend is returned without touching either, and any other mode
        /// counts as a failure.
        /// </summary>
        internal static ActivationMode? TryToActivate(string activationCode)
        {
            try
            {
                ActivationResult result = DeserializeActivationResult(GetActivationResult(activationCode, Authenticator.SystemID));
                if (result.Succeeded)
                {
                    switch (result.Mode)
                    {
                        case ActivationMode.Normal:
                            // The file is written before Status is set, so if writing throws,
                            // Status stays as it was and the catch below records the error.
                            CreateLicenseFile(activationCode, result.ProductId);
                            Authenticator.Status = LicenseStatus.Licensed;
                            return ActivationMode.Normal;
                        case ActivationMode.Extend:
                            return ActivationMode.Extend;
                        default:
                            throw new Exception("Unknown activation mode.");
                    }
                }
                throw new Exception("Failed to authenticate.\n" + result.ErrorMsg);
            }
            catch (Exception e)
            {
                // Joins the outer and inner messages with a blank line, for example "Failed to
                // connect to the server..." followed by the underlying web error text.
                ErrorMsg = e.Message + (e.InnerException != null ? "\n\n" + e.InnerException.Message : "");
                return null;
            }
        }

        private static void CreateLicenseFile(string activationCode, string productId)
        {
            try
            {
                // The old file is removed first because the license file is marked hidden, and
                // File.Open with FileMode.Create on a hidden file throws
                // UnauthorizedAccessException.
                if (File.Exists(Authenticator.LicenseFileName))
                {
                    File.Delete(Authenticator.LicenseFileName);
                }
                License license = new License(activationCode, productId);
                using (Stream stream = File.Open(Authenticator.LicenseFileName, FileMode.Create))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(License));
                    serializer.Serialize(stream, license);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to create activation file.", e);
            }
            try
            {
                // Hiding the file is best effort. A failure here is ignored because the license
                // content has already been written.
                File.SetAttributes(Authenticator.LicenseFileName, File.GetAttributes(Authenticator.LicenseFileName) | FileAttributes.Hidden);
            }
            catch { }
        }

        private static ActivationResult DeserializeActivationResult(string result)
        {
            try
            {
                using (StringReader reader = new StringReader(result))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ActivationResult));
                    ActivationResult activationResult = (ActivationResult)serializer.Deserialize(reader);
                    if (activationResult != null)
                    {
                        return activationResult;
                    }
                    // A null deserialization result goes through the same catch, so the user sees
                    // the connection message.
                    throw new Exception();
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to connect to the server.\n Please, check your internet settings or try again later.", e);
            }
        }

        /// <summary>
        /// Sends SystemId and ActivationId as form-encoded POST values to Globals.ActivatorURL and
        /// returns the response body decoded as UTF-8.
        /// </summary>
        private static string GetActivationResult(string ActivationId, string SystemId)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    NameValueCollection data = new NameValueCollection();
                    data.Add("SystemId", SystemId);
                    data.Add("ActivationId", ActivationId);
                    byte[] response = client.UploadValues(Globals.ActivatorURL, data);
                    return Encoding.UTF8.GetString(response);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to connect to the server.\n Please, check your internet settings or try again later.", e);
            }
        }
    }
}
