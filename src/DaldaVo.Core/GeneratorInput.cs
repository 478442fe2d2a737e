/*
 * Lists the point-input options a generator can declare: None, Points, PointsOptional.
 */
namespace DaldaVo.Core;

public enum GeneratorInput
{
    None,
    Points,
    PointsOptional
}
