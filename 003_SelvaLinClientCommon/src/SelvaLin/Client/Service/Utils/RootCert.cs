/*
 * Decides whether a file's signer chains to one of two pinned roots: it reads the signer
 * certificate from the file, builds its chain with online revocation checks, then compares the
 * chain's last element with the thumbprint list. Each failing stage returns its own result, so
 * callers can tell a missing, unsigned, unreadable, invalid or foreign-rooted file apart.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace SelvaLin.Client.Service.Utils
{
    /// <summary>
    /// Checks that a signed file's certificate chains up to a trusted Microsoft root.
    /// </summary>
    public class RootCert
    {
        /// <summary>
        /// Microsoft Root Certificate Authority 2010 and 2011.
        /// </summary>
        private static readonly string[] TrustedRootThumbprints =
        {
            "3B1EFD3A66EA28B16697394703A72CA340A05BD5",
            "8F43288AD272F3103B6FB1428485EA3014C0BCFE",
        };

        public enum CertVerifyResult
        {
            Success,
            FileNotFound,
            SignatureNotFound,
            GetFileSignatureFailed,
            CeritificateInvalid,
            CertificateRootNotTrust,
        }

        /// <summary>
        /// Reading a file's signature needs Windows; elsewhere the answer is GetFileSignatureFailed.
        /// </summary>
        public static CertVerifyResult ThumbprintVerify(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return CertVerifyResult.FileNotFound;
            }

            // Declared before the try so the using block below can dispose it once the signature
            // has been read.
            X509Certificate2 certificate;
            try
            {
                var signer = X509Certificate.CreateFromSignedFile(filePath);
                if (signer == null)
                {
                    return CertVerifyResult.SignatureNotFound;
                }

                certificate = new X509Certificate2(signer);
            }
            catch
            {
                // Both an unreadable file and a signature that can't be parsed end here.
                return CertVerifyResult.GetFileSignatureFailed;
            }

            using (certificate)
            using (var chain = new X509Chain())
            {
                try
                {
                    // With online checking, a revoked certificate fails the build.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    if (!chain.Build(certificate))
                    {
                        return CertVerifyResult.CeritificateInvalid;
                    }
                }
                catch
                {
                    return CertVerifyResult.CeritificateInvalid;
                }

                // The last element of a built chain is its root; the match ignores case because
                // Thumbprint is hex text.
                var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                return TrustedRootThumbprints.Contains(root.Thumbprint, StringComparer.OrdinalIgnoreCase)
                    ? CertVerifyResult.Success
                    : CertVerifyResult.CertificateRootNotTrust;
            }
        }
    }
}
