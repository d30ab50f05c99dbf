// Part of the SIP and RTP library replacement (see README.md): SIP methods and status codes (RFC 3261).
namespace SIPSorcery.SIP;

/// <summary>The RFC 3261 methods and the extensions that peers commonly send; others fail to parse.</summary>
public enum SIPMethodsEnum
{
    REGISTER,
    INVITE,
    ACK,
    BYE,
    CANCEL,
    OPTIONS,
    UPDATE,
    PRACK,
    INFO,
    NOTIFY,
    SUBSCRIBE,
    MESSAGE,
    REFER,
    PUBLISH,
}

/// <summary>Values are the SIP status codes; a received code missing here keeps its number.</summary>
public enum SIPResponseStatusCodesEnum
{
    Trying = 100,
    Ringing = 180,
    SessionProgress = 183,
    Ok = 200,
    BadRequest = 400,
    Unauthorised = 401,
    Forbidden = 403,
    NotFound = 404,
    ProxyAuthenticationRequired = 407,
    RequestTimeout = 408,
    TemporarilyUnavailable = 480,
    CallLegTransactionDoesNotExist = 481,
    BusyHere = 486,
    RequestTerminated = 487,
    NotAcceptableHere = 488,
    InternalServerError = 500,
    NotImplemented = 501,
    ServiceUnavailable = 503,
    Decline = 603,
}

internal static class SIPReasons
{
    public static string For(SIPResponseStatusCodesEnum status) => status switch
    {
        SIPResponseStatusCodesEnum.Trying => "Trying",
        SIPResponseStatusCodesEnum.Ringing => "Ringing",
        SIPResponseStatusCodesEnum.SessionProgress => "Session Progress",
        SIPResponseStatusCodesEnum.Ok => "OK",
        SIPResponseStatusCodesEnum.BadRequest => "Bad Request",
        SIPResponseStatusCodesEnum.Unauthorised => "Unauthorized",
        SIPResponseStatusCodesEnum.Forbidden => "Forbidden",
        SIPResponseStatusCodesEnum.NotFound => "Not Found",
        SIPResponseStatusCodesEnum.ProxyAuthenticationRequired => "Proxy Authentication Required",
        SIPResponseStatusCodesEnum.RequestTimeout => "Request Timeout",
        SIPResponseStatusCodesEnum.TemporarilyUnavailable => "Temporarily Unavailable",
        SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist => "Call/Transaction Does Not Exist",
        SIPResponseStatusCodesEnum.BusyHere => "Busy Here",
        SIPResponseStatusCodesEnum.RequestTerminated => "Request Terminated",
        SIPResponseStatusCodesEnum.NotAcceptableHere => "Not Acceptable Here",
        SIPResponseStatusCodesEnum.InternalServerError => "Server Internal Error",
        SIPResponseStatusCodesEnum.NotImplemented => "Not Implemented",
        SIPResponseStatusCodesEnum.ServiceUnavailable => "Service Unavailable",
        SIPResponseStatusCodesEnum.Decline => "Decline",
        _ => "Unknown",
    };
}
