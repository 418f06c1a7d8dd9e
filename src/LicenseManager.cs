/*
 * Keeps one cached license, parsed when the class is first used from the text stored in settings,
 * and answers licensed, edition and age queries from it. RefreshLicense posts the stored product
 * key and this machine's identity to an activation service, parses the reply into a new license,
 * and writes that license's text back to settings when it parses. License text is
 * newline-separated fields. A license is valid only when its key and machine identity match the
 * current ones and an RSA signature over its first five fields verifies against an embedded
 * certificate. A successful verification is cached on the License object.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

static class LicenseManager
{
    /// <summary>
    /// Read as ASCII bytes into an X509Certificate2 in License.IsValid, whose public key checks
    /// license signatures.
    /// </summary>
    internal static readonly string PublicKeyData = "PUBLIC_CERTIFICATE_PLACEHOLDER";

    /// <summary>
    /// Null when the stored text does not parse, for example with a single field or a non-integer
    /// first field.
    /// </summary>
    private static License license = License.Parse(AudioNote.Properties.Settings.Default.LicenseData);
    /// <summary>
    /// Set just before the network exchange in RefreshLicense and cleared after it, so IsRefreshing
    /// can report an activation in progress.
    /// </summary>
    private static bool refreshing = false;

    internal static void RefreshLicense()
    {
        try
        {
            // Without a product key there is nothing to activate, and refreshing is never set.
            if (string.IsNullOrEmpty(AudioNote.Properties.Settings.Default.ProductKey))
                return;

            refreshing = true;

            using (WebClient client = new WebClient())
            {
                client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                // Form-encoded body with two fields: the product key and the machine identity.
                string request = string.Format("key={0}&id={1}",
                    Uri.EscapeUriString(AudioNote.Properties.Settings.Default.ProductKey),
                    Uri.EscapeUriString(SystemIdentity.GetIdentity()));

                string response = client.UploadString("https://license.example/activate", request);
                // The reply replaces the cached license even when it fails to parse, leaving it
                // null; the save below is then skipped, so the previously stored text stays in
                // settings.
                license = License.Parse(response);
            }

            if (license != null)
            {
                AudioNote.Properties.Settings.Default.LicenseData = license.ToString();
                AudioNote.Properties.Settings.Default.Save();
            }
        }
        catch (WebException)
        {
            // On a network failure the cached license is kept only while it still validates, so a
            // machine without a connection keeps a valid stored license.
            if (license != null && !license.IsValid())
                license = null;
        }
        refreshing = false;
    }

    internal static bool IsLicensed()
    {
        return license != null && license.IsValid();
    }

    internal static int GetLicenseAgeDays()
    {
        // -1 tells callers there is no license, as distinct from a license issued zero days ago.
        if (license == null)
            return -1;
        return license.GetAgeDays();
    }

    internal static bool IsRefreshing()
    {
        return refreshing;
    }

    internal static string GetEditionText()
    {
        if (license != null)
            return license.GetDisplayEdition();
        return "Unlicensed";
    }

    /// <summary>
    /// Parsed license: edition, product key, machine identity, issue time in seconds since 1970 and
    /// a base64 RSA signature, plus a cached verification result.
    /// </summary>
    private sealed class License
    {
        private string edition;
        private string productKey;
        private string machineId;
        private long issuedSeconds;
        private string signature;
        private bool verified;
        /// <summary>
        /// GetDisplayEdition shows "Unknown edition" while this is -1; Parse sets it from the first
        /// field.
        /// </summary>
        private int licenseType = -1;

        /// <summary>
        /// Fields are type, edition, then optionally key, machine identity, issue seconds and
        /// signature. With fewer than six fields only the first two are kept and the signature
        /// stays null, so IsValid is false; "1\nPro" is such an unsigned license. Any exception,
        /// including null input or a non-numeric type or seconds field, returns null.
        /// </summary>
        internal static License Parse(string data)
        {
            try
            {
                string[] parts = data.Split(new char[] { '\n' });

                License result = new License();
                result.licenseType = int.Parse(parts[0]);
                result.edition = parts[1];
                if (parts.Length >= 6)
                {
                    result.productKey = parts[2];
                    result.machineId = parts[3];
                    result.issuedSeconds = long.Parse(parts[4]);
                    result.signature = parts[5];
                }
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal bool IsValid()
        {
            try
            {
                if (signature == null)
                    return false;

                // Checked on every call, before the cached result, so a changed product key or
                // machine invalidates a license that was already verified.
                if (productKey != AudioNote.Properties.Settings.Default.ProductKey || machineId != SystemIdentity.GetIdentity())
                    return false;

                if (verified)
                    return true;

                // Must match the first five fields exactly as ToString writes them; changing
                // either format stops existing signatures from verifying.
                string signedData = string.Format("{0}\n{1}\n{2}\n{3}\n{4}",
                    licenseType, edition, productKey, machineId, issuedSeconds);

                using (SHA1 sha = SHA1.Create())
                {
                    // VerifyHash is given this SHA-1 hash rather than the data, so the signature
                    // must cover the hash of these exact bytes.
                    byte[] hash = sha.ComputeHash(Encoding.Default.GetBytes(signedData));
                    byte[] signatureBytes = Convert.FromBase64String(signature);

                    X509Certificate2 certificate = new X509Certificate2(Encoding.ASCII.GetBytes(PublicKeyData));
                    certificate.PublicKey.Key.ToXmlString(false);

                    using (RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)certificate.PublicKey.Key)
                    {
                        verified = rsa.VerifyHash(hash, "SHA1", signatureBytes);
                        return verified;
                    }
                }
            }
            catch (Exception)
            {
                // A bad base64 signature, an unreadable certificate or a key that isn't RSA all
                // count as invalid instead of throwing.
                return false;
            }
        }

        internal int GetAgeDays()
        {
            DateTime now = DateTime.Now;
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Age is measured from the Unix epoch plus issuedSeconds; Days truncates, so 47 hours
            // gives 1.
            TimeSpan age = now.Subtract(epoch.AddSeconds(issuedSeconds));
            return age.Days;
        }

        internal string GetDisplayEdition()
        {
            if (licenseType != -1)
                return edition;
            return "Unknown edition";
        }

        public override string ToString()
        {
            // Six newline-separated fields in the order Parse reads them, so the saved text parses
            // back to the same license; null fields format as empty.
            return string.Format("{0}\n{1}\n{2}\n{3}\n{4}\n{5}",
                licenseType, edition, productKey, machineId, issuedSeconds, signature);
        }
    }
}
