/*
 * Lists four device postures that IProvideContortion reports and overrides.
 */
namespace ElteRen.Models;

public enum Contortion
{
  Closed,
  Clamshell,
  Tent,
  Tablet,
}
