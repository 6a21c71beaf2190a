using System.Drawing;

namespace Orbit
{
  /// <summary>Colours of the window: page background, list header background and header text.</summary>
  static class Brand
  {
    public static readonly Color Background=Color.FromArgb(246,248,251), Surface=Color.FromArgb(28,49,84), Text=Color.White;
  }
}
