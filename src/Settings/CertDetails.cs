/*
 * Wraps an X509Certificate2 so that its friendly name, validity dates, issuer, thumbprint, subject
 * and hash can be read through properties. Each of these is read from the wrapped object on
 * access. GetCerts builds the list from Global.SslCertStore, and ToString gives the display text
 * for each entry.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace InstallWizard.Settings {
    public class CertDetails {
        public X509Certificate2 OriginalObject { get; set; }
        public string FriendlyName {
            get {
                return OriginalObject.FriendlyName;
            }
        }
        public DateTime NoteBefore {
            get {
                return OriginalObject.NotBefore;
            }
        }
        public DateTime NotAfter {
            get {
                return OriginalObject.NotAfter;
            }
        }
        public string Issuer {
            get {
                return OriginalObject.Issuer;
            }
        }

        public string Thumbprint {
            get {
                return OriginalObject.Thumbprint;
            }
        }
        public string Subject {
            get {
                return OriginalObject.Subject;
            }
        }
        public CertDetails(X509Certificate2 originalObject) {
            OriginalObject = originalObject;
        }

        public byte[] GetHash() {
            return OriginalObject.GetCertHash();
        }
        /// <summary>
        /// Keeps only certificates that report a private key; a store with none yields an empty
        /// list, not null.
        /// </summary>
        public static List<CertDetails> GetCerts() {
            List<CertDetails> certs = new List<CertDetails>();
            foreach (X509Certificate2 cert in Global.SslCertStore.Certificates) {
                if (!cert.HasPrivateKey) {
                    continue;
                }

                certs.Add(new CertDetails(cert));
            }
            return certs;
        }

        public override string ToString() {
            // Falls back to Subject when FriendlyName is null, empty or whitespace, so a
            // certificate with no friendly name is shown as its subject string.
            return (string.IsNullOrWhiteSpace(FriendlyName) ? Subject : FriendlyName);
        }
    }
}
