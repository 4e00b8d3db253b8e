/*
 * Immutable record holding one firewall profile's name, enabled state and default inbound action.
 */
namespace Galveno;

internal sealed record FirewallProfile(string Name, string Enabled, string DefaultInboundAction);
