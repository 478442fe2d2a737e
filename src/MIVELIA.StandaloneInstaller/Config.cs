using System;
using System.IO;

namespace MIVELIA.StandaloneInstaller
{
    // Các hằng số cho bộ cài độc lập DALDAVO.
    internal static class Config
    {
        /// <summary>
        /// Must match the "AppCode" field written into mivelia.bundle.json, because Install writes
        /// this value there for both AppCode and MainCommand.
        /// </summary>
        public const string AppCode = "DALDAVO";              // mã ứng dụng ký trong mivelia.bundle.json
        public const string AppName = "daldaVo";              // tên hiển thị (tiêu đề bộ cài, phím tắt, uninstall)
        public const string AppVersion = "0.6.2";            // phiên bản tiếp thị
        public const string InstallFolder = "daldaVo"; // thư mục cài mặc định bên trong gốc cài của user
        /// <summary>
        /// Also used without its extension as the process name in RunningCopies, so renaming the
        /// executable changes which running copies are detected.
        /// </summary>
        public const string Exe = "daldavo.exe";              // tệp chạy chính của ứng dụng
        public const string ShortcutName = "daldaVo";  // tên lối tắt
        public const string Description = "daldaVo - MIVELIA Simple CAD: triển điểm, địa vật, đồng mức, lưu DWG"; // mô tả lối tắt
        /// <summary>
        /// Copied as-is into mivelia.bundle.json as "Sha256".
        /// </summary>
        public const string PayloadSha256 = "78F20BF26150875B327BA38D64DBFF63AFDF9C8E3DB2CF08691C0AFE73E7E82C"; // băm gói cài (toàn vẹn)
        public const bool Free = true; // nhãn miễn phí
        // Ngôn ngữ giao diện: tên tệp/khóa/lựa chọn của ứng dụng;
        // để trống khi sản phẩm không hỗ trợ chọn ngôn ngữ.
        public const string LangFile = "%APPDATA%\\vn.autolisp.daldavo\\data\\app.ron"; // tệp do ứng dụng ghi (biến môi trường được mở rộng khi dùng)
        public const string LangStorageKey = "cadcraft.prefs"; // khóa chứa prefs trong tệp ron của ứng dụng
        public const string LangField = "interfaceLanguage"; // trường ngôn ngữ trong prefs
        public const string LangHint = "Edit > Interface Language (Chỉnh sửa > Ngôn ngữ giao diện)"; // gợi ý đổi ngôn ngữ ngay trong ứng dụng
        /// <summary>
        /// Each entry is "code=Label" and entries are joined by '|'. Options splits each entry at
        /// its first '=', so a label may itself contain '='.
        /// </summary>
        public const string LangOptions = "vi=Tiếng Việt|en=English|auto=Theo ngôn ngữ Windows|zh=简体中文|ko=한국어|fr=Français|de=Deutsch|es=Español|ru=Русский"; // mã=Nhãn: ngôn ngữ bộ cài hỗ trợ
        public const string LangDefault = "vi"; // ngôn ngữ mặc định
        public static string DefaultTarget
        {
            // Per-user default, used when Install receives a null or empty target.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MIVELIA", InstallFolder); }
        }
    }
}
