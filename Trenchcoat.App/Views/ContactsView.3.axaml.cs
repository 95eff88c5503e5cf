using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Trenchcoat.App.Views
{
    public partial class ContactsView : UserControl
    {
        private static class ContactTemplates
        {
            public static Control BuildFilterPanel()
            {
                return new WrapPanel();
            }

            public static Control BuildFilterChip()
            {
                var chip = new Button();
                chip.Classes.Add("chip");
                // Toggles the "selected" style class with the item's IsSelected.
                chip.BindClass("selected", new Binding("IsSelected"), null);
                chip.Bind(ContentControl.ContentProperty, new Binding("Name"));
                chip.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
                // Space goes only on the right and bottom, so wrapped chips stay apart without a
                // gap at the panel's top-left edge.
                chip.Margin = new Thickness(0d, 0d, 6d, 6d);
                return chip;
            }

            public static Control BuildTagPanel()
            {
                return new WrapPanel();
            }

            public static Control BuildTagChip()
            {
                var chip = new Button();
                chip.Classes.Add("chip");
                chip.BindClass("selected", new Binding("IsSelected"), null);
                chip.Bind(ContentControl.ContentProperty, new Binding("Name"));
                chip.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
                chip.Margin = new Thickness(0d, 0d, 6d, 6d);
                return chip;
            }

            public static Control BuildContactRow()
            {
                // The star column takes the width left after the pill, so details stay bounded and
                // the notes ellipsis can apply.
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };

                var details = new StackPanel
                {
                    Spacing = 2d
                };
                Grid.SetColumn(details, 0);
                row.Children.Add(details);

                var name = new TextBlock
                {
                    FontSize = 13d
                };
                name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                details.Children.Add(name);

                var subtitle = new TextBlock();
                subtitle.Classes.Add("caption");
                subtitle.Bind(TextBlock.TextProperty, new Binding("SubLine"));
                details.Children.Add(subtitle);

                var email = new TextBlock();
                email.Classes.Add("caption");
                // A resource observable, not a one-off lookup, so the brush resolves once the
                // control joins the tree and follows later resource changes.
                email.Bind(TextBlock.ForegroundProperty, email.GetResourceObservable("GutBrush"));
                email.Bind(TextBlock.TextProperty, new Binding("TagLine"));
                email.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
                details.Children.Add(email);

                var notes = new TextBlock();
                notes.Classes.Add("caption");
                notes.Bind(TextBlock.ForegroundProperty, notes.GetResourceObservable("GutBrush"));
                notes.Bind(TextBlock.TextProperty, new Binding("ThreadLine"));
                notes.Bind(Visual.IsVisibleProperty, new Binding("HasThreads"));
                // Trimming works only because the star column limits the width; in an Auto column
                // the text would widen the row instead.
                notes.TextTrimming = TextTrimming.CharacterEllipsis;
                details.Children.Add(notes);

                var pill = new Border();
                Grid.SetColumn(pill, 1);
                pill.Classes.Add("pill");
                // Top alignment keeps the pill level with the name while the optional lines make
                // the row taller.
                pill.VerticalAlignment = VerticalAlignment.Top;
                pill.Margin = new Thickness(8d, 1d, 0d, 0d);
                row.Children.Add(pill);

                var status = new TextBlock();
                status.Classes.Add("muted");
                status.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
                pill.Child = status;

                return row;
            }
        }
    }
}
