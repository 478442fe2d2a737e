using System.Collections.Generic;
using DaldaVo.IR;

namespace DaldaVo.Core;

/// <summary>
/// 파라미터로부터 파생값을 산출한다.
/// </summary>
public interface IDerivedParams
{
    /// <summary>
    /// Values computed from parameters; the sequence may be empty.
    /// </summary>
    IEnumerable<DerivedValue> Derived();
}
