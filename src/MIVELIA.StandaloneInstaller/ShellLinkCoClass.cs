using System.Runtime.InteropServices;

namespace MIVELIA.StandaloneInstaller
{
    // Lớp COM ShellLink của Windows; ép sang IShellLinkW. Không có COM (Mono) thì tạo sẽ ném lỗi.
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLinkCoClass
    {
    }
}
