using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using CyriLin.ViewModels;

namespace CyriLin.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>Slayt göstergesi noktası: "dot" sınıflı düğme içinde yuvarlatılmış çubuk.</summary>
    private static readonly FuncDataTemplate<SlideDot> SlideDotTemplate = new((_, _) =>
    {
        var bar = new Border
        {
            Height = 6d,
            CornerRadius = new CornerRadius(3d, 3d, 3d, 3d)
        };
        bar.Bind(Layoutable.WidthProperty, new Binding(nameof(SlideDot.Width)));
        bar.Bind(Border.BackgroundProperty, new Binding(nameof(SlideDot.Brush)));

        var button = new Button { Content = bar };
        button.Classes.Add("dot");
        button.Bind(Button.CommandProperty, new Binding(nameof(SlideDot.Select)));
        return button;
    });
}
