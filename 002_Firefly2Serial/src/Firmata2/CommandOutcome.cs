/*
 * Five outcome states a command can be in, from Pending to Orphaned.
 */
namespace Firefly2.Serial.Firmata2;


public enum CommandOutcome
{
    Pending,
    Ok,
    Warning,
    Error,
    Orphaned
}
