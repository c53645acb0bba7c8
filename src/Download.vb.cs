/*
 * Downloads a URL to a local file in the background. It first probes the URL with a HEAD request,
 * then writes the data to a ".temp" sibling and renames it into place once the transfer completes.
 * Start calls HttpStatus and downloads only when that returns 200. WebClient events then print
 * progress and run the completion handler, which checks "webdata" content for HTML markers before
 * DFileOK swaps the temp file in. Errors are printed to the console rather than thrown.
 */
namespace DownFile
{
    public class Download
    {
        public Download()
        {
        }

        /// <summary>
        /// Start, the completion handler and DFileOK all build the temp path from this suffix, so
        /// all three must agree for the rename to find the file.
        /// </summary>
        private static string tempStr = ".temp";

        /// <summary>
        /// Forwards unchanged to Start. An empty FileTypeV is treated like any type other than
        /// "webdata", so its file is renamed without inspection.
        /// </summary>
        public static void Main(string url, string saveFileV, string FileTypeV = "")
        {
            Start(url, saveFileV, FileTypeV);
        }

        public static void Start(string url, string saveFileV, string FileTypeV = "")
        {
            // HttpStatus returns an object, so the comparison is late-bound. The download runs
            // only when the value equals 200; a 404 or the 0 returned for any failure skips it
            // silently.
            if (!Microsoft.VisualBasic.CompilerServices.Operators.ConditionalCompareObjectNotEqual(HttpStatus(url), 200, false))
            {
                try
                {
                    using (System.Net.WebClient client = new System.Net.WebClient())
                    {
                        client.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(Client_DownloadProgressChanged);
                        client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(Client_DownloadFileCompleted);
                        // The file is saved with ".temp" added, so "a.zip" becomes "a.zip.temp".
                        // The call returns at once, and the events report progress and completion.
                        // The name and type travel with this download's own completion event, so a
                        // second download started before this one finishes doesn't change them.
                        client.DownloadFileAsync(new System.Uri(url), saveFileV + tempStr, new string[]{saveFileV, FileTypeV});
                    }
                }
                catch (System.Exception ex)
                {
                    // Only errors raised while starting the download land here, such as a
                    // malformed Uri. Failures during the transfer arrive as e.Error in the
                    // completion handler.
                    System.Console.WriteLine(string.Format("出现错误 : {0}", ex.Message));
                }
            }
        }

        private static void Client_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            System.Console.WriteLine(string.Format("下载进程: {0}%", e.ProgressPercentage));
        }

        private static void Client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // UserState is the two-element array built in Start. Element 0 is the final file name
            // and element 1 is the type.
            string[] saveFileArgs = (string[])e.UserState;
            string saveFileName = saveFileArgs[0];
            string saveFileTypeV = saveFileArgs[1];
            if (e.Error == null)
            {
                // This is a case-sensitive match. Only the "webdata" type is checked for an error
                // page here; other types replace the file at once.
                if (Microsoft.VisualBasic.CompilerServices.Operators.CompareString(saveFileTypeV, "webdata", false) == 0)
                {
                    string fDatas;
                    string filePath = saveFileName + tempStr;
                    // The whole temp file is read as text with StreamReader's default encoding
                    // detection, so a large download is held in memory as one string.
                    System.IO.StreamReader sr = new System.IO.StreamReader(filePath);
                    fDatas = sr.ReadToEnd();
                    sr.Close();
                    //如果不是错误页面
                    if (Microsoft.VisualBasic.Strings.InStr(fDatas, "<h1>", Microsoft.VisualBasic.CompareMethod.Binary) <= 0 & Microsoft.VisualBasic.Strings.InStr(fDatas, "</html>", Microsoft.VisualBasic.CompareMethod.Binary) <= 0)
                    {
                        DFileOK(saveFileName);
                        return;
                    }
                }
                else
                {
                    DFileOK(saveFileName);
                }
            }
            else
            {
                // The ".temp" file is neither renamed nor removed after a failed transfer.
                System.Console.WriteLine(string.Format("下载后错误: {0}", e.Error.Message));
            }
        }

        /// <summary>
        /// Any existing target is deleted first because File.Move throws when the destination
        /// already exists.
        /// </summary>
        private static void DFileOK(string saveFileName)
        {
            if (System.IO.File.Exists(saveFileName))
            {
                System.IO.File.Delete(saveFileName);
            }

            System.IO.File.Move(saveFileName + tempStr, saveFileName);
        }

        /// <summary>
        /// Returns a boxed int: 200 for OK, 404 for NotFound, and 0 for everything else, including
        /// 401, other statuses and every caught exception.
        /// </summary>
        private static object HttpStatus(object url)
        {
            object retuInt = 0;
            try
            {
                object[] createArgs = new object[]{url};
                bool[] argCopyBack = new bool[]{true};
                // WebRequest.Create is called late-bound. The copy-back only reassigns the local
                // url parameter and has no effect on the caller.
                object RequestObj = Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(null, typeof(System.Net.WebRequest), "Create", createArgs, null, null, argCopyBack);
                if (argCopyBack[0]) {url = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(createArgs[0]);}
                System.Net.HttpWebRequest request = ((System.Net.HttpWebRequest)(RequestObj));
                request.Method = "HEAD"; // 使用HEAD方法，减少响应内容
                // 发送请求并获取响应
                using (System.Net.HttpWebResponse response = ((System.Net.HttpWebResponse)(request.GetResponse())))
                {
                    System.Console.WriteLine(string.Format("HTTP Status Code: {0} ({1})", response.StatusCode, response.StatusDescription));
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        retuInt = 200;
                        System.Console.WriteLine("The request was successful.");
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        System.Console.WriteLine("The requested resource was not found.");
                        retuInt = 404;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        System.Console.WriteLine("Unauthorized access.");
                    }
                    else
                    {
                        System.Console.WriteLine("An error occurred.");
                    }
                }
            }
            catch (System.Net.WebException webEx)
            {
                // HTTP请求异常
                if (webEx.Response != null)
                {
                    // Statuses reported through an exception are only printed here, and retuInt
                    // keeps its value of 0.
                    System.Net.HttpWebResponse webResponse = ((System.Net.HttpWebResponse)(webEx.Response));
                    System.Console.WriteLine(string.Format("HTTP Status Code: {0} ({1})", webResponse.StatusCode, webResponse.StatusDescription));
                    System.Console.WriteLine(string.Format("Error making HTTP request: {0}", webEx.Message));
                }
                else
                {
                    System.Console.WriteLine(string.Format("Error making HTTP request: {0}", webEx.Message));
                }
            }
            catch (System.Exception ex)
            {
                // A malformed or non-http url fails here and stays 0, like any other failure.
                System.Console.WriteLine(string.Format("Error making HTTP request: {0}", ex.Message));
            }

            // The result is boxed as an object, which is why Start compares it with the late-bound
            // operator.
            return retuInt;
        }
    }
}
