using Avalonia.Media.TextFormatting.Unicode;

namespace Printers
{
	/// <summary>
	/// Unknown is zero, so a status never assigned reads as Unknown.
	/// </summary>
	public enum PrinterStatus
	{
		Unknown = 0,       // 모르겠음
		Normal = 1,        // 정상
		Warning = 2,       // 경고
		WaitTakeLabel = 3, // 라벨 수거전
		PaperJam = 4,      // 용지걸림
		PaperEmpty = 5,    // 용지없음
		RibbonEmpty = 6,   // 리본없음
		HeadOpen = 7,      // 헤드 열림
		OtherError = 8,    // 기타 에러
		Disconnected = 9,  // 연결 끊김
	}
}
