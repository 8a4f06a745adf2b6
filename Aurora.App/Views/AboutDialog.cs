/*
 * Builds a fixed about window entirely in the constructor: a brand mark, the product name, a
 * version line, a description, a credits panel and two buttons. Each element goes in through
 * AddBody, so the order of those calls is the order in which the elements are stacked. The version
 * line is filled when the window is built, from App.Services.Version and the running runtime's
 * Environment.Version.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Aurora.App.Services;
using Aurora.App.Views.Controls;

namespace Aurora.App.Views;

public sealed class AboutDialog : DialogWindow
{
    public AboutDialog() : base(520)
    {
        SetTitle("关于spaceCL");

        // Brand mark: a gradient circle with a check path.
        var mark = new Grid { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left };
        mark.Children.Add(new System.Windows.Shapes.Ellipse { Fill = (Brush?)TryResource("Brush.PrimaryGradient") });
        // The ellipse fills the 64 by 64 grid, and the path is centred over it at 28 by 28 with
        // Uniform stretch, so the check keeps its proportions whatever the geometry's own
        // coordinates are.
        mark.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Icons.Make(Icons.Check),
            Stroke = Brushes.White,
            StrokeThickness = 3,
            Width = 28, Height = 28,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        AddBody(mark);

        AddBody(new TextBlock
        {
            Text = "spaceCL · spaceCL",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 12, 0, 0),
        });

        // Environment.Version reports the runtime the app is actually running on, so this text can
        // differ between machines even for the same build.
        AddBody(BodyText($"版本 v{App.Services.Version} · 基于 .NET {Environment.Version} 与 WPF 构建", true));

        AddBody(BodyText(
            "一个从零实现的 Minecraft 启动器：界面交互参考 PCL（Plain Craft Launcher），下载与启动的工程思路参考 HMCL 等开源启动器的公开文档，未复制其源代码。", true));

        var credits = new Border
        {
            Background = (Brush?)TryResource("Brush.SurfaceAlt"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 12, 0, 0),
            Child = BodyText(
                "致谢：PCL / HMCL / Fabric / Quilt / Forge / NeoForge / BMCLAPI / Modrinth / Adoptium / LittleSkin\n" +
                "Minecraft 是 Mojang Studios 的商标；本项目与 Mojang、Microsoft 无隶属关系。\n" +
                "本项目以 MIT 许可证开源。", true),
        };
        AddBody(credits);

        // Opening the project page leaves the dialog open; only the second button, which is handed
        // Close directly, dismisses it.
        AddButton("打开项目主页", false, () => Ui.OpenUrl("https://github.com/"));
        AddButton("关闭", true, Close);
    }
}
