using System;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// A failed certificate, key or registry operation; the inner exception is what the system threw.
/// </summary>
public sealed class CertificateServiceException(string message, Exception? innerException = null)
    : Exception(message, innerException);
