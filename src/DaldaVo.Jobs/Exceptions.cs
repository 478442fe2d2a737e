namespace DaldaVo.Jobs;

/// <summary>Lỗi JSON-RPC mang mã lỗi của giao thức.</summary>
public sealed class RpcException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

/// <summary>Nghiệp vụ bị chặn vì bản quyền.</summary>
public sealed class LicenseException(string message) : Exception(message);
