/*
 * Builds in code the controls that the window's scene list and story graph use as item templates
 * and item panels. BuildSceneRow lays one scene out as a bordered six-column grid of text blocks
 * bound to the item's data context. It reaches the window through the IRootObjectProvider in the
 * given service provider, so that double-tapping a row calls the window's handler. BuildEdgeArrow
 * draws one edge as three bound lines: the shaft, plus two arrowhead strokes leaving the end
 * point. The panel builders return bare canvases, and the window places each container on them
 * itself.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GameBookMaker.Authoring.Views;

public partial class MainWindow : Window
{
    private partial class CodeTemplates
    {
        public static object BuildSceneRow(IServiceProvider services)
        {
            // The provider must answer IRootObjectProvider with a MainWindow as root; otherwise
            // the null-forgiving access or the cast throws.
            var rootProvider = (IRootObjectProvider?)services.GetService(typeof(IRootObjectProvider));
            var window = (MainWindow)rootProvider!.RootObject;

            var border = new Border
            {
                Padding = new Thickness(4d, 4d, 4d, 4d),
                Margin = new Thickness(0d, 0d, 0d, 6d)
            };
            // With handledEventsToo set to false, the window's handler is skipped when a control
            // inside the row has already marked the double-tap handled.
            border.AddHandler(InputElement.DoubleTappedEvent,
                window.SceneItem_DoubleTapped,
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                false);

            var grid = new Grid { ColumnSpacing = 10d };
            // Only the title column stretches. The other five keep fixed pixel widths (54, 120,
            // 280, 110, 120), so those columns sit at the same offsets in rows of equal width.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(54d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(120d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(280d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(110d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(120d, GridUnitType.Pixel))
            };
            border.Child = grid;

            var cardIdText = CreateBoundText(0, new Binding("CardId"));
            cardIdText.FontWeight = FontWeight.Bold;
            grid.Children.Add(cardIdText);

            grid.Children.Add(CreateBoundText(1, new Binding("Role")));

            grid.Children.Add(CreateBoundText(2, new Binding("AuthorTitle")));

            var idText = CreateBoundText(3, new Binding("Id"));
            idText.Foreground = MutedBrush;
            grid.Children.Add(idText);

            // The count is placed into the format string's {0}, so a scene with three choices
            // shows the prefix followed by 3.
            grid.Children.Add(CreateBoundText(4, new Binding("Choices.Count") { StringFormat = "選択肢 {0}" }));

            var defaultNextText = CreateBoundText(5, new Binding("DefaultNext"));
            defaultNextText.Foreground = MutedBrush;
            grid.Children.Add(defaultNextText);

            return border;
        }

        public static object BuildEdgePanel(IServiceProvider services)
        {
            return new Canvas();
        }

        public static object BuildEdgeArrow(IServiceProvider services)
        {
            var canvas = new Canvas();
            canvas.Children.Add(CreateBoundLine("StartPoint", "EndPoint"));
            canvas.Children.Add(CreateBoundLine("EndPoint", "ArrowPointA"));
            canvas.Children.Add(CreateBoundLine("EndPoint", "ArrowPointB"));
            return canvas;
        }

        public static object BuildScenePanel(IServiceProvider services)
        {
            return new Canvas();
        }

        private static TextBlock CreateBoundText(int column, Binding binding)
        {
            var textBlock = new TextBlock();
            // Column 0 is the Grid default, so leaving SetColumn out for it gives the same
            // placement.
            if (column != 0)
            {
                Grid.SetColumn(textBlock, column);
            }
            textBlock.Bind(TextBlock.TextProperty, binding);
            return textBlock;
        }

        /// <summary>
        /// Each line is 2 pixels thick and takes its brush from the item's Stroke, so an edge's
        /// shaft and arrowhead always share one colour.
        /// </summary>
        private static Line CreateBoundLine(string startPath, string endPath)
        {
            var line = new Line();
            line.Bind(Line.StartPointProperty, new Binding(startPath));
            line.Bind(Line.EndPointProperty, new Binding(endPath));
            line.Bind(Shape.StrokeProperty, new Binding("Stroke"));
            line.StrokeThickness = 2d;
            return line;
        }
    }
}
