// Stand-in for Rebex's libraries (they need a paid licence): the server certificate chain that
// RebexCertificateHelper reads, validated through System.Security's X509 classes.
namespace Rebex.Security.Certificates
{
    using System;
    using System.Security.Cryptography.X509Certificates;

    [Flags]
    public enum ValidationStatus : long
    {
        TimeNotValid = 0x1,
        CnNotMatch = 0x4,
        UsageNotValid = 0x10,
        RootNotTrusted = 0x80,
        SignatureNotValid = 0x100,
        IncompleteChain = 0x200
    }

    public enum ValidationOptions
    {
        None
    }

    public class ValidationResult
    {
        public ValidationResult(ValidationStatus status)
        {
            Status = status;
        }

        public bool Valid
        {
            get { return Status == 0; }
        }

        public ValidationStatus Status { get; private set; }
    }

    public class DistinguishedName
    {
        private readonly X500DistinguishedName _name;

        public DistinguishedName(X500DistinguishedName name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name.Name;
        }
    }

    public class Certificate
    {
        private readonly X509Certificate2 _certificate;

        public Certificate(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        public DistinguishedName GetSubject()
        {
            return new DistinguishedName(_certificate.SubjectName);
        }

        public DistinguishedName GetIssuer()
        {
            return new DistinguishedName(_certificate.IssuerName);
        }

        public DateTime GetEffectiveDate()
        {
            return _certificate.NotBefore;
        }

        public DateTime GetExpirationDate()
        {
            return _certificate.NotAfter;
        }
    }

    public class CertificateChain
    {
        private readonly X509Certificate2 _leaf;
        private readonly X509Chain _serverChain;

        public CertificateChain(X509Certificate2 leaf, X509Chain serverChain)
        {
            _leaf = leaf;
            _serverChain = serverChain;
        }

        public Certificate LeafCertificate
        {
            get { return new Certificate(_leaf); }
        }

        /// <summary>
        /// This stub ignores the options argument and never checks revocation, whereas Rebex
        /// applies the validation options it is given.
        /// </summary>
        public ValidationResult Validate(string serverName, ValidationOptions options)
        {
            ValidationStatus status = 0;
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                if (_serverChain != null)
                {
                    foreach (var element in _serverChain.ChainElements)
                    {
                        chain.ChainPolicy.ExtraStore.Add(element.Certificate);
                    }
                }

                chain.Build(_leaf);
                foreach (var chainStatus in chain.ChainStatus)
                {
                    status |= ToValidationStatus(chainStatus.Status);
                }
            }

            if (!_leaf.MatchesHostname(serverName))
            {
                status |= ValidationStatus.CnNotMatch;
            }

            return new ValidationResult(status);
        }

        private static ValidationStatus ToValidationStatus(X509ChainStatusFlags flags)
        {
            switch (flags)
            {
                case X509ChainStatusFlags.NotTimeValid:
                    return ValidationStatus.TimeNotValid;
                case X509ChainStatusFlags.NotValidForUsage:
                    return ValidationStatus.UsageNotValid;
                case X509ChainStatusFlags.UntrustedRoot:
                    return ValidationStatus.RootNotTrusted;
                case X509ChainStatusFlags.NotSignatureValid:
                    return ValidationStatus.SignatureNotValid;
                case X509ChainStatusFlags.PartialChain:
                    return ValidationStatus.IncompleteChain;
                default:
                    // Chain problems other than these five map to 0 and are dropped in this stub,
                    // so Valid can be true for a chain that Rebex would report as failing, for
                    // example because of revocation.
                    return 0;
            }
        }
    }
}
