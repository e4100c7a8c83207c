/*
 * Six outcomes numbered from zero, so an unset value reads as Granted.
 */
namespace FileSyncClient.Services;

public enum ShareAccess
{
    Granted,
    Gone,
    Denied,
    PasscodeNeeded,
    WrongPasscode,
    TooManyTries,
}
