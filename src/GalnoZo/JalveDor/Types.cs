/*
 * Sizes of chain types, as compile-time constants. An address's 24 bytes plus the 2 checksum
 * bytes, 26 bytes in all, are encoded together into an AddrStringSize-character string.
 */
namespace GalnoZo.JalveDor
{
	/// <summary>
	/// 체인에서 사용되는 타입의 크기 및 유효성 체크를 위한 값을 저장한 정적 클래스
	/// </summary>
	public static class Types
	{
		/// <summary>
		/// 체크섬의 바이트 수, 체크섬은 어카운트 주소와 함께 사용되며, Base58Check 방식으로 인코딩한다.
		/// </summary>
		public const int checkSumSize = 2;

		/// <summary>
		/// 어카운트 주소를 표현하기 위한 바이트 수, 이 바이트 배열과 체크섬 바이트 배열을 합쳐서 Base58Check 방식으로 인코딩한다.
		/// </summary>
		public const int AddressSize = 24;

		/// <summary>
		/// Base58Check 방식으로 인코딩된 문자열의 길이
		/// </summary>
		public const int AddrStringSize = 42;

		public const int DigestSize = 32;

		public const int TxHeightSize = 4;
	}
}
