/*
 * Builds two visuals in code for the main window. The first is a control template that wraps a
 * ContentControl's content in a Border styled from the templated control's own properties. The
 * second is a data template that shows any item as a diamond bullet beside wrapping text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ValroTor;

internal partial class MainWindow : Window
{
    private static FuncControlTemplate<ContentControl> CreateFramedContentTemplate() =>
        new((control, scope) =>
        {
            var border = new Border();
            // Template bindings forward Background, BorderBrush, BorderThickness, CornerRadius and
            // Padding, so setting these on the control restyles the frame without a new template.
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            border.Bind(Border.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            var presenter = new ContentPresenter();
            border.Child = presenter;
            // Content and both alignments reach the presenter through template bindings, so it
            // lays out whatever the control holds inside the border's padding.
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(
                ContentPresenter.HorizontalContentAlignmentProperty,
                new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(
                ContentPresenter.VerticalContentAlignmentProperty,
                new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            return border;
        });

    private static FuncDataTemplate<object> CreateBulletItemTemplate() =>
        new((item, scope) =>
        {
            // The first column is a fixed 14 units for the 7-unit bullet, and the second takes the
            // remaining width for the text.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("14,*"),
                Margin = new Thickness(0, 0, 12, 8)
            };

            // The top margin of 5 roughly centres the 7-unit diamond on the first 18-unit text
            // line, since (18 − 7) / 2 = 5.5.
            grid.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Width = 7,
                Height = 7,
                Margin = new Thickness(0, 5, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Data = Geometry.Parse("M 0,3.5 L 3.5,0 L 7,3.5 L 3.5,7 Z"),
                Fill = new ImmutableSolidColorBrush(0xFF7B4DFF)
            });

            // An empty Binding has no path, so the text shows the item itself, which is the data
            // context.
            var text = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(),
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFFC4C9DA),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18
            };
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            return grid;
        });
}
