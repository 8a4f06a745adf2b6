/*
 * Holds icon shapes as path data strings on a 24x24 grid, and Make turns a string into a WPF
 * Geometry by calling Geometry.Parse. Upper-case commands use absolute coordinates: M moves, L
 * draws lines, H and V draw horizontal and vertical lines, A draws arcs, C draws cubic curves and
 * Z closes a figure.
 */
using System.Windows.Media;

namespace Aurora.App.Views.Controls;

/// <summary>
/// 基于 WPF 几何路径的内置图标库，统一 24x24 视口的线条风格。
/// 不依赖图标字体，保证离线环境和打包后都能正常显示。
/// </summary>
public static class Icons
{
    /// <summary>
    /// The roof peak sits at 12,3, and the door gap runs from x 9.5 to 14.5 between the two walls.
    /// </summary>
    public const string Home = "M12 3 L21 10.5 V21 H14.5 V15 H9.5 V21 H3 V10.5 Z";
    public const string Download = "M12 3 V14 M7.5 9.5 L12 14 L16.5 9.5 M4 18 H20";
    public const string Mods = "M4 4 H10 V10 H4 Z M14 4 H20 V10 H14 Z M4 14 H10 V20 H4 Z M14 14 H20 V20 H14 Z";
    public const string Instances = "M3 7 L12 3 L21 7 L12 11 Z M3 12 L12 16 L21 12 M3 17 L12 21 L21 17";
    /// <summary>
    /// The two arcs of radius 4 between 12,8 and 12,16 form the centre circle; the eight short
    /// segments around it are the spokes.
    /// </summary>
    public const string Settings = "M12 8 A4 4 0 1 0 12 16 A4 4 0 1 0 12 8 Z M12 2 V4 M12 20 V22 M2 12 H4 M20 12 H22 M4.9 4.9 L6.3 6.3 M17.7 17.7 L19.1 19.1 M4.9 19.1 L6.3 17.7 M17.7 6.3 L19.1 4.9";
    public const string Play = "M7 4 L20 12 L7 20 Z";
    public const string Stop = "M6 6 H18 V18 H6 Z";
    /// <summary>
    /// The circle has radius 6.5 around 10.5,10.5, and the handle runs from 15.5,15.5 to 21,21.
    /// </summary>
    public const string Search = "M10.5 4 A6.5 6.5 0 1 0 10.5 17 A6.5 6.5 0 1 0 10.5 4 Z M15.5 15.5 L21 21";
    public const string Folder = "M3 6 H10 L12 8 H21 V19 H3 Z";
    public const string Plus = "M12 4 V20 M4 12 H20";
    public const string Check = "M4 12 L9 17 L20 6";
    public const string Close = "M5 5 L19 19 M19 5 L5 19";
    public const string ChevronDown = "M5 9 L12 16 L19 9";
    public const string ChevronRight = "M9 5 L16 12 L9 19";
    public const string ChevronLeft = "M15 5 L8 12 L15 19";
    /// <summary>
    /// One large arc of radius 8 forms an open circle, and the short polyline adds the arrowhead at
    /// its end.
    /// </summary>
    public const string Refresh = "M20 12 A8 8 0 1 1 16.5 5.3 M16 3 L16.8 6.5 L20.3 5.7";
    public const string Trash = "M4 7 H20 M9 7 V4 H15 V7 M6 7 L7 21 H17 L18 7 M10 11 V17 M14 11 V17";
    public const string Edit = "M4 20 L4 16 L15 5 L19 9 L8 20 Z M13 7 L17 11";
    public const string User = "M12 4 A4 4 0 1 0 12 12 A4 4 0 1 0 12 4 Z M4 21 C4 16 7 14.5 12 14.5 C17 14.5 20 16 20 21";
    public const string Shield = "M12 3 L20 6 V12 C20 17 16.5 20 12 21.5 C7.5 20 4 17 4 12 V6 Z";
    public const string Star = "M12 3.5 L14.6 9.2 L20.8 10 L16.2 14.3 L17.4 20.5 L12 17.4 L6.6 20.5 L7.8 14.3 L3.2 10 L9.4 9.2 Z";
    public const string Box = "M3 7 L12 3 L21 7 V16 L12 21 L3 16 Z M3 7 L12 11 L21 7 M12 11 V21";
    public const string Java = "M9 18 C9 18 8 20 10 21 M14 3 C16 5 15 7 17 9 C19 11 18 13 16 15 M7 4 C12 4 13 8 11 11 C9 14 10 16 13 15";
    /// <summary>
    /// This figure is a circle of radius 9 around 12,12 made of two arcs, and the two vertical
    /// strokes inside it form the letter.
    /// </summary>
    public const string Info = "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M12 10 V16 M12 7 V8";
    public const string Warn = "M12 3 L22 20 H2 Z M12 9 V14 M12 17 V18";
    /// <summary>
    /// The outer shape uses arcs of radius 9 together with curves; the three short strokes inside
    /// are the paint dots.
    /// </summary>
    public const string Palette = "M12 3 A9 9 0 1 0 12 21 C14 21 14 19 13 18 C12 17 13 15 15 15 H18 C20 15 21 13 21 11 A9 9 0 0 0 12 3 Z M7 10 V11 M11 7 V8 M16 9 V10";
    public const string Globe = "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M3 12 H21 M12 3 C15 7 15 17 12 21 M12 3 C9 7 9 17 12 21";
    public const string Link = "M10 13 A5 5 0 0 0 17 13 L19 11 A5 5 0 0 0 12 4 L11 5 M14 11 A5 5 0 0 0 7 11 L5 13 A5 5 0 0 0 12 20 L13 19";
    public const string Cpu = "M6 6 H18 V18 H6 Z M9 9 H15 V15 H9 Z M9 2 V6 M15 2 V6 M9 18 V22 M15 18 V22 M2 9 H6 M2 15 H6 M18 9 H22 M18 15 H22";
    public const string Power = "M12 3 V12 M6.5 6.5 A7.5 7.5 0 1 0 17.5 6.5";
    /// <summary>
    /// The crescent is made from one large arc and one smaller arc drawn back to the start point.
    /// </summary>
    public const string Moon = "M20 14 A8 8 0 1 1 10 4 A6.5 6.5 0 0 0 20 14 Z";
    public const string Sun = "M12 7 A5 5 0 1 0 12 17 A5 5 0 1 0 12 7 Z M12 1 V4 M12 20 V23 M1 12 H4 M20 12 H23 M4.2 4.2 L6.3 6.3 M17.7 17.7 L19.8 19.8 M4.2 19.8 L6.3 17.7 M17.7 6.3 L19.8 4.2";
    public const string Sparkle = "M12 3 L13.8 9.2 L20 11 L13.8 12.8 L12 19 L10.2 12.8 L4 11 L10.2 9.2 Z";
    /// <summary>
    /// The body is built from two curves, the fins are drawn as open polylines, and the final
    /// stroke is the window.
    /// </summary>
    public const string Rocket = "M12 3 C16 5 18 9 18 13 L15 16 H9 L6 13 C6 9 8 5 12 3 Z M9 16 L7 21 L11 19 M15 16 L17 21 L13 19 M12 9 V12";

    /// <summary>把路径描述解析成可绑定的 <see cref="Geometry"/>。</summary>
    public static Geometry Make(string data) => Geometry.Parse(data);
}
