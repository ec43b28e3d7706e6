/*
 * Validates a server's certificate chain once against the server name and exposes the outcome in
 * the shapes ValidatingCertificateEventArgs needs. The constructor stores the ValidationResult.
 * IsCertificateValid returns its overall flag, while IsIssuerValid, IsOwnerValid and
 * IsDateTimeValid each test the status bits against their own fixed list. GetIssuer and GetOwner
 * turn the leaf certificate's issuer and subject names into IdentityInfo by splitting the name's
 * text, and the date getters read the leaf directly.
 */
namespace RebexFtpComponent
{
    using FtpTransferCore.FtpComponentContract.EventArgs;
    using Rebex.Security.Certificates;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal sealed class RebexCertificateHelper
    {
        /// <summary>
        /// Each entry here and in the two lists below is a single status bit, and no bit appears in
        /// two lists. A bit can therefore fail at most one of the issuer, date and owner checks,
        /// and a bit in none of the lists leaves all three true.
        /// </summary>
        private static readonly IEnumerable<ValidationStatus> _issuerRelatedErrors = new[]
        {
            (ValidationStatus)0x80L,
            (ValidationStatus)0x100L,
            (ValidationStatus)0x200L,
            (ValidationStatus)0x400L,
            (ValidationStatus)0x800L,
            (ValidationStatus)0x1000L,
            (ValidationStatus)0x2000L,
            (ValidationStatus)0x4000L,
            (ValidationStatus)0x8000L,
            (ValidationStatus)0x40000L,
            (ValidationStatus)0x80000L,
            (ValidationStatus)0x1000000L,
            (ValidationStatus)0x2000000L,
            (ValidationStatus)0x200000000L,
            (ValidationStatus)0x400000000L,
            (ValidationStatus)0x800000000L,
            (ValidationStatus)0x1000000000L,
            (ValidationStatus)0x4000000000L
        };

        private static readonly IEnumerable<ValidationStatus> _dateTimeRelatedErrors = new[]
        {
            (ValidationStatus)0x1L,
            (ValidationStatus)0x2L,
            (ValidationStatus)0x20000L
        };

        private static readonly IEnumerable<ValidationStatus> _ownerRelatedErrors = new[]
        {
            (ValidationStatus)0x4L,
            (ValidationStatus)0x10L,
            (ValidationStatus)0x20L,
            (ValidationStatus)0x40L,
            (ValidationStatus)0x2000000000L,
            (ValidationStatus)0x8000000000L,
            (ValidationStatus)0x10000000000L
        };

        private readonly string _serverName;
        private readonly CertificateChain _certificateChain;
        /// <summary>
        /// Not readonly because Validate assigns it outside the constructor body. It is set once,
        /// and every query reads this cached result.
        /// </summary>
        private ValidationResult _validationResult;

        public RebexCertificateHelper(string serverName, CertificateChain certificateChain)
        {
            _serverName = serverName;
            _certificateChain = certificateChain;

            Validate();
        }

        private void Validate()
        {
            // Runs once per helper instance; every getter reads this result instead of validating
            // again.
            _validationResult = _certificateChain.Validate(_serverName, ValidationOptions.None);
        }

        public bool IsCertificateValid()
        {
            return _validationResult.Valid;
        }

        public IdentityInfo GetIssuer()
        {
            return ToIdentityInfo(_certificateChain.LeafCertificate.GetIssuer());
        }

        private static IdentityInfo ToIdentityInfo(DistinguishedName distinguishedName)
        {
            // Any attribute missing from the name keeps "-" as its value.
            var organizationName = "-";
            var countryOrRegion = "-";
            var organizationUnit = "-";
            var organization = "-";
            var commonName = "-";
            var emailAddress = "-";

            const char Comma = ',';
            // Example: "CN=host, O=Org, C=US" splits into "CN=host", " O=Org" and " C=US", giving
            // commonName "host", organization "Org" and countryOrRegion "US".
            var distinguishedNameFields = distinguishedName.ToString().Split(Comma);

            foreach (var field in distinguishedNameFields)
            {
                // Keys are tried in this order and the first match wins. A field that matches no
                // key is ignored, and a key that appears twice keeps its last value. The L value
                // is stored in organizationName.
                if (Contains(field, "C")) { countryOrRegion = ExtractValue(field, "C"); }
                else if (Contains(field, "L")) { organizationName = ExtractValue(field, "L"); }
                else if (Contains(field, "OU")) { organizationUnit = ExtractValue(field, "OU"); }
                else if (Contains(field, "O")) { organization = ExtractValue(field, "O"); }
                else if (Contains(field, "CN")) { commonName = ExtractValue(field, "CN"); }
                else if (Contains(field, "E")) { emailAddress = ExtractValue(field, "E"); }
            }

            return new IdentityInfo(commonName, organization, organizationUnit, countryOrRegion, organizationName, emailAddress);
        }

        private static bool Contains(string token, string abbreviation)
        {
            // Matches the key followed by "=" anywhere in the field, so the leading space left by
            // the split does not stop a match.
            return token.Contains(string.Format("{0}=", abbreviation));
        }

        private static string ExtractValue(string token, string abbreviation)
        {
            // Example: field " O=Org" with key "O" finds "O=" at index 1, adds length 2, and
            // returns "Org" from index 3. Any trailing text after the value is kept as it is.
            var abbrevAndSeparatorLength = abbreviation.Length + "=".Length;
            var abbrevAndSeparatorStartIdx = token.IndexOf(string.Format("{0}=", abbreviation));
            var valueStartIdx = abbrevAndSeparatorStartIdx + abbrevAndSeparatorLength;

            return token.Substring(valueStartIdx);
        }

        public IdentityInfo GetOwner()
        {
            return ToIdentityInfo(_certificateChain.LeafCertificate.GetSubject());
        }

        public DateTime GetEffectiveDate()
        {
            return _certificateChain.LeafCertificate.GetEffectiveDate();
        }

        public DateTime GetExpirationDate()
        {
            return _certificateChain.LeafCertificate.GetExpirationDate();
        }

        public bool IsIssuerValid()
        {
            // True only when none of the issuer list's bits appear in the status; the owner and
            // date checks below work the same way on their own lists.
            return CertificateContains(_issuerRelatedErrors) == false;
        }

        private bool CertificateContains(IEnumerable<ValidationStatus> errors)
        {
            // Any stops at the first bit that is present; an empty list would count as clean.
            return errors.Any(IsPresent);
        }

        private bool IsPresent(ValidationStatus issue)
        {
            // HasFlag is true when every bit of issue is set in Status; because each listed value
            // is one bit, this tests that single bit.
            return _validationResult.Status.HasFlag(issue);
        }

        public bool IsOwnerValid()
        {
            return CertificateContains(_ownerRelatedErrors) == false;
        }

        public bool IsDateTimeValid()
        {
            return CertificateContains(_dateTimeRelatedErrors) == false;
        }
    }
}
