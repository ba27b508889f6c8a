/*
 * The current UI language, as the notice checker sends it to the notice service. With
 * withRegion the full culture name is returned (for example "en-US", the form PopupNotice sends as
 * its lang parameter); without it only the two-letter language code ("en"), which is what
 * MainWindow asks for.
 */
using System;
using System.Globalization;

namespace WebView2Utilities
{
    public static class LanguageUtil
    {
        /// <summary>
        /// 현재 UI 언어를 가져옵니다.
        /// </summary>
        /// <param name="withRegion">true: full culture name ("ko-KR"); false: two-letter code ("ko")</param>
        public static string GetCurrentLanguage(bool withRegion)
        {
            try
            {
                CultureInfo culture = CultureInfo.CurrentUICulture;
                return withRegion ? culture.Name : culture.TwoLetterISOLanguageName;
            }
            catch
            {
                return withRegion ? "ko-KR" : "ko"; // 기본값으로 한국어
            }
        }
    }
}
