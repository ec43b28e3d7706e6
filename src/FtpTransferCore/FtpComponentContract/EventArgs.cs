/*
 * Event payloads that FTP components raise: transfer progress as a byte count, each protocol
 * command sent and response read, an SSH host fingerprint to approve, and the details of a server
 * certificate to judge. The fingerprint and certificate arguments carry settable answer flags, so
 * a handler's decision travels back to the raiser through the same object. IdentityInfo is an
 * immutable bundle of the name fields that describe a certificate's owner or issuer.
 */
namespace FtpTransferCore.FtpComponentContract.EventArgs
{
    using System;

    public class TransferProgressChangedEventArgs : EventArgs
    {
        public TransferProgressChangedEventArgs(long bytesTransferred)
        {
            BytesTransferred = bytesTransferred;
        }

        public long BytesTransferred { get; private set; }
    }

    public class CommandSentEventArgs : EventArgs
    {
        public CommandSentEventArgs(string command)
        {
            Command = command;
        }

        public string Command { get; private set; }
    }

    public class ResponseReadEventArgs : EventArgs
    {
        public ResponseReadEventArgs(string response)
        {
            Response = response;
        }

        public string Response { get; private set; }
    }

    public class SshFingerprintEventArgs : EventArgs
    {
        public SshFingerprintEventArgs(string fingerprint)
        {
            Fingerprint = fingerprint;
        }

        public string Fingerprint { get; private set; }

        /// <summary>
        /// Starts false, so a handler has to set it to true to approve the fingerprint.
        /// </summary>
        public bool Accept { get; set; }
    }

    /// <summary>
    /// Has no constructor and every property is settable, so the raiser fills it with an object
    /// initializer.
    /// </summary>
    public class ValidatingCertificateEventArgs : EventArgs
    {
        public bool IsCertificateValid { get; set; }

        public DateTime EffectiveDate { get; set; }

        public DateTime ExpirationDate { get; set; }

        public IdentityInfo Issuer { get; set; }

        public IdentityInfo Owner { get; set; }

        public bool IsOwnerValid { get; set; }

        public bool IsIssuerValid { get; set; }

        public bool IsDateTimeValid { get; set; }

        /// <summary>
        /// Starts false and is independent of the validity flags above, so a handler may accept a
        /// certificate that fails any of them, or reject one that passes them all.
        /// </summary>
        public bool IsAccepted { get; set; }
    }

    public class IdentityInfo
    {
        public IdentityInfo(string commonName, string organization, string organizationUnit, string countryOrRegion,
            string organizationName, string emailAddress)
        {
            CommonName = commonName;
            Organization = organization;
            OrganizationUnit = organizationUnit;
            CountryOrRegion = countryOrRegion;
            OrganizationName = organizationName;
            EmailAddress = emailAddress;
        }

        public string CommonName { get; private set; }

        public string Organization { get; private set; }

        public string OrganizationUnit { get; private set; }

        public string CountryOrRegion { get; private set; }

        public string OrganizationName { get; private set; }

        public string EmailAddress { get; private set; }
    }
}
