/*
 * Builds the main window's list-item views in code. Factory methods turn LanguageOption,
 * PatchNoteDisplay, CountdownCell and SlideDot items into controls whose text, width, brush and
 * command are bound by property name to the item. Two further methods supply horizontal panels for
 * the countdown and slide-dot lists. Pointer enter and exit on the slide area pause and resume the
 * carousel through the view model, and do nothing when DataContext is not a MainViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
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
        // A corner radius of 3 is half the 6-unit height, so the bar's ends are fully round.
        // SlideDot is a plain class with init-only properties and no change notification, so its
        // bindings keep the value read when the item is shown.
        var bar = new Border
        {
            Height = 6,
            CornerRadius = new CornerRadius(3)
        };
        bar.Bind(Layoutable.WidthProperty, new Binding(nameof(SlideDot.Width)));
        bar.Bind(Border.BackgroundProperty, new Binding(nameof(SlideDot.Brush)));

        var button = new Button { Content = bar };
        // The "dot" class lets styles target these buttons, and clicking one runs the item's
        // Select command.
        button.Classes.Add("dot");
        button.Bind(Button.CommandProperty, new Binding(nameof(SlideDot.Select)));
        return button;
    });

    /// <summary>
    /// Hovering over the slide area pauses the carousel until the pointer leaves.
    /// </summary>
    private void OnSlidePointerEntered(object? sender, PointerEventArgs e) => (DataContext as MainViewModel)?.SetCarouselPaused(true);

    private void OnSlidePointerExited(object? sender, PointerEventArgs e) => (DataContext as MainViewModel)?.SetCarouselPaused(false);

    private static Control CreateLanguageOptionView(LanguageOption option, INameScope _)
        => new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(LanguageOption.Name)) };

    private static Control CreatePatchNoteView(PatchNoteDisplay note, INameScope _)
    {
        var panel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(PatchNoteDisplay.Header)),
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
        });
        // Each bullet string binds with an empty path, so StringFormat applies to the string
        // itself; for example, "Fixed crash" shows as "• Fixed crash".
        panel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(PatchNoteDisplay.Bullets)),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding { StringFormat = "• {0}" },
                Foreground = new SolidColorBrush(Color.Parse("#FFD8E0E8")),
                TextWrapping = TextWrapping.Wrap,
            }),
        });
        return panel;
    }

    private static Panel CreateCountdownItemsPanel() => new StackPanel { Orientation = Orientation.Horizontal };

    private static Control CreateCountdownCellView(CountdownCell cell, INameScope _)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // A cell marked Colon gets a ":" before its digits, so cells "05" and "12", the second
        // with Colon, render as "05 : 12".
        if (cell.Colon)
            row.Children.Add(new TextBlock { Text = ":", FontSize = 30, FontWeight = FontWeight.Bold, Foreground = Brushes.White, Margin = new Thickness(6, 0, 6, 0) });
        row.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(CountdownCell.Value)),
                    FontSize = 30,
                    FontWeight = FontWeight.ExtraBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(CountdownCell.Unit)),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.Parse("#FFFFD166")),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            }
        });
        return row;
    }

    private static Panel CreateSlideDotsItemsPanel() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

    /// <summary>
    /// Every dot reuses the one static template; Build may return null, hence the nullable return
    /// type.
    /// </summary>
    private static Control? CreateSlideDotView(SlideDot dot, INameScope _) => SlideDotTemplate.Build(dot);
}
