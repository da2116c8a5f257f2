/*
 * Display orientations as uint values: None is zero, and each other member is a single bit.
 */
namespace ElteRen.Models;

public enum DisplayOrientation : uint
{
  None = 0,
  Landscape = 1,
  Portrait = 2,
  LandscapeFlipped = 4,
  PortraitFlipped = 8
}
