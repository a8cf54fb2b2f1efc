namespace Firefly2.Serial.Firmata2;

/// <summary>
/// Stages a session passes through, from Idle to Running or Incompatible.
/// </summary>
public enum SessionState
{
    Idle,
    AwaitingHello,
    AwaitingCapabilities,
    Pushing,
    Running,
    Incompatible
}
