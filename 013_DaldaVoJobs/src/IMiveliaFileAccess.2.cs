namespace DaldaVo.Jobs;

/// <summary>
/// Truy cập tệp của MIVELIA-RPC/1: ánh xạ tham chiếu ↔ đường dẫn cục bộ và ghi tệp kết quả.
/// </summary>
public interface IMiveliaFileAccess
{
    /// <summary>Tiền tố tham chiếu tệp.</summary>
    string ReferenceHint { get; }

    string ResolveInput(string reference);
    StoredFile Save(string name, bool overwrite, Action<string> write);
}
