/*
 * Describes moving one activity setting so it sits next to another.
 */
namespace IntegrationHost.WorkflowDesigner.Core.Commands;

public sealed record MoveActivityV1(
    Guid SettingId,
    Guid? BeforeSettingId,
    Guid? AfterSettingId)
{
    /// <summary>
    /// Each factory sets exactly one anchor id and leaves the other null.
    /// </summary>
    public static MoveActivityV1 Before(Guid settingId, Guid beforeSettingId) => new(settingId, beforeSettingId, null);
    public static MoveActivityV1 After(Guid settingId, Guid afterSettingId) => new(settingId, null, afterSettingId);
}
