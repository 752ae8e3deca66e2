/*
 * Lifecycle of a combat session, stored in history as an integer.
 */
namespace AionDpsMeter.Services.Services.Session;

public enum SessionState
{
    Active,
    Completed,
    Wiped
}
