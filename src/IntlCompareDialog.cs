using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

/// <summary>
/// Boîte de dialogue de sélection des options d'intl_compare : une case par comparaison proposée, cochée d'après la
/// sélection actuelle. « Écrire » valide la boîte, « Annuler » la ferme sans résultat.
/// </summary>
internal sealed class IntlCompareDialog : Window
{
    /// <summary>
    /// Entries follow the order of the choices, so Selected keeps that order too. A name in current
    /// that is not among the choices gets no box and never appears in Selected.
    /// </summary>
    private readonly List<(string Name, CheckBox Box)> _boxes = [];

    /// <summary>Noms des comparaisons cochées, dans l'ordre des choix proposés.</summary>
    public List<string> Selected => _boxes.Where(b => b.Box.IsChecked == true)
        .Select(b => b.Name).ToList();

    /// <summary>Cases cochables (nom, case), exposées à l'appelant.</summary>
    internal IReadOnlyList<(string Name, CheckBox Box)> Boxes => _boxes;

    public IntlCompareDialog(IReadOnlyList<string> choices, IReadOnlySet<string> current)
    {
        Title = IntlCompareText.DialogTitle;
        Width = 560;
        // The width is fixed and the height follows the content, so a long list of choices makes
        // the window taller.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Text = IntlCompareText.DialogIntro
        });
        foreach (var name in choices)
        {
            var box = new CheckBox
            {
                Content = new TextBlock { Text = IntlCompareText.ChoiceLabel(name, MainWindow.IntlLabel(name)), TextWrapping = TextWrapping.Wrap },
                IsChecked = current.Contains(name),
                Margin = new Thickness(0, 3, 0, 3)
            };
            _boxes.Add((name, box));
            panel.Children.Add(box);
        }

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0)
        };
        var write = new Button { Content = IntlCompareText.WriteButton, IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        // Setting DialogResult on a window shown with ShowDialog closes it and makes ShowDialog
        // return true. Enter triggers this too, through IsDefault.
        write.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(write);
        // IsCancel makes Escape or this button close the dialog without a true result.
        buttons.Children.Add(new Button { Content = IntlCompareText.CancelButton, IsCancel = true, MinWidth = 80 });
        panel.Children.Add(buttons);
        Content = panel;
    }
}
