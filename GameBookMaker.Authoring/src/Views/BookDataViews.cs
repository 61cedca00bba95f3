using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace GameBookMaker.Authoring.Views;

/// <summary>The story folder's book-data views: each lists one member of the window's view model with one of the window's templates.</summary>
public abstract class BookDataView : UserControl
{
    protected BookDataView(string path, IDataTemplate template) =>
        Content = new ScrollViewer
        {
            Content = new ItemsControl { ItemTemplate = template, Margin = new Avalonia.Thickness(8), [!ItemsControl.ItemsSourceProperty] = new Binding(path) }
        };
}

/// <summary>マップ: each scene with the scenes it links to.</summary>
public sealed class MapView() : BookDataView("MapEntries", MainWindow.ChoiceLabelTemplate);

/// <summary>ステップ: the cards in order.</summary>
public sealed class StepView() : BookDataView("StepScenes", MainWindow.CardRowTemplate);

/// <summary>MESSAGES: each scene's body.</summary>
public sealed class MessagesView() : BookDataView("MessageLines", MainWindow.TextLineTemplate);

/// <summary>Event Map: each effect, scene by scene.</summary>
public sealed class EventMapView() : BookDataView("EventEntries", MainWindow.LabelItemTemplate);

/// <summary>BGM定義: the book's BGM sounds.</summary>
public sealed class BgmBankView() : BookDataView("BgmEntries", MainWindow.LabelTemplate);
