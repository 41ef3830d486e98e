/*
 * Lists the host's states: logged out, working, needing a password, running.
 */
namespace VRHost;

internal enum HostState { LoggedOut, Working, NeedPassword, Running }
