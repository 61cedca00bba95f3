using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using GameBookMaker.Core.Diagnostics;

namespace GameBookMaker.Core.Models;

public sealed class GameBookProject
{
    public ProjectMeta Meta { get; set; } = new();

    public ObservableCollection<GameParameter> Parameters { get; set; } = new();

    public ObservableCollection<Scene> Scenes { get; set; } = new();

    public ObservableCollection<Page> Pages { get; set; } = new();

    public ObservableCollection<MediaResource> Medias { get; set; } = new();

    public ObservableCollection<SoundResource> Sounds { get; set; } = new();

    public ObservableCollection<DiceCorrection> DiceCorrections { get; set; } = new();

    [JsonIgnore]
    public Scene? TitleScene => Scenes.FirstOrDefault(scene => scene.Role == SceneRole.Title);

    [JsonIgnore]
    public Scene? OpeningScene => Scenes.FirstOrDefault(scene => scene.Role == SceneRole.Opening);
}

public sealed class ProjectMeta
{
    public string Title { get; set; } = "";

    public string Author { get; set; } = "";
}
