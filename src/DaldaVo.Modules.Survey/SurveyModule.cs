using DaldaVo.Core;

namespace DaldaVo.Modules.Survey;

/// <summary>Đăng ký trọn bộ generator trắc địa vào catalog.</summary>
public static class SurveyModule
{
    /// <summary>
    /// Registers all five survey generators in one chain and returns what the last Add gives back.
    /// </summary>
    public static GeneratorCatalog AddSurvey(this GeneratorCatalog catalog)
        => catalog.Add(new TrienDiemGenerator())
            .Add(new DiaVatGenerator())
            .Add(new LuoiToaDoGenerator())
            .Add(new KhungBanDoGenerator())
            .Add(new DuongDongMucGenerator());
}
