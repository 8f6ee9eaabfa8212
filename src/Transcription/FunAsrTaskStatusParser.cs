/*
 * Maps task status strings to FunAsrTaskStatus by exact, case-sensitive match, accepting both
 * CANCELED and CANCELLED; anything else, such as "running", becomes Unknown.
 */
namespace DashScope.Transcription;

/// <summary>解析 fun-asr 异步任务状态字符串；未知值返回 <see cref="FunAsrTaskStatus.Unknown"/>。</summary>
internal static class FunAsrTaskStatusParser
{
    public static FunAsrTaskStatus Parse(string status)
    {
        return status switch
        {
            "PENDING" => FunAsrTaskStatus.Pending,
            "RUNNING" => FunAsrTaskStatus.Running,
            "SUCCEEDED" => FunAsrTaskStatus.Succeeded,
            "FAILED" => FunAsrTaskStatus.Failed,
            "CANCELED" or "CANCELLED" => FunAsrTaskStatus.Canceled,
            _ => FunAsrTaskStatus.Unknown,
        };
    }
}
