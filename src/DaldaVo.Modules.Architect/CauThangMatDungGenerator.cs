/*
 * Builds the stair elevation drawing. It checks parameters with the plan generator's rules, then
 * builds a sketch from those parameters and shifts it by the elevation offset from the layout
 * shared with the side view. Finally it appends the sketch's entities to the document after the
 * layers are ensured.
 */
using System.Collections.Generic;
using DaldaVo.Core;
using DaldaVo.IR;

namespace DaldaVo.Modules.Architect;

/// <summary>Sinh mặt đứng cầu thang của lệnh THAMDMC.</summary>
public sealed class CauThangMatDungGenerator : Generator<CauThangMatDungParams>
{
	public const string Id = "arch.cau-thang-mat-dung";

	protected override void Check(CauThangMatDungParams p)
	{
		// Reusing the plan's validation means elevation and plan accept exactly the same parameter
		// sets.
		CauThangMatBangGenerator.Validate(p);
	}

	protected override void Build(CauThangMatDungParams p, GenerateContext context, IrDocument doc, string groupId)
	{
		ThaLayers.Ensure(doc);
		ThaSketch thaSketch = CauThangMatDung.Build(p, groupId);
		// The shift must happen before the entities are copied into the document.
		thaSketch.Translate(MatDungMatCanhLayout.Offsets(p, groupId).MatDung);
		//mặt đứng đặt phía trên mặt bằng có cùng tham số
		doc.Entities.AddRange(thaSketch.Entities);
	}

	public override GeneratorInfo Info { get; } = new GeneratorInfo(Id, "Mặt đứng cầu thang", "Kiến trúc", "Vẽ mặt đứng cầu thang 3 đoạn: profile bậc, số bậc, bản thang bê tông và dầm chiếu tới. Mặc định đặt phía trên mặt bằng có cùng tham số, mặt cạnh bên phải như THAMDMC. Port từ THA (lệnh THAMDMC).", GeneratorInput.None, ["cau thang", "mat dung", "mat cat", "stair", "tha", "thamdmc"], "THA");
}
