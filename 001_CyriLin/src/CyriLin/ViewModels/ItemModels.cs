using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyriLin.ViewModels;

/// <summary>Dil seçimi için basit seçenek modeli.</summary>
public class LanguageOption
{
    public LanguageOption(string code, string name)
    {
        Code = code;
        Name = name;
    }

    /// <summary>Dil kodu (örn. "tr", "en").</summary>
    public string Code { get; }
    public string Name { get; }
    /// <summary>
    /// Item controls without a template show ToString, so this makes them display the language
    /// name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Countdown rakam hücresi.</summary>
public partial class CountdownCell : ObservableObject
{
    /// <summary>
    /// Generates notifying Value and Unit properties; the class must stay partial for that.
    /// </summary>
    [ObservableProperty] private string _value = "";
    [ObservableProperty] private string _unit = "";
    public bool Colon { get; init; }
}

/// <summary>Slayt göstergesi nokta modeli.</summary>
public class SlideDot
{
    public double Width { get; init; }
    public System.Windows.Input.ICommand? Select { get; init; }
    public IBrush Brush { get; init; } = Brushes.White;
}
