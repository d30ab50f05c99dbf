// Part of the SIP and RTP library replacement (see README.md): SIP methods and status codes (RFC 3261).
namespace SIPSorcery.SIP;

/// <summary>The methods this replacement handles; a request with any other method fails to parse and is dropped.</summary>
public enum SIPMethodsEnum
{
    REGISTER,
    INVITE,
    ACK,
    BYE,
    CANCEL,
    UPDATE,
}

/// <summary>Values are the SIP status codes; a received code missing here keeps its number.</summary>
public enum SIPResponseStatusCodesEnum
{
    Ringing = 180,
    Ok = 200,
    BadRequest = 400,
    Unauthorised = 401,
    Forbidden = 403,
    ProxyAuthenticationRequired = 407,
    TemporarilyUnavailable = 480,
    BusyHere = 486,
    RequestTerminated = 487,
    NotAcceptableHere = 488,
    InternalServerError = 500,
    ServiceUnavailable = 503,
}

internal static class SIPReasons
{
    public static string For(SIPResponseStatusCodesEnum status) => status switch
    {
        SIPResponseStatusCodesEnum.Ringing => "Ringing",
        SIPResponseStatusCodesEnum.Ok => "OK",
        SIPResponseStatusCodesEnum.BadRequest => "Bad Request",
        SIPResponseStatusCodesEnum.Unauthorised => "Unauthorized",
        SIPResponseStatusCodesEnum.Forbidden => "Forbidden",
        SIPResponseStatusCodesEnum.ProxyAuthenticationRequired => "Proxy Authentication Required",
        SIPResponseStatusCodesEnum.TemporarilyUnavailable => "Temporarily Unavailable",
        SIPResponseStatusCodesEnum.BusyHere => "Busy Here",
        SIPResponseStatusCodesEnum.RequestTerminated => "Request Terminated",
        SIPResponseStatusCodesEnum.NotAcceptableHere => "Not Acceptable Here",
        SIPResponseStatusCodesEnum.InternalServerError => "Server Internal Error",
        SIPResponseStatusCodesEnum.ServiceUnavailable => "Service Unavailable",
        _ => "Unknown",
    };
}
