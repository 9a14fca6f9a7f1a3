using System.Collections.Generic;

namespace Vallaza.Agent.Service.Commands;

/// <summary>
/// 모든 커맨드의 계약
/// </summary>
public interface ICommand
{
    /// <summary>
    /// Every implementation here returns a fixed snake_case literal, and the AllowedArgs values
    /// here are hint text, not regexes.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 허용된 인자 키 → 정규표현식(또는 검증 힌트) — allow-list
    /// </summary>
    IReadOnlyDictionary<string, string> AllowedArgs { get; }

    /// <summary>
    /// 원격에서 받은 인자를 검증/정규화. 실패하면 false.
    /// </summary>
    bool SanitizeArgs(Dictionary<string, string> args, out string error);

    /// <summary>
    /// 단계 표식 __PHASE을 포함한 최종 실행 스크립트
    /// </summary>
    string BuildScript(Dictionary<string, string> args, bool withPhaseMarkers);
}
