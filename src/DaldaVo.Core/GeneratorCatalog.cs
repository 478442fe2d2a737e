namespace DaldaVo.Core;

/// <summary>
/// The generators a program offers, looked up by id or searched by words.
/// </summary>
public sealed class GeneratorCatalog
{
    private readonly List<IGenerator> _generators = [];

    public IEnumerable<IGenerator> All => _generators;

    public GeneratorCatalog Add(IGenerator generator)
    {
        _generators.Add(generator);
        return this;
    }

    public IGenerator Get(string id) =>
        _generators.FirstOrDefault(g => g.Info.Id == id)
            ?? throw new KeyNotFoundException($"Không có generator '{id}'. Xem danh sách bằng catalog.");

    /// <summary>
    /// Every word of the query must appear, accents ignored, in the id, name, category,
    /// description or keywords. A blank query gives all.
    /// </summary>
    public IEnumerable<IGenerator> Search(string? query)
    {
        var words = VietText.Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return _generators.Where(g =>
        {
            var i = g.Info;
            var text = VietText.Fold(string.Join(' ', [i.Id, i.Name, i.Category, i.Description, .. i.Keywords]));
            return words.All(text.Contains);
        });
    }
}
