/*
 * Scrapes a video page over HTTP for its title and a media URL, and hands out sequential output
 * file names. GetFLVFile reads the HTML and takes the title through FetchTitleFromHTML. It then
 * cuts the text between the first "img.src" and the following semicolon, keeps it from "http"
 * onward, and unescapes it into the URL. GetTValue and GetQueryStringValue pull values out of page
 * text or query strings but are not called within this class. The only state kept across calls is
 * the PSPFilename counter in ApplicationStorage.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
namespace YouTubeGrabber
{
    public class YouTube
    {
        /// <summary>
        /// URL stays null when no media link is found, and Description is never filled here.
        /// </summary>
        public struct FileInfo
        {
            public string URL;
            public string Title;
            public string Description;
        }
        public YouTube()
        {
        }
        /// <summary>
        /// The first call stores 1 and returns m4v00001.mp4. Later calls increment and pad the
        /// counter, so a stored "7" becomes "8" and returns m4v00008.mp4. The counter is parsed as
        /// Int16, which limits it to 32767.
        /// </summary>
        public string GetPSPFileName()
        {
            CustomStorage.ApplicationStorage settings = new CustomStorage.ApplicationStorage();
            if (settings["PSPFilename"] == null)
            {
                settings["PSPFilename"] = "1";
                settings.Save();
                return "m4v00001.mp4";
            }
            else
            {
                settings["PSPFilename"] = (Convert.ToString(Convert.ToInt16(settings["PSPFilename"].ToString()) + 1));
                settings.Save();
                return "m4v" + PadZeros(settings["PSPFilename"].ToString(), 5) + ".mp4";
            }
        }
        /// <summary>
        /// Pads on the left only, so "42" with length 5 gives "00042". A number already at or
        /// beyond the length comes back unchanged.
        /// </summary>
        private string PadZeros(string strNumber, int intPadLength)
        {
            int i;
            string strZeroString = "";
            for (i = 0; i < intPadLength - strNumber.Length; i++)
                strZeroString = strZeroString + "0";
            return strZeroString + strNumber;
        }
        /// <summary>
        /// The JSON form is tried first. A match at index 0 counts as absent. The text from the key
        /// to the next `",` has its quotes, "t:" and spaces stripped, so `"t": "abc",` yields abc.
        /// </summary>
        private string GetTValue(string YouTubePage)
        {
            int iTokenStart;
            int iTokenEnd;
            string tValue;
            iTokenStart = YouTubePage.ToLower().IndexOf("\"t\":");
            if (iTokenStart > 0)
            {
                iTokenEnd = YouTubePage.ToLower().IndexOf("\",", iTokenStart);
                tValue = YouTubePage.Substring(iTokenStart, iTokenEnd - iTokenStart);
                tValue = tValue.Replace("\"", "");
                tValue = tValue.Replace("t:", "");
                tValue = tValue.Replace(" ", "");
                return tValue;
            }
            else
            {
                //unauthenticated user
                iTokenStart = YouTubePage.ToLower().IndexOf("&t=");
                // The search starts past the leading ampersand, so "&t=xyz&fmt" yields xyz.
                iTokenEnd = YouTubePage.ToLower().IndexOf("&", iTokenStart + 2);
                tValue = YouTubePage.Substring(iTokenStart, iTokenEnd - iTokenStart);
                tValue = tValue.Replace("&t=", "");
                return tValue;
            }
        }
        /// <summary>
        /// Finds the name case-insensitively and returns the text up to the next ampersand with the
        /// name removed. For example, "?a=1&amp;v=abc&amp;x=2" with "v=" gives abc. A match at
        /// index 0, or no match, returns an empty string. Replace is case-sensitive, so a name in a
        /// different case stays in the result.
        /// </summary>
        private string GetQueryStringValue(string QueryString, string QueryValueName)
        {
            int iTokenStart;
            int iTokenEnd;
            string tValue;
            iTokenStart = QueryString.ToLower().IndexOf(QueryValueName.ToLower(), 0);
            iTokenEnd = QueryString.IndexOf("&", iTokenStart + 1);
            if (iTokenStart > 0)
            {
                if (iTokenEnd > 0)
                {
                    tValue = QueryString.Substring(iTokenStart, iTokenEnd - iTokenStart);
                    return tValue.Replace(QueryValueName, "");
                }
                else
                {
                    tValue = QueryString.Substring(iTokenStart, QueryString.Length - iTokenStart);
                    return tValue.Replace(QueryValueName, "");
                }
            }
            else
                return "";
        }

        public YouTube.FileInfo GetFLVFile(string URL)
        {
            YouTube.FileInfo fileInfo = new YouTube.FileInfo();

            int thePosition;
            int endPosition;

            // Errors from the request or response are not caught here and pass to the caller.
            HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(URL);
            HttpWebResponse webResponse = (HttpWebResponse)webReq.GetResponse();


            StreamReader reader = new StreamReader(webResponse.GetResponseStream());
            string szHTML = reader.ReadToEnd();
            reader.Close();

            fileInfo.Title = FetchTitleFromHTML(szHTML);
            // Removes "YouTube", newlines and tabs, then trims spaces and hyphens from the ends,
            // so "Clip - YouTube" becomes "Clip".
            fileInfo.Title = fileInfo.Title.Replace("YouTube", "").Replace("\n", "").Replace("\t", "").Trim(' ', '-');
            thePosition = szHTML.IndexOf("img.src");
            endPosition = thePosition < 0 ? -1 : szHTML.IndexOf(";", thePosition);

            // A match at position 0 is also treated as missing, and a FileInfo holding only the
            // title is returned.
            if (thePosition <= 0 || endPosition <= 0)
            {
                return fileInfo;
            }


            szHTML = szHTML.Substring(thePosition, endPosition - thePosition);

            thePosition = szHTML.IndexOf("http");
            if (thePosition < 0)
            {
                return fileInfo;
            }
            // Length - 1 drops the last character before the semicolon, such as a closing quote.
            szHTML = szHTML.Substring(thePosition, szHTML.Length - 1 - thePosition);
            szHTML = szHTML.Replace("\\u0026", "&");
            szHTML = szHTML.Replace("\\", "");
            szHTML = szHTML.Replace("generate_204", "videoplayback");
            fileInfo.URL = szHTML;
            return fileInfo;
        }

        /// <summary>
        /// The lookbehind anchors after an opening title tag and the lookahead before
        /// "&lt;/title&gt;". Because [\s\S]* is greedy, several closing tags make the match run to
        /// the last one. No match yields an empty string.
        /// </summary>
        public static string FetchTitleFromHTML(string sHtml)
        {
            string sPattern = @"(?<=<title.*>)([\s\S]*)(?=</title>)";
            System.Text.RegularExpressions.Regex oReg = new System.Text.RegularExpressions.Regex(sPattern,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return oReg.Match(sHtml).Value.Trim();
        }



    }
}
