namespace Selrelia.Client;

/// <summary>One vocabulary for what goes wrong, whatever the
/// transport.</summary>
public enum ErrorKind
{
    /// <summary>The portal address is not a portal.</summary>
    BadAddress,
    /// <summary>The host could not be reached.</summary>
    NoNetwork,
    /// <summary>The certificate could not be verified.</summary>
    Tls,
    /// <summary>Student number and access code do not match.</summary>
    BadCode,
    /// <summary>The publication or attempt is no longer open.</summary>
    SessionClosed,
    /// <summary>Client and server do not speak the same protocol.</summary>
    Incompatible,
    /// <summary>The token is bad or revoked.</summary>
    Unauthorized,
    /// <summary>The captcha check failed.</summary>
    Captcha,
    /// <summary>Too many failures from this address.</summary>
    RateLimited,
    /// <summary>The activation limit is used up.</summary>
    LicenseLimit,
    /// <summary>The server's disk is full.</summary>
    DiskFull,
    /// <summary>The server is temporarily unable to serve.</summary>
    Server,
    /// <summary>The server rejected the request.</summary>
    Rejected,
    /// <summary>The request timed out.</summary>
    Timeout,
    /// <summary>The server's answer failed signature verification.</summary>
    Tampered,
}
