using System.IO.Ports;

namespace Devices
{
	/// <summary>
	/// Ok is zero, so an unset value of this type reads as Ok.
	/// </summary>
	public enum ManualScannerLookupState
    {
	    Ok = 0,               // 정상
	    BarCodeNotFound = 1,  // 바코드 없음
	    BarCodeMany = 2,      // 바코드 여러 개
	    ResultNotFound = 3,   // 결과 없음
	    ResultMany = 4,       // 결과 여러 개
	    Gs1NotFound = 5,      // GS1 없음
	    Gs1Many = 6,          // GS1 여러 개
	    DbError = 7,          // DB 오류
	    NotFoundInSelectedOrder = 8,
	    NotFoundInSelectedOrderButGs1Exists = 9
    }
}
