/*
 * Defines bindable models for a settings editor. Each setter raises PropertyChanged so WPF
 * bindings refresh. Computed properties (Preview, TypeSymbol, TypeLabel) are announced again
 * whenever the value they are derived from changes. Theme cards carry init-only preview colour
 * strings plus a selection flag, and colour rows turn their hex text into a brush. Shortcut and
 * batch rows hold freely editable text fields.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace PrideVio.ViewModels;

// ── Theme card model ──────────────────────────────────────────────────────────
public class ThemeCardModel : INotifyPropertyChanged
{
    public string Key              { get; init; } = "";
    public string Name             { get; init; } = "";
    /// <summary>
    /// The preview colour strings fall back to fixed hex values when an object initializer leaves
    /// them unset. Being init-only, they fix a card's look after construction.
    /// </summary>
    public string PreviewBackground{ get; init; } = "#1A1B2E";
    public string PreviewText      { get; init; } = "#F0F0FF";
    public string PreviewSubText   { get; init; } = "#7A7D9C";
    public string PreviewAccent    { get; init; } = "#4B5EFC";
    public string PreviewItem      { get; init; } = "#252637";
    public string PreviewBorder    { get; init; } = "#2E2F4A";

    private bool _isSelected;
    /// <summary>
    /// The setter notifies even when the value is unchanged, so reassigning the same selection
    /// still raises PropertyChanged.
    /// </summary>
    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

// ── Color palette row ─────────────────────────────────────────────────────────
public class ColorRowModel : INotifyPropertyChanged
{
    public string Label    { get; init; } = "";
    public string Property { get; init; } = "";
    /// <summary>
    /// The constructor assigns the field directly rather than going through the Hex setter, so
    /// construction raises no change events.
    /// </summary>
    private string _hex;
    /// <summary>
    /// Setting Hex also announces Preview, because Preview is rebuilt from Hex on every read and
    /// bindings would otherwise keep showing the old brush.
    /// </summary>
    public string Hex { get => _hex; set { _hex = value; OnPropertyChanged(nameof(Hex)); OnPropertyChanged(nameof(Preview)); } }
    public SolidColorBrush Preview
    {
        // Text that ColorConverter cannot parse, such as "#GG0000", lands in the catch and gives a
        // transparent brush instead of an exception. A new brush is created on every read.
        get { try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(Hex)); } catch { return new SolidColorBrush(Colors.Transparent); } }
    }
    public ColorRowModel(string label, string property, string hex)
    {
        Label = label; Property = property; _hex = hex;
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

// ── App shortcut row ──────────────────────────────────────────────────────────
public class AppShortcutModel : INotifyPropertyChanged
{
    /// <summary>
    /// Type starts as "app", so a new row shows the app symbol and label until it is changed.
    /// </summary>
    private string _key = "", _description = "", _target = "", _type = "app";
    public string Key         { get => _key;         set { _key         = value; OnPropertyChanged(nameof(Key)); } }
    public string Description { get => _description; set { _description = value; OnPropertyChanged(nameof(Description)); } }
    public string Target      { get => _target;      set { _target      = value; OnPropertyChanged(nameof(Target)); } }
    /// <summary>
    /// Changing Type also announces TypeSymbol and TypeLabel, since both are derived from it.
    /// </summary>
    public string Type        { get => _type;        set { _type        = value; OnPropertyChanged(nameof(Type)); OnPropertyChanged(nameof(TypeSymbol)); OnPropertyChanged(nameof(TypeLabel)); } }
    /// <summary>
    /// Only the exact values "url" and "folder" get their own glyph. Anything else, including empty
    /// text or "URL", falls to the default case, and TypeLabel follows the same rule.
    /// </summary>
    public string TypeSymbol => Type switch { "url" => "\uE774", "folder" => "\uE8B7", _ => "\uECAA" };
    public string TypeLabel  => Type switch { "url" => "URL",   "folder" => "폴더",   _ => "앱"     };
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

// ── Batch command row ─────────────────────────────────────────────────────────
public class BatchCommandModel : INotifyPropertyChanged
{
    private string _key = "", _command = "";
    /// <summary>
    /// The field starts false, so a new batch row has ShowWindow off until it is set.
    /// </summary>
    private bool _showWindow;
    public string Key        { get => _key;        set { _key        = value; OnPropertyChanged(nameof(Key)); } }
    public string Command    { get => _command;    set { _command    = value; OnPropertyChanged(nameof(Command)); } }
    public bool   ShowWindow { get => _showWindow; set { _showWindow = value; OnPropertyChanged(nameof(ShowWindow)); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
