using System.Text.Json.Serialization;

namespace AionDpsMeter.Services.Services.Settings;

/// <summary>
/// 내측 오버레이 전용 설정
/// appsettings.json 과 분리되어 사용자별 파일로 보관됩니다.
/// </summary>
public sealed class OverlaySettings
{
    /// <summary>
    /// 오버레이 표시 사용 여부
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// 추적할 설정 asId 목록 (사용자 선택 순서 보존 - 화면에 배치 순서대로 표시)
    /// </summary>
    [JsonPropertyName("trackedIdList")]
    public List<int> TrackedIdList { get; set; } = [];

    /// <summary>
    /// 아이템 정렬
    /// </summary>
    [JsonPropertyName("order")]
    public OverlayOrderMode Order { get; set; }

    /// <summary>
    /// 아이콘 크기 (px)
    /// </summary>
    [JsonPropertyName("iconSize")]
    public double IconSize { get; set; } = 40.0;
}
