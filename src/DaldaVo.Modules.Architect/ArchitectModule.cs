using DaldaVo.Core;

namespace DaldaVo.Modules.Architect;

/// <summary>Đăng ký các generator kiến trúc vào catalog.</summary>
public static class ArchitectModule
{
	public static GeneratorCatalog AddArchitect(this GeneratorCatalog catalog)
	{
		// Returns the catalog itself so further module registrations can be chained.
		return catalog
			.Add(new CauThangMatBangGenerator())
			.Add(new CauThangMatDungGenerator())
			.Add(new CauThangMatCanhGenerator());
	}
}
