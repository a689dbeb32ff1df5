using System.Windows;
using AlviZa.Builder;
using AlviZa.Vpn;

namespace AlviZa.Theme;

/// <summary>
/// Visual-chrome skin: a paint-layer switch over colour and frame only.
/// It carries no functional behaviour.
/// </summary>
public enum ZenletecSkin
{
    /// <summary>The current palette as-is — the unskinned default.</summary>
    Standard,
    /// <summary>Glass-style skin.</summary>
    Glass,
    /// <summary>Dark skin.</summary>
    Onyx,
}

/// <summary>Layout variant, orthogonal to the colour skin.</summary>
public enum ConnectLayout
{
    /// <summary>The default layout.</summary>
    Standard,
    /// <summary>Layout with the connect controls at the bottom.</summary>
    Bottom,
}
