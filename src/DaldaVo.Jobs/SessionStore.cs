/*
 * Keeps a session's loaded point sets and IR documents in memory, keyed by generated ids, and is
 * callable from concurrent requests.
 */
using System.Collections.Concurrent;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Jobs;

/// <summary>Dữ liệu điểm và bản vẽ của một phiên, tra theo id.</summary>
public sealed class SessionStore
{
    private readonly ConcurrentDictionary<string, SurveyPointSet> _inputs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, IrDocument> _irs = new(StringComparer.Ordinal);
    /// <summary>
    /// A single counter serves both maps, so ids never repeat across kinds, for example "in1"
    /// followed by "ir2".
    /// </summary>
    private int _next;

    public string AddInput(SurveyPointSet set) => Add(_inputs, "in", set);
    public SurveyPointSet GetInput(string id) => Get(_inputs, id, "inputId");
    public string AddIr(IrDocument ir) => Add(_irs, "ir", ir);
    public IrDocument GetIr(string id) => Get(_irs, id, "irId");

    private string Add<T>(ConcurrentDictionary<string, T> map, string prefix, T value)
    {
        // Interlocked keeps ids unique when several callers add at once.
        var id = prefix + Interlocked.Increment(ref _next);
        map[id] = value;
        return id;
    }

    /// <summary>
    /// An unknown id raises KeyNotFoundException naming the parameter kind, such as inputId.
    /// </summary>
    private static T Get<T>(ConcurrentDictionary<string, T> map, string id, string kind) =>
        map.TryGetValue(id, out var value) ? value : throw new KeyNotFoundException($"Không có {kind} '{id}' trong phiên.");
}
