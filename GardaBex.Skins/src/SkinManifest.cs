using System.Collections.Immutable;
using GardaBex.Core.Notifications;

namespace GardaBex.Skins;

/// <summary>
/// `<skin>/skin.json` 모델. schema V1.
/// v1.0.5 = Id/Name/Version/Size/Renders/Fallback/Tweaks (옵션 필드 Sounds 도입).
/// v1.0.6 = Sounds 없는 생성자 추가 (skin.json 에 sounds 블록 없어도 v1.0.5 manifest 호환).
/// </summary>
public sealed record SkinManifest(
    string Schema,                           // "1" (v1 frozen)
    string Id,                               // 식별자 (영문 + _ - 만, 디렉토리명과 일치)
    string Name,                             // 사용자 표시 이름
    string Version,                          // SemVer
    SkinSize Size,                           // Width/Height
    ImmutableArray<string> Renders,          // [dominant/" sub1/" sub2/...]
    string Fallback,                         // renders 미지원 시 대체 skin id
    ImmutableArray<TweakSchema> Tweaks,      // 4종 토글/슬라이더/드롭다운/색
    ImmutableDictionary<FinishNotificationKind, SkinManifestSound>? Sounds,
                                             // finish 사운드 4종 (wav).
                                             // Sounds 없는 생성자 = 빈 dict — v1.0.5 호환.
    ImmutableDictionary<string, AnimationState>? States = null,
                                             // 상태별 애니메이션 폴더. key = AgentStateKind 식별자
                                             // ("idle"/"thinking"/"executing"/"asking"). null = 단일 폴더 동작 (v1.0.5 호환).
    OverlaySpec? Overlay = null,
                                             // Mochi 식 인라인 squircle overlay 정의.
                                             // null = 오버레이 없는 skin.
    bool RendersAccentColor = false)
                                             // 색 변경 도구 ON 여부.
                                             // false = 색 변경 도구 숨김 (팝업 격리).
{
    /// <summary>
    /// Eight-argument constructor for manifests written without a sounds block. It passes an empty
    /// sounds dictionary rather than null, so callers can look up finish sounds without a null
    /// check. It also passes null States (single-folder animation), null Overlay (no overlay) and
    /// RendersAccentColor false (recolour tool hidden). Adding a new optional positional parameter
    /// to the primary record means this forwarding call must be updated to supply it too.
    /// </summary>
    public SkinManifest(
        string Schema,
        string Id,
        string Name,
        string Version,
        SkinSize Size,
        ImmutableArray<string> Renders,
        string Fallback,
        ImmutableArray<TweakSchema> Tweaks)
        : this(Schema, Id, Name, Version, Size, Renders, Fallback, Tweaks,
               ImmutableDictionary<FinishNotificationKind, SkinManifestSound>.Empty, null, null, false)
    {
    }
}
