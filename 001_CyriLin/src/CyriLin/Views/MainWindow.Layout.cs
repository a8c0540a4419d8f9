/*
 * Builds the whole main window in code, with no markup. It sets the window's fixed size and
 * registers shared button styles on the window. It then builds one root panel whose layers stack
 * in this order: background image, gradient shade, loading screen, offline screen, and the main
 * grid. Almost every changing value comes from a string-named `Binding`, which resolves against
 * the window's `DataContext`. A renamed or missing property therefore fails quietly at run time
 * rather than at compile time. Visibility flags decide which layers show. The order in which
 * layers are added decides which one draws on top.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using CyriLin.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace CyriLin.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Window setup. The window is 940×580 and cannot be resized, so the fixed pixel sizes further
    /// down, such as the 360-wide notes column and the 470-wide slide panel, are laid out for that
    /// size only. Styles are added before `Content` is assigned, so they are already in the
    /// window's style list when the tree is attached. A `Button` anywhere below the window picks up
    /// a style when it carries the matching class name.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "CyriLin";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://CyriLin/Assets/icone.ico")));
        Width = 940;
        Height = 580;
        this[!Visual.FlowDirectionProperty] = new Binding("FlowDirection");
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.None };

        AddButtonStyles();
        Content = BuildRoot();
    }

    /// <summary>
    /// Parses an `#AARRGGBB` string into an immutable brush, which can be shared safely. The first
    /// byte is alpha: `#00FFFFFF` is fully transparent and `#FF…` is opaque. `Color.Parse` throws
    /// on a malformed string, so a typo here fails while the window is being built.
    /// </summary>
    private static IBrush Solid(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

    private static Bitmap LoadBitmap(string uri)
    {
        using var stream = AssetLoader.Open(new Uri(uri));
        return new Bitmap(stream);
    }

    /// <summary>
    /// Returns a new collection on each call, so the background image and the slide panel each own
    /// their own transition. When the bound `SlideOpacity` changes, both animate toward the new
    /// value over 220 ms instead of jumping.
    /// </summary>
    private static Transitions OpacityTransitions() => new Transitions
    {
        new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(220) }
    };

    /// <summary>
    /// Registers every button style by class name: `primary`, `arrow`, `dot` and `link`. A plain
    /// selector such as `Button.primary` sets properties on the button itself. Selectors that go
    /// through `Template().OfType&lt;ContentPresenter&gt;()` set the colour directly on the
    /// presenter inside the button's template, which is the element that paints the fill. Hover,
    /// press and disabled colours are therefore placed on the presenter, not on the button's
    /// `Background`.
    /// </summary>
    private void AddButtonStyles()
    {
        // Large call-to-action button. Height 60 with corner radius 30 makes both ends fully
        // round, because the radius is half the height. Changing one of these values without the
        // other loses the pill shape.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 60d),
                new Setter(Layoutable.MinWidthProperty, 260d),
                new Setter(TemplatedControl.FontSizeProperty, 22d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(TemplatedControl.ForegroundProperty, Solid("#FFFFFFFF")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(30)),
                new Setter(TemplatedControl.BackgroundProperty, Solid("#FF27AE60")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // Lighter fill while the pointer is over a primary button. This is applied on the
        // presenter, so the base `Background` setter does not need to change.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Solid("#FF2ECC71")) }
        });
        // Grey fill while the button is disabled. The primary button's `IsEnabled` is bound to
        // `PrimaryButtonEnabled`, so this shows whenever that value is false.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Solid("#FF3A4A5A")) }
        });

        // Small square slide-navigation button. MinWidth and MinHeight are reset to 0 so that the
        // fixed 26×26 size is not enlarged by any larger minimum coming from other styles. The
        // fill alpha `0x73` is 115/255, which is about 45% black.
        Styles.Add(new Style(x => x.OfType<Button>().Class("arrow"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 26d),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(TemplatedControl.BackgroundProperty, Solid("#73000000")),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // Darker fill on hover: alpha `0xB3` is 179/255, about 70% black.
        Styles.Add(new Style(x => x.OfType<Button>().Class("arrow").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Solid("#B3000000")) }
        });

        // Bare hit area for a slide dot. The fill is transparent and there is no border, so only
        // the template content is drawn. The 8-pixel top and bottom padding makes the clickable
        // area taller than the dot itself.
        Styles.Add(new Style(x => x.OfType<Button>().Class("dot"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 8, 0, 8)),
                new Setter(TemplatedControl.BackgroundProperty, Solid("#00FFFFFF")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // Keeps the dot's presenter transparent while it is hovered or pressed, so no hover or
        // press fill appears behind the dot.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("dot").Class(":pointerover").Template().OfType<ContentPresenter>(),
            x.OfType<Button>().Class("dot").Class(":pressed").Template().OfType<ContentPresenter>()))
        {
            // The transparent fill is set explicitly here, rather than left unset, so that it
            // holds even while another style would otherwise colour the presenter in these states.
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Solid("#00FFFFFF")) }
        });

        // Coloured pill-style link button, used for Retry, the slide link and the launcher
        // download.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Solid("#FFE94560")),
                new Setter(TemplatedControl.ForegroundProperty, Solid("#FFFFFFFF")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 8, 16, 8)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // Repeats the base colours on the presenter. Without this, the presenter could show a
        // different fill from the one the button declares when it is neither hovered nor pressed.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Solid("#FFE94560")),
                new Setter(ContentPresenter.ForegroundProperty, Solid("#FFFFFFFF")),
            }
        });
        // Lighter fill on hover. The foreground is also restated so the text stays white.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Solid("#FFFF5A73")),
                new Setter(ContentPresenter.ForegroundProperty, Solid("#FFFFFFFF")),
            }
        });
        // Darker fill while pressed. This style is added after the hover style, and a pressed
        // button is normally also hovered. When both match, this later style's colour wins.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Solid("#FFC9384F")) }
        });
    }

    /// <summary>
    /// Layers the window content in one `Panel`. A later child draws over an earlier one and
    /// receives input first where it is visible and hit-testable. Each overlay switches on its own
    /// bound flag.
    /// </summary>
    private Panel BuildRoot()
    {
        // Dark base colour, seen wherever the background image has not loaded or is faded out.
        var root = new Panel { Background = Solid("#FF0D1020") };

        // Full-window background image. `UniformToFill` keeps its aspect ratio and crops any
        // overflow. Its opacity follows `SlideOpacity` through the 220 ms transition, so it fades
        // together with the slide texts.
        root.Children.Add(new Image
        {
            [!Image.SourceProperty] = new Binding("BackgroundImage"),
            Stretch = Stretch.UniformToFill,
            [!Visual.OpacityProperty] = new Binding("SlideOpacity"),
            Transitions = OpacityTransitions(),
        });

        // Shading layer that keeps text readable over the image. `IsHitTestVisible = false` lets
        // clicks pass through to the controls underneath. Without it, this full-window layer would
        // block input wherever nothing above it is hit-testable.
        root.Children.Add(new Panel
        {
            [!Visual.IsVisibleProperty] = new Binding("ShowMainLayout"),
            IsHitTestVisible = false,
            Children =
            {
                new Border
                {
                    // Vertical gradient. It is 55% dark at the top (alpha `0x8C`), clear from 22%
                    // to 45% of the height, then darkens to 90% (alpha `0xE6`) at the bottom,
                    // behind the play controls.
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(Color.Parse("#8C080A18"), 0),
                            new GradientStop(Color.Parse("#00080A18"), 0.22),
                            new GradientStop(Color.Parse("#00080A18"), 0.45),
                            new GradientStop(Color.Parse("#E6080A18"), 1),
                        }
                    }
                },
                new Border
                {
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(Color.Parse("#00080A18"), 0.52),
                            new GradientStop(Color.Parse("#BF080A18"), 0.72),
                            new GradientStop(Color.Parse("#D9080A18"), 1),
                        }
                    }
                },
            }
        });

        // Loading screen: logo, indeterminate progress bar and status text, centred in the window.
        // It shows while `IsLoading` is true.
        root.Children.Add(new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 16,
            Children =
            {
                new Image
                {
                    // The logo is loaded fresh for this screen. A visual can have only one parent,
                    // so the same `Image` control cannot be reused in the other screens.
                    Source = LoadBitmap("avares://CyriLin/Assets/LogoJaldeno.png"),
                    Height = 90,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new ProgressBar { IsIndeterminate = true, Width = 260 },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("StatusText"),
                    Foreground = Solid("#FFAAAABB"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            }
        });

        // Offline screen, shown while `IsOffline` is true. Status text wraps within 460 pixels and
        // is centred. The `link` button runs `RetryCommand` with the label from `RetryText`.
        root.Children.Add(new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsOffline"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 18,
            MaxWidth = 460,
            Children =
            {
                new Image
                {
                    // A separate decoded logo, for the same single-parent reason as the loading
                    // screen.
                    Source = LoadBitmap("avares://CyriLin/Assets/LogoJaldeno.png"),
                    Height = 90,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("StatusText"),
                    Foreground = Solid("#FFE0E0E0"),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                },
                new Button
                {
                    [!ContentControl.ContentProperty] = new Binding("RetryText"),
                    [!Button.CommandProperty] = new Binding("RetryCommand"),
                    Classes = { "link" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            }
        });

        // The main grid is added last, so it draws above every other layer when visible.
        root.Children.Add(BuildMainGrid());
        return root;
    }

    /// <summary>
    /// Main layout with two columns and three rows. The right column is fixed at 360 pixels, and
    /// the left column takes the rest: 940 minus the 28-pixel margin on both sides leaves 884, so
    /// the left column is 524. The top and bottom rows size to their content, and the middle row
    /// takes the remaining height. Several children deliberately share cells, and their visibility
    /// flags choose which ones appear.
    /// </summary>
    private Grid BuildMainGrid()
    {
        var grid = new Grid
        {
            [!Visual.IsVisibleProperty] = new Binding("ShowMainLayout"),
            Margin = new Thickness(28),
            ColumnDefinitions = new ColumnDefinitions("*,360"),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
        };

        // Logo in the top-left cell, pinned to the top.
        grid.Children.Add(new Image
        {
            [Grid.RowProperty] = 0,
            [Grid.ColumnProperty] = 0,
            Source = LoadBitmap("avares://CyriLin/Assets/LogoJaldeno.png"),
            Height = 70,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        });

        // Language picker in the top-right cell: a label followed by a combo box whose selection
        // is bound both ways to `SelectedLanguageOption`.
        grid.Children.Add(new StackPanel
        {
            [Grid.RowProperty] = 0,
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                new TextBlock
                {
                    // The item template is typed to `LanguageOption`. An item of any other type in
                    // `Languages` would not be rendered by this template.
                    [!TextBlock.TextProperty] = new Binding("LanguageLabel"),
                    Foreground = Solid("#FFAAAABB"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new ComboBox
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Languages"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedLanguageOption"),
                    MinWidth = 110,
                    ItemTemplate = new FuncDataTemplate<LanguageOption>(CreateLanguageOptionView),
                },
            }
        });

        // Patch-notes card in the middle-right cell. The 12-pixel left margin keeps it away from
        // the left column. Its background colour comes from the view model.
        grid.Children.Add(new Border
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(12, 16, 0, 0),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            [!Border.BackgroundProperty] = new Binding("NotesPanelBackground"),
            BorderBrush = Solid("#22FFFFFF"),
            BorderThickness = new Thickness(1),
            Child = new DockPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        // Docked to the top. The `ScrollViewer`, as the last child of the
                        // `DockPanel`, fills the remaining height, so a long list of notes scrolls
                        // inside the card instead of stretching the grid row.
                        [DockPanel.DockProperty] = Dock.Top,
                        [!TextBlock.TextProperty] = new Binding("PatchNotesHeader"),
                        FontSize = 18,
                        FontWeight = FontWeight.Bold,
                        Foreground = Solid("#FFFFFFFF"),
                        Margin = new Thickness(0, 0, 0, 10),
                    },
                    new ScrollViewer
                    {
                        Content = new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("PatchNotes"),
                            ItemTemplate = new FuncDataTemplate<PatchNoteDisplay>(CreatePatchNoteView),
                        }
                    },
                }
            }
        });

        // Middle-left cell: the slide panel with the optional custom message below it, both
        // anchored to the bottom of the row.
        grid.Children.Add(new StackPanel
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 12, 16),
            Spacing = 12,
            Children =
            {
                BuildSlidePanel(),
                new Border
                {
                    [!Visual.IsVisibleProperty] = new Binding("ShowCustomBanner"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 10, 14, 10),
                    Background = Solid("#55E94560"),
                    BorderBrush = Solid("#FFE94560"),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("CustomMessage"),
                        Foreground = Solid("#FFFFFFFF"),
                        TextWrapping = TextWrapping.Wrap,
                    }
                },
            }
        });

        // Both of these go into row 2. The update banner spans both columns and is added after the
        // play panel, so if both are visible the banner draws on top and covers it.
        grid.Children.Add(BuildPlayPanel());
        grid.Children.Add(BuildUpdateBanner());

        // Game version label in the bottom-right cell, visible while `IsMain` is true. The update
        // banner also covers this cell, and draws over it because it was added earlier.
        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 2,
            [Grid.ColumnProperty] = 1,
            [!Visual.IsVisibleProperty] = new Binding("IsMain"),
            [!TextBlock.TextProperty] = new Binding("GameVersionLabel"),
            Foreground = Solid("#99FFFFFF"),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
        });

        return grid;
    }

    /// <summary>
    /// Builds the slide overlay: tag, title, text, countdown, countdown-end notice, link button and
    /// prev/next navigation. Each part has its own visibility binding, so a slide can show any
    /// subset of them. The whole panel fades through the shared opacity transition.
    /// </summary>
    private StackPanel BuildSlidePanel()
    {
        // The transparent `#00FFFFFF` background is set on purpose. A panel with a null background
        // is not hit-testable in its empty areas, so pointer enter and exit events would only fire
        // over the text. With this fill, they fire anywhere inside the panel's bounds.
        var slidePanel = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("ShowSlideTexts"),
            [!Visual.OpacityProperty] = new Binding("SlideOpacity"),
            Spacing = 8,
            MaxWidth = 470,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Solid("#00FFFFFF"),
            Transitions = OpacityTransitions(),
        };
        // The handlers are attached once, when the panel is built, and are never detached. The
        // panel lives as long as the window.
        slidePanel.PointerEntered += OnSlidePointerEntered;
        slidePanel.PointerExited += OnSlidePointerExited;

        // Tag badge. Its background and text colours are both bound, so each slide can choose its
        // own colours.
        slidePanel.Children.Add(new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("SlideTagVisible"),
            [!Border.BackgroundProperty] = new Binding("SlideTagBackground"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("SlideTag"),
                [!TextBlock.ForegroundProperty] = new Binding("SlideTagForeground"),
                FontSize = 11,
                FontWeight = FontWeight.ExtraBold,
            }
        });

        // Title with a line height of 33 against a font size of 30, which keeps wrapped lines
        // tight. The drop shadow keeps it readable over a bright image.
        slidePanel.Children.Add(new TextBlock
        {
            [!Visual.IsVisibleProperty] = new Binding("SlideTitleVisible"),
            [!TextBlock.TextProperty] = new Binding("SlideTitle"),
            FontSize = 30,
            FontWeight = FontWeight.ExtraBold,
            Foreground = Solid("#FFFFFFFF"),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 33,
            Effect = new DropShadowEffect { BlurRadius = 12, OffsetX = 0, OffsetY = 2, Color = Colors.Black, Opacity = 0.7 },
        });

        // Slide body text with a lighter shadow, drawn over the background image.
        slidePanel.Children.Add(new TextBlock
        {
            [!Visual.IsVisibleProperty] = new Binding("SlideTextVisible"),
            [!TextBlock.TextProperty] = new Binding("SlideText"),
            FontSize = 14,
            Foreground = Solid("#FFE0E6EC"),
            TextWrapping = TextWrapping.Wrap,
            Effect = new DropShadowEffect { BlurRadius = 6, OffsetX = 0, OffsetY = 1, Color = Colors.Black, Opacity = 0.8 },
        });

        // Countdown cells. Their arrangement comes from `CreateCountdownItemsPanel`, and each cell
        // is drawn by a template typed to `CountdownCell`.
        slidePanel.Children.Add(new ItemsControl
        {
            [!Visual.IsVisibleProperty] = new Binding("CountdownVisible"),
            [!ItemsControl.ItemsSourceProperty] = new Binding("CountdownCells"),
            Margin = new Thickness(0, 4, 0, 0),
            ItemsPanel = new FuncTemplate<Panel?>(CreateCountdownItemsPanel),
            ItemTemplate = new FuncDataTemplate<CountdownCell>(CreateCountdownCellView),
        });

        // Notice shown when `CountdownEndVisible` is true: a small dot followed by bold text that
        // wraps at 420 pixels.
        slidePanel.Children.Add(new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("CountdownEndVisible"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
            Background = Solid("#B8080A18"),
            BorderBrush = Solid("#73FFD166"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8, 14, 8),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new Ellipse
                    {
                        // A 9×9 ellipse is drawn as a circle, because the two sizes are equal.
                        Width = 9,
                        Height = 9,
                        Fill = Solid("#FFFFD166"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("CountdownEndText"),
                        FontSize = 15,
                        FontWeight = FontWeight.ExtraBold,
                        Foreground = Solid("#FFFFF3C4"),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 420,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                }
            }
        });

        // Bottom row of the slide: the optional link button, then the navigation group.
        slidePanel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Margin = new Thickness(0, 6, 0, 0),
            Children =
            {
                new Button
                {
                    // Slide link button. Its `link` class gives it the pill style, and its padding
                    // is narrower than the class default of 16/8.
                    Classes = { "link" },
                    [!Visual.IsVisibleProperty] = new Binding("SlideButtonVisible"),
                    [!Button.CommandProperty] = new Binding("OpenSlideLinkCommand"),
                    Padding = new Thickness(14, 9, 14, 9),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 7,
                        Children =
                        {
                            new TextBlock
                            {
                                // The button label sits next to an icon. The path goes from (4,2)
                                // to (10,2) to (10,8), then from (10,2) down to (3,9), which draws
                                // an arrow pointing up and to the right inside a 12×12 box.
                                [!TextBlock.TextProperty] = new Binding("SlideButton"),
                                FontSize = 13,
                                FontWeight = FontWeight.Bold,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new Path
                            {
                                Data = Geometry.Parse("M4,2 L10,2 L10,8 M10,2 L3,9"),
                                Stroke = Solid("#FFFFFFFF"),
                                StrokeThickness = 1.6,
                                Width = 12,
                                Height = 12,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        }
                    }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!Visual.IsVisibleProperty] = new Binding("SlideNavVisible"),
                    Children =
                    {
                        new Button
                        {
                            // Previous-slide button. Its path runs (6,1) → (2,6) → (6,11), a
                            // chevron pointing left. The next button mirrors it as (2,1) → (6,6) →
                            // (2,11), pointing right.
                            Classes = { "arrow" },
                            [!Button.CommandProperty] = new Binding("PrevSlideCommand"),
                            Content = new Path
                            {
                                Data = Geometry.Parse("M6,1 L2,6 L6,11"),
                                Stroke = Solid("#FFFFFFFF"),
                                StrokeThickness = 1.8,
                                Width = 8,
                                Height = 12,
                            }
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("SlideDots"),
                            VerticalAlignment = VerticalAlignment.Center,
                            ItemsPanel = new FuncTemplate<Panel?>(CreateSlideDotsItemsPanel),
                            ItemTemplate = new FuncDataTemplate<SlideDot>(CreateSlideDotView),
                        },
                        new Button
                        {
                            Classes = { "arrow" },
                            [!Button.CommandProperty] = new Binding("NextSlideCommand"),
                            Content = new Path
                            {
                                Data = Geometry.Parse("M2,1 L6,6 L2,11"),
                                Stroke = Solid("#FFFFFFFF"),
                                StrokeThickness = 1.8,
                                Width = 8,
                                Height = 12,
                            }
                        },
                    }
                },
            }
        });

        return slidePanel;
    }

    /// <summary>
    /// Play area in the bottom-left cell, visible while `IsMain` is true. It holds the primary
    /// button with its progress text, a progress bar, and a status line that wraps.
    /// </summary>
    private StackPanel BuildPlayPanel()
    {
        return new StackPanel
        {
            [Grid.RowProperty] = 2,
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(0, 8, 12, 0),
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Bottom,
            [!Visual.IsVisibleProperty] = new Binding("IsMain"),
            Children =
            {
                new StackPanel
                {
                    // The progress text is aligned to the bottom with an 8-pixel bottom margin, so
                    // it sits near the bottom of the 60-pixel button rather than centred beside
                    // it.
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        new Button
                        {
                            // The label, command and enabled state are all bound, so one button
                            // serves for both play and update. While `PrimaryButtonEnabled` is
                            // false, the disabled style's grey fill applies.
                            Classes = { "primary" },
                            [!ContentControl.ContentProperty] = new Binding("PrimaryButtonText"),
                            [!Button.CommandProperty] = new Binding("PlayUpdateCommand"),
                            [!InputElement.IsEnabledProperty] = new Binding("PrimaryButtonEnabled"),
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ProgressText"),
                            Foreground = Solid("#FFD8E0E8"),
                            FontSize = 14,
                            VerticalAlignment = VerticalAlignment.Bottom,
                            Margin = new Thickness(0, 0, 0, 8),
                        },
                    }
                },
                new ProgressBar
                {
                    [!RangeBase.ValueProperty] = new Binding("Progress"),
                    Maximum = 1,
                    [!ProgressBar.IsIndeterminateProperty] = new Binding("ProgressIndeterminate"),
                    [!Visual.IsVisibleProperty] = new Binding("ProgressVisible"),
                    Height = 8,
                    Width = 380,
                    HorizontalAlignment = HorizontalAlignment.Left,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("StatusText"),
                    Foreground = Solid("#FFC7D0DA"),
                    TextWrapping = TextWrapping.Wrap,
                },
            }
        };
    }

    /// <summary>
    /// Banner shown while `IsTooOld` is true. It spans both columns of the bottom row and has three
    /// columns of its own: icon, text and download button. The shadow string reads as offset 0,10,
    /// blur 30, spread 0, colour 50% black (alpha `0x80`).
    /// </summary>
    private Border BuildUpdateBanner()
    {
        return new Border
        {
            [Grid.RowProperty] = 2,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 2,
            [!Visual.IsVisibleProperty] = new Binding("IsTooOld"),
            Margin = new Thickness(0, 8, 0, 0),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 16, 18, 16),
            Background = Solid("#F20F1640"),
            BorderBrush = Solid("#FFD4A64F"),
            BorderThickness = new Thickness(2),
            BoxShadow = BoxShadows.Parse("0 10 30 0 #80000000"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new Border
                    {
                        // Icon tile. The path draws a vertical stroke from y 2 to 14, an arrowhead
                        // closing at (11,14), and a base line at y 19: a downward arrow landing on
                        // a line.
                        [Grid.ColumnProperty] = 0,
                        Width = 44,
                        Height = 44,
                        CornerRadius = new CornerRadius(10),
                        Background = Solid("#29FFD166"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new Path
                        {
                            Data = Geometry.Parse("M11,2 L11,14 M6,9 L11,14 L16,9 M3,19 L19,19"),
                            Stroke = Solid("#FFFFD166"),
                            StrokeThickness = 2.2,
                            Width = 22,
                            Height = 22,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 3,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(16, 0, 16, 0),
                        Children =
                        {
                            new TextBlock
                            {
                                // The title and message both wrap. The middle column is `*`, so
                                // they take whatever width the icon and button leave.
                                [!TextBlock.TextProperty] = new Binding("TooOldTitle"),
                                FontSize = 18,
                                FontWeight = FontWeight.ExtraBold,
                                Foreground = Solid("#FFFFD166"),
                                TextWrapping = TextWrapping.Wrap,
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("TooOldBannerText"),
                                FontSize = 13,
                                Foreground = Solid("#FFE0E6EC"),
                                TextWrapping = TextWrapping.Wrap,
                            },
                        }
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "link" },
                        [!Button.CommandProperty] = new Binding("DownloadLauncherCommand"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Padding = new Thickness(18, 12, 18, 12),
                        Content = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("DownloadLauncherText"),
                            FontSize = 15,
                            FontWeight = FontWeight.Bold,
                        }
                    },
                }
            }
        };
    }
}
