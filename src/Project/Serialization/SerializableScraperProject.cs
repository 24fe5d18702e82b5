using System;
using System.Xml.Serialization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CefSharpScraper.Properties;
using CefSharpScraper.Cryptography;
using CefSharpScraper.Licensing;

namespace CefSharpScraper.Project.Serialization
{
    /// <summary>
    /// Used for serialization of the project
    /// </summary>
    public class SerializableScraperProject : SerializableProjectData
    {
        public string ProjectCode { get; set; }
        public string Signature { get; set; }

        /// <summary>
        /// Used for generating the project code and for signing the project. Doesn't include the project code or signature.
        /// </summary>
        public string GetDataXML()
        {
            string prevCode = ProjectCode;
            string prevSignature = Signature;
            try
            {
                // These two are blanked because both are computed from this XML, and including
                // them would make each value depend on itself. The finally block restores them
                // even if serialization throws.
                ProjectCode = "";
                Signature = null;
                return Utilities.SafeXmlSerializer.Serialize(this);
            }
            finally
            {
                this.ProjectCode = prevCode;
                this.Signature = prevSignature;
            }
        }

        /// <summary>
        /// Calculates a code from the project data and the installation id.
        /// </summary>
        public string CalculateProjectCode()
        {
            // The installation id ties the code to this installation. The same project data gives
            // a different code elsewhere, so ValidateProjectCode fails there.
            return Authenticator.CalculateMD5Hash(GetDataXML() + Globals.InstallationID);
        }

        /// <summary>
        /// Signs the project data with the given certificate.
        /// </summary>
        public string CalculateSignature(X509Certificate2 certificate)
        {
            // Signs the same XML as the project code, which excludes the code and the signature.
            var certh = Certificate.Sign(GetDataXML(), certificate);
            return Convert.ToBase64String(certh);
        }

        /// <summary>
        /// Assigns a project code to the project for a later validation.
        /// </summary>
        public void AssignProjectCode()
        {
            this.ProjectCode = CalculateProjectCode();
        }

        /// <summary>
        /// Assigns a signature based on the certificate provided, can be validated with the method "ValidateSignature"
        /// </summary>
        public void AssignSignature(X509Certificate2 certificate)
        {
            this.Signature = CalculateSignature(certificate);
        }

        /// <summary>
        /// Validates the signature against the public keys in the resources
        /// </summary>
        public bool ValidateSignature()
        {
            // A missing or whitespace signature is invalid, and no key is tried.
            if (string.IsNullOrWhiteSpace(this.Signature)) return false;
            var toVerify = GetDataXML();
            var signature = Convert.FromBase64String(Signature);
            // Both stored public keys are passed to the check.
            return Certificate.Verify(toVerify, signature, Resources.PublicKey4, Resources.PublicKey3);
        }

        /// <summary>
        /// Returns true if the right project code is in place.
        /// </summary>
        public bool ValidateProjectCode()
        {
             // Changing any serialized field after AssignProjectCode changes the XML, and this
             // then returns false.
             return this.ProjectCode == this.CalculateProjectCode();
        }

    }
}
