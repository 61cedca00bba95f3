/*
 * Builds the window's item templates in code: each static template ignores its item and scope
 * arguments and returns a fresh control tree whose bindings resolve against the DataContext that
 * the hosting items control assigns. Text lines bind the whole item, card rows bind CardId,
 * AuthorTitle, Role, Id and Choices.Count in a three-column grid, and both label templates bind
 * Label. Two shared immutable brushes give secondary text its muted and fainter tones.
 */
namespace GameBookMaker.Authoring.Views
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by every row built below, so all card rows use one brush instance instead of
        /// allocating one per row.
        /// </summary>
        private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(0xFF69717Au);
        private static readonly IBrush FaintBrush = new ImmutableSolidColorBrush(0xFF8A929Au);

        /// <summary>
        /// Wrapped text line bound to the item itself.
        /// </summary>
        internal static readonly IDataTemplate TextLineTemplate =
            new FuncDataTemplate<object>((item, scope) => BuildTextLine());

        /// <summary>
        /// One row of the card list: number, title with role and id, and choice count.
        /// </summary>
        internal static readonly IDataTemplate CardRowTemplate =
            new FuncDataTemplate<object>((item, scope) => BuildCardRow());

        /// <summary>
        /// Text bound to the item's label.
        /// </summary>
        internal static readonly IDataTemplate LabelTemplate =
            new FuncDataTemplate<object>((item, scope) => BuildLabel());

        /// <summary>
        /// Choice entry bound to the item's label.
        /// </summary>
        internal static readonly IDataTemplate ChoiceLabelTemplate =
            new FuncDataTemplate<object>((item, scope) => BuildLabel());

        /// <summary>
        /// Each call creates a new TextBlock, because a control can sit in only one visual parent
        /// at a time.
        /// </summary>
        private static Control BuildTextLine()
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // A Binding with no path binds to the DataContext itself, so the item's
            // string form becomes the text.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }

        private static Control BuildCardRow()
        {
            var grid = new Grid
            {
                ColumnSpacing = 8,
                Margin = new Thickness(0, 3, 0, 3)
            };
            // Fixed number column, a star column that takes the leftover width, and an auto column
            // sized to the choice count; in a 400-pixel row with a 20-pixel count, the star column
            // gets 400 - 42 - 20 - 16 spacing = 322.
            var columns = new ColumnDefinitions();
            columns.Add(new ColumnDefinition(new GridLength(42, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;

            var cardId = new TextBlock { Foreground = MutedBrush };
            cardId.Bind(TextBlock.TextProperty, new Binding("CardId"));
            grid.Children.Add(cardId);

            // The stack keeps title, role and id on three lines inside the single star column,
            // each smaller and fainter than the one above.
            var details = new StackPanel();
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("AuthorTitle"));
            details.Children.Add(title);

            var role = new TextBlock { FontSize = 12, Foreground = MutedBrush };
            role.Bind(TextBlock.TextProperty, new Binding("Role"));
            details.Children.Add(role);

            var id = new TextBlock { FontSize = 11, Foreground = FaintBrush };
            id.Bind(TextBlock.TextProperty, new Binding("Id"));
            details.Children.Add(id);

            var choiceCount = new TextBlock { Foreground = MutedBrush };
            Grid.SetColumn(choiceCount, 2);
            // Binds through the Choices member to its Count, so the column shows how many choices
            // lead on from the card.
            choiceCount.Bind(TextBlock.TextProperty, new Binding("Choices.Count"));
            grid.Children.Add(choiceCount);

            return grid;
        }

        /// <summary>
        /// Used by both LabelTemplate and ChoiceLabelTemplate, so the two templates render
        /// identically.
        /// </summary>
        private static Control BuildLabel()
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Label"));
            return textBlock;
        }
    }
}
