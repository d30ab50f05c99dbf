/*
 * Seven status values, from Idle, Ringing and Talking to Ok, Warn, Error and Info.
 */
namespace HikariDenwa.Core.Theme;

public enum StatusState
{
    Idle,
    Ringing,
    Talking,
    Ok,
    Warn,
    Error,
    Info,
}
