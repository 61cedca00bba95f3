using Avalonia.Data;

namespace GameBookMaker.Authoring.Views;

/// <summary>A binding resolved by reflection at run time, under the name the window's code templates use;
/// in Avalonia 11 that binding is <see cref="Binding"/>.</summary>
public class ReflectionBinding : Binding
{
    public ReflectionBinding()
    {
    }

    public ReflectionBinding(string path) : base(path)
    {
    }
}
