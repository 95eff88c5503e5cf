/*
 * Builds, in code, the contact view's filter and tag chip strips and its contact rows. Every
 * binding here has no explicit source, so it resolves against the DataContext of the control it is
 * set on. Each chip's look, text and click action come from its item's IsSelected, Name and
 * ToggleCommand members. A row stacks the contact's text lines beside a kind pill.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Trenchcoat.App.Views
{
    public partial class ContactsView : UserControl
    {
        /// <summary>
        /// Every call returns a new control, so no instance is shared between items.
        /// </summary>
        private static class ContactTemplates
        {
            /// <summary>
            /// Returns an empty WrapPanel, which starts a new line of chips when the width runs
            /// out.
            /// </summary>
            public static Control BuildFilterPanel()
            {
                return new WrapPanel();
            }

            /// <summary>
            /// BindClass adds the "selected" style class while IsSelected is true and removes it
            /// when it turns false.
            /// </summary>
            public static Control BuildFilterChip()
            {
                var chip = new Button();
                chip.Classes.Add("chip");
                chip.BindClass("selected", new Binding("IsSelected"), null);
                chip.Bind(ContentControl.ContentProperty, new Binding("Name"));
                chip.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
                // Right and bottom gaps of 6 separate chips on a line and between wrapped lines,
                // with no extra gap at the left or top edge.
                chip.Margin = new Thickness(0, 0, 6, 6);
                return chip;
            }

            public static Control BuildTagPanel()
            {
                return new WrapPanel();
            }

            /// <summary>
            /// Produces the same chip as BuildFilterChip, with the same bindings, classes and
            /// margin.
            /// </summary>
            public static Control BuildTagChip()
            {
                var chip = new Button();
                chip.Classes.Add("chip");
                chip.BindClass("selected", new Binding("IsSelected"), null);
                chip.Bind(ContentControl.ContentProperty, new Binding("Name"));
                chip.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
                chip.Margin = new Thickness(0, 0, 6, 6);
                return chip;
            }

            public static Control BuildContactRow()
            {
                // The star column takes the width left after the pill, so details stay bounded and
                // the threads ellipsis can apply.
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };

                var details = new StackPanel
                {
                    Spacing = 2
                };
                Grid.SetColumn(details, 0);
                row.Children.Add(details);

                var name = new TextBlock
                {
                    FontSize = 13
                };
                name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                details.Children.Add(name);

                var subtitle = new TextBlock();
                subtitle.Classes.Add("caption");
                subtitle.Bind(TextBlock.TextProperty, new Binding("SubLine"));
                details.Children.Add(subtitle);

                var tags = new TextBlock();
                tags.Classes.Add("caption");
                // The resource observable keeps the foreground following GutBrush as that resource
                // resolves or changes once the row is in the visual tree.
                tags.Bind(TextBlock.ForegroundProperty, tags.GetResourceObservable("GutBrush"));
                tags.Bind(TextBlock.TextProperty, new Binding("TagLine"));
                // A hidden line takes no room in the StackPanel, so a contact without tags leaves
                // no blank gap.
                tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
                details.Children.Add(tags);

                var threads = new TextBlock();
                threads.Classes.Add("caption");
                threads.Bind(TextBlock.ForegroundProperty, threads.GetResourceObservable("GutBrush"));
                threads.Bind(TextBlock.TextProperty, new Binding("ThreadLine"));
                threads.Bind(Visual.IsVisibleProperty, new Binding("HasThreads"));
                threads.TextTrimming = TextTrimming.CharacterEllipsis;
                details.Children.Add(threads);

                var pill = new Border();
                Grid.SetColumn(pill, 1);
                pill.Classes.Add("pill");
                // Top alignment keeps the pill level with the name line instead of centred on the
                // whole details stack.
                pill.VerticalAlignment = VerticalAlignment.Top;
                pill.Margin = new Thickness(8, 1, 0, 0);
                row.Children.Add(pill);

                var kind = new TextBlock();
                kind.Classes.Add("muted");
                kind.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
                pill.Child = kind;

                return row;
            }
        }
    }
}
