/*
 * Three issue severity levels, in order Info, Warning, Error.
 */
namespace DaldaVo.Core;

public enum IssueSeverity
{
    Info,
    Warning,
    Error
}
