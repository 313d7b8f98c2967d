/*
 * Lists the add-in's lifecycle stages, from not initialized through connecting and disconnecting
 * to faulted.
 */
namespace TalveVia.ComAddIn
{
    internal enum AddInState
    {
        NotInitialized = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3,
        Disconnected = 4,
        Faulted = 5
    }
}
