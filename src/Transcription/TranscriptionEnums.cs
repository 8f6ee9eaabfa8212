/*
 * Declares the roles for context entries and the states of a FunASR transcription task.
 */
namespace DashScope.Transcription;

/// <summary>上下文角色。</summary>
public enum FlashContextRole
{
    User,

    Assistant
}

/// <summary>FunASR 静态转写任务状态。</summary>
public enum FunAsrTaskStatus
{
    Pending,

    Running,

    Succeeded,

    Failed,

    Unknown,

    Canceled
}
