namespace DashScope.Speech;

/// <summary>句子起点类型。</summary>
public enum SynthesisSentencePhase
{
    /// <summary>该句首次创建（新句）。</summary>
    Begin,

    /// <summary>该句后续分片。</summary>
    Synthesis,

    /// <summary>该句文本已发完。</summary>
    End
}
